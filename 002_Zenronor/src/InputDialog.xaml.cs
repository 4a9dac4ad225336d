/*
 * Modal picker that lists the given chat objects in a combo box and reports the chosen one. Enter
 * or OK sets DialogResult to true and Escape sets it to false. The caller reads SelectedChatObject
 * after the dialog closes; it is null when nothing was chosen.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for InputDialog.xaml
    /// </summary>
    public partial class InputDialog : Window
    {
        public ChatObject SelectedChatObject
        {
            get { return (ChatObject)ResponseComboBox.SelectedItem; }
        }
        
        public InputDialog(IEnumerable<ChatObject> chatObjects)
        {
            InitializeComponent();
            foreach (var chatObject in chatObjects)
                ResponseComboBox.Items.Add(chatObject);
            ResponseComboBox.Focus();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // In WPF, setting DialogResult closes a window that was opened with ShowDialog.
            DialogResult = true;
        }

        private void ResponseComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter calls the OK handler, so the keyboard and the button close the dialog the same
            // way.
            if (e.Key == Key.Enter)
                OKButton_Click(OKButton, new RoutedEventArgs());
            else if (e.Key == Key.Escape)
                DialogResult = false;
        }
    }
}
