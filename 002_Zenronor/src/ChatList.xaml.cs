/*
 * Shows the user's friends and groups as one list and offers a search for new friends.
 * ChatListBase (@base) holds the data and raises events from the connection; each event rebuilds
 * the whole list on the UI thread through Redraw. Order, highlighting and every action are
 * delegated to a ChatHandlers object supplied by the owner. MarkAsRead and SwitchMarkedChat change
 * existing entries in place, without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Zenronor
{
    /// <summary>
    /// Friends and groups, most recent activity first, and a search for new friends. Switching
    /// chats and the actions of each entry's context menu go to the ChatHandlers.
    /// </summary>
    public partial class ChatList : UserControl
    {
        /// <summary>
        /// Implemented by the owner of the list; Redraw calls IsActive and LastActivity for each
        /// entry, and the menu items and row clicks call the other members.
        /// </summary>
        public abstract class ChatHandlers
        {
            public abstract void InitiateCall(ChatObject chatObject);
            public abstract bool IsActive(ChatObject chatObject);
            public abstract DateTimeOffset LastActivity(ChatObject chatObject);
            public abstract void LeaveGroup(Group group);
            public abstract void ShowGroupManagement(Group group);
            public abstract void ShowGroupSettings(Group group);
            public abstract void SwitchChat(ChatObject chatObject);
        }

        /// <summary>
        /// Public so that the owner can reach the friends, groups and requests held by the base.
        /// </summary>
        public ChatListBase @base = new ChatListBase();
        private ChatHandlers handlers;
        private User ownUser;

        /// <summary>
        /// OfType skips any child of ChatStack that is not an entry.
        /// </summary>
        private IEnumerable<ChatObjectListEntryControl> Entries => ChatStack.Children.OfType<ChatObjectListEntryControl>();

        public ChatList(User ownUser, ChatHandlers handlers)
        {
            InitializeComponent();
            this.ownUser = ownUser;
            this.handlers = handlers;
            // The events come from the connection, so the list is redrawn on the UI thread.
            @base.OnUpdate += (friends, groups) => Dispatcher.Invoke(Redraw);
            @base.OnStatusChange += user => Dispatcher.Invoke(Redraw);
            @base.OnNewMessage += message => Dispatcher.Invoke(Redraw);
        }

        /// <summary>
        /// Dispatcher.Invoke lets this be called from any thread. Entries are matched by reference,
        /// so only the same ChatObject instance is updated.
        /// </summary>
        public void MarkAsRead(ChatObject chatObject)
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var entry in Entries.Where(entry => entry.chatObject == chatObject))
                    entry.UpdateRead();
            });
        }

        /// <summary>
        /// Marks the chosen entry active and every other entry inactive, so only one entry stays
        /// highlighted.
        /// </summary>
        public void SwitchMarkedChat(ChatObject chatObject)
        {
            Dispatcher.Invoke(() =>
            {
                foreach (var entry in Entries)
                    entry.SetActive(entry.chatObject == chatObject);
            });
        }

        /// <summary>
        /// Rebuilds every entry, so each context menu fits the current state (e.g. admin rights).
        /// </summary>
        private void Redraw()
        {
            ChatStack.Children.Clear();
            // Descending on the bool puts pinned chats (true) first; within each block, the chat
            // with the latest activity comes first. Friends and groups are merged into a single
            // list before sorting.
            foreach (ChatObject chatObject in @base.friends.Values.Cast<ChatObject>().Concat(@base.groups.Values).OrderByDescending(chat => chat.pinned).ThenByDescending(handlers.LastActivity))
            {
                var entry = new ChatObjectListEntryControl(chatObject, handlers.IsActive(chatObject));
                // Each pass of foreach has its own chatObject, so every handler switches to its
                // own chat.
                entry.MouseLeftButtonUp += (sender, e) => handlers.SwitchChat(chatObject);

                var menu = new ContextMenu();
                // The Zenronor system chat gets no actions.
                if (chatObject != Main.ZenronorUser)
                    AddMenuItem(menu, "Call", () => handlers.InitiateCall(chatObject));
                if (chatObject is Group group)
                {
                    if (group.Admin)
                        AddMenuItem(menu, "Manage group", () => handlers.ShowGroupManagement(group));
                    AddMenuItem(menu, "Group settings", () => handlers.ShowGroupSettings(group));
                    AddMenuItem(menu, "Leave group", () => handlers.LeaveGroup(group));
                }
                else if (chatObject != Main.ZenronorUser)
                {
                    // Any chat that is not a group and not the system chat is cast to User here.
                    AddMenuItem(menu, "Remove friend", () => @base.RemoveFriend((User)chatObject));
                }
                // The system chat ends with an empty menu, and it is left without one instead of
                // opening a blank popup.
                if (menu.Items.Count > 0)
                    entry.ContextMenu = menu;
                ChatStack.Children.Add(entry);
            }
        }

        /// <summary>
        /// Wraps an action in a menu item so that the call sites above stay one line each.
        /// </summary>
        private static void AddMenuItem(ContextMenu menu, string header, Action action)
        {
            var item = new MenuItem() { Header = header };
            item.Click += (sender, e) => action();
            menu.Items.Add(item);
        }

        /// <summary>
        /// async void because it is an event handler. Old results are cleared before the await, so
        /// results from an earlier search never stay beside new ones.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchResultStack.Children.Clear();
            foreach (var info in await @base.Search(SearchTextBox.Text))
            {
                // Neither the own user nor a friend is offered a request.
                if (info.id == ownUser.Id || @base.friends.ContainsKey(info.id)) continue;

                // Each result row has its own request button docked on the right, with the name
                // filling the rest of the row.
                var row = new DockPanel() { Margin = new Thickness(5, 0, 5, 5) };
                var request = new Button() { Content = "Add friend", Margin = new Thickness(5, 0, 0, 0) };
                DockPanel.SetDock(request, Dock.Right);
                request.Click += (btn, args) =>
                {
                    @base.RequestFriend(info);
                    // The row is removed once the request is sent, so the same request cannot be
                    // sent twice from it.
                    SearchResultStack.Children.Remove(row);
                };
                row.Children.Add(request);
                row.Children.Add(new TextBlock() { Text = info.name });
                SearchResultStack.Children.Add(row);
            }
        }

        /// <summary>
        /// Enter runs the same search as the button.
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                SearchButton_Click(SearchButton, new RoutedEventArgs());
        }
    }
}
