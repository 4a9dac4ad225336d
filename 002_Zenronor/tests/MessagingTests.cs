/*
 * Integration tests that start real clients against the loopback servers, register users under
 * unique names and make them friends, then drive them through the test input and chat log. Each
 * check polls with Wait.For until the effect shows on the other client, so a test fails only after
 * a timeout. Friend, Find and FindText read one client's current view of a chat. The gap test
 * works on History alone in a fresh folder, with no servers or clients. The reconnect test stops
 * and restarts the shared chat server on the same port.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using AccessRequest = Zenronor.Messagedata.AccessRequest;
using EncryptedBinaryContent = Zenronor.Messagedata.EncryptedBinaryContent;
using EncryptedFileContent = Zenronor.Messagedata.EncryptedFileContent;
using MessageFile = Zenronor.Messagedata.File;
using RequestUpdate = Zenronor.Messagedata.RequestUpdate;

namespace Zenronor.Tests
{
    public class MessagingTests
    {
        /// <summary>The other client's user as this client knows it.</summary>
        static User Friend(TestMain main, TestMain other) => main.overview.chatList.friends[other.overview.OwnUser.Id];

        /// <summary>The newest message of the chat that matches, or null.</summary>
        static Message Find(TestMain main, ChatObject chat, Func<Message, bool> match) => Chats.Log(main, chat).LastOrDefault(match);

        /// <summary>
        /// Matches on the shown text only, so if several messages have the same text, the newest
        /// one wins.
        /// </summary>
        static Message FindText(TestMain main, ChatObject chat, string text) => Find(main, chat, m => m.Metadata.DisplayText == text);

        [Fact]
        public async Task TextGetsItsIdReachesTheFriendAndHistoryAndIsThereAfterSigningInAnew()
        {
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            await Servers.MakeFriends(alice, bob);

            alice.Overview.Input.ActiveChat = Friend(alice, bob);
            alice.Overview.Input.SendText("hello bob");
            Message sent = null, received = null;
            // Until the server answers, alice's copy has a non-positive id, as the reconnect test
            // shows with a negative one; waiting for an id above zero waits for that answer.
            await Wait.For(() => (sent = Find(alice, Friend(alice, bob), m => m.Metadata.DisplayText == "hello bob" && m.MessageId > 0)) != null, "server id");
            await Wait.For(() => (received = FindText(bob, Friend(bob, alice), "hello bob")) != null, "message at bob");
            // Both ends hold the same id and timestamp, so bob's copy carries the values alice's
            // copy got.
            Assert.Equal(sent.MessageId, received.MessageId);
            Assert.Equal(received.Timestamp, sent.Timestamp);
            // With long.MaxValue as the bound this reads bob's newest five stored messages, so the
            // text was also written to history and not only to the chat log.
            Assert.Contains(await bob.overview.history.LoadMessagesBeforeId(Friend(bob, alice), long.MaxValue, 5), m => m.MessageId == received.MessageId);

            // A second client on bob's Config reuses his data folder, so it starts without
            // registering; the message is checked at once, with no wait.
            TestMain bobAgain = await Servers.StartClient(bob.Config);
            Assert.Equal(received.MessageId, FindText(bobAgain, Friend(bobAgain, alice), "hello bob")?.MessageId);
        }

        [Fact]
        public async Task MessageOutsideTheOpenChatNotifiesWithContentOnlyWhenAllowed()
        {
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            await Servers.MakeFriends(alice, bob);
            SettingsManagement bobSettings = bob.settingsManagement.loadSetting(bob.overview.OwnUser);
            Setting setting = bobSettings.Setting;
            // With the message center on, notifications reach NotifyUser and are recorded in
            // bob.Notifications; ShowMessageContent puts the text in the message.
            setting.UseMessageCenter = setting.ShowMessageContent = true;
            bobSettings.storeSetting(setting);
            string title = "New message from " + alice.overview.OwnUser.Name;
            alice.Overview.Input.ActiveChat = Friend(alice, bob);

            alice.Overview.Input.SendText("shown");
            // bob's open chat is still the system user that Ready set, so alice's chat is outside
            // it.
            await Wait.For(() => bob.Notifications.Contains((title, "shown")), "notification with content");

            setting.ShowMessageContent = false;
            bobSettings.storeSetting(setting);
            alice.Overview.Input.SendText("hidden");
            // With content hidden, the same title arrives with a fixed placeholder text instead of
            // the message.
            await Wait.For(() => bob.Notifications.Contains((title, "<Top secret>")), "notification without content");

            // bob is in the foreground with alice's chat open, so this message raises no
            // notification.
            bob.InForeground = true;
            bob.Overview.ChatLog.ActiveChat = Friend(bob, alice);
            alice.Overview.Input.SendText("seen");
            await Wait.For(() => FindText(bob, Friend(bob, alice), "seen") != null, "message in the open chat");
            // Only "shown" and "hidden" counted, so the count stays at two.
            Assert.Equal(2, bob.Notifications.Count(n => n.title == title));
        }

        [Fact]
        public async Task FileIsOfferedAndDownloadedImageDownloadsItselfAbortedDownloadStops()
        {
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            await Servers.MakeFriends(alice, bob);
            User aliceAtBob = Friend(bob, alice);
            // Downloads land in a subfolder named after the own user.
            string downloads = Path.Combine(bob.Config.downloadPath, bob.overview.OwnUser.Name);
            SettingsManagement bobSettings = bob.settingsManagement.loadSetting(bob.overview.OwnUser);
            Setting setting = bobSettings.Setting;
            setting.UseMessageCenter = true;
            bobSettings.storeSetting(setting);
            string notice = "New message from " + alice.overview.OwnUser.Name;
            string folder = TestPaths.NewFolder();
            // Both files hold the same 100000 random bytes, so the later comparisons check exact
            // content.
            byte[] content = new byte[100000];
            new Random().NextBytes(content);
            foreach (string name in new[] { "notes.txt", "later.txt" })
                File.WriteAllBytes(Path.Combine(folder, name), content);
            alice.Overview.Input.ActiveChat = Friend(alice, bob);

            alice.Overview.Input.SendFile(Path.Combine(folder, "notes.txt"));
            Message offered = null;
            // The offer arrives as encrypted binary content carrying the file name; nothing is on
            // disk yet.
            await Wait.For(() => (offered = Find(bob, aliceAtBob, m => m.Metadata is EncryptedBinaryContent)) != null, "offered file");
            Assert.Equal("notes.txt", ((EncryptedFileContent)offered.Metadata).FileName);
            await Wait.For(() => bob.Notifications.Any(n => n.title == notice + " offered a file"), "file notice");
            bob.Overview.ChatLog.EntryFor(aliceAtBob, offered).Click("Download");
            // Download swaps this same Message's metadata for a File once it finishes, which is
            // why the test polls the object it already holds.
            await Wait.For(() => offered.Metadata is MessageFile, "download");
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(downloads, "notes.txt")));

            // The image is the first 5000 bytes of the file content.
            byte[] image = content.Take(5000).ToArray();
            alice.Overview.Input.SendImage(image);
            Message picture = null;
            // An image needs no click: it shows up already downloaded as a File marked
            // SentAsImage.
            await Wait.For(() => (picture = Find(bob, aliceAtBob, m => m.Metadata is MessageFile file && file.SentAsImage)) != null, "image downloaded");
            Assert.Equal(image, File.ReadAllBytes(((MessageFile)picture.Metadata).FilePath));
            await Wait.For(() => bob.Notifications.Any(n => n.title == notice + " sent an image"), "image notice");

            alice.Overview.Input.SendFile(Path.Combine(folder, "later.txt"));
            Message later = null;
            await Wait.For(() => (later = Find(bob, aliceAtBob, m => m.Metadata is EncryptedFileContent file && file.FileName == "later.txt")) != null, "second file");
            bob.Overview.ChatLog.EntryFor(aliceAtBob, later).Click("Download");
            // Abort comes right after Download, while the request is still running.
            bob.Overview.ChatLog.EntryFor(aliceAtBob, later).Click("Abort");
            // The reader keeps a cancellation entry per running download, keyed by its message;
            // when the entry goes away, the request has ended.
            await Wait.For(() => !bob.reader.cancellationActions.ContainsKey(later), "request ended");
            Assert.False(File.Exists(Path.Combine(downloads, "later.txt")));
            // An aborted download leaves no file, and its progress keeps the user-abort marker.
            Assert.Equal(EncryptedBinaryContent.DOWNLOAD_PROGRESS_USER_ABORT, ((EncryptedBinaryContent)later.Metadata).DownloadProgress);
        }

        [Fact]
        public async Task NewDeviceFillsTheMissingHistoryLoadsOlderMessagesAndSharesOwnMessagesAndReadMarkers()
        {
            string name = Servers.UniqueName("alice");
            TestMain alice = await Servers.SignedIn(name);
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            await Servers.MakeFriends(alice, bob);
            bob.Overview.Input.ActiveChat = Friend(bob, alice);
            foreach (string text in new[] { "one", "two", "three" })
                bob.Overview.Input.SendText(text);
            await Wait.For(() => new[] { "one", "two", "three" }.All(text => FindText(alice, Friend(alice, bob), text) != null), "messages at alice");

            // The new device asks for one message at sign-in, so the rest of its history is a gap.
            TestMain phone = await Servers.StartClient();
            // A known name on a device with no data gives ACCESS_REQUEST_POSSIBLE instead of
            // signing in.
            Assert.Equal(Main.AuthenticationResult.ACCESS_REQUEST_POSSIBLE, await phone.Authenticate(name));
            await phone.SendAccessRequest(name);
            // Settings for the name are stored under a User with id 0 before the phone has signed
            // in, so the one-message limit applies at its first sign-in.
            SettingsManagement phoneSettings = phone.settingsManagement.loadSetting(new User(0, name, new byte[0]));
            Setting setting = phoneSettings.Setting;
            setting.NumberOfMessagesFromHistory = 1;
            phoneSettings.storeSetting(setting);
            // The access request reaches alice, who is already signed in, as a message from the
            // system user, and she accepts it.
            Message request = await Chats.AnswerRequest<AccessRequest>(alice, "Accept");
            // The grant counts as sent once alice's RequestUpdate that refers to the request has a
            // server id.
            await Wait.For(() => Find(alice, Main.ZenronorUser, m => m.Metadata is RequestUpdate answer && answer.ReferencedMessageId == request.MessageId && m.MessageId > 0) != null, "access granted");
            Assert.Equal(Main.AuthenticationResult.SUCCESS, await phone.Authenticate(name));
            User bobAtPhone = Friend(phone, bob);
            // Three messages on disk mean the gap left after the first one was filled completely.
            await Wait.For(() => phone.overview.history.LoadMessagesBeforeId(bobAtPhone, long.MaxValue, 10).Result.Count() == 3, "gap filled");

            phone.Overview.ChatLog.ActiveChat = bobAtPhone;
            // Loads older messages into the chat log of the now active chat.
            phone.Overview.ChatLog.OldMessageLoadRequester();
            await Wait.For(() => new[] { "one", "two", "three" }.All(text => FindText(phone, bobAtPhone, text) != null), "older messages");
            phone.Overview.ChatLog.MarkAllMessagesRead(bobAtPhone);
            long newest = new[] { "one", "two", "three" }.Max(text => FindText(alice, Friend(alice, bob), text).MessageId);
            // Marking read on the phone moves alice's MaxReadMsgId for bob to the newest of the
            // three ids, so read markers reach the user's other devices.
            await Wait.For(() => Friend(alice, bob).MaxReadMsgId == newest, "read marker on the other device");

            string file = Path.Combine(TestPaths.NewFolder(), "mine.txt");
            File.WriteAllText(file, "own copy");
            alice.Overview.Input.ActiveChat = Friend(alice, bob);
            alice.Overview.Input.SendText("mine");
            alice.Overview.Input.SendFile(file);
            // The text alice sent reaches the phone as a message whose sender is the phone's own
            // user.
            await Wait.For(() => Find(phone, bobAtPhone, m => m.Metadata.DisplayText == "mine" && m.Sender == phone.overview.OwnUser) != null, "own message on the other device");
            Message ownFile = null;
            await Wait.For(() => (ownFile = Find(phone, bobAtPhone, m => m.Metadata is EncryptedFileContent offer && offer.FileName == "mine.txt" && m.Sender == phone.overview.OwnUser)) != null, "own file on the other device");
            // An own file offered on another device can be downloaded there too.
            phone.Overview.ChatLog.EntryFor(bobAtPhone, ownFile).Click("Download");
            await Wait.For(() => ownFile.Metadata is MessageFile, "own file downloaded");
            Assert.Equal("own copy", File.ReadAllText(((MessageFile)ownFile.Metadata).FilePath));
        }

        [Fact]
        public async Task FillingTheTopOfAGapKeepsTheRestOfItInMemoryAsOnDisk()
        {
            string dir = TestPaths.NewFolder();
            // The own user's folder is created before History opens the directory.
            Directory.CreateDirectory(Path.Combine(dir, "alice"));
            var alice = new User(1, "alice", new byte[0]);
            var bob = new User(2, "bob", new byte[0]);
            var chats = new System.Collections.Generic.Dictionary<int, ChatObject> { [1] = alice, [2] = bob };
            var history = new History(dir, alice, chats);

            // One gap covering ids 101 to 149, keyed by its first id.
            await history.InsertMessageGap(101, 149);
            // The twenty messages 130 to 149 fill the top of gap 101.
            await history.FillMessageGap(Enumerable.Range(130, 20).Select(id => new Message(id, bob, alice, id, id, new byte[] { 1 })), 101);

            Assert.Equal(20, (await history.LoadMessagesBeforeId(bob, long.MaxValue, 50)).Count());
            // Ids 130 to 149 are now filled, so the gap keeps its key 101 and ends at 129.
            Assert.Equal(129, history.Gaps[101]);
            // A fresh History on the same folder reads the same gaps, so the gaps in memory match
            // those on disk.
            Assert.Equal(history.Gaps, new History(dir, alice, chats).Gaps);
        }

        [Fact]
        public async Task MessageWrittenWhileTheServerIsAwayIsSentWhenThePingTimerSignsInAgain()
        {
            TestMain alice = await Servers.SignedIn(Servers.UniqueName("alice"));
            TestMain bob = await Servers.SignedIn(Servers.UniqueName("bob"));
            await Servers.MakeFriends(alice, bob);
            bool reachable = true;
            // ConnectionState reports whether the server can be reached.
            alice.ConnectionState += state => reachable = state;
            alice.Overview.Input.ActiveChat = Friend(alice, bob);

            Message pending;
            // The finally block restarts the shared server on its old port, so later clients still
            // find it.
            Servers.Chat.Stop();
            try
            {
                await Wait.For(() => !reachable, "connection lost");
                alice.Overview.Input.SendText("while away");
                pending = FindText(alice, Friend(alice, bob), "while away");
                // While the server is gone, the message is kept locally with a negative id.
                Assert.True(pending.MessageId < 0);
            }
            finally
            {
                Servers.Chat.Start(Servers.ChatPort);
            }

            // The longer timeout leaves room for the ping timer to reconnect and for the pending
            // message to get its server id.
            await Wait.For(() => reachable && pending.MessageId > 0, "sent after the reconnect", 30000);
            await Wait.For(() => FindText(bob, Friend(bob, alice), "while away")?.MessageId == pending.MessageId, "message at bob", 30000);
        }
    }
}
