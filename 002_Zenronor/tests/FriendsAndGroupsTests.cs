/*
 * End-to-end tests of friend and group handling between separately signed-in TestMain clients.
 * They cover searching, requesting, answering and removing friends, status changes and
 * notifications when a friend reconnects, and the life of a group: creation, invites, messages,
 * refused actions, promotion, demotion, kicks and deletion. Waits poll state that server pushes
 * update, and the helpers at the end look up ids, names and groups.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using FriendRequest = Zenronor.Messagedata.FriendRequest;
using GroupKick = Zenronor.Messagedata.GroupKick;
using GroupRequest = Zenronor.Messagedata.GroupRequest;
using Request = Zenronor.Messagedata.Request;
using RequestUpdate = Zenronor.Messagedata.RequestUpdate;

namespace Zenronor.Tests
{
    public class FriendsAndGroupsTests
    {
        [Fact]
        public async Task FriendsAreFoundRequestedAcceptedDeclinedAndRemoved()
        {
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            TestMain carol = await Servers.SignedIn(Servers.UniqueName("carol"));

            // A search on the name with its first three characters dropped must still find exactly
            // that user.
            ChatListBase.FriendSearchInfo found = (await alice.overview.chatList.Search(Name(bob).Substring(3))).Single();
            Assert.Equal(Id(bob), found.id);
            Assert.Equal(Name(bob), found.name);
            alice.overview.chatList.RequestFriend(found);
            await Chats.AnswerRequest<FriendRequest>(bob, "Accept");
            await Wait.For(() => alice.overview.chatList.friends.ContainsKey(Id(bob)) && bob.overview.chatList.friends.ContainsKey(Id(alice)), "accepted friends");

            // A request needs only the id and the name, so it is built here without a search.
            carol.overview.chatList.RequestFriend(new ChatListBase.FriendSearchInfo { id = Id(alice), name = Name(alice) });
            // Answered waits for an update in the system chat that refers to the declined request.
            // Its server-assigned id (above zero) shows the server has taken the answer.
            await Answered(alice, await Chats.AnswerRequest<FriendRequest>(alice, "Decline"));

            alice.overview.chatList.RemoveFriend(alice.overview.chatList.friends[Id(bob)]);
            await Wait.For(() => !alice.overview.chatList.friends.ContainsKey(Id(bob)) && !bob.overview.chatList.friends.ContainsKey(Id(alice)), "removed friends");
            // The declined request leaves no friendship in either direction.
            Assert.False(alice.overview.chatList.friends.ContainsKey(Id(carol)));
            Assert.False(carol.overview.chatList.friends.ContainsKey(Id(alice)));
        }

        [Fact]
        public async Task FriendComingOnlineRaisesStatusChangeAndNotificationWhenSetOn()
        {
            // The friend whose status is watched signs in first, so both watchers already see the
            // friend online.
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain carol = await Servers.SignedIn(Servers.UniqueName("carol"));
            await Servers.MakeFriends(alice, bob);
            await Servers.MakeFriends(carol, bob);
            // Settings are loaded, changed and stored back; changing the loaded Setting alone is
            // not assumed to persist.
            SettingsManagement aliceSettings = alice.settingsManagement.loadSetting(alice.overview.OwnUser);
            Setting setting = aliceSettings.Setting;
            setting.NotifyOnFriendOnline = true;
            setting.UseMessageCenter = true;
            aliceSettings.storeSetting(setting);
            // Carol's message center is on, so only her NotifyOnFriendOnline being off keeps the notice away.
            SettingsManagement carolSettings = carol.settingsManagement.loadSetting(carol.overview.OwnUser);
            Setting carolSetting = carolSettings.Setting;
            carolSetting.UseMessageCenter = true;
            carolSettings.storeSetting(carolSetting);
            var seen = new ConcurrentQueue<User.UserStatus>();
            carol.overview.chatList.OnStatusChange += user => { if (user.Id == Id(bob)) seen.Enqueue(user.Status); };

            // Bob's connection goes away, as when the program is closed, and Bob starts it again.
            ((SSLClient)typeof(Reader).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bob.reader)).Dispose();
            // The watcher must see exactly one change, OFFLINE, before the reconnect.
            await Wait.For(() => seen.SequenceEqual(new[] { User.UserStatus.OFFLINE }), "bob offline");
            // Authenticating again with the same name brings the same user back online.
            Assert.Equal(Main.AuthenticationResult.SUCCESS, await bob.Authenticate(Name(bob)));

            // The exact sequence also shows that no repeated or extra status change was raised.
            await Wait.For(() => seen.SequenceEqual(new[] { User.UserStatus.OFFLINE, User.UserStatus.ONLINE }), "bob online again");
            await Wait.For(() => alice.Notifications.Any(n => n.title.EndsWith("A friend has come online!")), "notification");
            Assert.Equal(User.UserStatus.ONLINE, alice.overview.chatList.friends[Id(bob)].Status);
            // The message center is on for this client, but its NotifyOnFriendOnline stays off, so
            // no notice may appear.
            Assert.Empty(carol.Notifications.Where(n => n.title.EndsWith("A friend has come online!")));
        }

        [Fact]
        public async Task GroupsAreCreatedJoinedManagedAndDeleted()
        {
            TestMain admin = await Servers.SignedIn(Servers.UniqueName("admin"));
            TestMain member = await Servers.SignedIn(Servers.UniqueName("member"));
            TestMain refuser = await Servers.SignedIn(Servers.UniqueName("refuser"));
            await Servers.MakeFriends(admin, member);
            await Servers.MakeFriends(admin, refuser);
            GroupManagement management = admin.overview.groupManagement;

            string name = Servers.UniqueName("team");
            await management.CreateNewGroupChat(name);
            Group group = null;
            await Wait.For(() => (group = admin.overview.chatList.groups.Values.SingleOrDefault(g => g.Name == name)) != null, "new group");
            // The creator of a group is its admin.
            Assert.True(group.Admin);
            // The group's key pair is stored under the data path, the user's name, then the group
            // name followed by its id.
            string keys = Path.Combine(admin.Config.applicationDataPath, Name(admin), name + group.Id);
            Assert.True(File.Exists(Path.Combine(keys, "private.ssl")) && File.Exists(Path.Combine(keys, "public.ssl")));

            management.InviteUserToGroup(group, admin.overview.chatList.friends[Id(member)]);
            await Chats.AnswerRequest<GroupRequest>(member, "Accept");
            Group joined = null;
            // Until tolerates reads of member lists while they are refilled in place. Both the
            // member's own copy and the admin's member list must show the join.
            await Until(() => (joined = GroupOf(member, group.Id)) != null && group.Members.Any(u => u.Id == Id(member)), "member joined");
            // The message is sent through the input panel with the group as the active chat.
            admin.Overview.Input.ActiveChat = group;
            admin.Overview.Input.SendText("hello team");
            await Wait.For(() => Chats.Log(member, joined).Any(m => m.Metadata.DisplayText == "hello team"), "group message read by the new member");

            management.InviteUserToGroup(group, admin.overview.chatList.friends[Id(refuser)]);
            // After the refusal, the group is never seen by the refusing user.
            await Answered(refuser, await Chats.AnswerRequest<GroupRequest>(refuser, "Decline"));

            // A non-admin trying to kick the admin is rejected, and the kick message is marked as
            // a failure.
            member.overview.groupManagement.KickUserFromGroup(joined, joined.Members.Single(u => u.Id == Id(admin)));
            await Wait.For(() => Chats.Log(member, joined).Any(m => m.Metadata is GroupKick kick && kick.Failure), "refused kick");
            management.LeaveGroup(group);
            // The sole admin cannot leave. The refusal appears at once in the system chat, before
            // any server round trip.
            Assert.Contains(Chats.Log(admin, Main.ZenronorUser), m => m.Metadata.DisplayText.StartsWith("You cannot leave the group"));

            // The refusing user declined, so the only member is the one who joined.
            User joiner = group.Members.Single();
            management.PromoteUser(group, joiner);
            // Promotion must show on both sides: the admin's list of admins, the member's Admin
            // flag, and the admin listed in the member's copy.
            await Until(() => group.Admins.Contains(joiner) && joined.Admin && joined.Admins.Any(u => u.Id == Id(admin)), "promoted");
            management.DemoteUser(group, joiner);
            await Until(() => group.Members.Contains(joiner) && !group.Admins.Contains(joiner) && !joined.Admin, "demoted");
            // After demotion the member list again holds just the member.
            Assert.Equal(new[] { Id(member) }, group.Members.Select(u => u.Id));
            Assert.Null(GroupOf(refuser, group.Id));

            management.KickUserFromGroup(group, joiner);
            // A kick empties the admin's member list and removes the group from the kicked
            // member's list.
            await Until(() => group.Members.Count == 0 && GroupOf(member, group.Id) == null, "kicked");
            management.DeleteGroup(group);
            await Wait.For(() => GroupOf(admin, group.Id) == null, "deleted");
        }

        static int Id(TestMain main) => main.overview.OwnUser.Id;
        static string Name(TestMain main) => main.overview.OwnUser.Name;
        /// <summary>
        /// Null when the client does not know the group, for example after a kick or deletion.
        /// </summary>
        static Group GroupOf(TestMain main, int id) => main.overview.chatList.groups.TryGetValue(id, out Group group) ? group : null;

        /// <summary>Waits on a group's member lists, which a push refills in place while it is read.</summary>
        static Task Until(Func<bool> condition, string what) =>
            Wait.For(() => { try { return condition(); } catch (InvalidOperationException) { return false; } }, what);

        /// <summary>Waits until the server has taken the answer to the request.</summary>
        static Task Answered(TestMain main, Message request) =>
            Wait.For(() => Chats.Log(main, Main.ZenronorUser).Any(m => m.MessageId > 0 && m.Metadata is RequestUpdate update && update.ReferencedMessageId == request.MessageId), "answer taken");
    }
}
