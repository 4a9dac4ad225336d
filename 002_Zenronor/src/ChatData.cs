/*
 * Keeps the per-chat message log in memory and passes changes on to chat views. ChatData stores
 * messages per ChatObject in a SortedDictionary keyed by message id. It tracks each chat's highest
 * id and highest read id, and raises MessageAdd, MessageUpdate and ReadChat. InternalChatBase is
 * the view side: Initialize attaches a view to a ChatData, subscribes it to those events and
 * registers it so IsChatting can see its ActiveChat. Every ChatData method maps a message to its
 * chat the same way: the sender when the receiver equals the own user, otherwise the receiver.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Zenronor
{

    public abstract class InternalChatBase
    {
        /// <summary>
        /// The chat this view shows; IsChatting compares it with incoming messages so they are
        /// marked read on arrival.
        /// </summary>
        public ChatObject ActiveChat;
        internal ChatData Data;

        public User OwnUser => Data.OwnUser;

        /// <summary>
        /// Registration in chatLogs is what lets ChatData.IsChatting see this view's ActiveChat;
        /// without it, messages to the open chat are not marked read when they arrive.
        /// </summary>
        internal void Initialize(ChatData data)
        {
            this.Data = data;
            data.MessageUpdate += this.UpdateMessage;
            data.MessageAdd += this.DisplayChatMessage;
            data.chatLogs.Add(this);
        }

        public System.DateTimeOffset lastActivity(ChatObject chatObject)
        {
            // Returns DateTimeOffset.MinValue while Data is unset, so sorting chats by activity
            // still works before Initialize.
            return Data?.LastActivity(chatObject) ?? DateTimeOffset.MinValue;
        }

        public void MarkMessageRead(Message message)
        {
            Data.MarkMessageRead(message);
        }

        /// <summary>
        /// Marking only the highest-id message is enough, because MarkMessageRead only ever raises
        /// MaxReadMsgId; e.g. ids 3, 7 and 9 move it to 9.
        /// </summary>
        public void MarkAllMessagesRead(ChatObject chatObject)
        {
            if (Data.chatLog.ContainsKey(chatObject))
            {
                Message newest = Data.chatLog[chatObject].Values.LastOrDefault();
                if (newest != null)
                {
                    Data.MarkMessageRead(newest);
                }
            }
        }

        internal abstract void DisplayChatMessage(Message message, bool prepend = false);
        public abstract void UpdateMessage(Message message, bool UpdateText, bool RemoveButtons);

    }

    internal class ChatData
    {
        /// <summary>
        /// Callbacks into the host for user actions; ChatLogBase binds entry buttons to these.
        /// </summary>
        abstract internal class EventHandlers
        {
            public abstract void LoadOldMessages(ChatObject chat, int numberOfMessages = 20);
            public abstract void HandleRequest(ChatEntryBase message, bool accepted);
            public abstract void HandleCallRequest(ChatEntryBase message, bool accepted);
            public abstract void HandleCallUserRemove(ChatEntryBase message, User user);
            public abstract void HandleDownloadStart(ChatEntryBase message);
            public abstract void HandleDownloadAbort(ChatEntryBase message);

            /// <summary>
            /// A group call is joined by accepting the call request, so the Join button reuses
            /// HandleCallRequest with accepted set to true.
            /// </summary>
            public void HandleGroupCallRequest (ChatEntryBase message)
            {
                HandleCallRequest(message, true);
            }
        }
        internal EventHandlers eventHandlers;
        public User OwnUser { get; internal set; }

        public event Action<Message, bool, bool> MessageUpdate;
        public event Action<Message, bool> MessageAdd;
        public event Action<ChatObject> ReadChat;

        public HashSet<InternalChatBase> chatLogs = new HashSet<InternalChatBase>();
        public ConcurrentDictionary<ChatObject, SortedDictionary<long, Message>> chatLog = new ConcurrentDictionary<ChatObject, SortedDictionary<long, Message>>();

        internal ChatData(EventHandlers eventHandlers, User ownUser)
        {
            this.eventHandlers = eventHandlers;
            this.OwnUser = ownUser;
        }

        /// <summary>
        /// Re-keys a message whose id changed under the chat's lock, e.g. old id 0 and new id 42
        /// moves the entry from key 0 to key 42. A new id of zero or less only removes the old
        /// entry. MessageUpdate is raised in every case, also when the id is unchanged.
        /// </summary>
        internal void UpdateMessage(long oldMessageId, Message message, bool UpdateText = false, bool RemoveButtons = false)
        {
            if (message.MessageId != oldMessageId)
            {
                ChatObject chatObject = message.Receiver == OwnUser ? message.Sender : message.Receiver;
                lock (chatLog[chatObject])
                {
                    if (message.MessageId > 0)
                        chatLog[chatObject][message.MessageId] = message;

                    chatLog[chatObject].Remove(oldMessageId);
                }
                if (chatObject.MaxMsgId < message.MessageId)
                    chatObject.MaxMsgId = message.MessageId;
            }

            MessageUpdate?.Invoke(message, UpdateText, RemoveButtons);
        }

        /// <summary>
        /// Creates the chat's log on first use, keeps MaxMsgId at the highest id seen, marks the
        /// message read when a view has that chat open, then raises MessageAdd; prepend is passed
        /// through for views that insert older messages at the top.
        /// </summary>
        internal void AddMessage(Message message, bool prepend = false)
        {
            ChatObject chatObject = message.Receiver == OwnUser ? message.Sender : message.Receiver;

            if (!chatLog.TryGetValue(chatObject, out SortedDictionary<long, Message> entries))
            {
                AddNewChatToLog(chatObject);
                entries = chatLog[chatObject];
            }

            // A duplicate id is logged and dropped, so listeners never get a second MessageAdd for
            // the same id. The log is locked as UpdateMessage and InitializeChatLog lock it.
            lock (entries)
            {
                if (entries.ContainsKey(message.MessageId))
                {
                    Main.Logger(Main.LogSeverity.WARN, $"Ignoring double AddMessage of the same message: for msg id {message.MessageId} from {message.Sender.Name} to {message.Receiver.Name} at:\n{Environment.StackTrace}");
                    return;
                }

                entries[message.MessageId] = message;
            }
            if (chatObject.MaxMsgId < message.MessageId)
                chatObject.MaxMsgId = message.MessageId;

            if (IsChatting(chatObject))
            {
                MarkMessageRead(message);
            }
            MessageAdd?.Invoke(message, prepend);
        }

        public void MarkMessageRead(Message message)
        {
            ChatObject chatObject = message.Receiver == OwnUser ? message.Sender : message.Receiver;

            // The read marker only moves forward; a message at or below MaxReadMsgId changes
            // nothing and raises no ReadChat.
            if (message.MessageId > chatObject.MaxReadMsgId)
            {
                chatObject.MaxReadMsgId = message.MessageId;
                ReadChat(chatObject);
            }

        }

        /// <summary>
        /// Returns false and keeps the existing log when the chat is already present, so callers
        /// can call it without checking first.
        /// </summary>
        internal bool AddNewChatToLog(ChatObject chatObject)
        {
            return chatLog.TryAdd(chatObject, new SortedDictionary<long, Message>());
        }

        /// <summary>
        /// Bulk-loads stored messages without raising MessageAdd or marking anything read; a
        /// repeated id overwrites the earlier message instead of being dropped as in AddMessage.
        /// </summary>
        public void InitializeChatLog(IEnumerable<(ChatObject chatObject, IEnumerable<Message> messages)> messageMap)
        {
            foreach ((ChatObject chatObject, IEnumerable<Message> messages) in messageMap)
            {
                AddNewChatToLog(chatObject);
                lock (chatLog[chatObject])
                {
                    foreach (Message message in messages)
                    {
                        chatLog[chatObject][message.MessageId] = message;
                        if (chatObject.MaxMsgId < message.MessageId)
                            chatObject.MaxMsgId = message.MessageId;
                    }
                }
            }
        }

        internal Message GetMessageByChatAndId(ChatObject targetChat, long id)
        {
            if (chatLog.ContainsKey(targetChat) && chatLog[targetChat].TryGetValue(id, out Message res))
            {
                return res;
            }
            else
            {
                return null;
            }
        }

        public bool IsChatting(ChatObject chatObject)
        {
            return chatLogs.Any(log => log.ActiveChat == chatObject);
        }

        public System.DateTimeOffset LastActivity(ChatObject chatObject)
        {
            if (chatLog.TryGetValue(chatObject, out SortedDictionary<long, Message> messages))
            {
                // SortedDictionary orders by id, so this is the timestamp of the highest-id
                // message; an empty log yields a default pair with a null Value and thus MinValue.
                return messages.LastOrDefault().Value?.Timestamp ?? DateTimeOffset.MinValue;
            }
            else
            {
                return DateTimeOffset.MinValue;
            }
        }

    }
}
