/*
 * Round-trips per-user group colour settings and app-wide settings through SettingsManagement
 * instances that share one fresh temporary folder. It checks that a new instance reads back what
 * another one stored, and that a stored app setting reaches an instance already open on the same
 * folder.
 */
using System.IO;
using Xunit;

namespace Zenronor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void GroupColoursSurviveSaveAndReload()
        {
            string dir = TestPaths.NewFolder();
            // A subfolder named like the user loaded below is made before anything is loaded.
            Directory.CreateDirectory(Path.Combine(dir, "alice"));
            var group = new Group(7, "team", new byte[0], new byte[0], true);
            var bob = new User(3, "bob", new byte[0]);

            var userSettings = new SettingsManagement(dir).loadSetting(new User(5, "alice", new byte[0]));
            Setting setting = userSettings.Setting;
            GroupSetting groupSetting = setting.GetGroupSetting(group);
            groupSetting.SetMessageColor(bob, "#FF00FF00");
            setting.SetGroupSetting(group, groupSetting);
            userSettings.storeSetting(setting);

            // This second instance on the same folder has to read the colour from storage, not
            // from the first instance's memory.
            var reloaded = new SettingsManagement(dir).loadSetting(new User(5, "alice", new byte[0]));
            Assert.Equal("#FF00FF00", reloaded.Setting.GetGroupSetting(group).GetMessageColor(bob));
            Assert.Equal(setting.OwnColor, reloaded.Setting.OwnColor);

            // A group without an entry yet, and a setting without any group entries.
            var newGroup = new Group(8, "new", new byte[0], new byte[0], false);
            setting.SetGroupSetting(newGroup, groupSetting);
            Assert.Equal("#FF00FF00", setting.GetGroupSetting(newGroup).GetMessageColor(bob));
            Setting empty = default(Setting);
            empty.SetGroupSetting(newGroup, groupSetting);
            Assert.Equal("#FF00FF00", empty.GetGroupSetting(newGroup).GetMessageColor(bob));
        }

        [Fact]
        public void AppSettingChangeReachesEveryInstance()
        {
            string dir = TestPaths.NewFolder();
            var trayMenu = new SettingsManagement(dir);
            var loginScreen = new SettingsManagement(dir);
            AppSetting? old = null;
            loginScreen.updatedAppSettings += previous => old = previous;

            // AppSetting? and old.Value make AppSetting a value type, so changed is a copy, and
            // trayMenu only sees the change once it is stored.
            AppSetting changed = trayMenu.AppSetting;
            changed.AutoStart = true;
            trayMenu.storeAppSetting(changed);

            Assert.True(loginScreen.AppSetting.AutoStart);
            // old.Value throws if the event never fired, so this also proves that loginScreen was
            // told, and that it got the value from before the change.
            Assert.False(old.Value.AutoStart);
            Assert.True(new SettingsManagement(dir).AppSetting.AutoStart);
        }
    }
}
