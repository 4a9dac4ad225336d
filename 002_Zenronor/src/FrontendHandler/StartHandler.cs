/*
 * Drives the start page: login, registration and access requests sent from the page arrive at
 * handleSubmission and are dispatched by their type. Login uses locally stored keys when present.
 * Otherwise it asks the server whether the user exists and whether an access request is pending,
 * then either saves a granted key pair or tells the page to offer an access request. Registration
 * generates a key pair, registers the name and then logs in. Each successful path ends in DoLogin,
 * which loads settings, starts notifications, switches to the chat view and runs the connection
 * login.
 */
using Zenronor.BackendHandler;
using Zenronor.CommonUI;
using Zenronor.Connection;
using Zenronor.Protocol;
using Sodium;

namespace Zenronor.FrontendHandler
{
    public class StartHandler : Handler
    {

        public class Login
        {
            public string name { get; set; }
        }

        public class Register
        {
            public string name { get; set; }
        }

        public class RequestAccess
        {
            public string name { get; set; }
        }

        public class Ready { }

        /// <summary>
        /// Submissions of any other type fall through without effect.
        /// </summary>
        public async Task handleSubmission(object target)
        {
            switch (target)
            {
                case Login login:
                    await LoginAsync(login.name);
                    break;
                case Register register:
                    await RegisterNewUser(register.name);
                    break;
                case RequestAccess requestAccess:
                    await RequestAccessButtonClicked(requestAccess.name);
                    break;
                case Ready _:
                    JS.SetReady();
                    break;
            };
        }

        private async Task RegisterNewUser(string registerName)
        {
            // A one-character name such as "A" is rejected before any connection is made.
            if (registerName.Length < 2)
            {
                NotifyError("Names have to be at least two characters long.");
                return;
            }

            await ConnectionHandler.serverCommunicationHandler.ConnectToServer();

            KeyPair newKeyPair = PublicKeyBox.GenerateKeyPair();
            var registrationReply = await ConnectionHandler.serverCommunicationHandler.SendAndReceive<RegistrationReply>(new Registration
            {
                Name = registerName,
                Publickey = newKeyPair.PublicKey
            });

            // Every failed registration is reported as a taken name.
            if (registrationReply.Success)
            {
                // The new user and keys are created locally first, so the following LoginAsync can
                // read the keys locally.
                Utils.CreateNewUser(registerName, newKeyPair);
                await LoginAsync(registerName);
            }
            else
            {
                NotifyError("This name is taken already.");
            }
        }

        public string Path => "Start.html";

        public static void Load()
        {
            JS.LoadPage(new StartHandler());
        }

        private static void NotifyError(string error)
        {
            JS.Execute("NotifyError('" + JS.escapeJS(error) + "')");
        }

        private static void NotifyAccessRequest(string message)
        {
            JS.Execute("NotifyAccessRequest('" + JS.escapeJS(message) + "')");
        }

        public async Task LoginAsync(string username)
        {
            // The current user is replaced before keys are looked up; later steps assign its
            // KeyPair.
            User.CurrentUser = new User.Local(username);

            // See if we have the keys stored locally.
            var kp = EncryptionHandler.ReadUserKeyPair();
            if (kp == null)
            {
                // Request the information from the server.
                await ConnectionHandler.serverCommunicationHandler.ConnectToServer();
                // The server reports an unknown name with user ID 0.
                if (!await CheckRemoteUser(username))
                {
                    NotifyError("No user " + username + " was found on this device.");
                    return;
                }

                // Existing remote user, but unknown locally.
                // Maybe an access request already stored?
                var existingAccessRequest = await CheckPendingAccessRequest(username);
                // Even if the access request is no longer pending, maybe it was accepted...
                var value = existingAccessRequest.GrantedKey;
                // A granted key is used even when the request is no longer pending.
                if (value != null)
                {
                    kp = SaveUserKeysFromAccessRequest(value);
                }
                else
                {
                    // Maybe there is an access request open, but not yet accepted or rejected.
                    if (!string.IsNullOrEmpty(existingAccessRequest.Token))
                    {
                        // A non-empty token means a request exists but has been neither accepted
                        // nor rejected.
                        NotifyError($"No user {username} was found on this device.\nYou have already requested access to this account.\nPlease accept the request with the ID {existingAccessRequest.Token} on one of your other devices.");
                        return;
                    }

                    // The missing user does exist on the server, request access.
                    NotifyAccessRequest("No user " + username + " was found on this device.\nHowever, a user with this name exists and we can request access to it.");
                    // Returns without logging in; the page offers the access request.
                    return;
                }
            }

            // kp comes either from local storage or from a granted access request at this point.
            User.CurrentUser.KeyPair = kp;

            try
            {
                // Logged in...
                await DoLogin();
            }
            catch (Exception e)
            {
                // Login failures are only logged and not shown on the page.
                Utils.Error("Got login exception: " + e);
            }
        }

        public static async Task DoLogin()
        {
            // Settings are loaded before notifications start and the chat view is shown.
            Settings.ActiveSettings = Settings.Load();
            NotificationHandler.Start();

            // And close the login page.
            var chatView = new ChatViewHandler();
            JS.LoadPage(chatView);

            // LoginUser may return null; a returned task is awaited only after the optional log.
            var task = await ConnectionHandler.LoginUser(chatView, false);

            if (task != null)
            {
                // Logs only if the page has not been switched away from this chat view.
                if (JS.ActiveHandler == chatView)
                {
                    JS.Execute("console.log('logged in')");
                }

                await task;
            }
        }

        private KeyPair SaveUserKeysFromAccessRequest(AccessRequestState state)
        {
            // Save the user's public key and private key
            Directory.CreateDirectory(Utils.GetUserPath());
            // The public key is taken as sent, while the private key is decrypted with this
            // device's key pair; both are then written to disk.
            var keyPair = new KeyPair(state.Pubkey, EncryptionHandler.DecryptMessage(state.EncryptedPrivkey, EncryptionHandler.ReadOrCreateDeviceKeyPair()));

            File.WriteAllBytes(Utils.GetUserKeyPrivate(), keyPair.PrivateKey);
            File.WriteAllBytes(Utils.GetUserKeyPublic(), keyPair.PublicKey);

            return keyPair;
        }

        private async Task RequestAccessButtonClicked(string username)
        {
            try
            {
                // The stream stays open: the first reply carries the request token and the second
                // the final decision.
                var responseStream = await ConnectionHandler.serverCommunicationHandler.SendStream(new RequestAccessAndWait
                {
                    Name = username,
                    Pubkey = EncryptionHandler.ReadOrCreateDeviceKeyPair().PublicKey
                });

                var tokenResponse = await responseStream.Receive<AccessRequestReply>();

                NotifyError($"\t\tAn access request has been generated. Please check your other devices, to grant access to the account on this device.\n\t\tThe generated request has the ID {tokenResponse.Token}.");

                // Await for response.
                var response = await responseStream.Receive<AccessRequestState>();

                // An empty encrypted private key means the request was declined.
                if (response.EncryptedPrivkey.Length > 0)
                {
                    User.CurrentUser.KeyPair = SaveUserKeysFromAccessRequest(response);
                    await DoLogin();
                }
                else
                {
                    NotifyError("Your access request has been declined.");
                }
            }
            catch (ServerCommunicationHandler.ConnectionClosedException)
            {
                // Covers a connection closing while waiting for either reply.
                NotifyError("The connection broke. Maybe retry sending an access request?");

            }
        }

        private static async Task<bool> CheckRemoteUser(string username)
        {
            var reply = await ConnectionHandler.serverCommunicationHandler.SendAndReceive<LookupUserIdReply>(new LookupUserIdByName
            {
                Name = username
            });

            // An ID of 0 means no user with that name exists.
            return reply.UserId != 0;
        }

        /// <summary>
        /// The device's public key goes with the name, so the check concerns requests from this
        /// device.
        /// </summary>
        private static Task<RequestAccessCheckPendingReply> CheckPendingAccessRequest(string username)
        {
            // Check if an access request is already pending right now.
            // If not, we'll just get an empty request back.
            return ConnectionHandler.serverCommunicationHandler.SendAndReceive<RequestAccessCheckPendingReply>(new RequestAccessCheckPending
            {
                Name = username,
                Pubkey = EncryptionHandler.ReadOrCreateDeviceKeyPair().PublicKey,
            });
        }

        void RegisterButtonClicked(object sender, EventArgs e)
        {
        }

        void DeleteUserButtonClicked(object sender, EventArgs e)
        {
        }
    }
}
