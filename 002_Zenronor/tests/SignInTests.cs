/*
 * Drives whole client sessions against the test servers: first start and restart, the update
 * check, registering, the outcomes of Authenticate, and granting or denying a new device access.
 * Each test makes unique user names through Servers.UniqueName and new clients through
 * Servers.StartClient or Servers.SignedIn, so no two tests share an account. Answers that come
 * from another client are awaited by polling with Wait.For.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using AccessRequest = Zenronor.Messagedata.AccessRequest;

namespace Zenronor.Tests
{
    public class SignInTests
    {
        [Fact]
        public async Task StartCreatesKeysAndSettingsChecksForUpdatesAndSignsInTheLastUserEvenOffline()
        {
            Configuration config = Servers.NewConfig();
            string name = Servers.UniqueName("start");
            TestMain first = await Servers.StartClient(config);
            // A first start must leave the key pair, the settings, the version file and the
            // updater in the application data folder; the file name doubles as the assertion
            // message.
            foreach (string file in new[] { "private.ssl", "public.ssl", "settings.xml", "appversion.txt", "Updater.exe" })
                Assert.True(File.Exists(Path.Combine(config.applicationDataPath, file)), file);
            // No newer version is offered here, so the updater must not have been started.
            Assert.Null(first.UpdaterStarted);
            Assert.True(await first.RegisterUser(name));

            // The restart signs in even with the update server away.
            config.updateServer = "localhost:1";
            // The same config is reused, so the restart finds the data folder of the first start
            // and signs its registered user in automatically.
            TestMain restarted = await Servers.StartClient(config);
            Assert.Equal(name, restarted.AutologinShown);
            Assert.Equal(name, restarted.overview.OwnUser.Name);
        }

        [Fact]
        public async Task NewerVersionOnTheUpdateServerStartsTheUpdater()
        {
            string folder = TestPaths.NewFolder();
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // This version is written into the served folder, and the client is expected to treat
            // it as newer than its own and start the updater.
            File.WriteAllText(Path.Combine(folder, "appversion.txt"), "9.99");
            Configuration config = Servers.NewConfig(Servers.StartUpdateServer(folder));

            TestMain main = await Servers.StartClient(config);

            Assert.Equal(config.updaterPath, main.UpdaterStarted);
        }

        [Fact]
        public async Task RegisterSignsInAndATakenNameFails()
        {
            string name = Servers.UniqueName("reg");
            TestMain main = await Servers.SignedIn(name);
            Assert.Equal(name, main.overview.OwnUser.Name);
            // The built-in Zenronor user must be the new account's first friend, as the very same
            // object.
            Assert.Same(Main.ZenronorUser, main.overview.chatList.friends[0]);
            // The signed-in client answers the server's own ping.
            Assert.True(await Servers.Chat.Ping() > 0);

            TestMain other = await Servers.StartClient();
            // Registering a taken name fails, and the losing client must not leave a key pair in a
            // folder under that name.
            Assert.False(await other.RegisterUser(name));
            Assert.DoesNotContain(new[] { "private.ssl", "public.ssl" }, file => File.Exists(Path.Combine(other.Config.applicationDataPath, name, file)));
        }

        [Fact]
        public async Task LogInResults()
        {
            string name = Servers.UniqueName("login");
            TestMain registered = await Servers.SignedIn(name);
            Assert.Equal(Main.AuthenticationResult.SUCCESS, await registered.Authenticate(name));

            TestMain stranger = await Servers.StartClient();
            Assert.Equal(Main.AuthenticationResult.NO_SUCH_ACCOUNT, await stranger.Authenticate(Servers.UniqueName("nobody")));

            // Keys for the registered name are planted in the stranger's data folder; they are a
            // freshly generated pair, so they cannot match the key the account holds.
            string userDir = Path.Combine(stranger.Config.applicationDataPath, name);
            Directory.CreateDirectory(userDir);
            var wrongKeys = Sodium.PublicKeyBox.GenerateKeyPair();
            File.WriteAllBytes(Path.Combine(userDir, "private.ssl"), wrongKeys.PrivateKey);
            File.WriteAllBytes(Path.Combine(userDir, "public.ssl"), wrongKeys.PublicKey);
            Assert.Equal(Main.AuthenticationResult.INVALID_KEYS, await stranger.Authenticate(name));
        }

        [Fact]
        public async Task AccessFromANewDeviceIsGrantedOrDenied()
        {
            string name = Servers.UniqueName("access");
            TestMain firstDevice = await Servers.SignedIn(name);

            TestMain secondDevice = await Servers.StartClient();
            // A device with no keys for an existing name may ask for access; once it has asked, it
            // stays pending until a signed-in device answers.
            Assert.Equal(Main.AuthenticationResult.ACCESS_REQUEST_POSSIBLE, await secondDevice.Authenticate(name));
            await secondDevice.SendAccessRequest(name);
            Assert.Equal(Main.AuthenticationResult.ACCESS_REQUEST_PENDING, await secondDevice.Authenticate(name));
            await Chats.AnswerRequest<AccessRequest>(firstDevice, "Accept");
            Main.AuthenticationResult result = Main.AuthenticationResult.ACCESS_REQUEST_PENDING;
            // Each poll authenticates again and keeps the answer in result. Once an answer is not
            // pending, the left operand ends the condition without another sign-in, and the
            // asserts below check that last answer.
            await Wait.For(() => result != Main.AuthenticationResult.ACCESS_REQUEST_PENDING
                || (result = secondDevice.Authenticate(name).Result) != Main.AuthenticationResult.ACCESS_REQUEST_PENDING, "access granted");
            Assert.Equal(Main.AuthenticationResult.SUCCESS, result);
            Assert.Equal(name, secondDevice.overview.OwnUser.Name);

            TestMain thirdDevice = await Servers.StartClient();
            Assert.Equal(Main.AuthenticationResult.ACCESS_REQUEST_POSSIBLE, await thirdDevice.Authenticate(name));
            await thirdDevice.SendAccessRequest(name);
            // After the first device declines, the third device's repeated checks must end in
            // ACCESS_REQUEST_DENIED instead of pending.
            await Chats.AnswerRequest<AccessRequest>(firstDevice, "Decline");
            await Wait.For(() => (result = thirdDevice.Authenticate(name).Result) != Main.AuthenticationResult.ACCESS_REQUEST_PENDING, "access denied");
            Assert.Equal(Main.AuthenticationResult.ACCESS_REQUEST_DENIED, result);
        }
    }
}
