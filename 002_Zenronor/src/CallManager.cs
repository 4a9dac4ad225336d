/*
 * Tracks the one voice call this client is in and exchanges call requests with the chat server
 * over named request streams. Initialize must run before any server method, because each one gets
 * a fresh stream from the stored reader delegate. StartCall sets ActiveCall and EndActiveCall
 * clears it; the setter keeps the static CallIsActive flag in step, and onCallStart or onCallEnd
 * then fires. After a call's state changes, the message is handed to the messageUpdater callback
 * supplied at construction so the caller can refresh its view.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Zenronor
{
    public class CallManager
    {
        private Main.ReaderGetter reader;
        private User ownUser;
        private CallMessageUpdater messageUpdater;
        private string callServer;

        /// <summary>
        /// Static, so it is shared by every CallManager instance; the ActiveCall setter sets it
        /// whenever a call is assigned or cleared.
        /// </summary>
        public static bool CallIsActive;
        private Call activeCall;
        public Call ActiveCall
        {
            get => activeCall;
            internal set
            {
                CallIsActive = value != null;
                activeCall = value;
            }
        }

        public delegate void CallMessageUpdater(Message message);
        public event Action onCallStart;
        public event Action onCallEnd;

        public CallManager(User ownUser, CallMessageUpdater messageUpdater)
        {
            this.ownUser = ownUser;
            this.messageUpdater = messageUpdater;
        }

        internal void Initialize(Main.ReaderGetter reader, string callServer)
        {
            this.reader = reader;
            this.callServer = callServer;
        }

        public async Task AcceptCall(Message message)
        {
            // Checks the static flag, so a call already held by any instance blocks accepting
            // another, and the server is never contacted.
            if (CallManager.CallIsActive) return;
            Messagedata.CallInfo info = (Messagedata.CallInfo)message.Metadata;
            var stream = reader.Invoke().StreamString("join_call");
            await stream.WriteInt32((int)message.MessageId);
            await stream.WriteInt32(info.Target.Id);
            // The server's join time, in Unix milliseconds, becomes the call's start time before
            // the call starts and the message is refreshed.
            long joinTime = await stream.ReadInt64();
            info.StartTime = DateTimeOffset.FromUnixTimeMilliseconds(joinTime);
            StartCall(message);
            messageUpdater(message);
        }

        public async Task RejectCall(Message message)
        {
            Messagedata.CallInfo callInfo = (Messagedata.CallInfo)message.Metadata;
            var stream = reader.Invoke().StreamString("end_call");
            await stream.WriteInt32((int)message.MessageId);
            await stream.WriteInt32(callInfo.Target.Id);
            long endTime = await stream.ReadInt64();
            callInfo.EndTime = DateTimeOffset.FromUnixTimeMilliseconds(endTime);
            // Rejecting only marks the message's call as ended with the server's end time; it
            // leaves ActiveCall untouched.
            callInfo.state = Messagedata.CallInfo.State.ENDED;
            messageUpdater(message);
        }

        internal async Task<Message> InitiateCall(ChatObject callee)
        {
            if (ActiveCall != null) return null;
            // A fresh key and nonce are made for each call. Both are sealed to the callee's public
            // key, so only the matching private key opens them, and the plain copies are kept in
            // this side's CallInfo.
            var oneTimeKey = Sodium.SecretBox.GenerateKey();
            var Nonce = Sodium.SecretBox.GenerateNonce();

            var stream = reader.Invoke().StreamString("call_invitation");
            await stream.WriteInt32(callee.Id);
            await stream.Write(Sodium.SealedPublicKeyBox.Create(Nonce, callee.PublicKey));
            await stream.Write(Sodium.SealedPublicKeyBox.Create(oneTimeKey, callee.PublicKey));
   
            // The reply must be read in the order the server writes it: an Int64, then the message
            // id, then a byte payload that seeds the CallInfo.
            long joinTime = await stream.ReadInt64();
            int messageId = await stream.ReadInt32();
            byte[] payload = await stream.Read();


            Message message = new Message(messageId, ownUser, callee, DateTimeOffset.Now, new Messagedata.CallInfo(payload)
            {
                state = Messagedata.CallInfo.State.ACTIVE,
                Nonce = Nonce,
                OneTimeKey = oneTimeKey,
                Target = callee
            });

            SetCallHeader(message, ownUser);
            StartCall(message);
            return message;
        }

        internal static void SetCallHeader(Message message, User ownUser)
        {
            Messagedata.CallInfo callInfo = ((Messagedata.CallInfo)message.Metadata);
            // Prepends the own user id, the target id and the message id, as BitConverter bytes in
            // machine byte order, to the existing header; calling this twice would prefix the ids
            // twice.
            callInfo.Header = BitConverter.GetBytes(ownUser.Id).Concat(BitConverter.GetBytes(callInfo.Target.Id)).Concat(BitConverter.GetBytes(message.MessageId)).Concat(callInfo.Header).ToArray();
        }

        internal void AddUserToCall(Message message, User newUser)
        {
            ((Messagedata.CallInfo)message.Metadata).AddUser(newUser);
            messageUpdater(message);
        }

        internal void RemoveUserFromCall(Message message, User user)
        {
            Messagedata.CallInfo callInfo = (Messagedata.CallInfo)message.Metadata;
            callInfo.RemoveUser(user);
            //Stop call if own user is not in group chat anymore
            if (user == ownUser || user == callInfo.Target || callInfo.ActiveUsers.Count == 0)
            {
                // Only the call this client is in has a live Call to end. A different call message
                // is marked ended only once it is empty; otherwise no update is sent.
                if (message == ActiveCall?.Message)
                {
                    EndActiveCall();
                } else if (callInfo.ActiveUsers.Count == 0)
                {
                    callInfo.MarkEnded();
                    messageUpdater(message);
                }
            } else
            {
                messageUpdater(message);
            }
        }

        public async Task RemoveUserFromVoiceChat(User user, Message message)
        {
            var stream = reader.Invoke().StreamString("remove_caller");
            await stream.WriteInt32((int)message.MessageId);
            await stream.WriteInt32(((Messagedata.CallInfo)message.Metadata).Target.Id);
            await stream.WriteInt32(user.Id);
        }

        public Call StartCall(Message message)
        {
            int port = 9753;
            // Builds whose version string contains "dev" connect on the next port up.
            if (Main.version.Contains("dev")) port = 9754;
            ActiveCall = new Call(message);
            ActiveCall.Start(callServer, port);
            onCallStart?.Invoke();
            return ActiveCall;
        }

        internal static async Task SendEndCall(Reader reader, Message message)
        {
            Messagedata.CallInfo callInfo = (Messagedata.CallInfo)message.Metadata;
            var stream = reader.StreamString("end_call");
            await stream.WriteInt32((int)message.MessageId);
            await stream.WriteInt32(callInfo.Target.Id);
            long endTime = await stream.ReadInt64();
            // The server's end time is stored only when nobody is left or the target is a single
            // User, so a group call that others are still in stays open.
            if (callInfo.ActiveUsers.Count == 0 || callInfo.Target is User)
            {
                callInfo.EndTime = DateTimeOffset.FromUnixTimeMilliseconds(endTime);
            }
        }

        /// <summary>
        /// Removes this user first, then ends the local call, then tells the server, and finally
        /// refreshes the message with the state those steps leave.
        /// </summary>
        public async Task StopCall()
        {
            Call call = ActiveCall;
            call.Info.RemoveUser(ownUser);
            EndActiveCall();
            await SendEndCall(reader.Invoke(), call.Message);
            messageUpdater(call.Message);
        }

        /// <summary>
        /// Marks the info ended, stops the Call, and clears ActiveCall, which also clears
        /// CallIsActive. onCallEnd fires last, so its handlers already see no active call.
        /// </summary>
        private void EndActiveCall()
        {
            ActiveCall.Info.MarkEnded();
            ActiveCall.End();
            ActiveCall = null;
            onCallEnd?.Invoke();
        }
    }
}
