/*
 * A WPF user control that shows the changelog and, when its back button is clicked, raises an
 * event so the hosting window can leave this view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;

namespace Zenronor
{
    /// <summary>
    /// Interaction logic for Changelog.xaml
    /// </summary>
    public partial class Changelog : UserControl
    {

        public Changelog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A host must subscribe before the back button is clicked, because the click handler
        /// invokes this event without checking for null.
        /// </summary>
        public event Action leaveChangelog;
        private void ChangelogBackButton_Click(object sender, RoutedEventArgs e)
        {
            leaveChangelog();
        }



    }
}
