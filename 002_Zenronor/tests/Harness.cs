using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenronor.Messagedata;
using Zenronor.Servers;

namespace Zenronor.Tests
{
    /// <summary>
    /// Main as MainWindow's MainHandler drives it, with the window's effects recorded instead of shown.
    /// </summary>
    class TestMain : Main
    {
        public string UpdaterStarted;
        public string AutologinShown;
        public bool InForeground;
        public readonly ConcurrentQueue<(string title, string message)> Notifications = new ConcurrentQueue<(string, string)>();
        public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
        public readonly Configuration Config;

        public TestMain(Configuration config)
        {
            Config = config;
        }

        public TestOverview Overview => (TestOverview)overview;

        protected override void QuitAndStartUpdater(string updaterPath) => UpdaterStarted = updaterPath;
        protected override void ShowAutologin(string username) => AutologinShown = username;
        protected override void NotifyUser(Action onHandle, string title, string message = " ") => Notifications.Enqueue((title, message));
        protected override void FlashWindow() { }
        protected override bool IsInForeground() => InForeground;
        protected override Task<OverviewBase> InitializeOverview(SettingsManagement settings) => Task.FromResult<OverviewBase>(new TestOverview(settings));

        protected override void Log(LogSeverity severity, string message)
        {
            if (severity == LogSeverity.ERROR) Errors.Enqueue(message);
        }
    }

    /// <summary>
    /// Overview's OverviewHandlers without the window: the input and chat log it wires up in Ready.
    /// </summary>
    class TestOverview : OverviewBase
    {
        public readonly InputBase Input = new InputBase();
        public readonly TestChatLog ChatLog = new TestChatLog();

        public TestOverview(SettingsManagement settings) : base(settings, new ChatListBase()) { }

        public override Action DefaultNotificationHandler(ChatObject targetChat) => () => ChatLog.ActiveChat = targetChat;

        public override void Ready()
        {
            InitializeInput(Input);
            InitializeChatLog(ChatLog);
            ChatLog.ActiveChat = Main.ZenronorUser;
        }
    }

    class TestChatLog : ChatLogBase<TestEntry>
    {
        public readonly List<TestEntry> Entries = new List<TestEntry>();

        public override TestEntry newChatEntry(Message message, ChatEntryBase.AuthorType authorType) => new TestEntry(message, authorType);
        public override void AppendMessage(TestEntry chatEntry) { lock (Entries) Entries.Add(chatEntry); }
        public override void PrependMessage(TestEntry chatEntry) { lock (Entries) Entries.Insert(0, chatEntry); }
        public override void UpdateMessage(Message message, bool UpdateText, bool RemoveButtons) { }

        /// <summary>The entry the chat log builds for a message now, with its buttons.</summary>
        public TestEntry EntryFor(ChatObject chat, Message message) => GetChatEntries(chat).First(entry => entry.Message == message);
    }

    class TestEntry : ChatEntryBase
    {
        public readonly List<Button> Buttons = new List<Button>();

        public TestEntry(Message message, AuthorType authorType) : base(message, authorType) { }

        public override void SetSingleButton(Button button) { Buttons.Clear(); Buttons.Add(button); }
        public override void SetTwoButtons(Button first, Button second) { Buttons.Clear(); Buttons.Add(first); Buttons.Add(second); }
        public override void RemoveButtons() => Buttons.Clear();

        public void Click(string text) => Buttons.First(button => button.text == text).handler(this);
    }

    /// <summary>
    /// The server stand-ins, started once on loopback for all tests; each test uses its own user names.
    /// </summary>
    static class Servers
    {
        static Servers()
        {
            // Every connection's Reader blocks a pool thread for its whole life, and each test opens many.
            System.Threading.ThreadPool.SetMinThreads(200, 200);
        }

        public static readonly ChatServer Chat = new ChatServer(Program.LoadCertificate());
        public static readonly int ChatPort = Chat.Start();
        public static readonly int UpdatePort = StartUpdateServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates"));
        public static readonly CallServer Call = StartCallServer();

        public static int StartUpdateServer(string folder) => new UpdateServer(Program.LoadCertificate(), folder).Start();

        static CallServer StartCallServer()
        {
            var server = new CallServer();
            server.Start();
            return server;
        }

        /// <summary>Settings as MainWindow sets them, pointed at this machine and a fresh data folder.</summary>
        public static Configuration NewConfig(int? updatePort = null)
        {
            string dir = TestPaths.NewFolder();
            return new Configuration
            {
                applicationDataPath = Path.Combine(dir, "data"),
                programDataPath = Path.Combine(dir, "program"),
                updaterPath = Path.Combine(dir, "data", "Updater.exe"),
                downloadPath = Path.Combine(dir, "downloads"),
                chatServer = "localhost",
                chatPort = ChatPort,
                updateServer = "localhost:" + (updatePort ?? UpdatePort),
                callServer = "127.0.0.1"
            };
        }

        /// <summary>A started client on its own data folder, as MainWindow starts it.</summary>
        public static async Task<TestMain> StartClient(Configuration config = null)
        {
            var main = new TestMain(config ?? NewConfig());
            await main.Run(main.Config);
            return main;
        }

        /// <summary>A started client with a newly registered, signed-in user.</summary>
        public static async Task<TestMain> SignedIn(string name)
        {
            TestMain main = await StartClient();
            if (!await main.RegisterUser(name)) throw new InvalidOperationException("register " + name);
            await Wait.For(() => main.overview?.chatList.friends.ContainsKey(0) == true, "friend list of " + name);
            return main;
        }

        /// <summary>a asks b for friendship from the chat list, b accepts the system user's request with its button.</summary>
        public static async Task MakeFriends(TestMain a, TestMain b)
        {
            User other = b.overview.OwnUser;
            a.overview.chatList.RequestFriend(new ChatListBase.FriendSearchInfo { id = other.Id, name = other.Name });
            await Chats.AnswerRequest<FriendRequest>(b, "Accept");
            await Wait.For(() => a.overview.chatList.friends.ContainsKey(other.Id) && b.overview.chatList.friends.ContainsKey(a.overview.OwnUser.Id), "friendship");
        }

        public static string UniqueName(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
    }

    static class Chats
    {
        /// <summary>The chat's messages now; a read that meets a concurrent change gives none, so a wait looks again.</summary>
        public static Message[] Log(TestMain main, ChatObject chat)
        {
            if (!main.overview.chat.chatLog.TryGetValue(chat, out var log))
                return new Message[0];
            try
            {
                lock (log)
                    return log.Values.ToArray();
            }
            catch (InvalidOperationException)
            {
                return new Message[0];
            }
        }

        /// <summary>Answers the newest open request of the kind with its Accept or Decline button.</summary>
        public static async Task<Message> AnswerRequest<T>(TestMain main, string button) where T : Request
        {
            Message request = null;
            await Wait.For(() => (request = Log(main, Main.ZenronorUser).LastOrDefault(m => m.Metadata is T r && r.State == RequestUpdate.State.NO_ACTION)) != null, typeof(T).Name);
            main.Overview.ChatLog.EntryFor(Main.ZenronorUser, request).Click(button);
            return request;
        }
    }

    static class Wait
    {
        /// <summary>Polls until the condition holds; fails the test after the timeout.</summary>
        public static async Task For(Func<bool> condition, string what, int timeoutMs = 20000)
        {
            var start = DateTime.UtcNow;
            while (!condition())
            {
                if ((DateTime.UtcNow - start).TotalMilliseconds > timeoutMs)
                    throw new TimeoutException("Timed out waiting for " + what);
                await Task.Delay(20);
            }
        }
    }
}
