/*
 * Stores user preferences as camelCase YAML in the file named by Utils.GetAppSettingsFile. A
 * static ActiveSettings copy is loaded when the class is first used, and Save replaces it after
 * writing.
 */
using Zenronor.FrontendHandler;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Zenronor.BackendHandler;

public class AppSettings
{
    public string FirebaseToken { get; set; } = "";
    public bool LastDefaultUser { get; set; } = true;
    public string DefaultUser { get; set; } = "";
    public string NextLoginUser { get; set; } = "";
    /// <summary>
    /// Defaults to the system theme; if there is no current Application the comparison is false, so
    /// dark mode is off.
    /// </summary>
    public bool DarkMode { get; set; } = Application.Current?.RequestedTheme == AppTheme.Dark;
    public string CustomCSS { get; set; } = "";
    public int BaseFontSize { get; set; } = 12;
    public Rect Position { get; set; } = new(0, 0, 800, 512);

    public static void Save(AppSettings settings)
    {
        var serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        File.WriteAllText(Utils.GetAppSettingsFile(), serializer.Serialize(settings));
        ActiveSettings = settings;
    }

    public static AppSettings Load()
    {
        if (!File.Exists(Utils.GetAppSettingsFile())) return new AppSettings();
        
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();
        // Unknown YAML keys are skipped, and a document that deserializes to null falls back to
        // defaults.
        return deserializer.Deserialize<AppSettings>(File.ReadAllText(Utils.GetAppSettingsFile())) ?? new AppSettings();
    }

    /// <summary>
    /// Static initializer, so the file is read once when the class is first accessed.
    /// </summary>
    public static AppSettings ActiveSettings = Load();
}
