/*
 * Holds the user settings and their defaults and persists them as camelCase YAML in the settings
 * file, with the current instance in the static ActiveSettings. Load returns defaults when the
 * file is missing or deserializes to null, and it ignores keys that match no property. Save writes
 * the file and then makes the new instance active. It rebuilds the notification player from the
 * chosen sound and resends the notification hold when the delay changed. Save reads ActiveSettings
 * before replacing it, so an instance must already be active.
 */
using System.IO;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Zenronor.Properties;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using File = System.IO.File;
using System.Text.Json.Serialization;

namespace Zenronor.BackendHandler;

public class Settings
{
    public string OwnColor { get; set; }
    public string OtherColor { get; set; }

    public string OwnColorDark { get; set; }
    public string OtherColorDark { get; set; }

    public int RowHeight { get; set; }

    public int PreloadMessages { get; set; }

    /// <summary>
    /// Used by the gap fetcher: gaps followed by a message newer than this many days are
    /// downloaded.
    /// </summary>
    public int AutoDownloadMessagesOfLastDays { get; set; }

    public int AutoDownloadLimitMb { get; set; }

    public bool PlaySound { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public Sounds NotificationSound { get; set; }

    public bool FlashWindow { get; set; }
    public bool ShowSeconds { get; set; }
    public bool Notification { get; set; }
    public bool FriendNotifications { get; set; }

    public bool AutoSendScreenshots { get; set; }
    public bool MessagePreview { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public ModifierKey ImageHoverHotkey { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))] public HoverBehavior ImageHoveringBehavior { get; set; }

    public long? OpenLastChat { get; set; }

    public bool TypingSound { get; set; }

    public bool LargeSpacing { get; set; }
    /// <summary>
    /// Sent to the server as the notification hold time while the user is not idle.
    /// </summary>
    public int SecondsBeforeSendingNotification { get; set; }
    /// <summary>
    /// Seconds of reported inactivity above which the user counts as idle.
    /// </summary>
    public int SecondsOfInactivityBeforeInstantaneousNotification { get; set; }
    public bool SuppressAllNotificationsIfAppActive { get; set; }
    public int MobileViewMaxWidth { get; set; }

    public enum Sounds
    {
        Bell,
        Bubble,
        Marimba,
        Piano,
        Whistle,
    }

    public enum HoverBehavior
    {
        Disabled,
        Hotkey,
        Always,
    }

    public enum ModifierKey
    {
        Alt,
        Shift,
        Ctrl,
    }

    /// <summary>
    /// The instance read by the rest of the backend; Save replaces it.
    /// </summary>
    public static Settings ActiveSettings;

    public Settings()
    {
        OwnColor = "#FF0000";
        OtherColor = "#0000FF";
        OwnColorDark = "#F85BFB";
        OtherColorDark = "#00FFFF";
        PreloadMessages = 100;
        AutoDownloadMessagesOfLastDays = 7;
        AutoDownloadLimitMb = 10;
        RowHeight = 16;
        PlaySound = true;
        NotificationSound = Sounds.Marimba;
        FlashWindow = true;
        ShowSeconds = true;
        Notification = false;
        FriendNotifications = false;
        AutoSendScreenshots = false;
        MessagePreview = false;
        ImageHoverHotkey = ModifierKey.Alt;
        ImageHoveringBehavior = HoverBehavior.Always;
        OpenLastChat = null;
        TypingSound = false;
        LargeSpacing = true;
        SecondsBeforeSendingNotification = 5;
        SecondsOfInactivityBeforeInstantaneousNotification = 60;
        // Suppression defaults to on for every device type except phones.
        SuppressAllNotificationsIfAppActive = DeviceInfo.Current.Idiom != DeviceIdiom.Phone;
        // Desktops default to 500 and all other device types to 800.
        MobileViewMaxWidth = DeviceInfo.Current.Idiom == DeviceIdiom.Desktop ? 500 : 800;
    }

    public static void Save(Settings settings)
    {
        var serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
        File.WriteAllText(Utils.GetSettingsFile(), serializer.Serialize(settings));
        // Must be compared before ActiveSettings is replaced, or the old value would be lost.
        bool timeChanged = settings.SecondsBeforeSendingNotification != ActiveSettings.SecondsBeforeSendingNotification;
        ActiveSettings = settings;
        // The player is rebuilt on every save, even when the sound did not change.
        NotificationHandler.player.Dispose();
        NotificationHandler.player = new NotificationHandler.AudioPlayer(ActiveSettings.NotificationSound);
        if (timeChanged)
        {
            NotificationHandler.SendNotificationHoldMessage();
        }
    }

    public static Settings Load()
    {
        if (!File.Exists(Utils.GetSettingsFile()))
        {
            return new Settings();
        }

        string t = File.ReadAllText(Utils.GetSettingsFile());
        var deserializer = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties().Build();
        Settings settings = deserializer.Deserialize<Settings>(t);

        // A null deserialization result, as from an empty file, falls back to defaults.
        return settings ?? new Settings();
    }
}
