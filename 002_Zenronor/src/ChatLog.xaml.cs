/*
 * Displays chat history by keeping one ChatFlowDocumentScrollViewer per chat object, creating it
 * on first display and stacking all of them in the same panel with the active one raised by
 * z-index. The nested ChatLogHandlers class bridges ChatLogBase to this control: it creates entry
 * controls and appends, prepends or updates them, running each call on the UI thread through
 * Dispatcher.Invoke. Each message goes into the document of the chat it belongs to, with a date
 * row inserted where the day changes. Scroll handlers keep the view pinned to the bottom and
 * request older messages when the user scrolls to the top, and a settings change refreshes every
 * cached entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Zenronor {
    /// <summary>
    /// Interaction logic for ChatLog.xaml
    /// </summary>
    public partial class ChatLog : UserControl {
        /// <summary>
        /// Handler object that the chat logic calls into, and through which it reaches this
        /// control.
        /// </summary>
        public ChatLogHandlers @base;

        private User OwnUser { get => SettingsManagement.user; }

        /// <summary>
        /// Per-chat viewer cache, filled lazily by UpdateDisplayedChat and replaced wholesale by
        /// RedrawAllChats.
        /// </summary>
        private Dictionary<ChatObject, ChatFlowDocumentScrollViewer> LogScrollViewers = new Dictionary<ChatObject, ChatFlowDocumentScrollViewer>();

        private SettingsManagement SettingsManagement;

        public class ChatLogHandlers : ChatLogBase<ChatLogControl.ChatEntryHandlers> {

            public ChatLog chat;
            public ChatLogHandlers(ChatLog chat) {
                this.chat = chat;
            }

            /// <summary>
            /// Dispatcher.Invoke is synchronous, so the control is built on the UI thread and the
            /// caller, possibly a background thread, gets its handler object back directly.
            /// </summary>
            public override ChatLogControl.ChatEntryHandlers newChatEntry(Message message, ChatEntryBase.AuthorType authorType) =>
                chat.Dispatcher.Invoke(() =>
                    new ChatLogControl(chat.SettingsManagement.Setting, message, authorType)
                ).@base;

            public override void AppendMessage(ChatLogControl.ChatEntryHandlers chatEntry) =>
                chat.Dispatcher.Invoke(() => {
                    chat.AddMessage(chatEntry.Control);
                });

            public override void PrependMessage(ChatLogControl.ChatEntryHandlers chatEntry) =>
                chat.Dispatcher.Invoke(() =>
                    chat.PrependMessage(chatEntry.Control)
                );

            public override void UpdateMessage(Message message, bool UpdateText = false, bool RemoveButtons = false) =>
                chat.Dispatcher.Invoke(() => {
                    var messageControl = chat.GetMessageControl(message);
                    if (messageControl != null) {
                        // A message id of 0 removes the entry from the currently displayed
                        // document instead of updating it.
                        if(message.MessageId == 0) {
                            chat.ChatMessagesScrollViewer.Document.Blocks.Remove(messageControl);
                            return;
                        }
                        if (UpdateText)
                            messageControl.UpdateMessageText();
                        if(RemoveButtons)
                            messageControl.@base.RemoveButtons();
                        messageControl.UpdateMessageReceived();
                        // Scrolling to the last block is skipped only for encrypted binaries that
                        // download automatically. Every other update lays out first so the last
                        // block has a position to bring into view.
                        if (!(message.Metadata is Messagedata.EncryptedBinaryContent encryptedBinary) || !encryptedBinary.AutomaticDownload) {
                            chat.UpdateLayout();
                            chat.ChatMessagesScrollViewer.Document.Blocks.LastBlock?.BringIntoView();
                        }
                    }
                });
        }

        public ChatLog(SettingsManagement settingsManagement) {
            this.SettingsManagement = settingsManagement;
            InitializeComponent();
            @base = new ChatLogHandlers(this);

            settingsManagement.updatedSettings += HandleSettingsUpdate;
        }

        private void HandleSettingsUpdate(Setting old) {
            if(ChatLogControl.needsUpdate(old, SettingsManagement.Setting)) {
                Dispatcher.Invoke(() => {
                    foreach(var chat in LogScrollViewers.Values) {
                        // The blocks are copied to an array first, so the loop walks a fixed
                        // snapshot rather than the live block collection while each control is
                        // updated.
                        var blocks = new Block[chat.Document.Blocks.Count];
                        chat.Document.Blocks.CopyTo(blocks, 0);
                        foreach (var block in blocks) {
                            if(block is ChatLogControl chatLog) {
                                chatLog.setting = this.SettingsManagement.Setting;
                                chatLog.UpdateMessageReceived();
                            }
                        }
                    }
                });
            }
        }

        public void SwitchToChat(ChatObject chatObject) {
            @base.ActiveChat = chatObject;
            Dispatcher.Invoke(UpdateDisplayedChat);
        }

        /// <summary>
        /// Callers run this on the UI thread, as SwitchToChat and RedrawAllChats do.
        /// </summary>
        public void UpdateDisplayedChat() {
            var chatObject = @base.ActiveChat;
            var oldScrollViewer = this.ChatMessagesScrollViewer;
            var container = (Panel) this.ChatMessagesScrollViewer.Parent;

            // A cached viewer is reused with its document intact. A new one is created, cached,
            // added to the panel and filled with the whole history.
            if (LogScrollViewers.TryGetValue(@base.ActiveChat, out ChatFlowDocumentScrollViewer newScrollViewer)) {
                this.ChatMessagesScrollViewer = newScrollViewer;
            } else {
                newScrollViewer = new ChatFlowDocumentScrollViewer();
                newScrollViewer.scrollChanged += ChatFlowDocumentScrollViewer_ScrollChanged;
                LogScrollViewers[chatObject] = newScrollViewer;
                this.ChatMessagesScrollViewer = newScrollViewer;
                container.Children.Add(this.ChatMessagesScrollViewer);
                // populate logs
                var chatEntries = @base.GetChatEntries(chatObject, Int32.MaxValue);
                foreach (var chatEntry in chatEntries) {
                    // Passing false skips per-message layout and scrolling. A single layout and
                    // ScrollToBottom follow after all entries are added.
                    AddMessageToDocument(newScrollViewer.Document, chatEntry.Control, chatEntry.Message, false);
                }
                newScrollViewer.UpdateLayout();
                newScrollViewer.ScrollViewer?.ScrollToBottom();

                //keep the distance to the bottom whenever the size changes
                newScrollViewer.SizeChanged += (sender, args) => {
                    // This keeps the distance to the bottom fixed. For example, with offset 300
                    // and the height shrinking from 500 to 400, the offset becomes 300 - 400 + 500
                    // = 400. At offset 0 the view stays at the top.
                    if(newScrollViewer.ScrollViewer.VerticalOffset != 0)
                        newScrollViewer.ScrollViewer.ScrollToVerticalOffset(newScrollViewer.ScrollViewer.VerticalOffset - args.NewSize.Height + args.PreviousSize.Height);
                };
                // The inner ScrollViewer comes from the template, so this handler is attached once
                // the control has loaded.
                newScrollViewer.Loaded += (_sender, _args) => {
                    newScrollViewer.ScrollViewer.ScrollChanged += (sender, args) => {
                        //scroll down if bottom after new message comes in
                        if (args.ExtentHeight - args.VerticalOffset - args.ViewportHeight - args.ExtentHeightChange < 1) {
                            newScrollViewer.ScrollViewer.ScrollToVerticalOffset(newScrollViewer.ScrollViewer.VerticalOffset + args.ExtentHeightChange);
                        }
                    };
                };
            }
            // The previous viewer stays in the panel underneath. Only z-order decides which one is
            // visible.
            Panel.SetZIndex(oldScrollViewer, 0);
            Panel.SetZIndex(this.ChatMessagesScrollViewer, 1);
            // For groups the member list is rebuilt with the own user first, flagged by
            // group.Admin, followed by each member flagged by membership in Admins. For other
            // chats the list collapses to zero height.
            if (chatObject is Group group) {
                GroupUserListContainerStack.MaxHeight = double.MaxValue;
                GroupUserListStack.Children.Clear();
                GroupUserListStack.Children.Add(new GroupUserListControl(this.OwnUser, group.Admin));
                foreach(User user in group.Members) {
                    GroupUserListStack.Children.Add(new GroupUserListControl(user, group.Admins.Contains(user)));
                }
            } else {
                GroupUserListContainerStack.MaxHeight = 0;
            }
            @base.MarkAllMessagesRead(chatObject);
        }

        public void ChatFlowDocumentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e){
            // Older history is requested only when an upward scroll reaches offset 0.
            if (e.VerticalChange < 0 && e.VerticalOffset == 0)
                @base.OldMessageLoadRequester();
        }

        public void PrependMessage(ChatLogControl msgControl) {
            Message message = msgControl.Message;
            // If the own user received the message, it belongs to the chat with its sender;
            // otherwise it belongs to the receiver's chat. This assumes a viewer for that chat
            // exists, since the indexer throws otherwise.
            ChatObject chatObject = message.Receiver == OwnUser ? message.Sender : message.Receiver;
            var doc = LogScrollViewers[chatObject].Document;
            var topRow = doc.Blocks.FirstBlock as ChatLogDateControl;
            // If the top row is not a date row for this message's local day, a new date row goes
            // on top. The message is then placed directly after whatever row is first.
            if (topRow == null || topRow.Date.Date != message.Timestamp.LocalDateTime.Date) {
                doc.Blocks.InsertBefore(doc.Blocks.FirstBlock, new ChatLogDateControl(message.Timestamp.LocalDateTime));
            }
            doc.Blocks.InsertAfter(doc.Blocks.FirstBlock, msgControl);
        }

        public void AddMessage(ChatLogControl msgControl, bool scroll = true) => AddMessage(msgControl, msgControl.Message, scroll);

        private void AddMessage(Block block, Message message, bool scroll) {
            ChatObject chatObject = (message.Receiver == OwnUser) ? message.Sender : message.Receiver;
            // Messages for chats that have never been displayed are not added here. They are
            // loaded through GetChatEntries when that chat is first shown.
            if (LogScrollViewers.ContainsKey(chatObject)) {
                var doc = LogScrollViewers[chatObject].Document;
                AddMessageToDocument(doc, block, message, scroll);
            }
        }

        private void AddMessageToDocument(FlowDocument document, Block block, Message message, bool scroll) {
            var lastRow = document.Blocks.LastBlock as ChatLogControl;
            // A date row is added when the document is empty, when the last block is not a message
            // entry, or when the last message's local date differs from this one.
            if (lastRow == null || lastRow.Message.Timestamp.LocalDateTime.Date != message.Timestamp.LocalDateTime.Date) {
                document.Blocks.Add(new ChatLogDateControl(message.Timestamp.LocalDateTime));
            }
            document.Blocks.Add(block);
            if (scroll) {
                this.ChatMessagesScrollViewer.UpdateLayout();
                block.BringIntoView();
            }
        }

        public ChatLogControl GetMessageControl(Message message) {
            ChatObject chatObject = message.Receiver == OwnUser ? message.Sender : message.Receiver;
            if (LogScrollViewers.ContainsKey(chatObject)) {
                var doc = LogScrollViewers[chatObject].Document;
                // Entries are matched by reference, not by id, so only the exact Message instance
                // held by a control is found.
                foreach (Block block in doc.Blocks) {
                    if (block is ChatLogControl logRow)
                        if (Object.ReferenceEquals(message, logRow.Message))
                            return logRow;
                }
            }
            return null;
        }

        public void UpdateMessageColors(Group group){
            if (!LogScrollViewers.ContainsKey(group)) return;

            foreach (Block block in LogScrollViewers[group].Document.Blocks) {
                if (block is ChatLogControl logRow)
                    logRow.UpdateMessageColors();
            }
        }

        public void RedrawAllChats() => Dispatcher.Invoke(() => {
            // Dropping the cache makes the active chat rebuild now. Other chats rebuild when next
            // shown. The dropped viewers leave the container once the new one is in place.
            var oldScrollViewers = LogScrollViewers.Values;
            LogScrollViewers = new Dictionary<ChatObject, ChatFlowDocumentScrollViewer>();
            UpdateDisplayedChat();
            var container = (Panel) this.ChatMessagesScrollViewer.Parent;
            foreach (var oldScrollViewer in oldScrollViewers)
                container.Children.Remove(oldScrollViewer);
        });

        /// <summary>
        /// Toggles the member list between hidden (MaxHeight 0) and unlimited height.
        /// </summary>
        private void GroupUserListToggleButton_Click(object sender, RoutedEventArgs e) => GroupUserListScrollViewer.MaxHeight = (GroupUserListScrollViewer.MaxHeight == 0) ? double.MaxValue : 0;
    }
}
