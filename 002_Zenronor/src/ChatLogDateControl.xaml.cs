/*
 * Shows a date as a block inside a flow document, keeping the DateTime for later checks.
 */
using System;
using System.Windows.Documents;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for ChatLogDateControl.xaml
    /// </summary>
    public partial class ChatLogDateControl : BlockUIContainer
    {
        public DateTime Date;

        public ChatLogDateControl(DateTime date)
        {
            InitializeComponent();
            Date = date;
            // Dots are literal and day and month are padded to two digits, so the label looks the
            // same under every culture.
            DateLabel.Content = date.ToString("dd.MM.yyyy");
        }
    }
}
