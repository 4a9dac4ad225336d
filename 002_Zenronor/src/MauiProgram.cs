/*
 * Builds the MAUI app with its root App, one font alias and an Android OnCreate hook. The hook
 * initializes Firebase, stores the created activity in MainActivity.Activity, and only then starts
 * notification setup.
 */
using Microsoft.Maui.LifecycleEvents;

namespace Zenronor;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .ConfigureFonts(fonts => { fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular"); })
            .RegisterFirebaseServices()
            .ConfigureMauiHandlers(_ => { });

        return builder.Build();
    }

    /// <summary>
    /// Written as an extension so it chains in the fluent builder setup above.
    /// </summary>
    private static MauiAppBuilder RegisterFirebaseServices(this MauiAppBuilder builder)
    {
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddAndroid(android => android.OnCreate((activity, _) =>
            {
                Plugin.Firebase.Core.Platforms.Android.CrossFirebase.Initialize(activity);
                MainActivity.Activity = (MainActivity)activity;
                Notification.Firebase.Init();
            }));
        });
        return builder;
    }
}
