// Stand-in for the Zenronor chat server (see ChatServer.cs): the commands the client sends, each read and
// answered in the order and format the client uses, grouped by area. Written messages are answered with the
// new message id and timestamp, or with id 0 when the request is not allowed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sodium;

namespace Zenronor.Servers
{
    public partial class ChatServer
    {
        private static readonly HashSet<string> signedOutCommands = new HashSet<string> { "ping", "register", "lookup_user", "authenticate", "request_access" };

        private async Task Dispatch(Channel channel, string command)
        {
            if (channel.User < 0 && !signedOutCommands.Contains(command))
                return;
            try
            {
                switch (command)
                {
                    case "ping": channel.Write("pong"); break;
                    case "register": await Register(channel); break;
                    case "lookup_user": await LookupUser(channel); break;
                    case "authenticate": await Authenticate(channel); break;
                    case "request_access": await RequestAccess(channel); break;
                    case "access_granted": await AnswerAccess(channel, true); break;
                    case "access_denied": await AnswerAccess(channel, false); break;
                    case "send_message": await SendMessage(channel); break;
                    case "send_file": await SendFile(channel, false); break;
                    case "send_image": await SendFile(channel, true); break;
                    case "request_file": await RequestFile(channel); break;
                    case "abort_file_request": await AbortFileRequest(channel); break;
                    case "list_msgs_between_id": await ListMessages(channel); break;
                    case "mark_read": await MarkRead(channel); break;
                    case "search": await Search(channel); break;
                    case "request_friend": await RequestFriend(channel); break;
                    case "accept_request": await AnswerFriendRequest(channel, true); break;
                    case "decline_request": await AnswerFriendRequest(channel, false); break;
                    case "delete_friend": await DeleteFriend(channel); break;
                    case "create_group": await CreateGroup(channel); break;
                    case "invite_user": await InviteUser(channel); break;
                    case "accept_invitation": await AnswerInvitation(channel, true); break;
                    case "decline_invitation": await AnswerInvitation(channel, false); break;
                    case "kick_user": await KickUser(channel); break;
                    case "promote_user": await ChangeRole(channel, true); break;
                    case "demote_user": await ChangeRole(channel, false); break;
                    case "delete_group": await DeleteGroup(channel); break;
                    case "call_invitation": await InviteToCall(channel); break;
                    case "join_call": await ChangeCall(channel, true); break;
                    case "end_call": await ChangeCall(channel, false); break;
                    case "remove_caller": await RemoveCaller(channel); break;
                }
            }
            catch (Exception e)
            {
                // A closed connection ends its waiting commands here.
                if (!(e is System.IO.IOException))
                    Console.Error.WriteLine("Command " + command + " failed: " + e);
            }
        }

        /// <summary>
        /// The reply to a written message: its id and time, or id 0 when it was refused.
        /// </summary>
        private static void Answer(Channel channel, Record record)
        {
            channel.Write(record?.Id ?? 0L, record?.Time ?? Now);
        }

        /// <summary>
        /// Stores a system message to the receiver and hands it to everyone who may read it except the
        /// connection that caused it, which gets the id through Answer.
        /// </summary>
        private Record Tell(Channel channel, int receiver, byte[] content)
        {
            Record record = Notice(receiver, content);
            Deliver(record, channel.Connection);
            return record;
        }

        #region Auth

        private async Task Register(Channel channel)
        {
            string name = await channel.ReadString();
            byte[] key = await channel.Read();
            lock (sync)
            {
                bool free = name.Trim().Length > 0 && key.Length == PublicKeyBox.PublicKeyBytes &&
                    !users.Values.Any(user => string.Equals(user.Name, name, StringComparison.OrdinalIgnoreCase));
                if (free)
                {
                    int id = nextChatId++;
                    users[id] = new Account { Id = id, Name = name, Key = key };
                }
                channel.Write(free ? "success" : "taken");
            }
        }

        /// <summary>
        /// Answers the user id (0: no such account); a device waiting for access may then ask about its request.
        /// </summary>
        private async Task LookupUser(Channel channel)
        {
            string name = await channel.ReadString();
            Account user;
            lock (sync)
            {
                user = FindUser(name);
            }
            channel.Write(user?.Id ?? 0);
            if (user == null || await channel.ReadString() != "check_request")
                return;
            int requestId = await channel.ReadInt32();
            lock (sync)
            {
                if (!accessRequests.TryGetValue(requestId, out AccessRequest request) || request.User != user.Id)
                    channel.Write("Unknown");
                else if (request.State == "Granted")
                    channel.Write("Granted", request.SealedKey, user.Key);
                else
                    channel.Write(request.State);
            }
        }

        /// <summary>
        /// A random challenge sealed to the stored key must come back opened; then the user id, the client's
        /// highest message id and count, and the friend list, the group list and the newer messages.
        /// </summary>
        private async Task Authenticate(Channel channel)
        {
            string name = await channel.ReadString();
            await channel.Read(); // the device's copy of the public key; the stored one is used
            Account user;
            lock (sync)
            {
                user = FindUser(name);
            }
            byte[] challenge = SodiumCore.GetRandomBytes(32);
            channel.Write(user == null ? new byte[0] : SealedPublicKeyBox.Create(challenge, user.Key));
            if (user == null || !(await channel.Read()).SequenceEqual(challenge))
                return;
            channel.Write(user.Id);
            long maxId = await channel.ReadInt64();
            int count = await channel.ReadInt32();
            lock (sync)
            {
                channel.Connection.User = user.Id;
                channel.Write(FriendList(user.Id));
                channel.Write(GroupList(user.Id));
                WriteMessages(channel, maxId + 1, long.MaxValue, count);
                bool first = !Online(user.Id).Any();
                channel.Connection.SignedIn = true;
                if (first)
                    PushStatus(user.Id, 1);
            }
        }

        /// <summary>
        /// A new device asks for an account's key: the account's devices get an access_request to accept or
        /// decline, the new device gets the request id to ask about with check_request.
        /// </summary>
        private async Task RequestAccess(Channel channel)
        {
            string name = await channel.ReadString();
            byte[] deviceKey = await channel.Read();
            lock (sync)
            {
                Account user = FindUser(name);
                if (user == null)
                {
                    channel.Write(0);
                    return;
                }
                int id = nextRequestId++;
                accessRequests[id] = new AccessRequest { User = user.Id };
                Deliver(Notice(user.Id, Meta("access_request", 0, id, deviceKey)), null);
                channel.Write(id);
            }
        }

        private async Task AnswerAccess(Channel channel, bool granted)
        {
            int id = await channel.ReadInt32();
            byte[] sealedKey = granted ? await channel.Read() : null;
            long referenced = await channel.ReadInt64();
            await channel.ReadInt64();
            lock (sync)
            {
                Record record = null;
                if (accessRequests.TryGetValue(id, out AccessRequest request) && request.User == channel.User && request.State == "Pending")
                {
                    request.State = granted ? "Granted" : "Denied";
                    request.SealedKey = sealedKey;
                    record = Tell(channel, channel.User, Meta("request_update", referenced, granted ? 1 : 2));
                }
                Answer(channel, record);
            }
        }

        #endregion

        #region Messages

        private async Task SendMessage(Channel channel)
        {
            long authored = await channel.ReadInt64();
            int receiver = await channel.ReadInt32();
            byte[] own = await channel.Read();
            byte[] other = await channel.Read();
            lock (sync)
            {
                Record record = null;
                if (MayWrite(channel.User, receiver))
                {
                    record = Store(channel.User, receiver, authored, own, other);
                    Deliver(record, channel.Connection);
                }
                Answer(channel, record);
            }
        }

        /// <summary>
        /// Keeps the encrypted blocks. The receiver (or group) gets file_data / image_data; in a private chat the
        /// sender's other devices get own_file_data / own_image_data referring to that message.
        /// </summary>
        private async Task SendFile(Channel channel, bool image)
        {
            long authored = await channel.ReadInt64();
            int receiver = await channel.ReadInt32();
            var forReceiver = new List<object> { channel.User, await channel.Read(), await channel.Read() };
            var forSender = new List<object> { receiver, await channel.Read(), await channel.Read() };
            long length = await channel.ReadInt64();
            forReceiver.Add(length);
            forSender.Add(length);
            if (!image)
            {
                forReceiver.Add(await channel.Read());
                forSender.Add(await channel.Read());
            }
            var blocks = new List<byte[]>();
            for (byte[] block; (block = await channel.Read()).Length > 0;)
            {
                blocks.Add(block);
            }
            if (length == 0)
            {
                // An empty file travels inside the message.
                byte[] data = blocks.SelectMany(block => block).ToArray();
                forReceiver.Add(data);
                forSender.Add(data);
            }
            lock (sync)
            {
                Record record = null;
                if (MayWrite(channel.User, receiver))
                {
                    record = Store(0, receiver, authored, null, Seal(Meta(image ? "image_data" : "file_data", forReceiver.ToArray()), receiver));
                    files[record.Id] = new FileData { Sender = channel.User, Receiver = receiver, Blocks = blocks };
                    Deliver(record, channel.Connection);
                    if (!groups.ContainsKey(receiver))
                    {
                        forSender.Add(record.Id);
                        Deliver(Store(0, channel.User, authored, null, Seal(Meta(image ? "own_image_data" : "own_file_data", forSender.ToArray()), channel.User)), channel.Connection);
                    }
                }
                Answer(channel, record);
            }
        }

        /// <summary>
        /// Sends the file's blocks, each after its length, then 0; -1 when the file is unknown or not the
        /// requester's. An abort_file_request stops the sending.
        /// </summary>
        private async Task RequestFile(Channel channel)
        {
            long id = await channel.ReadInt32();
            List<byte[]> blocks = null;
            lock (sync)
            {
                if (files.TryGetValue(id, out FileData file) && (file.Sender == channel.User || file.Receiver == channel.User ||
                    groups.TryGetValue(file.Receiver, out Group group) && group.Members.ContainsKey(channel.User)))
                {
                    blocks = file.Blocks;
                }
            }
            if (blocks == null)
            {
                channel.Write(-1);
                return;
            }
            HashSet<long> aborted = channel.Connection.AbortedFiles;
            lock (aborted)
            {
                aborted.Remove(id);
            }
            foreach (byte[] block in blocks)
            {
                lock (aborted)
                {
                    if (aborted.Contains(id))
                        return;
                }
                channel.Write(block.Length, block);
            }
            channel.Write(0);
        }

        private async Task AbortFileRequest(Channel channel)
        {
            long id = await channel.ReadInt32();
            HashSet<long> aborted = channel.Connection.AbortedFiles;
            lock (aborted)
            {
                aborted.Add(id);
            }
        }

        /// <summary>
        /// Fills a gap: the newest messages between the two ids, then 1 if that was all of them (the client then
        /// drops the gap), else 0.
        /// </summary>
        private async Task ListMessages(Channel channel)
        {
            long from = await channel.ReadInt64();
            long to = await channel.ReadInt64();
            int limit = await channel.ReadInt32();
            lock (sync)
            {
                var found = records.Count(record => record.Id >= from && record.Id <= to && CopyFor(record, channel.User) != null);
                bool complete = WriteMessages(channel, from, to, limit);
                // An empty answer ends the client's reading at the count.
                if (found > 0)
                    channel.Write(complete ? 1 : 0);
            }
        }

        /// <summary>
        /// Keeps the user's highest read id per chat and tells the user's other devices when it rises.
        /// </summary>
        private async Task MarkRead(Channel channel)
        {
            long chat = await channel.ReadInt64();
            long max = await channel.ReadInt64();
            lock (sync)
            {
                if (ReadMark(channel.User, (int)chat) >= max)
                    return;
                readMarks[(channel.User, (int)chat)] = max;
                foreach (Connection connection in Online(channel.User).Where(connection => connection != channel.Connection).ToList())
                {
                    connection.Push("message_read", chat, max);
                }
            }
        }

        #endregion

        #region Friends

        private async Task Search(Channel channel)
        {
            string name = await channel.ReadString();
            lock (sync)
            {
                var found = users.Values.Where(user => user.Id != 0 && user.Id != channel.User &&
                    user.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                channel.Write(found.Count);
                foreach (Account user in found)
                {
                    channel.Write(user.Id, user.Name);
                }
            }
        }

        private async Task RequestFriend(Channel channel)
        {
            int other = await channel.ReadInt32();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                Record record = null;
                if (other != 0 && other != me && users.ContainsKey(other) && !friendships.Contains((me, other)) && friendRequests.Add((me, other)))
                {
                    record = Tell(channel, me, Meta("friend_invitation", other, Name(other)));
                    Deliver(Notice(other, Meta("friend_request", 0, me, Name(me))), null);
                }
                Answer(channel, record);
            }
        }

        private async Task AnswerFriendRequest(Channel channel, bool accept)
        {
            int other = await channel.ReadInt32();
            long referenced = await channel.ReadInt64();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                bool open = friendRequests.Remove((other, me));
                Answer(channel, open ? Tell(channel, me, Meta("request_update", referenced, accept ? 1 : 2)) : null);
                if (open && accept)
                {
                    friendships.Add((me, other));
                    friendships.Add((other, me));
                    PushFriendList(me);
                    PushFriendList(other);
                }
            }
        }

        private async Task DeleteFriend(Channel channel)
        {
            int other = await channel.ReadInt32();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                bool friends = friendships.Remove((me, other)) & friendships.Remove((other, me));
                Answer(channel, friends ? Tell(channel, me, Meta("friend_removal", other, Name(other))) : null);
                if (friends)
                {
                    PushFriendList(me);
                    PushFriendList(other);
                }
            }
        }

        #endregion

        #region Groups

        private async Task CreateGroup(Channel channel)
        {
            string name = await channel.ReadString();
            byte[] key = await channel.Read();
            byte[] sealedKey = await channel.Read();
            lock (sync)
            {
                var group = new Group { Id = nextChatId++, Name = name, Key = key };
                group.Members[channel.User] = new Member { Admin = true, SealedKey = sealedKey };
                groups[group.Id] = group;
                channel.Write(group.Id);
                PushGroupList(channel.User);
            }
        }

        private async Task InviteUser(Channel channel)
        {
            int groupId = await channel.ReadInt32();
            int invited = await channel.ReadInt32();
            byte[] sealedKey = await channel.Read();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                Record record = null;
                if (IsAdmin(groupId, me, out Group group) && invited != 0 && users.ContainsKey(invited) && !group.Members.ContainsKey(invited))
                {
                    invitations[(groupId, invited)] = new Invitation { Inviter = me, SealedKey = sealedKey };
                    record = Tell(channel, groupId, Meta("invited_user", me, Name(me), invited, Name(invited), 0));
                    Deliver(Notice(invited, Meta("group_request", 0, groupId, group.Name, me, Name(me))), null);
                }
                Answer(channel, record);
            }
        }

        private async Task AnswerInvitation(Channel channel, bool accept)
        {
            int groupId = await channel.ReadInt32();
            long referenced = await channel.ReadInt64();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                bool open = invitations.TryGetValue((groupId, me), out Invitation invitation) && invitations.Remove((groupId, me));
                Answer(channel, open ? Tell(channel, me, Meta("request_update", referenced, accept ? 1 : 2)) : null);
                if (!open || !accept || !groups.TryGetValue(groupId, out Group group))
                    return;
                group.Members[me] = new Member { SealedKey = invitation.SealedKey };
                foreach (int member in group.Members.Keys)
                {
                    PushGroupList(member);
                }
                Deliver(Notice(groupId, Meta("entered_group", invitation.Inviter, Name(invitation.Inviter), me, Name(me))), null);
            }
        }

        /// <summary>
        /// Admins remove members; a member kicking itself leaves, which the only admin may not do while others
        /// remain. The last member leaving ends the group.
        /// </summary>
        private async Task KickUser(Channel channel)
        {
            int groupId = await channel.ReadInt32();
            int kicked = await channel.ReadInt32();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                bool allowed = groups.TryGetValue(groupId, out Group group) && group.Members.ContainsKey(me) && group.Members.ContainsKey(kicked) &&
                    (kicked == me
                        ? !(group.Members[me].Admin && group.Members.Count(member => member.Value.Admin) == 1 && group.Members.Count > 1)
                        : group.Members[me].Admin);
                Answer(channel, allowed ? Tell(channel, groupId, Meta("kicked_user", me, Name(me), kicked, Name(kicked), 0)) : null);
                if (!allowed)
                    return;
                group.Members.Remove(kicked);
                if (group.Members.Count == 0)
                    groups.Remove(groupId);
                foreach (int member in group.Members.Keys.Concat(new[] { kicked }).ToList())
                {
                    PushGroupList(member);
                }
            }
        }

        /// <summary>
        /// Admins promote members and demote other admins, so a group always keeps an admin.
        /// </summary>
        private async Task ChangeRole(Channel channel, bool promote)
        {
            int groupId = await channel.ReadInt32();
            int user = await channel.ReadInt32();
            await channel.ReadInt64();
            lock (sync)
            {
                int me = channel.User;
                bool allowed = IsAdmin(groupId, me, out Group group) && user != me && group.Members.ContainsKey(user) && group.Members[user].Admin != promote;
                Answer(channel, allowed ? Tell(channel, groupId, Meta(promote ? "promoted_user" : "demoted_user", me, Name(me), user, Name(user), 0)) : null);
                if (!allowed)
                    return;
                group.Members[user].Admin = promote;
                foreach (int member in group.Members.Keys)
                {
                    PushGroupList(member);
                }
            }
        }

        private async Task DeleteGroup(Channel channel)
        {
            int groupId = await channel.ReadInt32();
            await channel.ReadInt64();
            lock (sync)
            {
                bool allowed = IsAdmin(groupId, channel.User, out Group group);
                Answer(channel, allowed ? Tell(channel, channel.User, Meta("group_delete", groupId, group.Name, 0)) : null);
                if (!allowed)
                    return;
                groups.Remove(groupId);
                foreach (int member in group.Members.Keys)
                {
                    PushGroupList(member);
                }
            }
        }

        #endregion

        #region Calls

        /// <summary>
        /// The callee (a user, or every member of a group) gets an incoming_call with the sealed nonce and key;
        /// the caller gets the time, the message id and the header part for the call server.
        /// </summary>
        private async Task InviteToCall(Channel channel)
        {
            int callee = await channel.ReadInt32();
            byte[] nonce = await channel.Read();
            byte[] key = await channel.Read();
            lock (sync)
            {
                if (!MayWrite(channel.User, callee))
                {
                    channel.Write(Now, 0, new byte[0]);
                    return;
                }
                byte[] header = SodiumCore.GetRandomBytes(CallTokenLength);
                Record record = Tell(channel, callee, Meta("incoming_call", channel.User, nonce, key, header));
                var call = new CallState { Caller = channel.User, Target = callee };
                call.Active.Add(channel.User);
                calls[record.Id] = call;
                channel.Write(record.Time, (int)record.Id, header);
            }
        }

        private bool InCall(CallState call, int user) =>
            call.Caller == user || call.Target == user || groups.TryGetValue(call.Target, out Group group) && group.Members.ContainsKey(user);

        /// <summary>
        /// Tells the other side of a call (the group, or both people of a private call) about a change; these
        /// messages are not kept.
        /// </summary>
        private void TellCall(CallState call, Connection except, string type, params object[] fields)
        {
            foreach (int receiver in groups.ContainsKey(call.Target) ? new[] { call.Target } : new[] { call.Caller, call.Target })
            {
                Deliver(Notice(receiver, Meta(type, fields), false), except);
            }
        }

        private async Task ChangeCall(Channel channel, bool join)
        {
            int id = await channel.ReadInt32();
            await channel.ReadInt32(); // the call's chat, known from the call
            lock (sync)
            {
                channel.Write(Now);
                if (!calls.TryGetValue(id, out CallState call) || !InCall(call, channel.User))
                    return;
                if (join)
                    call.Active.Add(channel.User);
                else
                    call.Active.Remove(channel.User);
                TellCall(call, channel.Connection, join ? "join_call" : "end_call", id, channel.User);
            }
        }

        /// <summary>
        /// A group admin removes someone from the group's call: end_call with the negated user id and the admin.
        /// </summary>
        private async Task RemoveCaller(Channel channel)
        {
            int id = await channel.ReadInt32();
            await channel.ReadInt32();
            int user = await channel.ReadInt32();
            lock (sync)
            {
                if (calls.TryGetValue(id, out CallState call) && IsAdmin(call.Target, channel.User, out _) && call.Active.Remove(user))
                    TellCall(call, null, "end_call", id, -user, channel.User);
            }
        }

        #endregion
    }
}
