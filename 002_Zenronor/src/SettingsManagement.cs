/*
 * Loads and saves the application-wide and per-user settings as XML files under a data directory,
 * and writes defaults when a file is missing. The constructor handles dataPath/settings.xml, and
 * loadSetting clones the instance for one user and reads dataPath/<user name>/settings.xml. Saving
 * goes through the static storeSettings and storeAppSettings events, so every subscribed instance
 * receives the new values. Each instance then raises its own updated event with the previous
 * value.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Zenronor
{

    public class SettingsManagement
    {
        internal User user;
        private string dataPath;
        private char sep
        {
            get
            {
                return Path.DirectorySeparatorChar;
            }
        }

        public AppSetting AppSetting { get; private set; }
        public Setting Setting { get; private set; }
        /// <summary>
        /// Static, so all instances share them; each clone returned by loadSetting subscribes to
        /// both.
        /// </summary>
        private static event Action<User, Setting> storeSettings;
        private static event Action<AppSetting> storeAppSettings;
        public event Action<Setting> updatedSettings;
        public event Action<AppSetting> updatedAppSettings;

        public SettingsManagement(string dataPath)
        {
            user = null;
            this.dataPath = dataPath;
            string p = dataPath + sep + "settings.xml";
            if (File.Exists(p))
            {

                XmlSerializer serializer = new XmlSerializer(typeof(AppSetting));
                using (var stream = XmlReader.Create(p))
                {
                    AppSetting = (AppSetting)serializer.Deserialize(stream);
                }
            }
            else
            {
                AppSetting = default(AppSetting).reset();
                var stream = XmlWriter.Create(p);
                XmlSerializer serializer = new XmlSerializer(typeof(AppSetting));
                serializer.Serialize(stream, AppSetting);
                stream.Close();
            }
            storeAppSettings += UpdateAppSetting;
        }

        /// <summary>
        /// Only clones from loadSetting set user and subscribe to storeSettings, so only they
        /// unsubscribe here.
        /// </summary>
        ~SettingsManagement()
        {
            if (user != null)
            {
                storeSettings -= UpdateSetting;
            }
        }

        private void UpdateSetting(User user, Setting setting)
        {
            // Filters the broadcast so that only the instance loaded for the same User object,
            // compared by reference, takes the new setting.
            if (user != null && this.user == user)
            {
                var old = Setting;
                Setting = setting;
                updatedSettings?.Invoke(old);
            }
        }

        private void UpdateAppSetting(AppSetting appSetting)
        {
            var old = AppSetting;
            AppSetting = appSetting;
            updatedAppSettings?.Invoke(old);
        }

        public SettingsManagement loadSetting(User user)
        {
            // MemberwiseClone copies dataPath, AppSetting and the current delegates of
            // updatedSettings and updatedAppSettings, so handlers added to the original also fire
            // on the clone.
            var settings = (SettingsManagement)MemberwiseClone();
            storeAppSettings += settings.UpdateAppSetting;
            storeSettings += settings.UpdateSetting;
            settings.user = user;
            // The user's folder is not created here, so it must already exist for the default file
            // to be written.
            string p = dataPath + sep + user.Name + sep + "settings.xml";

            if (File.Exists(p))
            {

                XmlSerializer serializer = new XmlSerializer(typeof(Setting));
                using (var stream = XmlReader.Create(p))
                {
                    settings.Setting = (Setting)serializer.Deserialize(stream);
                }
            }
            else
            {
                settings.Setting = default(Setting).reset();
                var stream = XmlWriter.Create(p);
                XmlSerializer serializer = new XmlSerializer(typeof(Setting));
                serializer.Serialize(stream, settings.Setting);
                stream.Close();
            }
            return settings;
        }

        public void storeSetting(Setting setting)
        {
            // Needs user to be set, so call this on an instance returned by loadSetting.
            string p = dataPath + sep + user.Name + sep + "settings.xml";
            XmlSerializer serializer = new XmlSerializer(typeof(Setting));
            var stream = XmlWriter.Create(p);
            serializer.Serialize(stream, setting);
            stream.Close();
            // Raised after the file is written, so listeners get a value that is already on disk.
            storeSettings(user, setting);
        }

        public void storeAppSetting(AppSetting appSetting)
        {
            string p = dataPath + sep + "settings.xml";
            XmlSerializer serializer = new XmlSerializer(typeof(AppSetting));
            var stream = XmlWriter.Create(p);
            serializer.Serialize(stream, appSetting);
            stream.Close();
            storeAppSettings(appSetting);
        }
    }

}
