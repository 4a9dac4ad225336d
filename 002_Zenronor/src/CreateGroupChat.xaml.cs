/*
 * Collects a name for a new group chat and reports it to the host through events. Confirming by
 * button or Enter raises createGroupChat with the typed name and then leaveGroupChatCreation. The
 * back button raises only leaveGroupChatCreation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for CreateGroupChat.xaml
    /// </summary>
    public partial class CreateGroupChat : UserControl
    {

        public CreateGroupChat()
        {
            InitializeComponent();
        }

        public event Action leaveGroupChatCreation;
        public event Action<string> createGroupChat;

        private void CreateNewGroupChatButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only names are ignored, so no event fires and the view stays
            // open.
            if (string.IsNullOrWhiteSpace(NewGroupChatNameBox.Text))
            {
                return;
            }
            string groupName = NewGroupChatNameBox.Text;
            // The box is cleared before the events fire, so it is empty if the control is shown
            // again.
            NewGroupChatNameBox.Text = "";
            createGroupChat(groupName);
            leaveGroupChatCreation();
        }

        private void CreateGroupBackButton_Click(object sender, RoutedEventArgs e)
        {
            leaveGroupChatCreation();
        }

        private void NewGroupChatNameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key handled keeps Enter from being processed further by other
                // handlers.
                e.Handled = true;
                CreateNewGroupChatButton_Click(sender, e);
            }
        }
    }
}
