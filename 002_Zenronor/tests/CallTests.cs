/*
 * End-to-end tests of voice calls between signed-in TestMain clients that share one process. The
 * helpers locate a call message in a chat log, answer it through the button on the callee's chat
 * log entry, and check that both sides mark the call as ended. One test covers a declined and an
 * accepted direct call. The other covers an admin removing a member from a group call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Zenronor.Messagedata;

namespace Zenronor.Tests
{
    public class CallTests
    {
        /// <summary>
        /// The other client's own user as main knows it, which is main's chat with the other.
        /// </summary>
        static User Chat(TestMain main, TestMain other) => (User)main.overview.ChatObjects[other.overview.OwnUser.Id];

        static CallManager Calls(TestMain main) => main.overview.callManager;

        /// <summary>The first message in the chat that passes the check, once it is there.</summary>
        static async Task<Message> Find(TestMain main, ChatObject chat, Func<Metadata, bool> check, string what)
        {
            // The predicate stores the match as it finds it, so the wait both detects the message
            // and returns it.
            Message found = null;
            await Wait.For(() => (found = Chats.Log(main, chat).FirstOrDefault(m => check(m.Metadata))) != null, what);
            return found;
        }

        /// <summary>Waits for the incoming call in the callee's chat and answers it with the entry's button.</summary>
        static async Task<Message> Answer(TestMain callee, ChatObject chat, string button)
        {
            // An invitation is a CallInfo message in ACTIVE state in the callee's log.
            Message invitation = await Find(callee, chat, m => m is CallInfo info && info.state == CallInfo.State.ACTIVE, "incoming call");
            // Both clients share one process here, and CallIsActive is static: the caller's call has set it.
            CallManager.CallIsActive = false;
            // The button is clicked on the callee's own entry for the invitation, as a user would
            // click it.
            callee.Overview.ChatLog.EntryFor(chat, invitation).Click(button);
            return invitation;
        }

        /// <summary>
        /// A zero EndTime in Unix milliseconds counts as not yet set, so the state alone is not
        /// enough.
        /// </summary>
        static bool Ended(Message call) =>
            call.Metadata is CallInfo info && info.state == CallInfo.State.ENDED && info.EndTime.ToUnixTimeMilliseconds() != 0;

        [Fact]
        public async Task CallIsDeclinedOrAcceptedAndStoppedOnBothSides()
        {
            // Both clients sign in at the same time, each with a fresh unique name.
            TestMain[] users = await Task.WhenAll(Servers.SignedIn(Servers.UniqueName("caller")), Servers.SignedIn(Servers.UniqueName("callee")));
            TestMain caller = users[0], callee = users[1];
            await Servers.MakeFriends(caller, callee);

            await caller.overview.InitiateCall(Chat(caller, callee));
            Message invitation = Calls(caller).ActiveCall.Message;
            // Only the callee's entry gets Accept/Decline: Answer clicks them there.
            Assert.Empty(caller.Overview.ChatLog.EntryFor(Chat(caller, callee), invitation).Buttons);
            Message declined = await Answer(callee, Chat(callee, caller), "Decline");
            // Ending reaches the caller through the server, so the test waits. Both the caller's
            // invitation and the callee's copy must end.
            await Wait.For(() => Calls(caller).ActiveCall == null && Ended(invitation) && Ended(declined), "declined call ended on both sides");
            // After declining, the callee never holds an active call.
            Assert.Null(Calls(callee).ActiveCall);

            await caller.overview.InitiateCall(Chat(caller, callee));
            Message call = Calls(caller).ActiveCall.Message;
            Message accepted = await Answer(callee, Chat(callee, caller), "Accept");
            // The caller's list excludes the caller, so any participant means the callee has
            // joined.
            await Wait.For(() => Calls(callee).ActiveCall != null && Calls(caller).ActiveCall.Participants.Any(), "call joined");
            // The callee's active call is the very invitation message it accepted.
            Assert.Same(accepted, Calls(callee).ActiveCall.Message);
            Assert.Same(Chat(caller, callee), Calls(caller).ActiveCall.Participants.Single().user);
            Assert.Same(Chat(callee, caller), Calls(callee).ActiveCall.Participants.Single().user);

            // StopCall clears the caller's active call before it returns; the callee learns of it
            // later.
            await Calls(caller).StopCall();
            Assert.Null(Calls(caller).ActiveCall);
            await Wait.For(() => Calls(callee).ActiveCall == null && Ended(call) && Ended(accepted), "stopped call ended on both sides");
        }

        [Fact]
        public async Task AdminRemovesACallerFromAGroupCall()
        {
            // Three clients: the first becomes the admin and the other two are invited.
            TestMain[] users = await Task.WhenAll(Enumerable.Range(0, 3).Select(i => Servers.SignedIn(Servers.UniqueName("groupcall"))));
            TestMain admin = users[0];
            TestMain[] members = users.Skip(1).ToArray();
            string name = Servers.UniqueName("group");
            await admin.overview.groupManagement.CreateNewGroupChat(name);
            Group group = null;
            await Wait.For(() => (group = admin.overview.chatList.groups.Values.FirstOrDefault(g => g.Name == name)) != null, "group");
            foreach (TestMain member in members)
            {
                await Servers.MakeFriends(admin, member);
                admin.overview.groupManagement.InviteUserToGroup(group, Chat(admin, member));
                await Chats.AnswerRequest<GroupRequest>(member, "Accept");
                await Wait.For(() => member.overview.chatList.groups.ContainsKey(group.Id), "group membership");
            }
            // Every client must see the same two-member group before the call starts.
            await Wait.For(() => users.All(user => ((Group)user.overview.ChatObjects[group.Id]).Members.Count == 2), "members known");

            await admin.overview.InitiateCall(group);
            foreach (TestMain member in members)
            {
                // A group call is answered with "Join" rather than "Accept".
                await Answer(member, member.overview.ChatObjects[group.Id], "Join");
                await Wait.For(() => Calls(member).ActiveCall != null, "joined");
            }
            // Participants exclude the own user, so two means both others are in. The second
            // member joined last and is the one checked.
            await Wait.For(() => Calls(admin).ActiveCall.Participants.Count() == 2 && Calls(members[1]).ActiveCall.Participants.Count() == 2, "everybody in the call");

            // The admin removes the first member through the admin's own view of that member.
            await Calls(admin).RemoveUserFromVoiceChat(Chat(admin, members[0]), Calls(admin).ActiveCall.Message);
            await Wait.For(() => Calls(members[0]).ActiveCall == null, "removed caller's call ended");
            // Each remaining client now lists only the other remaining client.
            await Wait.For(() => Calls(members[1]).ActiveCall.Participants.Count() == 1 && Calls(admin).ActiveCall.Participants.Count() == 1, "removal seen by the others");
            Assert.Same(Chat(admin, members[1]), Calls(admin).ActiveCall.Participants.Single().user);
            Assert.Same(Chat(members[1], admin), Calls(members[1]).ActiveCall.Participants.Single().user);
        }
    }
}
