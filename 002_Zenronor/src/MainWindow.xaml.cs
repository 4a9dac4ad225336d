/*
 * Hosts the application window and connects the shared Main logic to Windows through the nested
 * MainHandler. MainHandler overrides Main's hooks for logging, balloon notifications, window
 * flashing, foreground checks, auto-login and updating. The constructor shows a Login view, builds
 * a tray icon and starts main.Run with the configuration. When Run succeeds, the window subscribes
 * to app-setting changes and adds Settings and Exit to the tray menu. Views are swapped by
 * assigning ContentMenu.Content through TransitionTo, which Login, Overview and Settings receive
 * as a callback.
 */
using Hardcodet.Wpf.TaskbarNotification;
using IWshRuntimeLibrary;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

using System.Diagnostics;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Threading;

namespace Zenronor
{

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Entries are written to the Windows Application log under the ".NET Runtime" source.
        /// </summary>
        public static EventLog EventLog = new EventLog("Application") { Source = ".NET Runtime" };
        Main main;
        internal class NativeMethods
        {
            /// <summary>
            /// FlashWindow toggles the window's taskbar highlight. The other two imports let
            /// ApplicationIsActivated compare the foreground window's process with this one.
            /// </summary>
            [DllImport("user32", EntryPoint = "FlashWindow")]
            internal static extern int FlashWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool bInvert);

            [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
            internal static extern IntPtr GetForegroundWindow();

            [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
            internal static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);
        }

        private class MainHandler : Main
        {
            private MainWindow win;
            public MainHandler(MainWindow window)
            {
                win = window;
            }

            /// <summary>
            /// The updater is started as a separate process before this application shuts down.
            /// </summary>
            protected override void QuitAndStartUpdater(string updaterPath)
            {
                Process.Start(updaterPath);
                Application.Current.Shutdown();
            }

            /// <summary>
            /// Fills in the name only while the Login view is still showing; otherwise the cast
            /// yields null and nothing happens.
            /// </summary>
            protected override void ShowAutologin(string username)
            {
                (win.ContentMenu.Content as Login)?.SetUsername(username);
            }

            protected override bool IsInForeground()
            {
                return win.ApplicationIsActivated();
            }

            protected override void NotifyUser(Action onHandle, string title, string message = " ")
            {
                // Each new notification replaces the action that a balloon click will run, so only
                // the most recent one is kept.
                win.lastTooltipAction = onHandle;
                win.trayIcon.ShowBalloonTip(title, message, BalloonIcon.None);
            }

            protected override void FlashWindow()
            {
                // Runs on the UI thread through Dispatcher.Invoke, so callers on other threads can
                // use it with the window's handle.
                win.Dispatcher.Invoke(() => NativeMethods.FlashWindow(win.windowInteropHelper.Handle, true));
            }
            protected override void Log(LogSeverity severity, string message)
            {
                // INFO maps to Information and WARN to Warning; any other severity is logged as
                // Error. Every entry uses event id 1000.
                EventLog.WriteEntry(message, severity == LogSeverity.INFO ? EventLogEntryType.Information : severity == LogSeverity.WARN ? EventLogEntryType.Warning : EventLogEntryType.Error, 1000);
                // An ERROR entry also shuts the application down with exit code 1, dispatched at
                // Send priority so it runs ahead of other queued dispatcher work.
                if (severity == LogSeverity.ERROR)
                {
                    win.Dispatcher.Invoke(() => Application.Current.Shutdown(1), DispatcherPriority.Send);
                }
            }

            protected override Task<OverviewBase> InitializeOverview(SettingsManagement settings)
            {
                // The view is built on the UI thread. The connection-state event is wired before
                // the view is shown, and an already-completed task hands the overview's base
                // object back to Main.
                return win.Dispatcher.Invoke(() =>
                {
                    win.overview = new Overview(settings, win.TransitionTo);
                    win.main.ConnectionState += win.overview.UpdateConnectionState;
                    win.ContentMenu.Content = win.overview;
                    return Task.FromResult<OverviewBase> (win.overview.@base);
                });
            }
        }

        /// <summary>
        /// Data paths sit under the user's AppData and Documents folders. downloadPath reads a
        /// folder from the registry's Shell Folders key and appends a Zenronor subfolder.
        /// </summary>
        private Configuration configuration = new Configuration()
        {
            applicationDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Zenronor",
            programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\Zenronor",
            updaterPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Zenronor\Updater.exe",
            chatServer = "chat.example",
            chatPort = 9752,
            updateServer = "updates.example",
            callServer = "calls.example",
            downloadPath = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", string.Empty).ToString() + @"\Zenronor"
        };

        private System.Windows.Interop.WindowInteropHelper windowInteropHelper;

        private TaskbarIcon trayIcon;
        /// <summary>
        /// NotifyUser sets this action and TrayIconBalloonClicked runs it.
        /// </summary>
        private Action lastTooltipAction;
        private Overview overview;

        public MainWindow()
        {
            InitializeComponent();

            // main has to exist before the Login view is created, because Login receives it.
            main = new MainHandler(this);

            windowInteropHelper = new System.Windows.Interop.WindowInteropHelper(this);

            ContentMenu.Content = new Login(main, TransitionTo);

            trayIcon = new TaskbarIcon();
            trayIcon.Icon = Properties.Resources.Icon;
            trayIcon.ToolTip = "Zenronor Chat Application";
            trayIcon.TrayBalloonTipClicked += TrayIconBalloonClicked;
            trayIcon.ContextMenu = new System.Windows.Controls.ContextMenu();

            main.Run(configuration).ContinueWith(t =>
            {
                // On failure the continuation returns early, so the settings subscription and the
                // tray menu items are never added.
                if (t.IsFaulted)
                {
                    // Posted rather than invoked, so the exception is raised on the UI thread
                    // instead of faulting this continuation unobserved.
                    Dispatcher.BeginInvoke(new Action(() => throw t.Exception));
                    return;
                }
                main.settingsManagement.updatedAppSettings += HandleAppSettings;
                // The continuation runs on a thread-pool thread, so the WPF menu items are created
                // inside Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    var btnSettings = new System.Windows.Controls.MenuItem { Header = "Settings" };
                    btnSettings.Click += OpenSettingsMenuItem_Click;
                    trayIcon.ContextMenu.Items.Add(btnSettings);
                    var btnExit = new System.Windows.Controls.MenuItem { Header = "Exit" };
                    btnExit.Click += ExitAppMenuItem_Click;
                    trayIcon.ContextMenu.Items.Add(btnExit);
                });
            });
        }

        private void HandleAppSettings(AppSetting oldSetting)
        {
            // Acts only when AutoStart actually differs between the old and the new settings.
            if (oldSetting.AutoStart != main.settingsManagement.AppSetting.AutoStart)
            {
                string shortcutLocation = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\Zenronor.lnk";
                if (main.settingsManagement.AppSetting.AutoStart)
                {
                    // Each branch returns early when the shortcut is already in the wanted state:
                    // an existing one is not rewritten and a missing one is not deleted.
                    if (System.IO.File.Exists(shortcutLocation)) return;

                    // Uses the Windows Script Host shell to write a .lnk in the user's Startup
                    // folder that points at Zenronor.exe under programDataPath.
                    var shell = new WshShell();
                    IWshShortcut shortcut = shell.CreateShortcut(shortcutLocation);
                    shortcut.Description = "Zenronor";
                    shortcut.TargetPath = configuration.programDataPath + @"\Zenronor.exe";
                    shortcut.Save();
                } else
                {
                    if (!System.IO.File.Exists(shortcutLocation)) return;
                    System.IO.File.Delete(shortcutLocation);
                }
            }
        }

        private void TransitionTo(FrameworkElement element)
        {
            ContentMenu.Content = element;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Hides and disposes the tray icon so it does not stay in the notification area after
            // exit; the null check turns a second Closing into a no-op.
            if (trayIcon != null)
            {
                trayIcon.Visibility = Visibility.Hidden;
                trayIcon.Dispose();
                trayIcon = null;
            }
        }

        private void BringToForeground()
        {
            // Restores a minimized window, leaves a maximized or normal one as it is, then
            // activates it.
            Dispatcher.Invoke(() => { 
                WindowState =
                WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
                Activate();
            });
        }

        private void OpenSettingsMenuItem_Click(object sender, EventArgs e)
        {
            BringToForeground();
            FrameworkElement currentMenu = ContentMenu.Content as FrameworkElement;
            // Opening Settings while it is already shown does nothing. Otherwise the current view
            // is captured so that leaving Settings returns to it.
            if (currentMenu is Settings) return;
            // Uses the overview's settings object once the overview exists, and main's before
            // then.
            Settings settings = new Settings(overview?.settingsManagement ?? main.settingsManagement);
            TransitionTo(settings);
            settings.leaveSettings += () => TransitionTo(currentMenu);
        }

        private void ExitAppMenuItem_Click(object sender, EventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void TrayIconBalloonClicked(object sender, RoutedEventArgs e)
        {
            BringToForeground();
            lastTooltipAction();
        }

        private bool ApplicationIsActivated()
        {
            var activatedHandle = NativeMethods.GetForegroundWindow();
            if (activatedHandle == IntPtr.Zero)
            {
                return false;
                // No window is currently activated
            }
            var procId = Process.GetCurrentProcess().Id;
            int activeProcId;
            // Compares the foreground window's owning process id with this process's id, so any
            // window of this application counts as active.
            NativeMethods.GetWindowThreadProcessId(activatedHandle, out activeProcId);
            return activeProcId == procId;
        }
    }
}
