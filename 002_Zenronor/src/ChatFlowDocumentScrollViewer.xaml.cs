/*
 * A FlowDocumentScrollViewer subclass that exposes its inner ScrollViewer, passes scroll changes
 * on through a public event, and makes Copy put a hyperlink's absolute URI on the clipboard while
 * that link's context menu is open. Static class handlers record which Hyperlink opened a context
 * menu and clear the record when any context menu closes. The per-instance command handlers read
 * that shared static field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace Zenronor {
    /// <summary>
    /// Interaction logic for ChatFlowDocumentScrollViewer.xaml
    /// </summary>
    public partial class ChatFlowDocumentScrollViewer : FlowDocumentScrollViewer {

        /// <summary>
        /// The inner viewer is found by searching the visual tree on first read. A null result is
        /// not kept, so later reads search again until the template has produced one.
        /// </summary>
        public ScrollViewer ScrollViewer { get => scrollViewer ?? (scrollViewer = findScrollViewer(this)); }
#pragma warning disable 0169
        private ScrollViewer scrollViewer;
#pragma warning restore 0169

        public delegate void ScrollChangedEvent(object sender, ScrollChangedEventArgs e);
        public event ScrollChangedEvent scrollChanged;

        public static Hyperlink ContextMenuHyperlink;
        private static bool isInitialized = false;
        /// <summary>
        /// Class handlers apply to every Hyperlink and ContextMenu in the process, so the flag
        /// limits registration to one time even though each constructor calls this.
        /// </summary>
        public static void Initialize() {
            if (!isInitialized) {
                isInitialized = true;
                EventManager.RegisterClassHandler(typeof(Hyperlink), ContextMenuService.ContextMenuOpeningEvent, new ContextMenuEventHandler(
                    (sender, args) => ContextMenuHyperlink = sender as Hyperlink
                ));
                EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.ClosedEvent, new RoutedEventHandler(
                    (sender, args) => ContextMenuHyperlink = null
                ));
            }
        }
        /// <summary>
        /// Depth-first search that checks the visual itself, then its children from last to first,
        /// and returns the first ScrollViewer found, or null.
        /// </summary>
        private static ScrollViewer findScrollViewer(Visual visual) {
            ScrollViewer vis = visual as ScrollViewer;
            if (vis != null) return vis;
            var count = VisualTreeHelper.GetChildrenCount(visual);
            while(--count >= 0) {
                var child = VisualTreeHelper.GetChild(visual, count) as Visual;
                if (child != null) {
                    vis = findScrollViewer(child);
                    if (vis != null)
                        return vis;
                }
            }
            return null;
        }

        public ChatFlowDocumentScrollViewer() {
            Initialize();
            InitializeComponent();
            // The preview handlers take over Copy only while a hyperlink's context menu is open.
            // Otherwise the command falls through to normal selection copying.
            CommandManager.AddPreviewCanExecuteHandler(this, (sender, e) => {
                if (e.Command == ApplicationCommands.Copy && ContextMenuHyperlink != null) {
                    e.CanExecute = true;
                    e.Handled = true;
                }
            });

            CommandManager.AddPreviewExecutedHandler(this, (sender, e) => {
                if (e.Command == ApplicationCommands.Copy && ContextMenuHyperlink != null) {
                    Clipboard.SetText(ContextMenuHyperlink.NavigateUri.AbsoluteUri);
                    e.Handled = true;
                }
            });
        }

        private void FlowDocumentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            scrollChanged?.Invoke(sender, e);
        }
    }
}
