/*
 * Turns stored messages into display entries of type T for a chat view. Subclasses create and
 * place the entries. The base builds each one through setupMessage, which attaches Accept/Decline,
 * Join, Download or Abort buttons from the message metadata and wires them to the ChatData event
 * handlers. DisplayChatMessage is the MessageAdd target that appends or prepends, and
 * GetChatEntries rebuilds entries for a whole chat.
 */
using Zenronor.Messagedata;
using System.Collections.Generic;
using System.Linq;

namespace Zenronor
{
    public abstract class ChatLogBase<T> : InternalChatBase where T : ChatEntryBase
    {
        private delegate void RequestButton(ChatEntryBase message, bool accepted);
        /// <summary>
        /// ActiveChat is read when the action runs, not when it is obtained, so it loads for
        /// whichever chat is open at that moment.
        /// </summary>
        public System.Action OldMessageLoadRequester => () => Data.eventHandlers.LoadOldMessages(ActiveChat);

        /// <summary>
        /// puts a message in the list directly after the corresponding user or system author and before any other messages
        /// </summary>
        /// <param name="chatEntry">The message to be prepended</param>
        public abstract void PrependMessage(T chatEntry);
        public abstract void AppendMessage(T chatEntry);
        private T chatEntryFromMessage(Message message) => newChatEntry(message, ChatEntryBase.AuthorFromMessage(message, this.OwnUser));
        public abstract T newChatEntry(Message message, ChatEntryBase.AuthorType authorType);

        internal override void DisplayChatMessage(Message message, bool prepend = false)
        {
            T m = setupMessage(message);
            if (prepend)
            {
                PrependMessage(m);
            }
            else
            {
                AppendMessage(m);
            }
        }

        /// <summary>
        /// A pending request (state NO_ACTION) gets Accept and Decline for HandleRequest.
        /// Otherwise, an active call to a user that the own user did not send gets Accept and
        /// Decline for HandleCallRequest, and a group call that has not ended gets Join. Any call
        /// info gets a UserRemover bound to this entry. A file attachment gets Abort while
        /// DownloadProgress differs from its default, else Download.
        /// </summary>
        private T setupMessage(Message message)
        {
            T chatmsg = chatEntryFromMessage(message);
            Messagedata.Request request = message.Metadata as Messagedata.Request;
            if (request != null && request.State == Messagedata.RequestUpdate.State.NO_ACTION)
            {
                SetRequestButton(chatmsg, Data.eventHandlers.HandleRequest);
            }
            else
            {
                Messagedata.CallInfo callInfo = message.Metadata as Messagedata.CallInfo;
                if (callInfo != null)
                {
                    if (callInfo.state == Messagedata.CallInfo.State.ACTIVE && callInfo.Target is User && chatmsg.authorType != ChatEntryBase.AuthorType.OWN)
                    {
                        SetRequestButton(chatmsg, Data.eventHandlers.HandleCallRequest);
                    }
                    if (callInfo.state != Messagedata.CallInfo.State.ENDED && callInfo.Target is Group)
                    {
                        // add button for group calls
                        chatmsg.SetSingleButton(new ChatEntryBase.Button { handler = Data.eventHandlers.HandleGroupCallRequest, text = "Join" });
                    }
                    callInfo.UserRemover = user => Data.eventHandlers.HandleCallUserRemove(chatmsg, user);
                }

            }
            if (message.Metadata is EncryptedBinaryContent fileAttachment)
            {
                if (fileAttachment.DownloadProgress != EncryptedBinaryContent.DOWNLOAD_PROGRESS_DEFAULT)
                {
                    chatmsg.SetSingleButton(new ChatEntryBase.Button { handler = Data.eventHandlers.HandleDownloadAbort, text = "Abort" });
                }
                else
                {
                    chatmsg.SetSingleButton(new ChatEntryBase.Button { handler = Data.eventHandlers.HandleDownloadStart, text = "Download" });
                }
            }
            return chatmsg;
        }

        /// <summary>
        /// Fixes the accepted flag per button: true for Accept, false for Decline.
        /// </summary>
        private static void SetRequestButton(T chatmsg, RequestButton requestButton)
        {
            chatmsg.SetTwoButtons(
                            new ChatEntryBase.Button { handler = (chatEntry) => requestButton(chatEntry, true), text = "Accept" },
                            new ChatEntryBase.Button { handler = (chatEntry) => requestButton(chatEntry, false), text = "Decline" });
        }

        public IEnumerable<T> GetChatEntries(ChatObject chatObject, int count = int.MaxValue)
        {
            if (Data.chatLog.TryGetValue(chatObject, out var messageDict))
            {
                // Takes the count newest messages by timestamp and returns them oldest first. The
                // query is deferred, so entries and their buttons are built on enumeration, and
                // anew on each enumeration. An unknown chat gives an empty sequence.
                return messageDict.Values.OrderByDescending(msg => msg.Timestamp).Take(count).Select(setupMessage).Reverse();
            }
            return new T[] { };
        }
    }
}
