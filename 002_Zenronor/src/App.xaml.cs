/*
 * Sets up the MAUI application: the constructor stores the singleton, hooks the window's
 * activation, close and resize events when its handler is mapped, creates the save folder and logs
 * unhandled exceptions before rethrowing them. Window bounds go into the active settings on each
 * resize and on close, and are saved on close or after a resize pause.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Zenronor.BackendHandler;
using Zenronor.FrontendHandler;
using MauiApp = Microsoft.Maui.Controls.Application;

namespace Zenronor;

public partial class App : MauiApp
{
    /// <summary>
    /// Set in the constructor, so SetTitle works only after the App has been constructed.
    /// </summary>
    public static App Instance;
    public static IWindow NativeWindow { get; private set; }
    public static bool IsActive { get; private set; }
    /// <summary>
    /// While true, further size changes only update the stored bounds and do not schedule another
    /// save.
    /// </summary>
    public static bool ActiveResizing = false;

    public App()
    {
        Instance = this;
        InitializeComponent();

        // Hook the window events once the platform window handler is mapped
        WindowHandler.Mapper.Add("IWindow", (handler, view) =>
        {
            ((Window)view).Activated += (_, _) =>
            {
                ChatHandler.MarkActiveChatMessagesRead();
                IsActive = true;
                if (NotificationHandler.HasQueuedNotifications)
                {
                    NotificationHandler.QueueNotificationSuppressionMessage();
                }
            };
            ((Window)view).Deactivated += (_, _) => IsActive = false;
            ((Window)view).Destroying += (_, _) =>
            {
                // The bounds are stored and saved before the server connection is closed.
                BackendHandler.AppSettings.ActiveSettings.Position =
                    new Rect(view.X, view.Y, view.Width, view.Height);
                BackendHandler.AppSettings.Save(BackendHandler.AppSettings.ActiveSettings);
                Connection.ConnectionHandler.serverCommunicationHandler.CloseConnectionToServer();
            };
            ((Window)view).SizeChanged += (_, _) =>
            {
                BackendHandler.AppSettings.ActiveSettings.Position =
                    new Rect(view.X, view.Y, view.Width, view.Height);
                // Example: resizes at 0 s, 1 s and 3 s schedule one save at 5 s, which writes the
                // 3 s bounds because Position is updated on every event.
                if (!ActiveResizing)
                {
                    ActiveResizing = true;
                    // DO NOT AWAIT THIS
                    Task.Run(async () =>
                    {
                        await Task.Delay(5000);
                        ActiveResizing = false;

                        BackendHandler.AppSettings.Save(BackendHandler.AppSettings.ActiveSettings);
                    });
                }
            };

            SetTitle("Zenronor");
        });

        Directory.CreateDirectory(Utils.GetSavePath());
        
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Logs only the first inner exception, then rethrows the whole aggregate.
            Utils.Error("Got unobserved task exception: " + e.Exception.InnerExceptions.First());
            throw e.Exception;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Utils.Error("Got unhandled exception: " + e.ExceptionObject);
            throw (Exception)e.ExceptionObject;
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new WebViewScreen());
    }

    public static void SetTitle(string title)
    {
        MauiUtils.RunOnMainThread(() =>
        {
            // Does nothing if no window exists yet.
            var window = Instance.Windows.FirstOrDefault();
            if (window is not null) 
                window.Title = title;
        });
    }
}
