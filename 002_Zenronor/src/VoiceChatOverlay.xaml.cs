using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenronor
{
    /// <summary>
    /// A small always-on-top window listing the call's participants; it can be dragged anywhere.
    /// </summary>
    public partial class VoiceChatOverlay : Window
    {
        public VoiceChatOverlay()
        {
            InitializeComponent();
        }

        public void DrawLabels(IEnumerable<Call.Participant> participants)
        {
            LabelPanel.Children.Clear();
            foreach (Call.Participant participant in participants)
            {
                // Talking participants are shown in green, like in the call panel.
                LabelPanel.Children.Add(new TextBlock()
                {
                    Text = participant.user.Name,
                    Foreground = participant.Talking ? new SolidColorBrush(Color.FromRgb(33, 240, 33)) : Brushes.White
                });
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
