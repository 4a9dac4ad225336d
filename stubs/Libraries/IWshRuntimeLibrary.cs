// Stand-in for the IWshRuntimeLibrary COM library (Windows Script Host): creates a shortcut (.lnk)
// to a file. Save writes a Shell Link file with the target path and the description.
using System;
using System.IO;
using System.Text;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public IWshShortcut CreateShortcut(string path)
        {
            return new Shortcut { path = path };
        }

        private class Shortcut : IWshShortcut
        {
            public string path;
            public string Description { get; set; } = "";
            public string TargetPath { get; set; }

            public void Save()
            {
                byte[] ansiPath = Encoding.Default.GetBytes(TargetPath + "\0");
                byte[] unicodePath = Encoding.Unicode.GetBytes(TargetPath + "\0");
                int pathOffset = 0x24 + 17, unicodeOffset = pathOffset + ansiPath.Length + 1;
                using (var writer = new BinaryWriter(File.Create(path)))
                {
                    // ShellLinkHeader: flags HasLinkInfo | HasName | IsUnicode, shown normally.
                    writer.Write(0x4C);
                    writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                    writer.Write(0x2 | 0x4 | 0x80);
                    writer.Write(new byte[36]);
                    writer.Write(1);
                    writer.Write(new byte[12]);
                    // LinkInfo: a fixed drive's VolumeID, then the local path in ANSI and Unicode.
                    writer.Write(unicodeOffset + unicodePath.Length + 2);
                    writer.Write(0x24);
                    writer.Write(1);
                    writer.Write(0x24);
                    writer.Write(pathOffset);
                    writer.Write(0);
                    writer.Write(pathOffset + ansiPath.Length);
                    writer.Write(unicodeOffset);
                    writer.Write(unicodeOffset + unicodePath.Length);
                    writer.Write(17);
                    writer.Write(3);
                    writer.Write(0);
                    writer.Write(0x10);
                    writer.Write((byte)0);
                    writer.Write(ansiPath);
                    writer.Write((byte)0);
                    writer.Write(unicodePath);
                    writer.Write((short)0);
                    // NAME_STRING, then the TerminalBlock.
                    writer.Write((short)Description.Length);
                    writer.Write(Encoding.Unicode.GetBytes(Description));
                    writer.Write(0);
                }
            }
        }
    }
}
