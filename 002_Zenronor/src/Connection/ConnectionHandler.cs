/* ConnectionHandler:
 * Handles server connection, login and maintains contact list.
 */

using Zenronor.BackendHandler;
using Zenronor.FrontendHandler;
using Sodium;
using Zenronor.Protocol;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Zenronor.Connection
{
    /// <summary>
    /// Logs the current user in to the server and keeps the local friend and group lists in step
    /// with what the server reports. LoginUser opens a connection, answers the server's
    /// encrypted-nonce greeting, loads or migrates the local History, applies the returned friends
    /// and groups, opens a chat and then finishes history gap repair in the background. Incoming
    /// server messages go through HandleServerMessage, which sends each kind to its own queue. The
    /// shared Initialized task links the two paths: each login replaces it, and the
    /// InitialMessagesSent handling waits on it.
    /// </summary>
    public static class ConnectionHandler
    {
        /// <summary>
        /// Starts as a handler built at type initialisation; every non-reconnect login replaces it
        /// with one keyed to the user's public key.
        /// </summary>
        public static ServerCommunicationHandler serverCommunicationHandler = new ServerCommunicationHandler();

        /// <summary>
        /// Already completed until a login starts; LoginUser swaps in a pending task that is
        /// completed only after the background gap fixup has run.
        /// </summary>
        public static Task Initialized = Task.CompletedTask;

        /// <summary>
        /// The outer task finishes when login is done and yields the task from SendUnsentMessages;
        /// it yields null when the connection closes during login.
        /// </summary>
        public static async Task<Task> LoginUser(ChatViewHandler chatViewHandler, bool isReconnect = false)
        {
            // A reconnect before any login has completed becomes a full login run on the main
            // thread, with isReconnect left false.
            if (isReconnect && !ChatViewHandler.AlreadyLoggedIn())
            {
                return await MauiUtils.RunOnMainThread(() => ConnectionHandler.LoginUser(chatViewHandler));
            }

            IDisposable? historyLock = null;
            try
            {
                TaskCompletionSource initialized = new TaskCompletionSource();
                Initialized = initialized.Task;

                // A reconnect reuses the History already in memory; otherwise the History is built
                // on the thread pool so disk work overlaps with connecting.
                var loadHistory = (isReconnect && History.Current is { } history)
                    ? Task.FromResult(history)
                    : Task.Run(() => new History(Utils.GetHistoryFile(), User.CurrentUser, chatId => ContactListHandler.GetContact(chatId)));
                if (!isReconnect)
                {
                    ChatHandler.ResetChat();
                    serverCommunicationHandler.CloseConnectionToServer();
                    serverCommunicationHandler = new ServerCommunicationHandler(Convert.ToBase64String(User.CurrentUser.KeyPair.PublicKey));
                }
                // The greeting receive on stream 0 is set up before ConnectToServer is awaited, so
                // it is already pending when the connection opens.
                Stream stream = new Stream(0, serverCommunicationHandler);
                Task<ServerGreeting> greetingTask = stream.Receive<ServerGreeting>();
                await serverCommunicationHandler.ConnectToServer();
                if (!isReconnect)
                {
                    chatViewHandler.UpdateLoginState("Waiting for login ...");
                }
                ServerGreeting serverGreeting = await greetingTask;

                History.Current = await loadHistory;
                // On a fresh login with existing history the lock is taken here; when
                // initialization is needed, the lock comes from InitializeWithUserId later.
                if (!isReconnect && !History.Current.NeedsInitialization)
                {
                    historyLock = await History.Current.GetLock();
                }

                // The nonce is opened with the user's key pair; sending it back shows the server
                // the client holds the matching private key.
                AuthRequest authRequest = new AuthRequest
                {
                    DecryptedNonce = SealedPublicKeyBox.Open(serverGreeting.EncryptedNonce, User.CurrentUser.KeyPair),
                    Name = User.CurrentUser.Name,
                };
                if (!History.Current.NeedsInitialization)
                {
                    // Asks the server for messages after the highest stored id, capped at
                    // PreloadMessages.
                    authRequest.MessageRange = new RequestMessageRange { LastKnownMsgId = await History.Current.MaxMessageId, MsgLimit = Settings.ActiveSettings.PreloadMessages };
                }
                string? firebaseToken = BackendHandler.AppSettings.ActiveSettings.FirebaseToken;
                if (firebaseToken != null && firebaseToken.Length > 0)
                {
                    authRequest.FirebaseToken = firebaseToken;
                }
                if (History.Current.NeedsMigration)
                {
                    authRequest.ChatIdMigrationRequest = true;
                }
                // The send is not awaited; its errors go to CatchError, and the awaited
                // AuthSuccess is what moves login forward.
                MauiUtils.CatchError(stream.Send(authRequest));
                AuthSuccess authSuccess = await stream.Receive<AuthSuccess>();
                if (Settings.ActiveSettings.SecondsBeforeSendingNotification > 0 && !NotificationHandler.IsIdle)
                {
                    NotificationHandler.SendNotificationHoldMessage();
                }

                if (History.Current.NeedsInitialization)
                {
                    if (!isReconnect)
                    {
                        chatViewHandler.UpdateLoginState("Migrating database ...");
                    }
                    // The lock returned here is kept in historyLock so it is released either by
                    // the finally block or by the background fixup task.
                    historyLock = History.Current.InitializeWithUserId(authSuccess.Id, authSuccess.MsgToChatMsgIds);
                    MauiUtils.CatchError(Task.Run(async () =>
                    {
                        // Copies the handler field at the moment the task runs, so requests go to
                        // that connection even if the field is later replaced.
                        ServerCommunicationHandler sch = serverCommunicationHandler;
                        MessageList messageList = await sch.SendAndReceive<MessageList>(new RequestMessageRange { LastKnownMsgId = await History.Current.MaxMessageId, MsgLimit = Settings.ActiveSettings.PreloadMessages });
                        foreach (Protocol.Message msg in messageList.Messages)
                        {
                            await MessageReceiver.HandleProtocolMessage(msg);
                        }
                    }));
                }
                if (!isReconnect)
                {
                    chatViewHandler.UpdateLoginState("Initializing display ...");
                    User.CurrentUser.Id = authSuccess.Id;
                    ContactListHandler.knownContacts[User.CurrentUser.Id] = User.CurrentUser;
                    JS.SetCurrentUser();
                }

                SetFriends(authSuccess.Friends);
                SetGroups(authSuccess.Groups);

                // History is loaded on a fresh login, or on a reconnect that has nothing loaded
                // yet; loading runs while the contact list renders and a chat opens, and is
                // awaited afterwards.
                if (!isReconnect || ChatHandler.loadedHistory.Count == 0)
                {
                    Task loadHistoryTask = ChatHandler.LoadHistory(historyLock);

                    ContactListHandler.RenderContactList();
                    // The saved chat is looked up among friends first, then groups; if it matches
                    // neither, or nothing is saved, Friends[0] is opened.
                    if (Settings.ActiveSettings.OpenLastChat is long openLastChat)
                    {
                        if (ContactListHandler.Friends.TryGetValue(openLastChat, out User? friend))
                        {
                            ChatHandler.SwitchChat(friend);
                        }
                        else if (ContactListHandler.Groups.TryGetValue(openLastChat, out Group? group))
                        {
                            ChatHandler.SwitchChat(group);
                        }
                        else
                        {
                            ChatHandler.SwitchChat(ContactListHandler.Friends[0], !ChatHandler.InChat);
                        }
                    }
                    else
                    {
                        ChatHandler.SwitchChat(ContactListHandler.Friends[0], !ChatHandler.InChat);
                    }
                    if (!isReconnect)
                    {
                        chatViewHandler.UpdateLoginState("Loading history ...");
                    }
                    await loadHistoryTask;
                }

                {
                    // Hands lock ownership to the background task: clearing historyLock keeps the
                    // finally block from disposing a lock the task still needs.
                    IDisposable? innerHistoryLock = historyLock;
                    historyLock = null;
                    MauiUtils.CatchError(Task.Run(async () =>
                    {
                        try
                        {
                            // Passes one (id, MaxChatMsgId) pair for each friend and each group
                            // from the AuthSuccess reply.
                            await History.Current.FixupMaxChatIdGaps(authSuccess.Friends.Friends.Select(f => (f.UserId, f.MaxChatMsgId)).Concat(authSuccess.Groups.Groups.Select(g => (g.GroupId, g.MaxChatMsgId))), innerHistoryLock);
                        }
                        finally
                        {
                            innerHistoryLock?.Dispose();
                        }
                        // Completing Initialized here lets waiting continuations, such as the
                        // FetchRecentGaps call, run only after the gaps are fixed.
                        initialized.SetResult();
                    }));
                }

                // On a reconnect the UI update is sent to the main thread and not awaited; on a
                // fresh login it runs inline.
                if (isReconnect)
                {
                    MauiUtils.CatchError(MauiUtils.RunOnMainThread(() =>
                    {
                        ContactListHandler.RenderContactList();
                        chatViewHandler.FinishedLogin();
                    }));
                }
                else
                {
                    ContactListHandler.RenderContactList();
                    chatViewHandler.FinishedLogin();
                }
                return ChatHandler.SendUnsentMessages();
            }
            catch (ServerCommunicationHandler.ConnectionClosedException ex)
            {
                if (!isReconnect)
                {
                    chatViewHandler.UpdateLoginState($"Could not login: {ex.Message}");
                }
                return null;
            }
            finally
            {
                // Releases the lock on error paths and on any path where it was not handed off.
                historyLock?.Dispose();
            }
        }

        /// <summary>
        /// Keeps only ids that GetContact resolves to a User, then replaces the whole friend list
        /// with them.
        /// </summary>
        private static void SetFriends(FriendsList friendsList)
        {
            List<User> friends = new();
            foreach (Friend f in friendsList.Friends)
            {
                if (ContactListHandler.GetContact(f.UserId) is User user)
                {
                    user.Name = f.Name;
                    // The read position never moves back; for example, local 40 and server 35 keep
                    // 40.
                    user.MaxReadMsgId = Math.Max(user.MaxReadMsgId, f.MaxReadMsgId);
                    user.LoginState = f.LoginState;
                    user.PublicKey = f.Pubkey;
                    friends.Add(user);
                }
            }
            ContactListHandler.SetFriends(friends);
        }

        /// <summary>
        /// Only ids that resolve to a Group are kept, and the group list is replaced with the
        /// result.
        /// </summary>
        private static void SetGroups(GroupsList groupsList)
        {
            List<Group> groups = new();
            foreach (Protocol.Group g in groupsList.Groups)
            {
                if (ContactListHandler.GetContact(g.GroupId) is Group group)
                {
                    group.Name = g.Name;
                    group.MaxReadMsgId = Math.Max(group.MaxReadMsgId, g.MaxReadMsgId);
                    group.admin = g.isAdmin;
                    // Entries with MemberId of zero or less are dropped; each member is paired
                    // with its admin flag.
                    group.Members = g.GroupMembers
                        .Where(m => m.MemberId > 0)
                        .Select(m => ((User)ContactListHandler.GetContact(m.MemberId, m.Name), m.isAdmin)).ToList();
                    // We could come from an old chat before the group was introduced, in that case we don't have the key, but will also not use it
                    if (group.KeyPair == null)
                    {
                        try
                        {
                            // The group's private key arrives encrypted to the user's key pair;
                            // once decrypted, the key pair is written out through WriteGroupKeys.
                            group.KeyPair = new KeyPair(g.Pubkey, EncryptionHandler.DecryptMessage(g.Privkey, User.CurrentUser.KeyPair));
                            EncryptionHandler.WriteGroupKeys(group);
                        }
                        catch (CryptographicException)
                        {
                            Utils.Debug($"Could not decrypt pubkey for {g.Name}");
                            // A group whose key cannot be decrypted is left out of the list passed
                            // to SetGroups.
                            continue;
                        }
                    }
                    groups.Add(group);
                }
            }
            ContactListHandler.SetGroups(groups);
        }

        private struct QueuedMessage<T>
        {
            public T message;
            public Stream stream;
        }
        /// <summary>
        /// The queue is held as object because its element type differs for each message type.
        /// </summary>
        private class QueueData
        {
            public int processors = 0;
            public object queue = null!;
        }
        /// <summary>
        /// Builds one queue for each property type of Server by reflection. QueueServerMessage
        /// looks the queue up by typeof(T), so T must be one of those property types.
        /// </summary>
        private static Dictionary<Type, QueueData> queues = typeof(Server).GetProperties()
            .ToDictionary(x => x.PropertyType, (x) =>
            {
                QueueData data = new();
                data.queue = Activator.CreateInstance(typeof(ConcurrentQueue<>).MakeGenericType(typeof(QueuedMessage<>).MakeGenericType(x.PropertyType)))!;
                return data;
            });

        /// <summary>
        /// Because the method is async void, callers do not wait. A shared counter limits how many
        /// callers drain the queue at once. After draining, a caller lowers the count and loops
        /// again if items are still queued. With a limit of 1: A drains; B enqueues, raises the
        /// count to 2 and skips. If A's last TryDequeue missed B's item, A's decrement to 0 finds
        /// the queue non-empty, so A loops and takes the item itself.
        /// </summary>
        private static async void QueueServerMessage<T>(Func<T, Stream, Task> handler, T message, Stream stream, bool parallelize = false)
        {
            QueueData queueData = queues[typeof(T)];
            ConcurrentQueue<QueuedMessage<T>> queue = (ConcurrentQueue<QueuedMessage<T>>)queueData.queue;
            queue.Enqueue(new QueuedMessage<T> { message = message, stream = stream });
            
            // Parallel queues allow one drainer per processor; all others have a single drainer,
            // so handlers of that type run in arrival order.
            int maxProcessors = parallelize ? Environment.ProcessorCount : 1;
            do
            {
                if (Interlocked.Increment(ref queueData.processors) <= maxProcessors)
                {
                    try
                    {
                        while (queue.TryDequeue(out QueuedMessage<T> data))
                        {
                            await handler(data.message, data.stream);
                        }
                    }
                    catch
                    {
                        // The count must be lowered here because the throw skips the decrement in
                        // the loop condition.
                        Interlocked.Decrement(ref queueData.processors);
                        throw;
                    }
                }
            }
            while (Interlocked.Decrement(ref queueData.processors) <= maxProcessors && !queue.IsEmpty);
        }

        public static Task HandleProtocolMessage(Protocol.Message message, Stream stream)
        {
            // The continuation runs whether message handling succeeded or faulted.
            return MessageReceiver.HandleProtocolMessage(message).ContinueWith(_ =>
            {
                NotificationHandler.QueueNotificationSuppressionMessage();
            });
        }

        /// <summary>
        /// Status updates for ids not in the friend list are ignored.
        /// </summary>
        public static async Task HandleFriendStatusUpdate(FriendStatusUpdate statusUpdate, Stream stream)
        {
            await MauiUtils.RunOnMainThread(() =>
            {
                if (ContactListHandler.Friends.TryGetValue(statusUpdate.UserId, out User? friend))
                {
                    friend.LoginState = statusUpdate.LoginState;
                    if (Settings.ActiveSettings.FriendNotifications)
                    {
                        NotificationHandler.FriendNotification(friend);
                    }
                    ContactListHandler.RenderContactList();
                }
            });
        }

        public static async Task HandleFriendListUpdate(FriendsList friendsList, Stream stream)
        {
            await MauiUtils.RunOnMainThread(() =>
            {
                SetFriends(friendsList);
                ContactListHandler.RenderContactList();
            });
        }
        public static async Task HandleGroupListUpdate(GroupsList groupsList, Stream stream)
        {
            await MauiUtils.RunOnMainThread(() =>
            {
                SetGroups(groupsList);
                ContactListHandler.RenderContactList();
            });
        }

        /// <summary>
        /// Only the first non-null field, in this order, is handled. Protocol messages are
        /// processed in parallel, and each list or status type is processed one at a time.
        /// </summary>
        public static void HandleServerMessage(Server msg, Stream stream)
        {
            if (msg.Message is { } message)
            {
                QueueServerMessage(HandleProtocolMessage, message, stream, true);
            }
            else if (msg.FriendStatusUpdate is { } statusUpdate)
            {
                QueueServerMessage(HandleFriendStatusUpdate, statusUpdate, stream);
            }
            else if (msg.FriendsList is { } friendsList)
            {
                QueueServerMessage(HandleFriendListUpdate, friendsList, stream);
            }
            else if (msg.GroupsList is { } groupsList)
            {
                QueueServerMessage(HandleGroupListUpdate, groupsList, stream);
            }
            else if (msg.InitialMessagesSent is not null)
            {
                // Waits on whichever Initialized task the latest login set, so recent gaps are
                // fetched only after that login's gap fixup.
                Initialized.ContinueWith(_ =>
                {
                    return MessageReceiver.FetchRecentGaps();
                });
            }
        }
    }
}
