/*
 * Runs the client side of a chat program: Run makes sure a device key pair exists under the
 * application data path, checks an update host and may hand off to an updater, loads settings and
 * may sign the last user in. Authenticate either loads a user's key files or goes through an
 * access-request exchange, answers a sealed-box challenge, then builds or reuses the overview and
 * starts reading friend lists, groups and queued messages over the same stream. A timer handler
 * pings the server, and the ServerReachable flag raises ConnectionState when it changes.
 * InitiateReconnect tears the reader down and signs the same user in again. Requests the server
 * starts are routed by name in AsyncDispatcher.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using POpusCodec.Enums;
using Sodium;
using System.Timers;
using System.Linq;
using System.Diagnostics;
using System.Text;

namespace Zenronor
{
    public abstract partial class Main
    {
        public const bool DEBUG = false;
        public const bool DEBUG_ON_RELEASE = false;

        /// <summary>
        /// Static, and set to the instance's Log in the constructor, so it points at the most
        /// recently constructed Main.
        /// </summary>
        public static Action<LogSeverity, string> Logger;

        public Reader reader;

        private Configuration config;

        public SettingsManagement settingsManagement;

        /// <summary>
        /// Only usable after Run has created settingsManagement; before that the property
        /// dereferences null.
        /// </summary>
        private AppSetting AppSetting => settingsManagement.AppSetting;
        private KeyPair deviceKeys;

        /// <summary>
        /// Guards the teardown in InitiateReconnect so that concurrent callers do not run it
        /// together.
        /// </summary>
        private readonly object reconnectLock = new object();
        private System.Timers.Timer reconnect;

        public OverviewBase overview;

        bool _serverReachable;
        /// <summary>
        /// The setter raises ConnectionState only on a real change, so repeated failed pings that
        /// each write false raise a single event.
        /// </summary>
        private bool ServerReachable
        {
            get { return _serverReachable; }
            set
            {
                if (_serverReachable != value)
                {
                    _serverReachable = value;
                    ConnectionState?.Invoke(value);
                }
                else
                {
                    _serverReachable = value;
                }
            }
        }

        public event Action<bool> ConnectionState;

        protected abstract void QuitAndStartUpdater(string updaterPath);
        protected abstract void ShowAutologin(string username);
        protected abstract void NotifyUser(Action onHandle, string title, string message = " ");
        protected abstract void FlashWindow();
        protected abstract bool IsInForeground();
        protected abstract Task<OverviewBase> InitializeOverview(SettingsManagement settings);

        /// <summary>
        /// Compared as exact text with the server's appversion.txt, and Configuration checks it for
        /// "dev" to pick the data path suffix.
        /// </summary>
        public static string version = "2.02a";
        public static string[] extensionWhitelist = { "jpg", "bmp", "jpeg", "gif", "png" };

        /// <summary>
        /// Built with id 0 and an empty public key, like the id, name and key arguments used for
        /// users in Authenticate.
        /// </summary>
        public static User ZenronorUser = new User(0, "Zenronor", new byte[0])
        {
            pinned = true
        };

        public delegate Reader ReaderGetter();

        /// <summary>
        /// The order matters: config must be stored before any path is used, and settingsManagement
        /// must exist before AppSetting is read at the end.
        /// </summary>
        public async Task Run(Configuration config)
        {
            this.config = config;

            // The timer starts out stopped; whenever it elapses, it runs the ping check on a
            // thread-pool thread.
            reconnect = new System.Timers.Timer { Interval = 10000 };
            reconnect.Elapsed += EnsureServerConnectionAsync;
            reconnect.Stop();

            Directory.CreateDirectory(config.applicationDataPath);
            char sep = Path.DirectorySeparatorChar;
            // A new pair is generated if either file is missing, and both files are then rewritten
            // so that they stay a matching pair; deviceKeys is assigned only in this case.
            if(!File.Exists(config.applicationDataPath + sep + "private.ssl") || !File.Exists(config.applicationDataPath + sep + "public.ssl"))
            {
                deviceKeys = PublicKeyBox.GenerateKeyPair();
                File.WriteAllBytes(config.applicationDataPath + sep + "private.ssl", deviceKeys.PrivateKey);
                File.WriteAllBytes(config.applicationDataPath + sep + "public.ssl", deviceKeys.PublicKey);
            }

            try
            {
                // Only WebException is caught, so a missing host lets the app start; any other
                // exception from CheckForUpdate escapes Run.
                if (CheckForUpdate())
                {
                    QuitAndStartUpdater(config.updaterPath);
                }
            }
            catch (WebException)
            {
                // Offline or the update host unreachable: start without updating.
            }

            settingsManagement = new SettingsManagement(config.applicationDataPath);

            if (AppSetting.AutoSignInLastUser)
            {
                if (AppSetting.LastSignedInUser.Length > 0)
                {
                    ShowAutologin(AppSetting.LastSignedInUser);
                    await Authenticate(AppSetting.LastSignedInUser);
                }
            }
        }

        /// <summary>
        /// Returns true when the server lists changes since the last recorded update or when the
        /// published app version text differs from version; the updater executable is refreshed as
        /// a side step.
        /// </summary>
        private bool CheckForUpdate()
        {
            WebClient client = new WebClient();
            char sep = Path.DirectorySeparatorChar;
            string appVersionFile = config.applicationDataPath + sep + "appversion.txt";
            string updaterVersionFile = config.applicationDataPath + sep + "updaterversion.txt";
            string updaterPathFile = config.applicationDataPath + sep + "Updater.exe";
            string lastUpdateFile = config.applicationDataPath + sep + "lastupdate.txt";

            string oldUpdaterVersion = "0";
            bool needRestart = false;

            if (File.Exists(lastUpdateFile))
            {
                // lastupdate.txt must hold a decimal integer; other text makes long.Parse throw a
                // FormatException, which Run does not catch.
                long previousUpdate = long.Parse(File.ReadAllText(lastUpdateFile));
                if (previousUpdate > 0) {
                    // The previous update value is sent as the query string, and any non-empty
                    // reply is saved to filestoupdate.txt under the roaming ApplicationData folder
                    // and counts as needing a restart.
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + config.updateServer + "/Zenronor.php?" + previousUpdate);
                    request.UserAgent = "Zenronor Web Crawler";
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        var commitMessagesSinceUpdate = reader.ReadToEnd();
                        File.WriteAllText(Environment.GetFolderPath(
                             Environment.SpecialFolder.ApplicationData) + sep + "Zenronor" + sep + "filestoupdate.txt", 
                             commitMessagesSinceUpdate);
                        if(commitMessagesSinceUpdate.Length > 0)
                            needRestart = true;
                    }
                }
            }

            if (File.Exists(updaterVersionFile))
            {
                // The old version is read before the download below overwrites the same file,
                // which is what lets the next comparison detect a change.
                oldUpdaterVersion = File.ReadAllText(updaterVersionFile);
            }
            client.DownloadFile("https://" + config.updateServer + "/updaterversion.txt", updaterVersionFile);
            // The updater is fetched again when the file is missing or its version text changed in
            // any way.
            if (!File.Exists(updaterPathFile) || File.ReadAllText(updaterVersionFile) != oldUpdaterVersion)
            {
                client.DownloadFile("https://" + config.updateServer + "/Updater.exe", updaterPathFile);
            }

            client.DownloadFile("https://" + config.updateServer + "/appversion.txt", appVersionFile);
            // This is inequality, not ordering, so a server version that is older but different
            // also triggers a restart; startuppath.txt records which executable to relaunch.
            if (File.ReadAllText(appVersionFile) != version)
            {
                File.WriteAllText(config.applicationDataPath + sep + "startuppath.txt",
                    System.AppDomain.CurrentDomain.BaseDirectory + "Zenronor.exe");
                needRestart = true;
            }

            return needRestart;
        }

        /// <summary>
        /// If the server is already marked unreachable, the handler reconnects at once. Otherwise
        /// it sends "ping" and allows 5 seconds for the write and 1.5 seconds for the reply.
        /// </summary>
        private async void EnsureServerConnectionAsync(Object sender, EventArgs e)
        {
            if (!ServerReachable)
            {
                InitiateReconnect();
                return;
            }

            // A sentinel value: any reply read from the server replaces it, and this marks the
            // server reachable whatever the text is.
            string response = "noresponse";

            try
            {
                IStream stream = reader.StreamString("ping");
                var writeTask = stream.FirstWriteTask();
                // WhenAny completes with whichever task finishes first; when the delay wins, the
                // pending write is left running and is not awaited.
                if (await Task.WhenAny(writeTask, Task.Delay(5000)) != writeTask)
                {
                    ServerReachable = false;
                    return;
                }
                var readTask = stream.ReadString();
                if (await Task.WhenAny(readTask, Task.Delay(1500)) == readTask)
                {
                    response = readTask.Result;
                }
                else
                {
                    ServerReachable = false;
                }
            }
            catch
            {
                ServerReachable = false;
            }

            if (response != "noresponse")
            {
                ServerReachable = true;
            }
        }

        protected Main()
        {
            Logger = Log;
        }

        /// <summary>
        /// Because this is async void, exceptions cannot reach the caller, so every failure is sent
        /// to HandleFatalError. Message names that are not listed are ignored.
        /// </summary>
        public async void AsyncDispatcher(IStream stream, string message)
        {
            try {
                if (message == "ping")
                {
                    await stream.WriteString("pong");
                }
                else if (message == "incoming_message")
                {
                    await overview.messageProcessor.HandleIncomingMessage(stream);
                }
                else if (message == "message_read")
                {
                    await overview.HandleMessageRead(stream);
                }
                else if (message == "update_friend")
                {
                    await overview.chatList.UpdateFriendAsync(stream);
                }
                else if (message == "update_friendlist")
                {
                    await overview.chatList.UpdateFriendlistAsync(stream);
                }
                else if (message == "update_grouplist")
                {
                    await overview.chatList.UpdateGrouplistAsync(stream);
                }
            } catch(Exception ex)
            {
                HandleFatalError(ex);
            }
        }

        /// <summary>
        /// IOExceptions are treated as a lost connection and start a reconnect; all other
        /// exceptions are thrown again to the caller.
        /// </summary>
        void HandleConnectionError(Exception e)
        {
            if (e is System.IO.IOException)
            {
                InitiateReconnect();
            }
            else
                throw e;
        }

        /// <summary>
        /// Nothing is shown when the window is in the foreground and the target chat is open;
        /// otherwise the message center, sound and flash settings each apply on their own.
        /// </summary>
        void NotifyUserMessage(Setting setting, ChatObject targetChat, string senderName, string message) {
            if (IsInForeground() && overview.chat.IsChatting(targetChat))
                return;

            if (setting.UseMessageCenter)
            {
                var onHandle = overview.DefaultNotificationHandler(targetChat);
                // With ShowMessageContent off, the notification still names the sender but
                // replaces the text with a placeholder.
                if (setting.ShowMessageContent)
                    NotifyUser(onHandle, "New message from " + senderName, message);
                else
                    NotifyUser(onHandle, "New message from " + senderName, "<Top secret>");
            }
            if (setting.PlaySound)
                overview.audioPlayer.Play();

            if (setting.FlashWindow)
                FlashWindow();
        }

        public enum AuthenticationResult
        {
            ACCESS_REQUEST_PENDING,
            ACCESS_REQUEST_DENIED,
            SERVER_FAILURE,
            ACCESS_REQUEST_POSSIBLE,
            INVALID_KEYS,
            NO_SUCH_ACCOUNT,
            SUCCESS
        }

        /// <summary>
        /// Saves the name as the last user and connects. It then gets the user's keys, either from
        /// disk or through a granted access request, and proves it holds them to obtain the user
        /// id. After that it sets up the overview and starts the background message work.
        /// </summary>
        public async Task<AuthenticationResult> Authenticate(string name)
        {
            var sep = Path.DirectorySeparatorChar;
            IStream stream;
            int id;

            // The name is stored only when auto sign-in is on and it differs from what is saved,
            // which avoids needless writes.
            if (AppSetting.AutoSignInLastUser)
            {
                if (AppSetting.LastSignedInUser != name)
                {
                    var appsetting = settingsManagement.AppSetting;
                    appsetting.LastSignedInUser = name;
                    settingsManagement.storeAppSetting(appsetting);
                }
            }
            await Connect();
            string userDataDir = config.applicationDataPath + sep + name;
            byte[] priv = null;
            byte[] pub = null;
            // Any failure while reading either key file sends the flow to the device access path
            // below.
            try
            {
                priv = File.ReadAllBytes(userDataDir + sep + "private.ssl");
                pub = File.ReadAllBytes(userDataDir + sep + "public.ssl");
            }
            catch
            {
                // User not found on this device
                stream = reader.StreamString("lookup_user");
                await stream.WriteString(name);
                // The server replies 0 to lookup_user when no account has that name.
                if ((await stream.ReadInt32()) == 0) return AuthenticationResult.NO_SUCH_ACCOUNT;
                if (File.Exists(userDataDir + sep + "accessrequest.id"))
                {
                    // The id is stored as the four BitConverter bytes that SendAccessRequest
                    // wrote, so both sides use the same machine byte order.
                    int requestId = BitConverter.ToInt32(File.ReadAllBytes(userDataDir + sep + "accessrequest.id"), 0);
                    await stream.WriteString("check_request");
                    await stream.WriteInt32(requestId);
                    switch (await stream.ReadString())
                    {
                        case "Granted":
                            // On "Granted", the server sends the user's private key sealed to this
                            // device's public key. It is opened with the device key pair, the
                            // request file is removed, and the keys are read again so that the
                            // challenge below can use them.
                            byte[] devicePrivateKey = File.ReadAllBytes(config.applicationDataPath + sep + "private.ssl");
                            byte[] devicePublicKey = File.ReadAllBytes(config.applicationDataPath + sep + "public.ssl");
                            byte[] privateKey = await stream.Read();
                            byte[] publicKey = await stream.Read();
                            File.WriteAllBytes(userDataDir + sep + "private.ssl", SealedPublicKeyBox.Open(privateKey, devicePrivateKey, devicePublicKey));
                            File.WriteAllBytes(userDataDir + sep + "public.ssl", publicKey);
                            File.Delete(userDataDir + sep + "accessrequest.id");
                            priv = File.ReadAllBytes(userDataDir + sep + "private.ssl");
                            pub = File.ReadAllBytes(userDataDir + sep + "public.ssl");
                            break;
                        case "Pending":
                            return AuthenticationResult.ACCESS_REQUEST_PENDING;
                        case "Denied":
                            // A denied request file is deleted so that a new request can be sent;
                            // a pending one is kept for the next check.
                            File.Delete(userDataDir + sep + "accessrequest.id");
                            return AuthenticationResult.ACCESS_REQUEST_DENIED;
                        default:
                            return AuthenticationResult.SERVER_FAILURE;
                    }
                }
                else
                {
                    // The account exists but this device has no request on record, so the caller
                    // may send one.
                    return AuthenticationResult.ACCESS_REQUEST_POSSIBLE;
                }
            }

            {
                // Challenge and response: the server sends a challenge sealed to the user's public
                // key, and only the matching private key can open it. If opening fails, the keys
                // are reported as invalid instead of throwing.
                stream = reader.StreamString("authenticate");
                await stream.WriteString(name);
                await stream.Write(pub);
                byte[] challenge = await stream.Read();
                byte[] response;
                try
                {
                    response = SealedPublicKeyBox.Open(challenge, priv, pub);
                }
                catch
                {
                    return AuthenticationResult.INVALID_KEYS;
                }
                // The flag is set first: the next data on this stream is the reply to this write.
                stream.QueueStreamDataOnNextData();
                await stream.Write(response);
                // The reply is the user id that identifies this user inside overview.ChatObjects.
                id = await stream.ReadInt32();
            }

            User newOwnUser;
            // On a reconnect, the existing User object is reused and given the current keys, so
            // references held by the overview stay valid.
            if (overview != null && overview.ChatObjects.ContainsKey(id))
            {
                newOwnUser = (User)overview.ChatObjects[id];
                newOwnUser.PublicKey = pub;
                newOwnUser.PrivateKey = priv;
            } else
            {
                newOwnUser = new User(id, name, pub) { PrivateKey = priv };
            }
            // A new overview is built only when none exists or the user differs from the current
            // OwnUser. This is why a reconnect of the same user keeps its loaded chats and does
            // not add a second OnNotify handler.
            bool Initialize = overview == null || newOwnUser != overview.OwnUser;
            if (Initialize)
            {
                overview = await InitializeOverview(settingsManagement.loadSetting(newOwnUser));
                // The reader is passed as a lambda that reads the field each time it is called, so
                // the overview sees whatever reader is current later on.
                await overview.Initialize(() => reader, config);
                overview.ChatObjects[id] = newOwnUser;
                overview.OnNotify += (ChatObject targetChat, string senderName, string message) =>
                    NotifyUserMessage(overview.Setting, targetChat, senderName, message);
            }

            reader.UnqueueStreams();

			int requested_msg_num = overview.Setting.NumberOfMessagesFromHistory;
            // This continuation is not awaited. When the history's highest message id is known, it
            // writes that id and the requested count to the stream, while the friend and group
            // lists are being read below. If the lookup fails, it reports the error and yields 0.
            overview.history.MaxMessageId.ContinueWith(
                t => {
                    if (t.IsFaulted) {
                        HandleFatalError(t.Exception);
                        return 0;
                    } else {
                        stream.WriteInt64(t.Result);
                        stream.WriteInt32(requested_msg_num);
                        return t.Result;
                    }
                }
            );

            // The friend list is read before the group list, in the order the stream delivers
            // them.
            await overview.chatList.ReadFriendlistAsync(stream);
            await overview.chatList.ReadGrouplistAsync(stream);

            // Message processing runs on the thread pool without being awaited, so Authenticate
            // can return while messages are still arriving; failures go to HandleFatalError.
            var processMessageTask = Task.Run(
                () => ProcessMessages(stream, requested_msg_num)
            ).ContinueWith(
                t => {
                    if (t.IsFaulted) {
                        HandleFatalError(t.Exception);
                    }
                }
            );

            // Chats are loaded from local history only when a new overview was built.
            if (Initialize)
                await overview.LoadAllChats(requested_msg_num);

            // Pending outgoing messages are resent in the background, and any fault is reported
            // through HandleFatalError.
            Task.Run(() => WritePendingMessages()).ContinueWith(
                t => {
                    if(t.IsFaulted) {
                        HandleFatalError(t.Exception);
                    }
                }
            );

            overview.Loaded(Initialize);

            return AuthenticationResult.SUCCESS;
        }

        async Task ProcessMessages(IStream stream, int requested_msg_num)
        {
            // A message is counted as new only if its id is above both the chat's read mark and
            // the highest id known before this sign-in. For example, with a read mark of 40, a
            // known maximum of 50 and messages 48 to 53, the messages 51, 52 and 53 count, which
            // gives 3.
            long maxKnownId = await overview.history.MaxMessageId;
            // Display is turned off while the batch is handled and turned back on before the gaps
            // are loaded.
            overview.MessageDisplayingActive = false;
            long processed_messages = await overview.messageProcessor.HandleMultipleIncomingMessages(stream, requested_msg_num);
            long receivedMessages = overview.chat.chatLog.Sum(
                kv => kv.Value.Where(message => message.Key > Math.Max(kv.Key.MaxReadMsgId, maxKnownId)).Count()
            );
            if (receivedMessages > 0) NotifyUser(() => {}, "Received " + receivedMessages + " new messages", " ");
            if (processed_messages > 0)
            {
                overview.chatList.TriggerUpdate();
            }
            overview.MessageDisplayingActive = true;
            await overview.messageProcessor.LoadGaps();
        }

        /// <summary>
        /// Goes through every chat log and hands each message that MessageProcessor considers
        /// pending for OwnUser to WritePendingMessage.
        /// </summary>
        void WritePendingMessages()
        {
            foreach (var chatMessages in overview.chat.chatLog)
            {
                foreach (Message message in chatMessages.Value.Values.Where(message =>
                    MessageProcessor.IsPendingMessage(message, overview.OwnUser)).ToList())
                {
                    overview.messageProcessor.WritePendingMessage(message);
                }
            }
        }

        /// <summary>
        /// Sends this device's public key with the user name. The id returned by the server is
        /// saved in the user's folder for Authenticate to check later, and it is returned as text.
        /// </summary>
        public async Task<string> SendAccessRequest(string name)
        {
            char sep = Path.DirectorySeparatorChar;
            byte[] publicKey = File.ReadAllBytes(config.applicationDataPath + sep + "public.ssl");
            IStream stream = reader.StreamString("request_access");
            await stream.WriteString(name);
            await stream.Write(publicKey);
            int id = await stream.ReadInt32();
            Directory.CreateDirectory(config.applicationDataPath + sep + name);
            File.WriteAllBytes(config.applicationDataPath + sep + name + sep + "accessrequest.id", BitConverter.GetBytes(id));
            return id.ToString();
        }

        public async Task<bool> RegisterUser(string name)
        {
            char sep = Path.DirectorySeparatorChar;
            await Connect();
            // A fresh pair becomes the new user's key pair and replaces deviceKeys in memory; the
            // device key files on disk are left as they are.
            deviceKeys = PublicKeyBox.GenerateKeyPair();
            IStream stream = reader.StreamString("register");
            await stream.WriteString(name);
            await stream.Write(deviceKeys.PublicKey);
            if (await stream.ReadString() == "success")
            {
                Directory.CreateDirectory(config.applicationDataPath + sep + name);
                File.WriteAllBytes(config.applicationDataPath + sep + name + sep + "private.ssl", deviceKeys.PrivateKey);
                File.WriteAllBytes(config.applicationDataPath + sep + name + sep + "public.ssl", deviceKeys.PublicKey);
                // Registration counts as successful only if the sign-in that follows also
                // succeeds.
                return (await Authenticate(name)) == AuthenticationResult.SUCCESS;
            }
            else
                return false;
        }

        /// <summary>
        /// The flag is cleared before the lock is taken and checked again inside it, so if a
        /// successful ping sets it back to true in between, the teardown is skipped.
        /// </summary>
        private void InitiateReconnect()
        {
            ServerReachable = false;
            lock(reconnectLock)
            {
                if(!ServerReachable)
                {
                    reconnect.Stop();
                    reader.Close();
                    // Each registered cancellation action runs so that operations waiting on the
                    // closed reader are ended.
                    foreach (var cancellationAction in reader.cancellationActions.Values)
                    {
                        cancellationAction();
                    }
                    if(overview != null)
                    {
                        // This is started without being awaited, so the lock is released while the
                        // new sign-in is still in progress.
                        Authenticate(overview.OwnUser.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Recursively deletes the user's data folder; any failure, including a missing folder,
        /// gives false.
        /// </summary>
        public bool WipeApplicationData(string user)
        {
            char sep = Path.DirectorySeparatorChar;
            try
            {
                Directory.Delete(config.applicationDataPath + sep + user, true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        #region Logging

        public enum LogSeverity
        {
            ERROR,
            WARN,
            INFO
        }

        protected abstract void Log(LogSeverity severity, string message);

        /// <summary>
        /// Writes the full inner-exception chain into one log entry. With a debugger attached, it
        /// prints the text and throws the exception again instead of logging it.
        /// </summary>
        void HandleFatalError(Exception e)
        {
            string log = "Zenronor encountered an unexpected exception of type: " + e.GetType().AssemblyQualifiedName + "\nWith message: " + e.Message + "\n" + e.StackTrace;

            Exception inner = e;
            while(inner.InnerException != null) {
                inner = inner.InnerException;
                log += "\n------------\nInner exception: " + inner.GetType().AssemblyQualifiedName + "\nWith message: " + inner.Message + "\n" + inner.StackTrace;
            }
            
            if (Debugger.IsAttached)
            {
                Console.WriteLine(log);
                throw e;
            }

            Log(LogSeverity.ERROR, log);
        }

        #endregion
    }
}
