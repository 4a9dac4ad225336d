/*
 * Keeps the messages of one chat and renders them in the web view by building JavaScript calls.
 * Creating a handler initialises the chat on the page. AddMessage stores a message by Id and
 * displays it. DisplayMessage builds a base InsertMessage call and wraps it in one conversion call
 * picked by the kind of message data.
 */
using Zenronor.BackendHandler;
using Zenronor.MessageData;

namespace Zenronor.FrontendHandler
{
    public class MessageHandler
    {
        /// <summary>
        /// Inverts the natural order so the dictionary lists the highest Id first. The contact list
        /// relies on this when it counts unread messages with TakeWhile, stopping at the first read
        /// one.
        /// </summary>
        private class ReverseSort : IComparer<long>
        {
            public int Compare(long x, long y)
            {
                return y.CompareTo(x);
            }
        }

        Contact contact;
        /// <summary>
        /// Adding a message with an Id that is already present replaces the stored one and displays
        /// it again.
        /// </summary>
        public SortedDictionary<long, Message> messages = new SortedDictionary<long, Message>(new ReverseSort());

        public MessageHandler(Contact contact)
        {
            this.contact = contact;
            InitChat();
        }

        public void InitChat()
        {
            // The tripled braces emit a literal object mapping the current user to red and the
            // contact to blue. The contact's key is quoted; the current user's key is not.
            JS.ExecuteNoAwait($"InitChat({contact.Id}, {(contact is Group ? "true" : "false")}, {{{User.CurrentUser.Id}: 'red', '{contact.Id}': 'blue'}})");
            JS.ExecuteNoAwait("Dumpname('" + JS.escapeJS(contact.Name) + "')");
        }

        public void AddMessage(Message message)
        {
            messages[message.Id] = message;
            DisplayMessage(message);
        }

        private static string MessageTimeFormat(Message message)
        {
            // The escaped ones mean square brackets.
            return message.ServerTime.ToString(Settings.ActiveSettings.ShowSeconds ? "{[<dd.MM.yyyy> }HH:mm:ss{]}" : "{[<dd.MM.yyyy> }HH:mm{]}");
        }

        private static long MessageRawTime(Message message)
        {
            // Milliseconds since the start of DateTime's year 1, not since the Unix epoch: ticks
            // divided by 10,000.
            return message.ServerTime.Ticks / TimeSpan.TicksPerMillisecond;
        }

        public void MarkMessageSent(long oldId, Message message)
        {
            // oldId names the entry already on the page, which is updated with the message's
            // current IDs and time.
            JS.Execute($"MarkMessageSent({message.Chat.Id}, {oldId}, {message.ChatMsgId}, {message.Id}, {MessageRawTime(message)}, \"{MessageTimeFormat(message)}\")");
        }

        public void DisplayMessage(Message message)
        {
            // Base call; each branch below nests it as the first argument of a further call.
            var js = $"InsertMessage({message.Chat.Id}, {message.Id}, {message.ChatMsgId}, {MessageRawTime(message)}, \"{MessageTimeFormat(message)}\", {message.Sender.Id}, '{JS.escapeJS(message.Sender.Name)}', {message.SingleLineWidth})";

            string? text = message.MessageData.Text;
            // Non-empty text takes precedence over any request, invitation or file data.
            if (text?.Length > 0)
            {
                js = $"SetMessageText({js}, '{JS.escapeJS(text)}')";
            }
            else if (message.MessageData.AccessRequest is { RequestState: var state, Token: var token } accessRequest)
            {
                js = $"ConvertMessageToAccessRequest({js}, '{state}', '{JS.escapeJS(token)}')";
            }
            else if (message.MessageData.FriendRequest is { RequestState: var friendState, UserId: var userID, UserName: var userName } friendRequest)
            {
                js = $"ConvertMessageToFriendRequest({js}, '{friendState}', {userID}, '{JS.escapeJS(userName)}')";
            }
            else if (message.MessageData.GroupInvitation is { RequestState: var invitationState, GroupId: var groupId, GroupName: var groupName, InvitingId: var invitingId, InvitingName: var invitingName } groupInvitation)
            {
                js = $"ConvertMessageToGroupInvitation({js}, '{invitationState}', {groupId}, '{JS.escapeJS(groupName)}', {invitingId}, '{JS.escapeJS(invitingName)}')";
            }
            else if (message.MessageData.LocalFileData is { } local)
            {
                // Returns the bytes available so far and whether the file is complete.
                var downloaded = message.DownloadedSize(out var completelyDownloaded);

                if (completelyDownloaded)
                {
                    js = $"ConvertMessageToFile({js}, '{JS.escapeJS(message.DownloadPath())}', {downloaded}, {local.ImageHeight}, {local.ImageWidth}, {(message.Sender == User.CurrentUser ? "true" : "false")})";
                }
                else if (local.EncryptedLength == 0)
                {
                    // An encrypted length of 0 shows the message as text.
                    js = $"SetMessageText({js}, '{JS.escapeJS(message.GetText())}')";
                }
                else
                {
                    // For images the label comes from the path after its first character, so a
                    // FilePath of ".png" becomes "PNG file".
                    js = $"ConvertMessageToPendingFile({js}, '{JS.escapeJS(local.Image ? $"{local.FilePath[1..].ToUpper()} file" : local.FilePath)}', {downloaded}, {local.EncryptedLength}, {local.ImageHeight}, {local.ImageWidth}, {(message.Sender == User.CurrentUser ? "true" : "false")})";
                }
            }
            else if (message.GetText() is { Length: > 0 } genericText)
            {
                js = $"SetMessageText({js}, '{JS.escapeJS(genericText)}')";
            }
            else
            {
                // The bare InsertMessage call is still executed below.
                Utils.Debug("Unimplemented message type encountered...");
            }

            JS.Execute(js);
        }
    }
}
