/*
 * Ties the logged-in user's chat list, chat view, history, message processor, calls and group
 * management together, and routes traffic between them. The constructor only builds the call
 * manager. Initialize creates the rest in dependency order and subscribes to processor and
 * chat-list events, so incoming messages flow from MessageProcessor into ChatData, the chat list
 * and the OnNotify event. Read markers travel both ways through mark_read streams, and call join
 * and end messages update the stored call entry. A subclass supplies Ready, which Loaded calls
 * only on the first load.
 */
using Zenronor.Messagedata;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Zenronor
{
    public abstract class OverviewBase
    {
        /// <summary>
        /// Called each time a stream is needed, rather than holding one reader.
        /// </summary>
        private Main.ReaderGetter reader;
        private string groupsBaseDirectory;

        public Configuration Configuration { get; private set; }
        public Setting Setting { get => settingsManagement.Setting; }

        internal ChatData chat;
        public InternalChatBase chatDisplay;
        public ChatListBase chatList;

        internal delegate void Notification(ChatObject targetChat, string title, string text);
        internal event Notification OnNotify;

        public event Action<ChatObject> ReadChat;

        public CallManager callManager;
        public GroupManagement groupManagement;
        private readonly SettingsManagement settingsManagement;
        /// <summary>
        /// Chats keyed by integer id, read live from the chat list.
        /// </summary>
        internal Dictionary<int, ChatObject> ChatObjects => chatList.ChatObjects;
        internal User OwnUser => settingsManagement.user;
        internal History history;
        internal MessageProcessor messageProcessor;
        internal AudioPlayer audioPlayer;

        /// <summary>
        /// When false, call updates still reach history but not the chat view, and incoming
        /// messages raise no notification; they are still added to the chat and the list.
        /// </summary>
        internal bool MessageDisplayingActive = true;

        public OverviewBase(SettingsManagement settingsManagement, ChatListBase chatList)
        {
            this.chatList = chatList;
            this.settingsManagement = settingsManagement;
            // The call manager is built before Initialize runs, so it receives its reader and
            // server there.
            callManager = new CallManager(OwnUser, new CallManager.CallMessageUpdater(UpdateCallMessage));
            Message.UseLongTimeFormat = Setting.ShowSecondsInTimestamp;
        }

        private void NotifyOnZenronor(string text)
        {
            OnNotify?.Invoke(Main.ZenronorUser, Main.ZenronorUser.Name, text);
        }

        /// <summary>
        /// History is written first, so the stored copy is current even when displaying is off.
        /// </summary>
        private void UpdateCallMessage(Message message)
        {
            history.UpdateMessage(message);
            if (MessageDisplayingActive)
            {
                chat.UpdateMessage(message.MessageId, message, true, true);
            }
        }

        public void InitializeInput(InputBase input)
        {
            char sep = System.IO.Path.DirectorySeparatorChar;
            // The file-name function is evaluated on each call and gives
            // downloadPath/user/Pictures/to_<chat name>_<14-digit local time>.bmp with the
            // platform's separator; it needs Configuration, so Initialize must have run first.
            input.Initialize(
                messageProcessor.WriteNewMessage,
                (ChatObject chatObject) =>
                    Configuration.downloadPath + sep + OwnUser.Name + sep + "Pictures" + sep +
                    "to_" + chatObject.Name + "_" +
                    DateTime.Now.ToString("yyyyMMddHHmmss") + ".bmp"
            );
        }

        public void InitializeChatLog(InternalChatBase chatLog)
        {
            chatLog.Initialize(chat);
        }

        /// <summary>
        /// Initializes so that all required components are loaded. Must be called before anything else here.
        /// </summary>
        internal async Task Initialize(Main.ReaderGetter reader, Configuration config)
        {
            Configuration = config;
            this.reader = reader;

            // History receives the chat map up front, and its minimum id is awaited further down
            // before the processor can be built.
            history = new History(config.applicationDataPath, OwnUser, ChatObjects);

            callManager.Initialize(reader, config.callServer);
            callManager.onCallStart += chatList.TriggerUpdate;
            callManager.onCallEnd += chatList.TriggerUpdate;

            chat = new ChatData(new ChatEventHandlers { overview = this }, OwnUser);
            // Local listeners are told first, then the read marker is sent to the server.
            chat.ReadChat += async (ChatObject chatObject) =>
            {
                ReadChat?.Invoke(chatObject);
                await SendMarkRead(chatObject);
            };

            // The chat lookup yields null for an unknown id rather than throwing.
            messageProcessor = new MessageProcessor(
                reader,
                history,
                OwnUser,
                (int id) => { return ChatObjects.TryGetValue(id, out ChatObject r) ? r : null; },
                chat.GetMessageByChatAndId,
                await history.GetMinId(),
                $"{config.downloadPath}{System.IO.Path.DirectorySeparatorChar}{OwnUser.Name}"
            );

            groupsBaseDirectory = $"{config.applicationDataPath}{System.IO.Path.DirectorySeparatorChar}{OwnUser.Name}";
            // Messages raised by the chat list are written as coming from the Zenronor user.
            chatList.Initialize(reader, OwnUser, groupsBaseDirectory, metadata => {
                messageProcessor.WriteNewMessage(Main.ZenronorUser, metadata);
            });

            messageProcessor.OnMessageUpdate += chat.UpdateMessage;
            messageProcessor.OnMessageAdd += (message =>
            {
                chat.AddMessage(message);
                chatList.NotifyNewMessage(message);
                // Own messages, and messages that arrive while displaying is off, get no
                // notification.
                if (MessageDisplayingActive && message.Sender != OwnUser)
                {
                    OnNotify?.Invoke(message.Sender, message.Sender.Name, message.Metadata.DisplayText);
                }
            });
            messageProcessor.OnNotify += (targetChat, title, text) => OnNotify?.Invoke(targetChat, title, text);
            messageProcessor.OnCallChange += ((long callMessageId, Message message) =>
            {
                // Group calls are stored under the group, and direct ones under the sender.
                ChatObject chat_object = (message.Receiver is Group) ? message.Receiver : message.Sender;

                // Changes for a call message that is not in the loaded log are ignored.
                if (!chat.chatLog.ContainsKey(chat_object) || !chat.chatLog[chat_object].ContainsKey(callMessageId))
                {
                    return Task.CompletedTask;
                }
                Message msg = chat.chatLog[chat_object][callMessageId];

                var meta = msg?.Metadata as CallInfo;
                // Only a call entry that has not ended is touched; changes to an ended call are
                // dropped.
                if (meta != null && meta.state != CallInfo.State.ENDED)
                {
                    switch (message.Metadata)
                    {
                        case CallJoin _:
                            if (meta.state != CallInfo.State.ENDED)
                            {
                                callManager.AddUserToCall(msg, message.Sender);
                            }
                            // A zero Unix time marks an unset StartTime, so the first join records
                            // it.
                            if (meta.StartTime.ToUnixTimeMilliseconds() == 0)
                            {
                                meta.StartTime = message.Timestamp;
                            }
                            break;
                        case CallEnd _:
                            callManager.RemoveUserFromCall(msg, message.Sender);
                            // EndTime is recorded only when the state reads ENDED after this
                            // user's removal.
                            if (meta.state == CallInfo.State.ENDED)
                            {
                                meta.EndTime = message.Timestamp;
                            }
                            break;
                    }
                    // Runs for any metadata type, persisting and redrawing the call entry.
                    UpdateCallMessage(msg);
                }
                return Task.CompletedTask;
            });
            chatList.OnUpdate += (friends, groups) =>
            {
                foreach (ChatObject chatObject in friends.Values.Cast<ChatObject>().Concat(groups.Values))
                {
                    // Gives each new friend or group an empty log, so later direct lookups such as
                    // chatLog[chat] in LoadOldMessages find an entry.
                    if (!chat.chatLog.ContainsKey(chatObject))
                    {
                        chat.AddNewChatToLog(chatObject);
                    }
                }
            };
            chatList.OnStatusChange += (User user) =>
            {
                if (Setting.NotifyOnFriendOnline && user.Status == User.UserStatus.ONLINE)
                {
                    OnNotify?.Invoke(user, "A friend has come online!", "Good news! " + user.Name + " is now online!");
                }
            };

            groupManagement = new GroupManagement(reader, OwnUser, messageProcessor, groupsBaseDirectory);

            audioPlayer = new AudioPlayer(Setting.SoundToPlay);

            settingsManagement.updatedSettings += HandleSettingsUpdate;
        }

        internal void Loaded(bool firstInit)
        {
            // Ready runs only on the first load, while the chat list refresh runs every time.
            if (firstInit)
            {
                Ready();
            }
            chatList.TriggerUpdate();
        }

        private async Task SendMarkRead(ChatObject chatObject)
        {
            // Sends the chat id and this side's highest read message id as two 64-bit values after
            // the mark_read command.
            IStream stream = reader().StreamString("mark_read");
            await stream.WriteInt64(chatObject.Id);
            await stream.WriteInt64(chatObject.MaxReadMsgId);
        }

        internal async Task HandleMessageRead(IStream stream)
        {
            long chat_id = await stream.ReadInt64();
            long chat_max_read_id = await stream.ReadInt64();
            // The id is narrowed to int for the lookup, and an unknown chat is ignored.
            if (ChatObjects.TryGetValue((int)chat_id, out ChatObject chat_object))
            {
                // A higher remote marker is adopted; an equal or lower one gets ours sent back.
                // For example, a local 40 and a remote 35 answer with 40.
                if (chat_object.MaxReadMsgId < chat_max_read_id)
                {
                    chat_object.MaxReadMsgId = chat_max_read_id;
                    ReadChat?.Invoke(chat_object);
                }
                else
                {
                    await SendMarkRead(chat_object);
                }
            }
        }

        private class ChatEventHandlers : ChatData.EventHandlers
        {
            public OverviewBase overview;

            public override async void HandleCallRequest(ChatEntryBase chatEntry, bool accepted)
            {
                Message message = chatEntry.Message;
                // Accepting while another call is active does nothing and keeps the buttons, while
                // rejecting always goes through.
                if (accepted && overview.callManager.ActiveCall != null)
                {
                    return;
                }
                chatEntry.RemoveButtons();
                if (accepted)
                {
                    await overview.callManager.AcceptCall(message);
                }
                else
                {
                    await overview.callManager.RejectCall(message);
                }
                overview.UpdateCallMessage(message);
            }

            public override async void HandleCallUserRemove(ChatEntryBase chatEntry, User user)
            {
                await overview.callManager.RemoveUserFromVoiceChat(user, chatEntry.Message);
            }

            public override void HandleDownloadAbort(ChatEntryBase chatEntry)
            {
                // The button is swapped back to a start button before the processor cancels the
                // download.
                chatEntry.SetSingleButton(new ChatEntryBase.Button { handler = HandleDownloadStart });
                overview.messageProcessor.HandleDownloadAbort(chatEntry.Message);
            }

            public override async void HandleDownloadStart(ChatEntryBase chatEntry)
            {
                ((EncryptedBinaryContent)chatEntry.Message.Metadata).DownloadProgress = 0;
                // Progress is reset and the abort button shown before the download is awaited.
                chatEntry.SetSingleButton(new ChatEntryBase.Button { handler = HandleDownloadAbort });
                await overview.messageProcessor.DownloadFileAsync(chatEntry.Message);
            }

            /// <summary>
            /// The answer goes out as a RequestUpdate under the Zenronor user, then the new state is
            /// stored in history. The metadata must be a Request.
            /// </summary>
            public override void HandleRequest(ChatEntryBase chatEntry, bool accepted)
            {
                Message message = chatEntry.Message;
                overview.messageProcessor.WriteNewMessage(Main.ZenronorUser, new RequestUpdate(message.MessageId, accepted));
                chatEntry.RemoveButtons();
                ((Request)message.Metadata).State = accepted ? RequestUpdate.State.ACCEPTED : RequestUpdate.State.REJECTED;
                overview.history.UpdateMessage(message);
            }

            public override async void LoadOldMessages(ChatObject chat, int numberOfMessages)
            {
                // The first key of the chat's log is the boundary for the history query; an empty
                // log uses int.MaxValue instead.
                long lowest_id = overview.chat.chatLog[chat].Count == 0 ? int.MaxValue : overview.chat.chatLog[chat].First().Key;
                // Loaded messages are processed concurrently, and Task.WhenAll keeps their input
                // order. REMOVE results are dropped, UPDATE ones are written back to history, and
                // the rest are reversed before being added with the flag set.
                foreach (Message message in (await Task.WhenAll((await overview.history.LoadMessagesBeforeId(chat, (int)lowest_id, numberOfMessages))
                    .Select(async message =>
                    {
                        switch (await overview.messageProcessor.ProcessMessage(message))
                        {
                            case MessageProcessor.MessageState.REMOVE:
                                return null;
                            case MessageProcessor.MessageState.UPDATE:
                                overview.history.UpdateMessage(message);
                                break;
                        }
                        return message;
                    }))).Where(m => m != null).Reverse())
                {
                    overview.chat.AddMessage(message, true);
                }
            }
        }

        private delegate void InitializeClientDelegate(IStream stream);
        private delegate Task UpdateFriendsDelegate(IStream stream);
        private delegate Task UpdateGroupsDelegate(IStream stream);
        private delegate void UpdateChatLogDelegate(IStream stream);

        private void HandleSettingsUpdate(Setting oldSetting)
        {
            // The audio player is rebuilt only when the sound changes, while the time format is
            // reapplied on every update.
            if (Setting.SoundToPlay != oldSetting.SoundToPlay)
            {
                audioPlayer = new AudioPlayer(Setting.SoundToPlay);
            }
            Message.UseLongTimeFormat = Setting.ShowSecondsInTimestamp;
        }

        internal async Task LoadAllChats(int limit)
        {
            // Every friend and group is fetched with the given limit. Each chat's messages are
            // processed concurrently with the second argument false before the chat log is seeded
            // with the surviving messages.
            chat.InitializeChatLog(
                (await Task.WhenAll((await history.FetchAllChatLogs(chatList.friends.Values.Cast<ChatObject>().Union(chatList.groups.Values).ToList(), limit))
                        .Select(async kv =>
                            (chat: kv.Key, messages: (await Task.WhenAll(kv.Value.Select(async message =>
                            {
                                // Zenronor-user messages with a non-positive id are kept as they
                                // are, without processing.
                                if (message.Sender != Main.ZenronorUser || message.MessageId > 0)
                                {
                                    // REMOVE drops the message from the seeded log, and UPDATE
                                    // writes it back to history first.
                                    switch (await messageProcessor.ProcessMessage(message, false))
                                    {
                                        case MessageProcessor.MessageState.REMOVE:
                                            return null;
                                        case MessageProcessor.MessageState.UPDATE:
                                            history.UpdateMessage(message);
                                            break;
                                    }
                                }
                                return message;
                            }))).Where(m => m != null))
                        ))
                )
            );
        }

        public async Task InitiateCall(ChatObject callee)
        {
            Message message = await callManager.InitiateCall(callee);
            // A null result means no call message was produced, so nothing is stored or shown.
            if (message != null)
            {
                history.AddMessage(message);
                chat.AddMessage(message);
            }
        }

        public abstract Action DefaultNotificationHandler(ChatObject targetChat);

        /// <summary>
        /// Called by Loaded on the first load only.
        /// </summary>
        public abstract void Ready();
    }
}
