/*
 * Shows the admin controls for one group and hands each admin action to GroupManagement. The
 * constructor fills four combo boxes once: friends who can be invited, members who can be kicked,
 * members who can be promoted and admins who can be demoted. Each list's combo box and button are
 * disabled when the list is empty; otherwise the first entry is selected. Each action button sends
 * the selected user to the matching GroupManagement method and then raises leaveGroupManagement.
 * Deleting the group takes two steps, through a confirmation panel, and only a confirmed deletion
 * raises the event with true.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Zenronor
{
    /// <summary>
    /// Interaktionslogik für AdminGroup.xaml
    /// </summary>
    public partial class AdminGroup : UserControl
    {
        /// <summary>
        /// The argument is true only after a confirmed group deletion; every other exit passes
        /// false.
        /// </summary>
        public delegate void Leave(bool SwitchToZenronor = false);
        public event Leave leaveGroupManagement;
        /// <summary>
        /// Set once in the constructor, so every action targets the same group and manager.
        /// </summary>
        Group Group;
        GroupManagement Management;
        public AdminGroup(GroupManagement management, Group group, User ownUser, IEnumerable<ChatObject> friends)
        {
            InitializeComponent();
            Group = group;
            Management = management;
            GroupNameLabel.Content = Group.Name;

            // Each friend is cast to User, so any entry in friends that is not a User throws
            // InvalidCastException here.
            InviteUserToGroupComboBox.Items.Clear();
            foreach (var friend in friends)
            {
                var user = (User)friend;
                // Main.ZenronorUser and existing members are never offered for invitation.
                if (user == Main.ZenronorUser) continue;
                if (Group.Members.Contains(user)) continue;
                InviteUserToGroupComboBox.Items.Add(user);
            }
            // Disabling an empty list and selecting index 0 otherwise means a click handler always
            // finds a selected item to cast.
            if(InviteUserToGroupComboBox.Items.Count==0)
            {
                InviteUserToGroupComboBox.IsEnabled = false;
                InviteUserToGroupButton.IsEnabled = false;
            } else
            {
                InviteUserToGroupComboBox.IsEnabled = true;
                InviteUserToGroupButton.IsEnabled = true;
                InviteUserToGroupComboBox.SelectedIndex = 0;
            }


            KickUserFromGroupComboBox.Items.Clear();
            foreach(var user in Group.Members)
            {
                // The signed-in user can't kick themselves, so a group of only that user disables
                // kicking.
                if (user == ownUser) continue;
                KickUserFromGroupComboBox.Items.Add(user);
            }
            if (KickUserFromGroupComboBox.Items.Count == 0)
            {
                KickUserFromGroupComboBox.IsEnabled = false;
                KickUserFromGroupButton.IsEnabled = false;
            }
            else
            {
                KickUserFromGroupComboBox.IsEnabled = true;
                KickUserFromGroupButton.IsEnabled = true;
                KickUserFromGroupComboBox.SelectedIndex = 0;
            }

            PromoteUserComboBox.Items.Clear();
            foreach (var user in Group.Members)
            {
                // Members who are already admins are skipped, for example members {A, B, C} with
                // admins {A} offers B and C.
                if (Group.Admins.Contains(user)) continue;
                PromoteUserComboBox.Items.Add(user);
            }
            if (PromoteUserComboBox.Items.Count == 0)
            {
                PromoteUserComboBox.IsEnabled = false;
                PromoteUserButton.IsEnabled = false;
            }
            else
            {
                PromoteUserComboBox.IsEnabled = true;
                PromoteUserButton.IsEnabled = true;
                PromoteUserComboBox.SelectedIndex = 0;
            }

            DemoteUserComboBox.Items.Clear();
            foreach (var user in Group.Admins)
            {
                // The signed-in admin is left out, so they can't demote themselves.
                if (user == ownUser) continue;
                DemoteUserComboBox.Items.Add(user);
            }
            if (DemoteUserComboBox.Items.Count == 0)
            {
                DemoteUserComboBox.IsEnabled = false;
                DemoteUserButton.IsEnabled = false;
            }
            else
            {
                DemoteUserComboBox.IsEnabled = true;
                DemoteUserButton.IsEnabled = true;
                DemoteUserComboBox.SelectedIndex = 0;
            }
        }

        private void InviteUserToGroupButton_Click(object sender, RoutedEventArgs e)
        {
            var user = (User)InviteUserToGroupComboBox.SelectedItem;
            Management.InviteUserToGroup(Group, user);
            // The combo boxes are filled only in the constructor and are not refreshed here; a
            // handler must be attached to the event before any button is clicked.
            leaveGroupManagement(false);
        }

        private void KickUserFromGroupButton_Click(object sender, RoutedEventArgs e)
        {
            var user = (User)KickUserFromGroupComboBox.SelectedItem;
            Management.KickUserFromGroup(Group, user);
            leaveGroupManagement(false);
        }

        private void PromoteUserButton_Click(object sender, RoutedEventArgs e)
        {
            var user = (User)PromoteUserComboBox.SelectedItem;
            Management.PromoteUser(Group, user);
            leaveGroupManagement(false);
        }

        private void DemoteUserButton_Click(object sender, RoutedEventArgs e)
        {
            var user = (User)DemoteUserComboBox.SelectedItem;
            Management.DemoteUser(Group, user);
            leaveGroupManagement(false);
        }

        private void DeleteGroupButton_Click(object sender, RoutedEventArgs e)
        {
            // The delete button only swaps panels; nothing is deleted until the confirm button is
            // clicked.
            ManagementButtonStackPanel.Visibility = Visibility.Collapsed;
            DeleteGroupConfirmationStackPanel.Visibility = Visibility.Visible;
        }

        private void CancelGroupDeletionButton_Click(object sender, RoutedEventArgs e)
        {
            ManagementButtonStackPanel.Visibility = Visibility.Visible;
            DeleteGroupConfirmationStackPanel.Visibility = Visibility.Collapsed;
        }

        private void ConfirmGroupDeletionButton_Click(object sender, RoutedEventArgs e)
        {
            // The panels are reset before deleting, so the control is back in its normal state if
            // it is shown again.
            ManagementButtonStackPanel.Visibility = Visibility.Visible;
            DeleteGroupConfirmationStackPanel.Visibility = Visibility.Collapsed;
            Management.DeleteGroup(Group);
            leaveGroupManagement(true);
        }

        private void ManageGroupBackButton_Click(object sender, RoutedEventArgs e)
        {
            leaveGroupManagement(false);
        }
    }
}
