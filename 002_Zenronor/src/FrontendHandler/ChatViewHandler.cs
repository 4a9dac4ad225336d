/*
 * Receives payload objects from a chat web view and routes each one by its runtime type to a
 * handler. The handlers update static chat, contact and history state, send requests to the server
 * through ConnectionHandler, and report back to the view by running JavaScript calls through JS.
 * Most server actions await a reply and pass success to the view as a JSON boolean, taken from a
 * nonzero Time or GroupId. The nested classes are the payload shapes the view sends. Login
 * completion is tracked per instance, and a static reference to the last constructed instance
 * answers AlreadyLoggedIn.
 */
using System.Text.Json;
using Zenronor.BackendHandler;
using Zenronor.Connection;
using Zenronor.MessageData;
using Zenronor.Protocol;
using Sodium;

namespace Zenronor.FrontendHandler;

public class ChatViewHandler : Handler {

    /// <summary>
    /// Set to true only in FinishedLogin. When it is true, a later Ready payload rebuilds the chat
    /// UI directly instead of waiting for the login flow to call FinishedLogin.
    /// </summary>
    private bool alreadyLoggedIn = false;
    /// <summary>
    /// Subscribers run at most once per FinishedLogin call, because that method takes the delegate,
    /// clears the event and then invokes it. Handlers added afterwards wait for the next
    /// FinishedLogin.
    /// </summary>
    public static event Action? OnLoggedIn;
    /// <summary>
    /// Overwritten by every constructor call, so it refers to the most recently constructed
    /// instance. It stays null until one exists.
    /// </summary>
    private static ChatViewHandler? current;

    /// <summary>
    /// Dispatch uses type patterns on unrelated nested classes, so the order of the cases does not
    /// change which one matches. An object of any other type is ignored without error.
    /// </summary>
    public async Task handleSubmission(Object target) {
        switch (target) {
            case Ready ready: {
                // The view is marked ready and InChat is taken from the payload before any
                // rebuild. The rebuild calls below then see the current chat-visible state.
                JS.SetReady();
                ChatHandler.InChat = ready.chatActive;
                // Rebuilds the full view after login: current user, every chat, the contact list,
                // the active chat and its history. It then calls FinishedLogin again, which
                // re-saves the default user only if it changed.
                if (alreadyLoggedIn) {
                    JS.SetCurrentUser();
                    foreach (var chat in ChatHandler.chats.Values) {
                        chat.InitChat();
                    }

                    ContactListHandler.RenderContactList();
                    ContactListHandler.SetActiveChat(ChatHandler.activeChat, true);
                    ChatHandler.ProvideLoadedHistory(true);
                    FinishedLogin();
                }

                break;
            }
            case ActiveChatSwitch activeChat: {
                var contact = ContactListHandler.GetContact(activeChat.id);
                // Ignored unless the id resolves to a known contact that also has a chat handler,
                // so a switch to an unloaded chat does nothing.
                if (contact != null && ChatHandler.chats.ContainsKey(contact)) {
                    ChatHandler.SwitchChat(contact, false);
                }

                break;
            }
            case ChatInput msg: {
                await InputHandler.QueueMessage(msg);
                break;
            }
            case AccessRequest accessRequest: {
                await handleAccessRequest(accessRequest);
                break;
            }
            case FriendRequest friendRequest: {
                await handleFriendRequest(friendRequest);
                break;
            }
            case GroupInvitation groupInvitation: {
                await handleGroupInvitation(groupInvitation);
                break;
            }
            case HideChat: {
                ChatHandler.InChat = false;
                // Leaving the chat view resets the unread count to zero and marks the active
                // chat's messages read, except when the active chat is a User.Local.
                if (!(ChatHandler.activeChat is User.Local)) {
                    ContactListHandler.SetReadMessages(ChatHandler.activeChat!, 0);
                    ChatHandler.MarkMessagesRead(ChatHandler.activeChat!);
                }

                break;
            }
            case DownloadFile downloadFile: {
                await handleFileDownload(downloadFile);
                break;
            }
            case AbortFileDownload abortFileDownload: {
                await FileDownloader.Abort(abortFileDownload.messageId);
                break;
            }
            case SearchFriends search: {
                await searchFriends(search);
                break;
            }
            case AddFriend friend: {
                await addFriend(friend);
                break;
            }
            case DeleteFriend deletefriend: {
                await deleteFriend(deletefriend);
                break;
            }
            case CreateGroup group: {
                await createGroup(group);
                break;
            }
            case InviteGroupUser group: {
                await inviteToGroup(group);
                break;
            }
            case DeleteGroup group: {
                await deleteGroup(group);
                break;
            }
            case PromoteUser group: {
                await promoteUser(group);
                break;
            }
            case DemoteUser group: {
                await demoteUser(group);
                break;
            }
            case KickUser group: {
                await kickUser(group);
                break;
            }
            case SearchHistory search: {
                await searchHistory(search);
                break;
            }
            case LoadSearchGap load: {
                await loadSearchGap(load);
                break;
            }
            case LoadMoreChats load: {
                await ChatHandler.LoadChats(ChatHandler.activeChat!);
                break;
            }
            case InputKeyDown: {
                playTypingSound();
                break;
            }
            case HoverImage or HideHoverImage: {
                // Unused
                break;
            }
            case UpdateSingleLineWidths widths: {
                updateSingleLineWidths(widths);
                break;
            }
            case InvalidateAllWidths widths: {
                await invalidateAllWidths();
                break;
            }
            case OpenDownloadedFile downloadPath: {
                DataViewer.ShowPhoto(downloadPath.path);
                break;
            }
            case OpenImageFile path: {
                DataViewer.ShowPhoto(path.path);
                break;
            }
        }
    }

    /// <summary>
    /// Resets SingleLineWidth to -1 on every in-memory message first. The stored widths are cleared
    /// only after ConnectionHandler.Initialized completes, so History.Current is touched only after
    /// that task finishes.
    /// </summary>
    private async Task invalidateAllWidths() {
        foreach (var chat in ChatHandler.chats.Values) {
            foreach (var msg in chat.messages.Values) {
                msg.SingleLineWidth = -1;
            }
        }

        await ConnectionHandler.Initialized;
        await History.Current.InvalidateAllSingleLineWidths();
    }
    private void playTypingSound() {
        if (Settings.ActiveSettings.TypingSound)
            TypingSound.PlayRandom();
    }

    /// <summary>
    /// widths maps message id to width. Ids with no loaded message are skipped. For example, {5:
    /// 120, 9: 80} with only message 5 loaded sets and persists only message 5. Persistence runs in
    /// the background through Task.Run, wrapped by MauiUtils.CatchError, so this method returns
    /// without waiting for it.
    /// </summary>
    private void updateSingleLineWidths(UpdateSingleLineWidths widths) {
        if (ContactListHandler.knownContacts.TryGetValue(widths.id, out var contact) && ChatHandler.chats.TryGetValue(contact, out var chat)) {
            var messages = new List<Message>();
            foreach (var entry in widths.widths) {
                if (chat.messages.TryGetValue(entry.Key, out var message)) {
                    message.SingleLineWidth = entry.Value;
                    messages.Add(message);
                }
            }

            MauiUtils.CatchError(Task.Run(() => History.Current.UpdateMessageSingleLineWidths(messages)));
        }
    }

    /// <summary>
    /// Does nothing for an unknown contact or empty text. When a gap exists, the view first gets
    /// the timestamp of the message just after the last gap (End + 1). That message is loaded from
    /// History and added to the chat if it is not already in memory. Results are then streamed to
    /// the view one at a time.
    /// </summary>
    private async Task searchHistory(SearchHistory search) {
        if (ContactListHandler.knownContacts.TryGetValue(search.id, out var contact) && search.text != "") {
            var lastGap = await History.Current.GetLastGap(contact.Id);
            if (lastGap != null && ChatHandler.chats.TryGetValue(contact, out var handler)) {
                // The in-memory message dictionary is read through MauiUtils.RunOnMainThread
                // rather than directly from this async continuation.
                var message = await MauiUtils.RunOnMainThread(() => handler.messages.GetValueOrDefault(lastGap.End + 1));
                if (message is null) {
                    var fetchedMessage = await History.Current.LoadSingleMessageByChatId(contact.Id, lastGap.End + 1);
                    if (fetchedMessage is not null) {
                        message = fetchedMessage;
                        await ChatHandler.AddMessage(fetchedMessage);
                    }
                }

                if (message is not null)
                    JS.Execute($"OldestGapfreeMessage('{message.ServerTime:dd.MM.yyyy HH:mm:ss}')");
            }

            // The search text is wrapped as a LIKE pattern, so "cat" becomes "%cat%" and matches
            // the text anywhere in a message. search.count is passed through to SearchMessages.
            await foreach (var result in History.Current.SearchMessages(contact, new History.LikeSearchConstraint("%" + search.text + "%"), search.count)) {
                // Text fields go through JS.escapeJS because they sit inside single-quoted
                // JavaScript literals. Id is numeric and is interpolated bare.
                JS.Execute($"PushSearchResult('{JS.escapeJS(result.GetText())}', '{result.ServerTime:dd.MM.yyyy HH:mm:ss}', {result.Id}, '{JS.escapeJS(result.Sender.Name)}')");
            }
        }
    }

    /// <summary>
    /// Fetches gaps in the order SearchGapsNewerThan returns them, skipping gaps that are already
    /// being fetched or have End == -1. It stops once the fetched message count exceeds load.num.
    /// The first eligible gap after that point is not fetched, and the message right after it
    /// becomes the view's oldest gap-free point.
    /// </summary>
    private async Task loadSearchGap(LoadSearchGap load) {
        if (ContactListHandler.knownContacts.TryGetValue(load.id, out var contact)) {
            long gapSum = 0;
            History.Gap? lastGap = null;
            foreach (var gap in await History.Current.SearchGapsNewerThan(contact.Id, 0)) {
                if (MessageReceiver.FetchingGaps.ContainsKey(gap) || gap.End == -1)
                    continue;

                // The check runs before fetching. With num 100 and gaps of 60, 50 and 30 messages,
                // the first two are fetched (sum 60, then 110). The third sees 110 > 100 and
                // becomes lastGap without being fetched.
                if (gapSum > load.num) {
                    lastGap = gap;
                    break;
                }

                await MessageReceiver.FetchGap(contact.Id, gap, false);
                // Gap size counts both ends inclusively, so Start 1 and End 60 adds 60.
                gapSum += gap.End - gap.Start + 1;
            }

            if (ChatHandler.chats.TryGetValue(contact, out var handler)) {
                Message? message = null;
                if (lastGap != null) {
                    var gapEnd = lastGap.End;
                    message = await MauiUtils.RunOnMainThread(() => handler.messages.GetValueOrDefault(gapEnd + 1));
                    if (message is null) {
                        var fetchedMessage = await History.Current.LoadSingleMessageByChatId(contact.Id, gapEnd + 1);
                        if (fetchedMessage is not null) {
                            message = fetchedMessage;
                            await ChatHandler.AddMessage(fetchedMessage);
                        }
                    }
                }

                // With no lastGap (every eligible gap fetched) or no loadable message, the view
                // gets the call without an argument.
                if (message is not null)
                    JS.Execute($"OldestGapfreeMessage('{message.ServerTime:dd.MM.yyyy HH:mm:ss}')");
                else
                    JS.Execute("OldestGapfreeMessage()");
            }
        }
    }

    /// <summary>
    /// The view call carries the group user id and success, which is true when the reply has a
    /// nonzero Time. No local group state is changed here.
    /// </summary>
    private async Task kickUser(KickUser details) {
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupKickUserReply>(new GroupKickUser {
            GroupId = details.groupId,
            UserId = details.userId
        });
        // JsonSerializer turns the bool into the JavaScript literals true and false. bool.ToString
        // would produce True and False, which JavaScript does not accept.
        JS.Execute($"KickUser({details.userId}, {JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task demoteUser(DemoteUser details) {
        // Same request and reply pattern as kickUser, with a demote request.
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupDemoteUserReply>(new GroupDemoteUser {
            GroupId = details.groupId,
            UserId = details.userId
        });
        JS.Execute($"DemoteUser({details.userId}, {JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task promoteUser(PromoteUser details) {
        // Same request and reply pattern as kickUser, with a promote request.
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupPromoteUserReply>(new GroupPromoteUser {
            GroupId = details.groupId,
            UserId = details.userId
        });
        JS.Execute($"PromoteUser({details.userId}, {JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task deleteGroup(DeleteGroup group) {
        // Success goes to the view, but the group is not removed from ContactListHandler here.
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupDeleteReply>(new GroupDelete {
            GroupId = group.groupId
        });
        JS.Execute($"DeleteGroup({JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task inviteToGroup(InviteGroupUser details) {
        // Both the group and the friend must be known locally. Otherwise nothing is sent and the
        // view receives no call.
        if (ContactListHandler.Groups.TryGetValue(details.groupId, out var group) && ContactListHandler.Friends.TryGetValue(details.userId, out var friend)) {
            // The group's private key is placed in a libsodium sealed box for the friend's public
            // key, so only the holder of the matching private key can open it.
            var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupInviteUserReply>(new GroupInviteUser {
                GroupId = group.Id,
                UserId = friend.Id,
                Privkey = SealedPublicKeyBox.Create(group.KeyPair.PrivateKey, friend.PublicKey)
            });
            JS.Execute($"InviteGroupUser('{JS.escapeJS(friend.Name)}', {JsonSerializer.Serialize(reply.Time != 0)})");
        }
    }

    private async Task createGroup(CreateGroup group) {
        // A fresh group key pair is created locally. The server receives the public key and the
        // private key sealed to the current user's key pair.
        var groupKeys = PublicKeyBox.GenerateKeyPair();
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupCreateReply>(new GroupCreate {
            Name = group.name,
            Pubkey = groupKeys.PublicKey,
            Privkey = SealedPublicKeyBox.Create(groupKeys.PrivateKey, User.CurrentUser!.KeyPair)
        });
        // A nonzero GroupId signals success to the view. Only then is the local group built, stored
        // and switched to.
        JS.Execute($"CreateGroup('{JS.escapeJS(group.name)}', {JsonSerializer.Serialize(reply.GroupId != 0)})");
        if (reply.GroupId == 0) return;

        var newGroup = new Group(reply.GroupId, group.name, true, groupKeys);
        EncryptionHandler.WriteGroupKeys(newGroup);
        // The group is added to knownContacts only when it was newly added to Groups. If the id
        // was already present, the existing entry stays, and that entry is what the switch below
        // opens.
        if (ContactListHandler.Groups.TryAdd(reply.GroupId, newGroup)) {
            ContactListHandler.knownContacts.TryAdd(reply.GroupId, newGroup);
        }

        ContactListHandler.RenderContactList();
        ChatHandler.SwitchChat(ContactListHandler.Groups[reply.GroupId], false);
    }

    private async Task deleteFriend(DeleteFriend friend) {
        // Only the server request is made. Local friend and contact entries are left unchanged
        // here.
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<DeleteFriendReply>(new Protocol.DeleteFriend {
            UserId = friend.id
        });
        JS.Execute($"DeletedFriend('{JS.escapeJS(friend.name)}', {JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task addFriend(AddFriend friend) {
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<RequestFriendReply>(new RequestFriend {
            UserId = friend.id
        });
        JS.Execute($"AddedFriend('{JS.escapeJS(friend.name)}', {JsonSerializer.Serialize(reply.Time != 0)})");
    }

    private async Task searchFriends(SearchFriends friends) {
        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<FriendsSearchReply>(new FriendsSearch {
            Name = friends.name
        });
        // The reply's friend list is serialized to JSON and passed as the JavaScript argument.
        JS.Execute($"SearchFriends({JsonSerializer.Serialize(reply.Friends)})");
    }

    /// <summary>
    /// id is resolved through ContactListHandler.GetContact before the switch.
    /// </summary>
    public class ActiveChatSwitch {
        public long id { get; set; }
    }

    public class ChatInputFile {
        public required string path { get; set; }
        public  required string base64 { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public bool named { get; set; }
    }

    /// <summary>
    /// Passed whole to InputHandler.QueueMessage.
    /// </summary>
    public class ChatInput {
        public required string msg { get; set; }
        public required ChatInputFile[] files { get; set; }
    }

    /// <summary>
    /// id is a message id that is looked up in chat 0. accept chooses between sending the private
    /// key and sending an empty key.
    /// </summary>
    public class AccessRequest {
        public long id { get; set; }
        public bool accept { get; set; }
    }

    /// <summary>
    /// id is a message id in chat 0 that holds the friend request.
    /// </summary>
    public class FriendRequest {
        public long id { get; set; }
        public bool accept { get; set; }
    }

    /// <summary>
    /// id is a message id in chat 0 that holds the invitation.
    /// </summary>
    public class GroupInvitation {
        public long id { get; set; }
        public bool accept { get; set; }
    }

    /// <summary>
    /// Both ids locate the message, and every progress, error and done call back to the view
    /// carries them.
    /// </summary>
    public class DownloadFile {
        public long messageId { get; set; }
        public long chatId { get; set; }
    }

    public class AbortFileDownload {
        public long messageId { get; set; }
    }

    public class OpenDownloadedFile
    {
       public required string path { get; set; }
    }
    
    public class OpenImageFile
    {
       public required string path { get; set; }
    }

    public class SearchFriends
    {
        public string name { get; set; }
    }

    public class AddFriend {
        public long id { get; set; }
        public required string name { get; set; }
    }

    public class DeleteFriend {
        public long id { get; set; }
        public required string name { get; set; }
    }

    public class CreateGroup {
        public required string name { get; set; }
    }

    public class InviteGroupUser {
        public long groupId { get; set; }
        public long userId { get; set; }
    }

    public class DeleteGroup {
        public long groupId { get; set; }
    }

    public class PromoteUser {
        public long groupId { get; set; }
        public long userId { get; set; }

    }

    public class DemoteUser {
        public long groupId { get; set; }
        public long userId { get; set; }
    }

    public class KickUser {
        public long groupId { get; set; }
        public long userId { get; set; }
    }

    /// <summary>
    /// count is passed to SearchMessages together with the contact and the pattern.
    /// </summary>
    public class SearchHistory {
        public long id { get; set; }
        public required string text { get; set; }
        public long count { get; set; }
    }

    /// <summary>
    /// num is the threshold that the running total of fetched gap messages must exceed before
    /// fetching stops.
    /// </summary>
    public class LoadSearchGap {
        public long id { get; set; }
        public long num { get; set; }
    }

    public class HoverImage {
        public required string path { get; set; }
    }

    public class HideHoverImage { }
    
    /// <summary>
    /// widths maps message id to its measured single-line width for the chat given by id.
    /// </summary>
    public class UpdateSingleLineWidths {
        public long id { get; set; }
        public required Dictionary<long, long> widths { get; set; }
    }
    
    public class Ready {
        /// <summary>
        /// Copied into ChatHandler.InChat on every Ready.
        /// </summary>
        public bool chatActive { get; set; }
    }

    public class InvalidateAllWidths { }

    public class InputKeyDown { }

    public class HideChat { }

    public class LoadMoreChats { }

    public override string Path => "chatview.html";

    /// <summary>
    /// Uses ExecuteNoAwait, so the caller continues without waiting for the view to run the update.
    /// </summary>
    public void UpdateLoginState(string msg) {
        JS.ExecuteNoAwait($"UpdateLoadingState('{JS.escapeJS(msg)}')");
    }

    private async Task handleFileDownload(DownloadFile download) {
        try {
            // An unknown chat and message pair returns without any view call.
            Message? message = ChatHandler.FetchMessageByChatAndMessageId(download.chatId, download.messageId);
            if (message is null)
                return;

            bool processed = false;
            await foreach (var progress in Zenronor.BackendHandler.FileDownloader.Download(message)) {
                processed = true;
                JS.Execute($"UpdateFileDownloadProgress({download.chatId}, {download.messageId}, {progress})");
            }

            // An empty progress stream is reported as an error that shows the message text
            // followed by a period.
            if (!processed) {
                JS.Execute(
                    $"ReportFileDownloadError({download.chatId}, {download.messageId}, '{JS.escapeJS(message.GetText())}.')");
                return;
            }

            JS.Execute(
                $"MarkFileDownloadDone({download.chatId}, {download.messageId}, '{JS.escapeJS(message.DownloadPath())}')");
        } catch (Zenronor.BackendHandler.FileDownloader.Exception e) {
            JS.Execute($"ReportFileDownloadError({download.chatId}, {download.messageId}, '{JS.escapeJS(e.Message)}')");
        }
    }

    /// <summary>
    /// Clears NextLoginUser. When LastDefaultUser is set, the current user's name becomes
    /// DefaultUser, and settings are saved only if the name changed. OnLoggedIn is raised last,
    /// after the settings work.
    /// </summary>
    public void FinishedLogin() {
        JS.Execute($"FinishedLogin()");
        alreadyLoggedIn = true;
        AppSettings.ActiveSettings.NextLoginUser = "";
        if (AppSettings.ActiveSettings.LastDefaultUser) {
            var userName = User.CurrentUser!.Name;
            if (AppSettings.ActiveSettings.DefaultUser != userName) {
                AppSettings.ActiveSettings.DefaultUser = userName;
                AppSettings.Save(AppSettings.ActiveSettings);
            }
        }
        var onLoggedIn = OnLoggedIn;
        OnLoggedIn = null;
        onLoggedIn?.Invoke();
    }

    /// <summary>
    /// Accepting encrypts the current user's private key for the requester's public key. Declining
    /// sends an empty key with the same public key. RequestState is changed locally before the
    /// reply arrives, so it stays changed even when reply.Time is 0. The view is updated only on a
    /// nonzero Time.
    /// </summary>
    private async Task handleAccessRequest(AccessRequest accessRequest) {
        Message? message = ChatHandler.FetchMessageByChatAndMessageId(0, accessRequest.id);
        if (message is null) return;

        MessageData.AccessRequest request = message.MessageData.AccessRequest!;
        Protocol.AccessRequestDecision decision;
        if (accessRequest.accept) {
            request.RequestState = MessageData.RequestState.Accepted;
            decision = new AccessRequestDecision {
                EncryptedPrivkey = EncryptionHandler.EncryptMessage(User.CurrentUser!.KeyPair.PrivateKey, request.Pubkey),
                Pubkey = request.Pubkey
            };
        }
        else {
            request.RequestState = MessageData.RequestState.Declined;
            decision = new AccessRequestDecision {
                EncryptedPrivkey = Array.Empty<byte>(),
                Pubkey = request.Pubkey
            };
        }

        var reply = await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<AccessRequestDecisionReply>(decision);
        if (reply.Time != 0)
            JS.Execute($"UpdateAccessRequest({message.Id}, '{request.RequestState}', '{JS.escapeJS(request.Token)}')");
    }

    /// <summary>
    /// Sends an accept or decline for the sender's UserId. As with access requests, RequestState is
    /// set before the server answers, and the view is told only when the returned Time is nonzero.
    /// </summary>
    private async Task handleFriendRequest(FriendRequest friendRequest) {
        Message? message = ChatHandler.FetchMessageByChatAndMessageId(0, friendRequest.id);
        if (message is null) return;

        MessageData.FriendRequest request = message.MessageData.FriendRequest!;

        long serverTime;
        if (friendRequest.accept) {
            request.RequestState = MessageData.RequestState.Accepted;
            serverTime = (await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<AcceptFriendRequestReply>(new AcceptFriendRequest {
                UserId = request.UserId
            })).Time;
        }
        else {
            request.RequestState = MessageData.RequestState.Declined;
            serverTime = (await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<DeclineFriendRequestReply>(new DeclineFriendRequest {
                UserId = request.UserId
            })).Time;
        }

        if (serverTime != 0)
            JS.Execute($"UpdateFriendRequest({message.Id}, '{request.RequestState}', '{JS.escapeJS(request.UserName)}')");
    }
    
    /// <summary>
    /// Accepts or declines by GroupId. The local RequestState changes first, and the view update
    /// with the group and inviter names follows only on a nonzero server Time.
    /// </summary>
    private async Task handleGroupInvitation(GroupInvitation groupInvitation) {
        Message? message = ChatHandler.FetchMessageByChatAndMessageId(0, groupInvitation.id);
        if (message is null) return;

        MessageData.GroupInvitation request = message.MessageData.GroupInvitation!;

        long serverTime;
        if (groupInvitation.accept) {
            request.RequestState = MessageData.RequestState.Accepted;
            serverTime = (await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupAcceptInvitationReply>(new GroupAcceptInvitation {
                GroupId = request.GroupId
            })).Time;
        }
        else {
            request.RequestState = MessageData.RequestState.Declined;
            serverTime = (await ConnectionHandler.serverCommunicationHandler!.SendAndReceive<GroupDeclineInvitationReply>(new GroupDeclineInvitation {
                GroupId = request.GroupId
            })).Time;
        }

        if (serverTime != 0)
            JS.Execute($"UpdateGroupInvitation({message.Id}, '{request.RequestState}', '{JS.escapeJS(request.GroupName)}', '{JS.escapeJS(request.InvitingName)}')");
    }

    public ChatViewHandler() {
        current = this;
    }

    /// <summary>
    /// Returns false when no instance has been constructed yet.
    /// </summary>
    public static bool AlreadyLoggedIn() {
        return current?.alreadyLoggedIn ?? false;
    }
}
