using System.Collections.Concurrent;
using Zenronor.BackendHandler;
using Zenronor.Connection;
using Zenronor.MessageData;
using Zenronor.Protocol;

namespace Zenronor.FrontendHandler;

public static class ChatHandler
{
    public static readonly Dictionary<Contact, MessageHandler> chats = new();
    public static Contact activeChat = User.CurrentUser;
    public static Dictionary<Contact, List<Message>> loadedHistory = new();
    public static Dictionary<Contact, long> lowestLoadedChatMsgId = new();
    private static bool activelyLoadingHistory = false;
    public static ConcurrentDictionary<long, Message> unsentMessages = new();
    public static ConcurrentDictionary<long, long> unsentMessageCount = new();
    public static bool InChat = false;

    public static void ResetChat()
    {
        activeChat = User.CurrentUser;
        loadedHistory.Clear();
        chats.Clear();
    }

    public static void SwitchChat(Contact chat, bool softEnter = false)
    {
        var previousChat = activeChat;
        activeChat = chat;

        // activeChat is updated even on an early return. A soft enter of the current chat still
        // passes this check because InChat stays false.
        if (previousChat == chat && InChat) return;

        ContactListHandler.SetActiveChat(activeChat, softEnter);
        if (!softEnter) InChat = true;

        // The unread count is cleared before marking read. MarkMessagesRead requires an existing
        // MessageHandler, so AddChat must have run for this contact.
        ContactListHandler.SetReadMessages(chat, 0);
        MarkMessagesRead(chat);

        //save last open chat
        if (Settings.ActiveSettings.OpenLastChat != null)
        {
            Settings.ActiveSettings.OpenLastChat = activeChat.Id;
            Settings.Save(Settings.ActiveSettings);
        }

        App.SetTitle($"Zenronor - {activeChat.Name}");
    }

    public static void AddChat(Contact chat)
    {
        if (chats.ContainsKey(chat))
            return;

        var chatHandler = new MessageHandler(chat);
        chats.Add(chat,chatHandler);

        if (loadedHistory.TryGetValue(chat, out var history))
        {
            foreach (var message in history)
            {
                chatHandler.AddMessage(message);
            }
        }
    }

    public static async Task AddMessage(Message message)
    {
        // Chats without an open handler only collect into loadedHistory. AddChat or
        // ProvideLoadedHistory shows them later.
        if (chats.TryGetValue(message.Chat, out var chat))
        {
            await MauiUtils.RunOnMainThread(() =>
            {
                chat.AddMessage(message);
                if (message.Sender != User.CurrentUser)
                {
                    NotificationHandler.NotifyUser(message);

                    // Only messages newer than the read marker change unread counts or the
                    // last-message preview.
                    if (message.ChatMsgId > message.Chat.MaxReadMsgId)
                    {
                        if (message.Chat == activeChat && InChat && NotificationHandler.ApplicationIsActivated())
                        {
                            MarkMessagesRead(message.Chat);
                        }
                        else
                        {
                            ContactListHandler.IncreaseUnreadMessages(message.Chat, 1);
                        }

                        ContactListHandler.UpdateLastMessage(message);
                    }
                }
                else if (message.Chat.MaxReadMsgId < message.ChatMsgId) //sent to this client from another client of the same user
                {
                    // Our own message counts as read up to its id, so it never raises the unread
                    // count.
                    message.Chat.MaxReadMsgId = message.ChatMsgId;
                    ContactListHandler.UpdateLastMessage(message);
                }
            });
        }
        else
        {
            if (!loadedHistory.TryGetValue(message.Chat, out var history))
                history = loadedHistory[message.Chat] = new List<Message>();

            history.Add(message);
            ContactListHandler.UpdateLastMessage(message);
        }
    }

    public static Message FetchLastMessage(Contact chat)
    {
        if (chats.TryGetValue(chat, out var chatHandler))
        {
            // This takes the first entry of the handler's collection as the latest message, and
            // the loaded history list is read the same way. Null is returned when neither source
            // knows the chat.
            return chatHandler.messages.FirstOrDefault().Value;
        }

        if (loadedHistory.TryGetValue(chat, out var history))
        {
            return history.FirstOrDefault();
        }

        return null!;
    }

    public static void MarkMessageSent(long messageId, Message message)
    {
       // The message is removed from the resend queue before the handler is updated. This throws
       // if no handler exists for the chat.
       unsentMessages.Remove(messageId, out _);
       chats[message.Chat].MarkMessageSent(messageId, message);

       if (message.Chat.MaxReadMsgId < message.ChatMsgId) {
           message.Chat.MaxReadMsgId = message.ChatMsgId;
       }
    }

    public static Message FetchMessageById(Contact chat, long messageId)
    {
        return chats[chat].messages.GetValueOrDefault(messageId);
    }

    public static Message FetchMessageByChatAndMessageId(long chatId, long messageId)
    {
        var chat = ContactListHandler.GetKnownContact(chatId);
        return chat != null ? FetchMessageById(chat, messageId) : null;
    }

    public static bool MarkMessagesRead(Contact chat)
    {
        // The first message is taken as the newest. With no messages the id is 0, which is never
        // above a stored MaxReadMsgId of 0 or more, so nothing is sent.
        var maxReadMsgId = chats[chat].messages.Values.FirstOrDefault()?.ChatMsgId ?? 0;

        // The read marker is only ever raised, and only while the chat is actually open. This
        // keeps a background chat from being reported as read to the server.
        if (chat == activeChat && InChat && maxReadMsgId > chat.MaxReadMsgId)
        {
            chat.MaxReadMsgId = maxReadMsgId;

            var markMessagesRead = new MarkMessagesRead
            {
                TargetId = chat.Id,
                MaxMsgId = chat.MaxReadMsgId
            };

            MauiUtils.CatchError(ConnectionHandler.serverCommunicationHandler!.SendStream(markMessagesRead));
            NotificationHandler.MarkChatAsRead(chat);
			return true;
		}
		return false;
	}

    public static void MarkActiveChatMessagesRead()
    {
        if (chats.ContainsKey(activeChat) && MarkMessagesRead(activeChat))
        {
            ContactListHandler.SetReadMessages(activeChat, 0);
        }
    }

    private static void AddMessageRange(Contact contact, IEnumerable<Message> messages, bool display = true)
    {
        // Messages are added only when the contact already has a loaded history list. Otherwise
        // the range is dropped and the lowest loaded id stays unchanged.
        if (loadedHistory.TryGetValue(contact, out var loaded)) {
            MessageHandler chatHandler = null;
            if (display) chats.TryGetValue(contact, out chatHandler);

            long min = long.MaxValue;

            foreach (var message in messages) {
                loaded.Add(message);
                chatHandler?.AddMessage(message);
                if (message.ChatMsgId < min) min = message.ChatMsgId;
            }

            // The lowest id only ever goes down. An empty range leaves min at long.MaxValue, and
            // that is stored only when the contact had no entry yet.
            if (!lowestLoadedChatMsgId.TryGetValue(contact, out var lowest) || lowest > min) {
                lowestLoadedChatMsgId[contact] = min;
            }
        }
    }

    public static async Task LoadHistory(IDisposable historyLock)
    {
        loadedHistory = await History.Current.FetchAllChatLogs(ContactListHandler.Friends.Values.Cast<Contact>().Concat(ContactListHandler.Groups.Values), Settings.ActiveSettings.PreloadMessages, historyLock);

        // A negative ChatMsgId marks a message the server never confirmed. These are collected
        // again here, keyed by local Id, so SendUnsentMessages can resend them.
        unsentMessages = new ConcurrentDictionary<long, Message>(
                                      loadedHistory.Values.SelectMany(l => l.Where(m => m.ChatMsgId < 0))
                                          .Select(m => new KeyValuePair<long, Message>(m.Id, m)));

        // Only messages with a positive Id count toward the lowest loaded ChatMsgId. A chat with
        // none of them is left out, so LoadChats does nothing for it until AddMessageRange sets a
        // value.
        lowestLoadedChatMsgId = new Dictionary<Contact, long>(loadedHistory.Select(kv => new
                                                                                   KeyValuePair<Contact, long>(kv.Key,
                                                                                       kv.Value.Where(m => m.Id > 0)
                                                                                           .Select(m => m.ChatMsgId)
                                                                                           .DefaultIfEmpty(long.MaxValue)
                                                                                           .Min())).Where(kv => kv.Value != long.MaxValue));

        await MauiUtils.RunOnMainThread(() =>
        {
            ProvideLoadedHistory();
        });
    }

    public static void ProvideLoadedHistory(bool forceProvide = false)
    {
        foreach (var (contact, history) in ChatHandler.loadedHistory)
        {
            if (chats.TryGetValue(contact, out var chatHandler))
            {
                foreach (var message in history)
                {
                    // Messages already shown are skipped by Id unless forceProvide re-adds them
                    // all.
                    if (forceProvide || !chatHandler.messages.ContainsKey(message.Id))
                    {
                        chatHandler.AddMessage(message);
                    }
                }
            }
        }
    }

    public static async Task SendUnsentMessages()
    {
        // Newest first by Id; the loop below splits this array into batches that are sent one
        // after another.
        var messages = unsentMessages.Values.OrderByDescending(m => m.Id).ToArray();
        if (messages.Length == 0) return;

        var groupStart = 0;

        for (int i = 0; i < messages.Length; ++i)
        {
            var localFileData = messages[i].MessageData.LocalFileData;
            // A message with no local file, or with a ClusterId of zero or less, starts a new
            // batch. Everything collected since the previous such message goes out first, so the
            // batches keep their relative order.
            if (localFileData == null || localFileData.ClusterId <= 0)
            {
                if (groupStart != i) //send group of messages before cluster message, so that they appear in the correct order
                {
                    await MessageSender.SendMessages(messages[groupStart..i].ToList());
                    groupStart = i;
                }
            }
        }

        //send remaining messages - this is the final or only group of messages
        await MessageSender.SendMessages(messages[groupStart..].ToList());
    }

    public static async Task LoadChats(Contact contact)
    {
        if (activelyLoadingHistory)
            return;

        if (lowestLoadedChatMsgId.TryGetValue(contact, out long lowestMessageId))
        {
            // This flag drops overlapping calls rather than queueing them. It is cleared before
            // the gap search, so only the history fetch itself is guarded.
            activelyLoadingHistory = true;

            var messages = await History.Current.LoadMessagesBeforeId(contact, lowestMessageId, Settings.ActiveSettings.PreloadMessages);
            AddMessageRange(contact, messages, true);
            activelyLoadingHistory = false;

            // The search starts one preload batch below the new lowest loaded id. Example: lowest
            // 500 and PreloadMessages 50 search from 450 upward. Gaps already being fetched, or
            // with End -1, are skipped.
            var gaps = await History.Current.SearchGapsNewerThan(contact.Id, lowestLoadedChatMsgId.GetValueOrDefault(contact) - Settings.ActiveSettings.PreloadMessages);
            foreach (var gap in gaps)
            {
                if (!MessageReceiver.FetchingGaps.ContainsKey(gap) && gap.End != -1)
                {
                    await MessageReceiver.FetchGap(contact.Id, gap, false);
                }
            }
        }
    }
}
