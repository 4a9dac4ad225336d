/*
 * Edits per-member message colours for one group, held in the GroupSetting passed to the
 * constructor. The member list shows Main.ZenronorUser first, then each group member. The first
 * entry is selected and its stored colour is loaded into the picker. Choosing a member loads that
 * member's colour string through GetMessageColor. The set button stores the picker's colour for
 * the selected member through SetMessageColor. The back button hands the same settings object to
 * leaveGroupSettings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for GroupSettings.xaml
    /// </summary>
    public partial class GroupSettings : UserControl
    {
        private Group Group;
        private GroupSetting Settings;

        public GroupSettings(GroupSetting settings, Group group)
        {
            InitializeComponent();
            this.Group = group;
            this.Settings = settings;
            // sets settings tab title equal to group name
            GroupNameLabel.Content = this.Group.Name;

            // adds users to color combo-box for that group
            GroupMemberColorComboBox.Items.Add(Main.ZenronorUser);
            foreach (User u in group.Members)
            {
                GroupMemberColorComboBox.Items.Add(u);
            }
            GroupMemberColorComboBox.SelectedIndex = 0;
            // Called directly with default arguments, so the picker shows the first entry's colour
            // when the control opens.
            GroupMemberColorComboBox_SelectionChanged();
        }

        public event Action<GroupSetting> leaveGroupSettings;

        private void SetColorForMemberButton_Click(object sender, RoutedEventArgs e)
        {
            // Color.ToString yields a hex form such as "#FFFF0000" for opaque red, which
            // ColorConverter.ConvertFromString reads back when the colour is loaded.
            string color = ColorPicker.Color.ToString();
            Settings.SetMessageColor((User) GroupMemberColorComboBox.SelectedItem, color);
        }

        private void GroupMemberColorComboBox_SelectionChanged(object sender = null, SelectionChangedEventArgs e = null)
        {
            // Returns without changing the picker when nothing is selected or the item is not a
            // User.
            if (!(GroupMemberColorComboBox.SelectedItem is User user))
            {
                return;
            }

            string color = Settings.GetMessageColor(user);
            ColorPicker.Brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)).GetCurrentValueAsFrozen() as SolidColorBrush;
        }

        private void GroupSettingsBackButton_Click(object sender, RoutedEventArgs e)
        {
            leaveGroupSettings(Settings);
        }
    }
}
