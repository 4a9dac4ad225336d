/*
 * Tests Loader.PinDllImportLibrary against the embedded loadertest resource: writing it into
 * Loader.targetDirectory, writing it into a temp subfolder when no directory is set, keeping an
 * identical copy that is held open, and throwing for a missing resource. Loader.targetDirectory is
 * static and shared, so each test that depends on the output location assigns it before calling
 * the loader.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace LibraryLoader.Tests
{
    // The embedded loadertest.so holds Content; Loader only extracts it on Linux.
    public class LoaderTests
    {
        private const string Content = "not a real library";

        private static string NewDirectory()
        {
            // A random name under the temp path that does not exist yet, so a passing test also
            // shows that the loader creates the directory.
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }

        [Fact]
        public void WritesToTargetDirectory()
        {
            var dir = NewDirectory();
            Loader.targetDirectory = dir;
            Loader.PinDllImportLibrary(new AssemblyName("loadertest"));
            // The assembly name decides the file name: "loadertest" becomes loadertest.so in the
            // chosen directory.
            Assert.Equal(Content, File.ReadAllText(Path.Combine(dir, "loadertest.so")));
        }

        [Fact]
        public void WritesToTempFolderOfInternalName()
        {
            // With no target directory, the file is expected at the temp path, then the second
            // name as a folder, then the first name plus .so.
            Loader.targetDirectory = null;
            var file = Path.Combine(Path.GetTempPath(), "loadertest", "plain.so");
            // A copy left by an earlier run is removed, so the read below can only see a fresh
            // write.
            if (File.Exists(file))
            {
                File.Delete(file);
            }
            // The second name picks the embedded resource that holds Content.
            Loader.PinDllImportLibrary(new AssemblyName("plain"), new AssemblyName("loadertest"));
            Assert.Equal(Content, File.ReadAllText(file));
        }

        [Fact]
        public void ReusesIdenticalCopyThatCannotBeRewritten()
        {
            var dir = NewDirectory();
            var file = Path.Combine(dir, "loadertest.so");
            Directory.CreateDirectory(dir);
            File.WriteAllText(file, Content);
            // The old timestamp shows whether the file was rewritten, because any write would move
            // it.
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(file, old);
            Loader.targetDirectory = dir;
            // An open handle, as a loaded library holds, blocks the rewrite.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Loader.PinDllImportLibrary(new AssemblyName("loadertest"));
            }
            Assert.Equal(old, File.GetLastWriteTimeUtc(file));
            Assert.Equal(Content, File.ReadAllText(file));
        }

        [Fact]
        public void MissingResourceThrows()
        {
            Assert.Throws<DllNotFoundException>(() => Loader.PinDllImportLibrary(new AssemblyName("missing")));
        }
    }
}
