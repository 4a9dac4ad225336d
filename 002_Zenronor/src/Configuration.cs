using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Zenronor
{
    public class Configuration
    {
        public Configuration() {
            if (Main.version.Contains("dev")) {
                applicationDataPath += "-dev";
            }
        }

        public string applicationDataPath;
        public string programDataPath;
        public string downloadPath;
        public string updaterPath;
        public string chatServer;
        public int chatPort;
        public string updateServer;
        public string callServer;
    }
}
