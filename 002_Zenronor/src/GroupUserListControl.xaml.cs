/*
 * Builds one row of a group's member list: the member's name in the colour GetBrush picks for that
 * user, and an admin icon for admins.
 */
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Controls;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for GroupUserListControl.xaml
    /// </summary>
    public partial class GroupUserListControl : UserControl
    {
        public User user;
        public bool Admin;

        public GroupUserListControl(User groupMember, bool admin)
        {
            InitializeComponent();
            user = groupMember;
            Admin = admin;
            NameBlock.Text = user.Name;
            NameBlock.Foreground = ChatObjectListEntryControl.GetBrush(user);
            // There is no else branch, so for non-admins the icon keeps whatever visibility the
            // XAML gives it.
            if (admin)
                AdminImage.Visibility = System.Windows.Visibility.Visible;
        }
    }
}
