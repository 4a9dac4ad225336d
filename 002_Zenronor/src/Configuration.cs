using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Zenronor
{
    public class Configuration
    {
        /// <summary>
        /// A version string containing "dev" keeps development builds' data in a separate folder.
        /// </summary>
        public Configuration() {
            if (Main.version.Contains("dev")) {
                applicationDataPathSuffix = "-dev";
            }
        }

        // The constructor runs before an initializer assigns the path, so the suffix is added
        // when the path is set.
        private string applicationDataPathSuffix = "";
        private string applicationDataPathValue;
        public string applicationDataPath {
            get { return applicationDataPathValue; }
            // Every assignment appends the suffix, so writing back a value read from the getter
            // appends it twice; e.g. "Data" becomes "Data-dev".
            set { applicationDataPathValue = value + applicationDataPathSuffix; }
        }
        public string programDataPath;
        public string downloadPath;
        public string updaterPath;
        public string chatServer;
        public int chatPort;
        public string updateServer;
        public string callServer;
    }
}
