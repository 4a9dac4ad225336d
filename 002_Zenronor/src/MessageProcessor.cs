/*
 * Handles chat messages in both directions: it sends the user's outgoing content and decodes what
 * the server delivers. InputBase turns user actions into Metadata objects and hands them to a
 * SendMessage delegate, which MessageProcessor can satisfy with WriteNewMessage. MessageProcessor
 * gives each new message a negative temporary id, stores it in History, raises OnMessageAdd and
 * streams it to the server through the current reader. It then swaps the temporary id for the one
 * the server returns. Incoming messages are read from a stream, unsealed with libsodium, checked
 * by ProcessMessage and written to History in batches. Encrypted files are downloaded, decrypted
 * and saved under a download folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Zenronor.Messagedata;
using Sodium;

namespace Zenronor
{
    /// <summary>
    /// Front end for the chat input. Every Send method targets ActiveChat and goes through the
    /// delegates given to Initialize, so Initialize must run before any of them.
    /// </summary>
    public class InputBase
    {
        /// <summary>
        /// Chat that all Send methods address. InputAllowed compares it against Main.ZenronorUser.
        /// </summary>
        public ChatObject ActiveChat;
        /// <summary>
        /// Receives every outgoing Metadata together with ActiveChat. It is null until Initialize
        /// runs.
        /// </summary>
        private SendMessage messageSender;
        /// <summary>
        /// Gives the local path where SendImage stores image bytes for a chat.
        /// </summary>
        private ImagePath imagePath;

        /// <summary>
        /// Disables input field in private chat with oneself.
        /// </summary>
        public bool InputAllowed => ActiveChat != Main.ZenronorUser;

        /// <summary>
        /// Only stores both delegates. A later call replaces them.
        /// </summary>
        internal void Initialize(SendMessage messageSender, ImagePath imagePath)
        {
            this.messageSender = messageSender;
            this.imagePath = imagePath;
        }

        /// <summary>
        /// Wraps the text as DisplayText of a plain Metadata object.
        /// </summary>
        public void SendText(string text)
        {
            messageSender(ActiveChat, new Metadata { DisplayText = text });
        }

        /// <summary>
        /// Sends one File message for each name, in array order. An empty array sends nothing.
        /// </summary>
        public void SendFile(string[] fileNames)
        {
            foreach(var fileName in fileNames)
                messageSender(ActiveChat, new File(fileName));
        }

        /// <summary>
        /// Single-file form of the array overload.
        /// </summary>
        public void SendFile(string fileName)
        {
            messageSender(ActiveChat, new File(fileName));
        }

        /// <summary>
        /// The image is written to disk first so that the File message can point to a real path.
        /// </summary>
        public void SendImage(byte[] imageBytes)
        {
            // save file locally
            string filepath = imagePath(ActiveChat);
            // Creates any missing directories along the delegate's path before the write. Without
            // this, WriteAllBytes fails for a new chat folder.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(filepath));
            System.IO.File.WriteAllBytes(filepath, imageBytes);
            // SentAsImage marks the file as an image. WritePendingMessage then sends it as
            // "send_image" and without an encrypted file name.
            messageSender(ActiveChat, new File(filepath) { SentAsImage = true });
        }

        /// <summary>
        /// Maps a chat to the file path for an image sent into it.
        /// </summary>
        internal delegate string ImagePath(ChatObject chatObject);
        /// <summary>
        /// Signature matching MessageProcessor.WriteNewMessage(ChatObject, Metadata).
        /// </summary>
        internal delegate void SendMessage(ChatObject chatObject, Metadata metadata);
    }

    /// <summary>
    /// Works between the server stream, History and the UI events. Outgoing messages go through
    /// WriteMessage and WritePendingMessage. Incoming ones go through ReceiveSingleMessage and
    /// ProcessMessage. File downloads go through DownloadFileAsync, RequestFile and WriteFile.
    /// </summary>
    public class MessageProcessor
    {
        /// <summary>
        /// Decodes the decrypted file-name bytes in ProcessMessage.
        /// </summary>
        private static readonly UTF8Encoding utf = new UTF8Encoding();

        /// <summary>
        /// Called again for each request rather than cached, so each stream comes from whatever
        /// reader it returns at that moment.
        /// </summary>
        private readonly Main.ReaderGetter reader;
        private readonly string downloadBasePath;
        private readonly History history;
        private readonly User ownUser;
        private readonly ChatObjectFromId chatObjectFromId;
        private readonly MessageFromId messageFromId;
        /// <summary>
        /// Next temporary id. Each new message takes the current value and then decrements it, so
        /// ids count down and never repeat within one instance.
        /// </summary>
        private int nextTemporaryMessageId = -1;

        /// <summary>
        /// The two lookup delegates resolve ids into chats and messages. minimumId sets where
        /// temporary ids start.
        /// </summary>
        public MessageProcessor(Main.ReaderGetter reader, History history, User ownUser, ChatObjectFromId chatObjectFromId, MessageFromId messageFromId, int minimumId, string downloadBasePath)
        {
            this.reader = reader;
            this.history = history;
            this.ownUser = ownUser;
            this.downloadBasePath = downloadBasePath;
            this.chatObjectFromId = chatObjectFromId;
            this.messageFromId = messageFromId;

            // Example: minimumId -10 gives temporary ids -11, -12, -13 and so on.
            this.nextTemporaryMessageId = minimumId - 1;
        }

        /// <summary>
        /// Raised with the temporary or current id when a message changes: after sending, on
        /// download progress and when a download finishes.
        /// </summary>
        public event UpdatedMessage OnMessageUpdate;
        public event AddedMessage OnMessageAdd;
        public event UserNotify OnNotify;
        public event CallChange OnCallChange;

        /// <summary>
        /// Resolves ids, decrypts sealed fields and carries out side effects for one message. It
        /// returns REMOVE when the message cannot be used, UPDATE when any field was changed here,
        /// and SANE otherwise. The steps run in a fixed order: sender and receiver are resolved
        /// first, and the encrypted-content, request, call and call-end checks then use them.
        /// </summary>
        public async Task<MessageState> ProcessMessage(Message message, bool backgroundDownload = false)
        {
            // This compares against Main.ZenronorUser and is read before the sender is replaced
            // below, so it reflects the sender as received.
            bool isFromZenronorUser = message.Sender == Main.ZenronorUser;
            // Set by every step that changes the message, so that the caller knows to store it
            // again.
            bool refresh = false;

            // identify message sender
            if (message.Metadata is SenderId senderId && senderId.SenderId != 0)
            {
                // A SenderId means the server named the author explicitly. An unknown id, or an id
                // that is not a User, drops the message.
                message.Sender = (User)chatObjectFromId(senderId.SenderId);
                if (message.Sender == null) // cannot process message
                    return MessageState.REMOVE;
                refresh = true;
            }

            // identify message receiver
            if (message.Metadata is ReceiverId receiverId && receiverId.ReceiverId != 0)
            {
                // A ReceiverId names the other party. In that case the message is treated as
                // written by ownUser, so the sender is overwritten.
                message.Receiver = (User)chatObjectFromId(receiverId.ReceiverId);
                if (message.Receiver == null) // cannot process message
                    return MessageState.REMOVE;

                message.Sender = ownUser;

                refresh = true;
            }

            // handle encrypted additional informations
            if (message.Metadata is EncryptedBinaryContent encryptedContent)
            {
                // File names are sealed separately from the content and must be decrypted before
                // the extension check below can run.
                if (encryptedContent is EncryptedFileContent encryptedFile)
                {
                    // Group messages are sealed to the group's key pair, and everything else to
                    // ownUser's.
                    var chatObject = message.Receiver is Group ? message.Receiver : ownUser;

                    // decrypt file name
                    try
                    {
                        // Opening fails when the name was sealed to some other key pair. The catch
                        // then drops the message.
                        encryptedFile.FileName = utf.GetString(SealedPublicKeyBox.Open(encryptedFile.EncryptedFileName,
                            chatObject.PrivateKey, chatObject.PublicKey));
                        refresh = true;
                    }
                    catch (Exception)
                    {
                        return MessageState.REMOVE; // message was not for us
                    }
                }

                // A copy of a message already present in the partner's chat is dropped. Otherwise
                // the copy takes over the referenced id.
                if (encryptedContent is MessageReference messageReference) // message was copied from another chat
                {
                    // The chat is the sender when we are the receiver, and otherwise the receiver.
                    if (messageFromId(message.Receiver == ownUser ? message.Sender : message.Receiver, messageReference.ReferencedMessageId) != null)
                        return MessageState.REMOVE;
                    message.MessageId = messageReference.ReferencedMessageId; // original id for deletion purposes
                }

                // identify if message should be automatically downloaded
                encryptedContent.AutomaticDownload = backgroundDownload ? false :
                    encryptedContent is EncryptedImage || encryptedContent is OwnEncryptedImage ||
                    (encryptedContent is EncryptedFileContent encFile &&
                    !Main.extensionWhitelist.All(ext => !encFile.FileName.EndsWith("." + ext)));

                // automatically download files
                if (encryptedContent.AutomaticDownload)
                {
                    // download image in background
                    Task.Run(async () =>
                    {
                        // Reached only when AutomaticDownload was set. That never happens for
                        // background loads. Otherwise it is set for images, and for files whose
                        // name ends in "." plus a whitelisted extension: the negated All is true
                        // as soon as any extension matches, so "a.png" passes when "png" is
                        // listed. The task is not awaited, so ProcessMessage returns before the
                        // download ends.
                        await DownloadFileAsync(message, true);

                        // notify about image download
                        var chatObject = message.Receiver is Group ? message.Receiver : message.Sender;
                        OnNotify?.Invoke(chatObject, message.Sender.Name + " sent an image", " ");
                    });
                }
                else if (isFromZenronorUser)
                {
                    // Offer notification for content that is not downloaded automatically. It
                    // shows the decrypted name and the size formatted by
                    // ChatEntryBase.DisplaySize.
                    OnNotify?.Invoke(message.Receiver is Group ? message.Receiver : message.Sender, message.Sender.Name + " offered a file",
                        (encryptedContent as EncryptedFileContent).FileName + $" ({ChatEntryBase.DisplaySize(encryptedContent.Length)})");
                }
            }

            // The server reports a new state for an earlier request. Only the stored Request
            // object is changed, and it is written back to history.
            if (message.Metadata is RequestUpdate requestUpdate)
            {
                // Requests are looked up in the chat with Main.ZenronorUser.
                var referencedMessage = messageFromId(Main.ZenronorUser, requestUpdate.ReferencedMessageId)?.Metadata as Request;
                // Skips unknown requests and states that are already equal, so repeated updates
                // cause no history write.
                if (referencedMessage != null && referencedMessage.State != requestUpdate.RequestState)
                {
                    referencedMessage.State = requestUpdate.RequestState;
                    // The message is looked up again by id because the cast above kept only the
                    // metadata.
                    history.UpdateMessage(messageFromId(Main.ZenronorUser, requestUpdate.ReferencedMessageId));
                }
            }

            // Call invitation. Target is the group for group calls and the caller otherwise.
            if (message.Metadata is CallInfo callInfo)
            {
                // Chooses the key pair used to unseal the nonce and key, under the same rule as
                // for file names.
                var chatObject = message.Receiver is Group ? message.Receiver : ownUser;
                callInfo.Target = message.Receiver is Group ? message.Receiver : message.Sender;

                // Only invitations received from Main.ZenronorUser carry sealed call keys to
                // unseal. Afterwards the sender is marked as active in the call and the
                // private-chat call header is set.
                if (isFromZenronorUser)
                {
                    // decrypt nonce and key
                    try
                    {
                        // Both values must open with the same key pair. If either fails, the catch
                        // drops the message.
                        callInfo.Nonce = SealedPublicKeyBox.Open(callInfo.Nonce, chatObject.PrivateKey, chatObject.PublicKey);
                        callInfo.OneTimeKey = SealedPublicKeyBox.Open(callInfo.OneTimeKey, chatObject.PrivateKey, chatObject.PublicKey);
                        refresh = true;
                    }
                    catch (Exception)
                    {
                        return MessageState.REMOVE; // message was not for us
                    }

                    // restore call state
                    callInfo.ActiveUsers[message.Sender.Id] = 1;

                    // set call header in private chat
                    CallManager.SetCallHeader(message, ownUser);
                } // end call if not anwsered
                else if (callInfo.state == CallInfo.State.JOINED)
                {
                    // answer request
                    await CallManager.SendEndCall(reader(), message);
                    // UPDATE is returned so that the changed call message is stored again.
                    refresh = true;
                }
            }

            // Call end and join signals only update an existing call through OnCallChange. Both
            // derive from MessageReference, which holds the call's message id, and are never
            // stored themselves.
            if (message.Metadata is CallEnd || message.Metadata is CallJoin)
            {
                // The cast assumes both types derive from MessageReference. The message is always
                // removed afterwards.
                await OnCallChange?.Invoke(((MessageReference)message.Metadata).ReferencedMessageId, message);
                return MessageState.REMOVE;
            }

            return refresh ? MessageState.UPDATE : MessageState.SANE;
        }

        /// <summary>
        /// Sends one stored message to the server, picking the command and payload by metadata
        /// type, and then records the server's id and timestamp. It is async void, so callers
        /// neither wait for it nor see its exceptions. Early returns leave the message with its
        /// temporary id.
        /// </summary>
        internal async void WritePendingMessage(Message message)
        {
            // Saved before MessageId is replaced, so that history and the UI can still find the
            // entry by its temporary id.
            long temporaryMessageId = message.MessageId;
            IStream stream;
            
            switch (message.Metadata)
            {
                // Files are encrypted once with a random symmetric key. Only that key and the
                // nonce are sealed to the public keys.
                case File file:
                    byte[] fileBuffer = file.FileData;
                    // An empty FileData means the bytes must come from FilePath. Images are
                    // expected to carry their data already, and a missing file is skipped
                    // silently.
                    if (fileBuffer.Length == 0)
                    {
                        if (file.SentAsImage) // was already saved as file
                            return;
                        if (!new System.IO.FileInfo(file.FilePath).Exists) // file not found
                            return;
                        fileBuffer = System.IO.File.ReadAllBytes(file.FilePath);
                    }
                    // A fresh key and nonce for each file. Sealing them to each recipient lets the
                    // content itself be encrypted only once.
                    byte[] oneTimeKey = SecretBox.GenerateKey();
                    byte[] nonce = SecretBox.GenerateNonce();
                    byte[] encrypted = SecretBox.Create(fileBuffer, nonce, oneTimeKey);

                    // prepare file send
                    stream = reader().StreamString(file.SentAsImage ? "send_image" : "send_file");

                    // provide message meta data
                    await stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    // For groups, Receiver is the group, so its public key seals the nonce and
                    // key.
                    await stream.WriteInt32(message.Receiver.Id);
                    await stream.Write(SealedPublicKeyBox.Create(nonce, message.Receiver.PublicKey));
                    await stream.Write(SealedPublicKeyBox.Create(oneTimeKey, message.Receiver.PublicKey));
                    // A second copy sealed to ownUser lets our own other sessions decrypt the
                    // file. WriteFile unseals with ownUser's keys for non-group chats.
                    await stream.Write(SealedPublicKeyBox.Create(nonce, ownUser.PublicKey));
                    await stream.Write(SealedPublicKeyBox.Create(oneTimeKey, ownUser.PublicKey));
                    // The length sent is that of the plaintext, not of the encrypted buffer.
                    await stream.WriteInt64(fileBuffer.Length);

                    // encrypt file name
                    if (!file.SentAsImage)
                    {
                        // Only the name part is sent, sealed twice just like the keys. Images have
                        // no name and skip this step.
                        var fileName = File.GetFilename(file.FilePath);
                        await stream.Write(SealedPublicKeyBox.Create(fileName, message.Receiver.PublicKey));
                        await stream.Write(SealedPublicKeyBox.Create(fileName, ownUser.PublicKey)); // encrypted for ourselves
                    }

                    // Sends the ciphertext in 65000-byte blocks. Example: 150000 bytes go out as
                    // 65000, 65000 and 20000.
                    for (int i = 0; i < encrypted.Length; i += 65000)
                    {
                        int size = i + 65000 > encrypted.Length ? (encrypted.Length - i) : 65000;
                        var blob = new byte[size];
                        Buffer.BlockCopy(encrypted, i, blob, 0, size);
                        await stream.Write(blob); // write file content
                    }

                    // The empty string ends the block sequence.
                    stream.WriteString(""); // mark end of file
                    break;
                // Sends our answer to a request received earlier. The referenced Request decides
                // the command and its arguments.
                case RequestUpdate requestUpdate:
                    var referencedMessage = messageFromId(Main.ZenronorUser, requestUpdate.ReferencedMessageId)?.Metadata as Request;
                    if (referencedMessage == null)
                        return; // there did not exist any request before!

                    // Any state other than ACCEPTED is sent as a refusal.
                    bool accepted = requestUpdate.RequestState == RequestUpdate.State.ACCEPTED;

                    switch (referencedMessage)
                    {
                        // When accepted, ownUser's private key is sealed to the requester's public
                        // key. A denial sends only the request id.
                        case AccessRequest access:
                            // reply with symmetric key encrypted using shared secret key
                            stream = reader().StreamString(
                                accepted ? "access_granted" : "access_denied");

                            await stream.WriteInt32(access.RequestId);

                            if (accepted)
                                await stream.Write(SealedPublicKeyBox.Create(ownUser.PrivateKey, access.PublicKey));
                            break;
                        case FriendRequest friendRequest:
                            stream = reader().StreamString(accepted ? "accept_request" : "decline_request");
                            await stream.WriteInt32(friendRequest.UserId);
                            break;
                        case GroupRequest groupRequest:
                            stream = reader().StreamString(accepted ? "accept_invitation" : "decline_invitation");
                            await stream.WriteInt32(groupRequest.GroupId);
                            break;
                        default:
                            // Reached for Request subtypes without a case here.
                            throw new Exception("Invalid Request?!");
                    }

                    // submit update request with message to request reference (id)
                    await stream.WriteInt64(requestUpdate.ReferencedMessageId);
                    // Every request reply ends with the referenced message id and the authoring
                    // time.
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case FriendInvitation friendRequest:
                    stream = reader().StreamString("request_friend");
                    await stream.WriteInt32(friendRequest.UserId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case FriendRemoval friendRemoval:
                    stream = reader().StreamString("delete_friend");
                    await stream.WriteInt32(friendRemoval.FriendId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case GroupInvitation groupInvitation:
                    // The invited id must resolve to a User. Otherwise the invitation is marked as
                    // failed, stored, and nothing is sent.
                    ChatObject target = chatObjectFromId(groupInvitation.InvitedUserId);
                    if (!(target is User targetUser))
                    {
                        groupInvitation.Failure = true;
                        history.UpdateMessage(message);
                        return;
                    }

                    stream = reader().StreamString("invite_user");
                    await stream.WriteInt32(message.Receiver.Id);
                    await stream.WriteInt32(groupInvitation.InvitedUserId);
                    // Gives the invited user the group's private key, sealed to that user's public
                    // key.
                    await stream.Write(SealedPublicKeyBox.Create(message.Receiver.PrivateKey, targetUser.PublicKey));
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                // Leaving uses the kick command with ownUser as the kicked member.
                case GroupLeave leave:
                    stream = reader().StreamString("kick_user");
                    await stream.WriteInt32(leave.GroupId);
                    await stream.WriteInt32(ownUser.Id);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case GroupKick kick:
                    stream = reader().StreamString("kick_user");
                    await stream.WriteInt32(message.Receiver.Id);
                    await stream.WriteInt32(kick.KickedUserId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case GroupPromotion promotion:
                    stream = reader().StreamString("promote_user");
                    await stream.WriteInt32(message.Receiver.Id);
                    await stream.WriteInt32(promotion.PromotedUserId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case GroupDemotion demotion:
                    stream = reader().StreamString("demote_user");
                    await stream.WriteInt32(message.Receiver.Id);
                    await stream.WriteInt32(demotion.DemotedUserId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                case GroupDelete groupDelete:
                    stream = reader().StreamString("delete_group");
                    await stream.WriteInt32(groupDelete.GroupId);
                    stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    break;
                default:
                    // Plain content is sealed separately for ownUser and for the receiver, so both
                    // sides can open their copy.
                    stream = reader().StreamString("send_message");
                    await stream.WriteInt64(message.AuthoringTimestamp.ToUnixTimeMilliseconds());
                    await stream.WriteInt32(message.Receiver.Id);
                    stream.Write(SealedPublicKeyBox.Create(message.MessageContent, ownUser.PublicKey)); // encrypted for ourselves 
                    // An empty key stands for an unknown receiver. An empty blob is written in
                    // place of the receiver copy so the field order stays the same.
                    if (message.Receiver.PublicKey.Length == 0) // indicates that party was not found
                        await stream.Write(new byte[0]);
                    else
                        stream.Write(SealedPublicKeyBox.Create(message.MessageContent, message.Receiver.PublicKey));
                    break;
            }

            // read eventual message re-write
            stream.QueueStreamDataOnNextData();

            // Every command is answered with a new id and a server timestamp. An id of 0 means the
            // server rejected the message.
            long new_id = await stream.ReadInt64();
            long timestamp = await stream.ReadInt64();

            // check if message submition was accepted
            if (new_id == 0)
            {
                // Only metadata implementing FailureMarker can show a failure. Other types just
                // keep their temporary id.
                if (message.Metadata is FailureMarker failure)
                {
                    failure.Failure = true; // mark as failed
                    history.UpdateMessage(message);
                }
            }
            else
            {
                // The temporary id is replaced by the server's id.
                message.MessageId = new_id;
            }

            // The server time is used even when the message was rejected.
            message.Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(timestamp);

            // Releases the streams queued above so that other reads can continue.
            reader().UnqueueStreams();

            // If history cannot switch the id, MessageId becomes 0 to mark the failure.
            if (!await history.UpdateMessageId(temporaryMessageId, new_id, timestamp))
                message.MessageId = 0; // mark as failure!

            // The temporary id is passed so listeners can find the entry they showed before
            // sending.
            OnMessageUpdate?.Invoke(temporaryMessageId, message);
        }

        /// <summary>
        /// A pushed single message is announced only if history accepted it as new.
        /// </summary>
        internal async Task HandleIncomingMessage(IStream stream)
        {
            var message = await ReceiveSingleMessage(stream);
            if (message != null && await history.AddMessage(message))
                OnMessageAdd?.Invoke(message);
        }

        /// <summary>
        /// Reads one message record, unseals it with the matching key pair and runs ProcessMessage.
        /// Returns null for anything unusable.
        /// </summary>
        private async Task<Message> ReceiveSingleMessage(IStream stream, bool backgroundDownload = false)
        {
            // The fields are read in wire order, and all of them before any check, so a rejected
            // message still leaves the stream at the next record.
            long id = await stream.ReadInt64();
            int senderId = await stream.ReadInt32();
            int receiverId = await stream.ReadInt32();
            long authoring_timestamp = await stream.ReadInt64();
            long timestamp = await stream.ReadInt64();
            var sealedContent = await stream.Read(); // always expect data

            // Rejects unknown parties. Messages from others must be addressed to a group or to
            // ownUser.
            var chatObject = chatObjectFromId(receiverId);
            if (!(chatObjectFromId(senderId) is User sender) || chatObject == null || (sender != ownUser && !(chatObject is Group) && chatObject != ownUser))
                return null;

            // Messages we sent hold a copy sealed to ownUser. Incoming messages are sealed to the
            // receiver, which is the group or ownUser.
            ChatObject openingObject = sender == ownUser ? sender : chatObject;
            byte[] content;
            try
            {
                // A failed open means the content was not sealed to this key pair, so the message
                // is dropped.
                content = SealedPublicKeyBox.Open(sealedContent, openingObject.PrivateKey, openingObject.PublicKey);
            }
            catch (Exception)
            {
                return null;
            }

            // Empty plaintext is treated as undecryptable.
            if (content.Length == 0)
                return null; // unable to decrypt

            // Only content from Main.ZenronorUser skips sanitizing.
            Message obtainedMessage = new Message(id, sender, chatObject, authoring_timestamp, timestamp, sender == Main.ZenronorUser ? content : Message.SanitizeContent(content));
            // Content from Main.ZenronorUser skips SanitizeContent. A REMOVE from ProcessMessage
            // turns into null.
            return (await ProcessMessage(obtainedMessage, backgroundDownload) == MessageState.REMOVE) // could not process message
                ? null : obtainedMessage;
        }

        /// <summary>
        /// Receives a counted batch of messages. Each usable one is shown at once, while a parallel
        /// writer stores them in larger batches. Returns the number of usable messages, or 0 when
        /// the server sends none.
        /// </summary>
        internal async Task<long> HandleMultipleIncomingMessages(IStream stream, int numberOfRequestedMsgs)
        {
            // The count comes first on the stream. Example: 0 returns at once without starting the
            // writer.
            int numberOfMessages = await stream.ReadInt32(); // receive number of messages

            if (numberOfMessages == 0)
                return 0;

            // Getting at least as many messages as requested means older ones may be missing, so
            // history records a gap. Example: 50 requested and 50 received sets hasGap.
            bool hasGap = numberOfMessages >= numberOfRequestedMsgs;
            int receivedMessages = 0;

            // clever batch writing to history (while other part writes many, we write few, instead of many batches with single writes)
            List<Message> messages = new List<Message>();
            // Completed once reading ends, which lets the writer leave its loop after one last
            // flush.
            var AllReceivedTaskSource = new TaskCompletionSource<bool>();

            // save messages into db
            var writeAllMessages = new Func<Task>(async () => // async local function to write messages
            {
                // Runs as soon as it is created and wakes at most every second or when reading
                // completes.
                bool finished = false;
                while (!finished)
                {
                    // wait 1s and then check again if there are messages
                    await Task.WhenAny(AllReceivedTaskSource.Task, Task.Delay(1000));
                    // Read before the flush, so the final pass still writes whatever was queued up
                    // to that point.
                    finished = AllReceivedTaskSource.Task.IsCompleted;

                    List<Message> writeableMessages;
                    bool gap;

                    // Swaps the list under the lock so the reader can keep adding while the old
                    // list is written without the lock.
                    lock (messages)
                    {
                        writeableMessages = messages;
                        // continue goes back to the loop condition, so an empty list ends the
                        // writer once finished is set.
                        if (writeableMessages.Count <= 0)
                            continue;

                        // load previously prepared messages
                        gap = hasGap;
                        // The gap flag goes only with the first non-empty batch.
                        hasGap = false; // reset for addition messages
                        messages = new List<Message>(); // reset message collection for new ones
                    }

                    // async history write
                    await history.AddMessages(writeableMessages, gap);
                }
            })();


            // Each message is shown through OnMessageAdd before it is stored. Null results are
            // skipped and not counted.
            for (int i = 0; i < numberOfMessages; ++i) // receive messages
            {
                Message message = await ReceiveSingleMessage(stream);
                if (message != null)
                {
                    lock (messages)
                            messages.Add(message);

                    OnMessageAdd?.Invoke(message);
                    ++receivedMessages;
                }
            }

            // Must come before the await below, or the writer would only stop through its
            // one-second polling.
            AllReceivedTaskSource.SetResult(true); // tell local function we are done
            await writeAllMessages;

            // Counts the messages accepted here, not the number the server reported.
            return receivedMessages;
        }

        /// <summary>
        /// Decrypts the downloaded ciphertext and saves it under downloadBasePath. Returns the
        /// saved path, or null when decryption fails, the path leaves the folder, or all names are
        /// taken.
        /// </summary>
        private string WriteFile(Message message, byte[] contents)
        {
            // The same key-pair choice as in ProcessMessage: the group's for groups, ownUser's
            // otherwise.
            var chatObject = message.Receiver is Group ? message.Receiver : ownUser;
            var encrypted = (EncryptedBinaryContent)message.Metadata;

            // decrypt file
            try
            {
                // Unseals the nonce and key first, then opens the SecretBox. Any failure returns
                // null.
                byte[] nonce = SealedPublicKeyBox.Open(encrypted.Nonce, chatObject.PrivateKey, chatObject.PublicKey);
                byte[] oneTimeKey = SealedPublicKeyBox.Open(encrypted.OneTimeKey, chatObject.PrivateKey, chatObject.PublicKey);
                contents = SecretBox.Open(contents, nonce, oneTimeKey);
            }
            catch (Exception)
            {
                return null; // message was not for us
            }

            // write file locally
            System.IO.Directory.CreateDirectory(downloadBasePath);
            string filepath;
            var separator = System.IO.Path.DirectorySeparatorChar;
            // Named files keep only their name part. Images go to a Pictures subfolder as
            // from_<sender>_<yyyyMMddHHmmss>.bmp, built from the message timestamp.
            if (encrypted is EncryptedFile file)
            {
                filepath = downloadBasePath + separator + System.IO.Path.GetFileName(file.FileName);
            }
            else
            {
                System.IO.Directory.CreateDirectory(downloadBasePath + separator + "Pictures");
                filepath = downloadBasePath + separator + "Pictures" + separator + "from_" + message.Sender.Name + "_" + message.Timestamp.ToString("yyyyMMddHHmmss") + ".bmp";
            }

            // files may only be written into the download folder
            if (!IsInsideFolder(filepath, downloadBasePath))
                return null;

            // avoid overwriting existing files
            if (System.IO.File.Exists(filepath))
            {
                // Only named files get a new number. An existing image is returned as it is
                // without being written again.
                if(encrypted is EncryptedFile targetFile)
                {
                    string newFilepath;
                    // Example: "/dl/report.pdf" becomes "/dl/report (1).pdf". With no dot after
                    // the last separator, the number is added to the end.
                    int insertPos = filepath.LastIndexOf('.');
                    int dirPos = filepath.LastIndexOf(separator);
                    int index = 0;

                    do
                    {
                        // Tries the numbers 1 to 99. At 100 it gives up and returns null.
                        if (++index >= 100) // max 100 overwrites
                            return null; // out of valid names -> no success

                        if (dirPos > insertPos) // otherwise path contains dot and not folder!
                            newFilepath = filepath + $" ({index})";
                        else // insert into the middle
                            newFilepath = filepath.Substring(0, insertPos) + $" ({index})" + filepath.Substring(insertPos);
                    } while (System.IO.File.Exists(newFilepath));

                    // First free path. Checking and writing are separate steps.
                    filepath = newFilepath; // set found path
                }
                else
                    return filepath; // no overwrite please
            }


            // Overwrites only when no file existed at that path.
            System.IO.File.WriteAllBytes(filepath, contents);
            return filepath;
        }

        /// <summary>
        /// Compares full paths, with the folder ending in a separator and case ignored. Example:
        /// folder "/home/u/dl" accepts "/home/u/dl/a.txt" but not "/home/u/dl2/a.txt".
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            string fullFolder = System.IO.Path.GetFullPath(folder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar)
                + System.IO.Path.DirectorySeparatorChar;
            return System.IO.Path.GetFullPath(path).StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fills history gaps starting from the last one, until the last gap has Value 0. Each pass
        /// asks the server for up to 1000 messages between the gap's ids and stores them through a
        /// writer that works like the one in HandleMultipleIncomingMessages.
        /// </summary>
        internal async Task LoadGaps()
        {
            // load gaps one by one
            while(history.Gaps.LastOrDefault().Value != 0)
            {
                // The gap's Key is its start id and its Value the end id.
                var lastGap = history.Gaps.LastOrDefault(); // completely load gap

                List<Message> messages = new List<Message>();
                // The writer below reads this only after its first wait, by which time it holds
                // lastGap.Key.
                long gapStartId = 0;

                var AllReceivedTaskSource = new TaskCompletionSource<bool>();

                // Flushes received messages into the gap about once a second and ends after the
                // final flush.
                var fillGapMessages = new Func<Task>(async () =>
                {
                    bool finished = false;
                    while (!finished)
                    {
                        // wait 1s and then check again if there are messages
                        await Task.WhenAny(AllReceivedTaskSource.Task, Task.Delay(1000));
                        finished = AllReceivedTaskSource.Task.IsCompleted;

                        List<Message> writeableMessages;

                        lock (messages)
                        {
                            writeableMessages = messages;
                            if (writeableMessages.Count <= 0)
                                continue;

                            messages = new List<Message>();
                        }

                        // async history write
                        await history.FillMessageGap(writeableMessages, gapStartId);
                    }
                })();

                // Takes the range from the gap selected for this pass.
                gapStartId = lastGap.Key;
                long endId = lastGap.Value;

                // Arguments: start id, end id and a maximum of 1000 messages.
                IStream stream = reader().StreamString("list_msgs_between_id");
                stream.WriteInt64(gapStartId);
                stream.WriteInt64(endId);
                stream.WriteInt32(1000);

                // receive messages
                int numberOfMessages = await stream.ReadInt32(); // receive number of messages

                // An empty range means nothing is missing, so the gap is deleted.
                if (numberOfMessages == 0)
                {
                    // remove gap
                    await history.DeleteMessageGap(lastGap.Key);
                    // Completes the writer's signal so it stops on its next wake.
                    AllReceivedTaskSource.SetResult(true); // nothing to write, so the writer ends
                    continue;
                }

                // Unusable records are skipped, but the stream has still consumed them.
                for (var i = 0; i < numberOfMessages; ++i) // receive messages
                {
                    Message message = await ReceiveSingleMessage(stream);
                    if (message != null)
                    {
                        lock (messages)
                            messages.Add(message);
                    }
                }

                // Signals the writer and waits until every message is stored before reading the
                // trailing flag.
                AllReceivedTaskSource.SetResult(true); // tell local function we are done
                await fillGapMessages; // wait for finish

                // A nonzero flag closes the gap. Otherwise the loop takes the last gap again from
                // history.
                int isBidirectionalGap = await stream.ReadInt32(); // receive is bidirectional
                if (isBidirectionalGap != 0)
                    await history.DeleteMessageGap(lastGap.Key);
            }
        }

        /// <summary>
        /// Gets the decrypted file from inline Data or from the server. On success the metadata
        /// becomes a local File, and on failure automatic download is switched off. Either way the
        /// UI and history are updated.
        /// </summary>
        public async Task DownloadFileAsync(Message message, bool notifyOnDownload = false)
        {
            var encrypted = (EncryptedBinaryContent)message.Metadata; // can be chanced meanwhile!!
            string filepath;

            // Data already present needs no network request.
            if (encrypted.Data != null)
            {
                filepath = WriteFile(message, encrypted.Data);
            }
            else
            {
                // Returns null on cancel, sender abort or a failed decryption.
                filepath = await RequestFile(message);
            }

            // Image-type content keeps SentAsImage so it still shows as an image.
            if (filepath != null) // has not failed when requesting or writing into file
                message.Metadata = new File(filepath)
                {
                    SentAsImage = encrypted as EncryptedImage != null || encrypted as OwnEncryptedImage != null // mark files that have been send as image
                };
            else
                ((EncryptedBinaryContent)message.Metadata).AutomaticDownload = false; // disable, because download failed completely!

            // updatedText is true so listeners redraw the changed content.
            OnMessageUpdate?.Invoke(message.MessageId, message, true);
            history.UpdateMessage(message);
        }

        /// <summary>
        /// Streams the file in blocks for a message id. Progress is kept in DownloadProgress, and
        /// setting it to DOWNLOAD_PROGRESS_DEFAULT from elsewhere stops the transfer. The cancel
        /// action registered for this message unblocks waiting reads.
        /// </summary>
        private async Task<string> RequestFile(Message message)
        {
            var encrypted = (EncryptedBinaryContent)message.Metadata; // can be changed meanwhile!!
            // Starts at 0 so the loop runs. The default value is the stop signal.
            encrypted.DownloadProgress = 0;
            // Tells the cancel action whether a block read is waiting, so it can release it with
            // an empty array.
            bool pendingBytes = false;

            // The same reader must later be used to remove the cancel action.
            IStream stream = reader().StreamString("request_file");

            // register abort action
            reader().cancellationActions.TryAdd(message, () =>
            {
                // cancel incomplete read if any
                if (pendingBytes)
                    stream.CancelRead(new byte[0]);

                // cancel pending request
                stream.CancelReadInt32(-3);
            });

            // The finally block removes the cancel action on every way out.
            try
            {
                // query file
                await stream.WriteInt32((int)message.MessageId);

                using (var file = new System.IO.MemoryStream())
                {
                    int block_length;
                    // Block lengths: a positive value precedes a data block, 0 means complete, -1
                    // means the sender aborted. The cancel action feeds -3.
                    while ((block_length = await stream.ReadInt32()) > 0 && encrypted.DownloadProgress != EncryptedBinaryContent.DOWNLOAD_PROGRESS_DEFAULT)
                    {
                        // pendingBytes is set only around the block read, so a cancel doesn't
                        // finish a read that isn't waiting.
                        pendingBytes = true;
                        byte[] bytes = await stream.Read();
                        pendingBytes = false;

                        file.Write(bytes, 0, bytes.Length);
                        // A cancel that arrives during the read ends here without touching the
                        // progress again.
                        if (encrypted.DownloadProgress == EncryptedBinaryContent.DOWNLOAD_PROGRESS_DEFAULT)
                            return null; // download cancelled
                        encrypted.DownloadProgress += bytes.Length;
                        OnMessageUpdate?.Invoke(message.MessageId, message, true); // update progress
                    }

                    // The full ciphertext is decrypted and saved in one step.
                    if (block_length == 0)
                    {
                        return WriteFile(message, file.ToArray());
                    }

                    // -1 means the sender aborted.
                    if(block_length == -1)
                    {
                        encrypted.DownloadProgress = EncryptedBinaryContent.DOWNLOAD_PROGRESS_SENDER_ABORT;
                    }
                    else
                    {
                        // Any other ending counts as a user abort, such as -3 from the cancel
                        // action or a progress reset inside the loop.
                        encrypted.DownloadProgress = EncryptedBinaryContent.DOWNLOAD_PROGRESS_USER_ABORT;
                    }

                    return null;
                }
            }
            finally
            {
                // Without this removal a later cancel would run against a stream that is already
                // finished.
                reader().cancellationActions.TryRemove(message, out Action abortRequest);
            }
        }

        /// <summary>
        /// Temporary ids come from nextTemporaryMessageId. A negative id from ownUser marks a
        /// message not yet confirmed by the server.
        /// </summary>
        internal static bool IsPendingMessage(Message message, User ownUser)
        {
            return message.MessageId < 0 && message.Sender == ownUser;
        }

        /// <summary>
        /// Aborts in three steps: it tells the server, releases any local read waiting in
        /// RequestFile, and marks the message as aborted by the user.
        /// </summary>
        public void HandleDownloadAbort(Message message)
        {
            // cancel network request!
            var cancelStream = reader().StreamString("abort_file_request");
            // The id is cast to int, the same as in RequestFile's request.
            cancelStream.WriteInt32((int)message.MessageId);

            // execute actions to cancel read request
            if (reader().cancellationActions.TryGetValue(message, out var action))
                action();

            // cancel local request
            ((EncryptedBinaryContent)message.Metadata).DownloadProgress = EncryptedBinaryContent.DOWNLOAD_PROGRESS_USER_ABORT;
        }

        /// <summary>
        /// Builds a message from ownUser with the next temporary id, then stores, shows and sends
        /// it.
        /// </summary>
        public void WriteNewMessage(ChatObject target, Metadata metadata)
        {
            var message = new Message(nextTemporaryMessageId--, ownUser, target, DateTimeOffset.Now, metadata);
            WriteMessage(message);
        }

        /// <summary>
        /// Same as the overload above, but with raw content bytes instead of metadata.
        /// </summary>
        public void WriteNewMessage(byte[] text, ChatObject target)
        {
            var message = new Message(nextTemporaryMessageId--, ownUser, target, DateTimeOffset.Now, text);
            WriteMessage(message);
        }

        /// <summary>
        /// The message comes from Main.ZenronorUser to ownUser and uses a temporary id that is
        /// never replaced.
        /// </summary>
        public void WriteZenronorMessage(string text)
        {
            var message = new Message(nextTemporaryMessageId--, Main.ZenronorUser, ownUser, DateTimeOffset.Now, new Metadata{ DisplayText = text });
            // Zenronor notices are stored and shown only. They are never sent.
            history.AddMessage(message);
            OnMessageAdd?.Invoke(message);
        }

        /// <summary>
        /// Stores and shows the message before sending, so it is visible while WritePendingMessage
        /// is still running.
        /// </summary>
        private void WriteMessage(Message message)
        {
            history.AddMessage(message);
            OnMessageAdd?.Invoke(message);
            // Not awaited, because WritePendingMessage is async void.
            WritePendingMessage(message);
        }

        /// <summary>
        /// updatedText asks for a redraw of the content, for example during download progress.
        /// </summary>
        public delegate void UpdatedMessage(long temporaryMessageId, Message message, bool updatedText = false, bool removeButtons = false);
        public delegate void AddedMessage(Message message);
        public delegate Task CallChange(long messageId, Message message);
        public delegate void UserNotify(ChatObject sender, string title, string message = " ");
        /// <summary>
        /// Returns null for unknown ids. Callers check this before use.
        /// </summary>
        public delegate ChatObject ChatObjectFromId(int id);
        /// <summary>
        /// Finds a message by id within one chat, or returns null.
        /// </summary>
        public delegate Message MessageFromId(ChatObject targetChat, long id);

        /// <summary>
        /// ProcessMessage's verdict on a message.
        /// </summary>
        public enum MessageState
        {
            /// <summary>
            /// Nothing changed.
            /// </summary>
            SANE,
            /// <summary>
            /// Drop the message. ReceiveSingleMessage then returns null.
            /// </summary>
            REMOVE,
            /// <summary>
            /// Fields were changed during processing.
            /// </summary>
            UPDATE
        }
    }
}
