using Zenronor.BackendHandler;
using Zenronor.Connection;
using Zenronor.MessageData;
using Zenronor.Protocol;
using Sodium;
using System.Text.Json;
using static Zenronor.FrontendHandler.ContactListHandler;

namespace Zenronor.FrontendHandler
{
    /// <summary>
    /// Static state for the contact list; Friends and Groups are swapped as whole dictionaries,
    /// while knownContacts keeps one shared instance per id so other references see updates.
    /// </summary>
    public static class ContactListHandler
    {
        // The currently available friends.
        public static Dictionary<long, User> Friends { get; private set; } = new Dictionary<long, User>();

        // The currently available user groups.
        public static Dictionary<long, Group> Groups { get; private set; } = new Dictionary<long, Group>();

        // All users and groups the client has ever seen.
        public static System.Collections.Concurrent.ConcurrentDictionary<long, Contact> knownContacts = new System.Collections.Concurrent.ConcurrentDictionary<long, Contact>();

        /// <summary>
        /// Refreshes the data of the friends from the re-requested list of friends.
        /// </summary>
        /// <param name="friends"></param>
        public static void SetFriends(IEnumerable<User> friends)
        {
            Dictionary<long, User> newFriends = new Dictionary<long, User>();

            foreach (var friend in friends)
            {

                // An already-known user object is updated in place rather than replaced, so chats
                // and messages that hold it keep pointing at the live instance.
                if (knownContacts.TryGetValue(friend.Id, out Contact known))
                {
                    if (known is User existingUser)
                    {
                        existingUser.LoginState = friend.LoginState;
                        existingUser.Name = friend.Name;
                        existingUser.MaxReadMsgId = friend.MaxReadMsgId;
                        existingUser.PublicKey = friend.PublicKey;
                        newFriends.Add(friend.Id, existingUser);
                        continue;
                    }
                }

                // A new id, or an id previously known as a group, is stored as the incoming
                // object.
                knownContacts[friend.Id] = friend;
                newFriends.Add(friend.Id, friend);
            }

            // If the open chat is a user who is no longer a friend, the view falls back to the
            // contact with id 0; the current user's own chat is kept open.
            if (ChatHandler.activeChat is User activeUser && !newFriends.ContainsKey(activeUser.Id) && activeUser != User.CurrentUser)
            {
                // Assumes knownContacts holds an entry for id 0; the indexer throws if it does
                // not.
                ChatHandler.SwitchChat(knownContacts[0], false);
            }

            // Change the friends atomically.
            Friends = newFriends;
        }

        /// <summary>
        /// Refreshes the data of the groups from the re-requested list of groups.
        /// </summary>
        /// <param name="groups"></param>
        public static void SetGroups(IEnumerable<Group> groups)
        {
            Dictionary<long, Group> newGroups = new Dictionary<long, Group>();

            foreach (var group in groups)
            {
                // Same in-place update as for friends, keeping the existing group instance shared.
                if (knownContacts.TryGetValue(group.Id, out Contact known))
                {
                    if (known is Group existingGroup)
                    {
                        existingGroup.admin = group.admin;
                        existingGroup.Name = group.Name;
                        existingGroup.MaxReadMsgId = group.MaxReadMsgId;
                        existingGroup.KeyPair = group.KeyPair;
                        newGroups.Add(group.Id, existingGroup);
                        continue;
                    }
                }

                knownContacts[group.Id] = group;
                newGroups.Add(group.Id, group);
            }

            // Change the groups atomically.
            Groups = newGroups;
        }


        /// <summary>
        /// Shape serialized to JSON for the page script; property names are the ones the script
        /// reads.
        /// </summary>
        public class JsContact
        {
            public long Id { get; set; }
            public bool IsActive { get; set; }
            public bool IsOnline { get; set; }
            public bool IsAdmin { get; set; }
            public string Name { get; set; }
            public string LastMessageTimestamp { get; set; }
            public string LastMessageText { get; set; }
            public long LastMessageId { get; set; }
            public long LastMessageSenderId { get; set; }
            public int UnreadMessages { get; set; }
            public Dictionary<long, Member> Members { get; set; } = new Dictionary<long, Member>();

            public class Member
            {
                public string Name { get; set; }
                public bool Admin { get; set; }
            }
        }

        /// <summary>
        /// Updates the contact list display to match the state of the client.
        /// </summary>
        private static void updateContactDisplay(List<JsContact> contacts)
        {
            // The JSON text is inserted straight into the script call, so it must stay a valid
            // JavaScript literal.
            JS.Execute("UpdateContactDisplay(" + JsonSerializer.Serialize(contacts) + ")");
        }

        /// <summary>
        /// Renders the list of contacts in the interface.
        /// </summary>
        public static void RenderContactList()
        {
            var jsContacts = new List<JsContact>();

            // Get the last messages, and sort contacts by time.
            var contacts = Friends.Values.Cast<Contact>()
                    .Concat(Groups.Values)
                    .Select(c => (c, ChatHandler.FetchLastMessage(c)))
                    .OrderByDescending(e => e.c.Id == 0 ? DateTime.MaxValue : (e.Item2?.SendTime ?? DateTime.MinValue));


            foreach (var (contact, lastMessage) in contacts)
            {
                var jsContact = new JsContact
                {
                    Id = contact.Id,
                    Name = contact.Name,
                    IsOnline = contact is not User user || user.LoginState == LoginState.Loggedin,
                    LastMessageText = lastMessage != null ? lastMessage.GetText() : "No messages yet.",
                    LastMessageTimestamp = lastMessage != null ? lastMessage.ServerTime.ToString("HH:mm:ss dd.MM.yyyy") : "",
                    LastMessageId = lastMessage != null ? lastMessage.Id : 0,
                };

                if (contact is Group group)
                {
                    foreach (var (member, admin) in group.Members)
                    {
                        jsContact.Members.Add(member.Id, new JsContact.Member
                        {
                            Name = member.Name,
                            Admin = admin
                        });
                    }

                    jsContact.IsAdmin = group.admin;
                }

                if (ChatHandler.chats.TryGetValue(contact, out var handler))
                {
                    // messages is sorted by id in descending order, so TakeWhile stops at the
                    // first read message; it counts only the newest run above MaxReadMsgId.
                    jsContact.UnreadMessages = handler.messages.Values.TakeWhile(msg => msg.ChatMsgId > contact.MaxReadMsgId).Count();
                }
                else if (ChatHandler.loadedHistory.TryGetValue(contact, out var messages))
                {
                    // Loaded history has no known order here, so every message above MaxReadMsgId
                    // is counted.
                    jsContact.UnreadMessages = messages.Count(msg => msg.ChatMsgId > contact.MaxReadMsgId);
                }

                // Also add it to the ChatHandler, to avoid unloading the processing of messages.
                ChatHandler.AddChat(contact);

                if (contact == ChatHandler.activeChat)
                {
                    jsContact.IsActive = true;
                }

                jsContacts.Add(jsContact);
            }

            updateContactDisplay(jsContacts);
        }

        public static Contact GetContact(long chatId, string fallbackName = null)
        {
            if (chatId == User.CurrentUser.Id)
                return User.CurrentUser;

            // Non-negative ids are users and negative ids are groups; GetKnownContact uses the
            // same split.
            if (chatId >= 0)
            {
                return GetOrCreate(() => new User(chatId, fallbackName ?? "<Unknown>", Array.Empty<byte>()));
            }
            else
            {
                return GetOrCreate(() => new Group(chatId, fallbackName ?? "<Unknown>", false, null!));
            }

            T GetOrCreate<T>(Func<T> create) where T : Contact
            {
                // create() runs even when the id exists; TryAdd keeps the first instance, so
                // callers share it.
                knownContacts.TryAdd(chatId, create());
                // The cast throws if the id was stored as the other contact kind.
                var existing = (T)knownContacts[chatId];
                // A supplied name overwrites the stored name, even on an existing contact.
                if (fallbackName != null)
                {
                    existing.Name = fallbackName;
                }

                return existing;
            }
        }

        /// <summary>
        /// Unlike GetContact, this returns only current friends, groups or the current user, and
        /// never creates an entry.
        /// </summary>
        public static Contact? GetKnownContact(long chatId)
        {
            if (chatId < 0)
            {
                if (Groups.TryGetValue(chatId, out var group))
                {
                    return group;
                }
            }
            else
            {
                if (chatId == User.CurrentUser.Id)
                {
                    return User.CurrentUser;
                }

                if (Friends.TryGetValue(chatId, out var user))
                {
                    return user;
                }
            }

            return null;
        }

        /// <summary>
        /// Changes the chat displayed in the chat area.
        /// </summary>
        /// <param name="chat">The contact to switch to.</param>
        /// <param name="softEnter">Whether it is a soft switch, not marking messages as read, not updating the page state and title...</param>
        public static void SetActiveChat(Contact chat, bool softEnter)
        {
            JS.Execute($"SetActiveChat({chat.Id}, {(softEnter ? "true" : "false")})");
        }

        /// <summary>
        /// Sets the number of read messages on a chat to a specified number.
        /// </summary>
        /// <param name="chat">The chat to set the value for.</param>
        /// <param name="num">The number of read messages.</param>
        public static void SetReadMessages(Contact chat, int num)
        {
            JS.Execute($"SetReadMessages({chat.Id}, {num})");
        }

        /// <summary>
        /// Increases the number of unread messages on a chat by a specified quantity.
        /// </summary>
        /// <param name="chat">The chat to increase the value for.</param>
        /// <param name="num">The amount of unread messages to add.</param>
        public static void IncreaseUnreadMessages(Contact chat, int num)
        {
            JS.Execute($"IncreaseUnreadMessages({chat.Id}, {num})");
        }

        /// <summary>
        /// Updates the last message indicator on a chat.
        /// </summary>
        /// <param name="message">The new Message containing all required updates.</param>
        public static void UpdateLastMessage(Message message)
        {
            // The timestamp format matches the one used in RenderContactList so both paths show
            // the same text.
            JS.Execute($"UpdateLastMessage({message.Chat.Id}, {message.Id}, '{JS.escapeJS(message.GetText())}', '{message.ServerTime.ToString("HH:mm:ss dd.MM.yyyy")}')");
        }
    }
}
