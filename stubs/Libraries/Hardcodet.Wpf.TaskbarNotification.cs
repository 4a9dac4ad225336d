// Stand-in for the Hardcodet.Wpf.TaskbarNotification library: a tray icon for WPF programs with a
// tooltip, a WPF context menu on right click and balloon tips. Windows Forms' NotifyIcon does the work.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None
    }

    public class TaskbarIcon : IDisposable
    {
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon { Visible = true };

        public event RoutedEventHandler TrayBalloonTipClicked;

        public TaskbarIcon()
        {
            notifyIcon.BalloonTipClicked += (sender, e) => TrayBalloonTipClicked?.Invoke(this, new RoutedEventArgs());
            notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                {
                    ContextMenu.Placement = PlacementMode.MousePoint;
                    ContextMenu.IsOpen = true;
                }
            };
        }

        public System.Drawing.Icon Icon
        {
            get => notifyIcon.Icon;
            set => notifyIcon.Icon = value;
        }

        public string ToolTip
        {
            get => notifyIcon.Text;
            set => notifyIcon.Text = value;
        }

        public ContextMenu ContextMenu { get; set; }

        public Visibility Visibility
        {
            get => notifyIcon.Visible ? Visibility.Visible : Visibility.Hidden;
            set => notifyIcon.Visible = value == Visibility.Visible;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            // Windows Forms refuses an empty balloon text; the tray library shows the balloon anyway.
            notifyIcon.ShowBalloonTip(5000, title, string.IsNullOrEmpty(message) ? " " : message, (Forms.ToolTipIcon)icon);
        }

        public void Dispose()
        {
            notifyIcon.Dispose();
        }
    }
}
