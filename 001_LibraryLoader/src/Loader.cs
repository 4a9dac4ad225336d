/*
 * Extracts a native library embedded as a manifest resource in the calling assembly, writes it to
 * a directory on disk, and on Windows loads and pins it in the process. The public overloads
 * capture the caller's assembly and pass it to one private method. That method picks the file
 * extension by OS, finds a resource whose name ends with the internal name plus that extension,
 * and copies it out under the external name. If the write fails, an existing file is accepted only
 * when its bytes match. On Linux and macOS the file is written but not loaded, and the Win32 error
 * helpers turn failed kernel32 calls into exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace LibraryLoader
{
    public class Loader
    {
        /// <summary>
        /// 32 when pointers are 4 bytes, 64 otherwise.
        /// </summary>
        public static readonly int Bitness = (IntPtr.Size == 4) ? 32 : 64;
        /// <summary>
        /// Shared static setting that must be set before pinning to take effect. When it is set,
        /// files are written directly into it. When it is null, they go into a subfolder of the
        /// system temp path named after the internal assembly name.
        /// </summary>
        public static string targetDirectory = null;

        /// <summary>
        /// The resource lookup, the output file and the pinned module all use the same name.
        /// </summary>
        public static void PinDllImportLibrary(AssemblyName assemblyName)
        {
            // The caller is resolved here rather than in the private overload, which would
            // otherwise see this assembly as its caller.
            PinDllImportLibrary(Assembly.GetCallingAssembly(), assemblyName, assemblyName);
        }

        /// <summary>
        /// The internal name selects the embedded resource and the temp subfolder, and the other
        /// name selects the written file and pinned module. Example on Linux: internal "foo_x64"
        /// and name "foo" find a resource ending in "foo_x64.so" and write
        /// "&lt;temp&gt;/foo_x64/foo.so".
        /// </summary>
        public static void PinDllImportLibrary(AssemblyName assemblyName, AssemblyName internalAssemblyName)
        {
            PinDllImportLibrary(Assembly.GetCallingAssembly(), assemblyName, internalAssemblyName);
        }

        private static void PinDllImportLibrary(Assembly callingAssembly, AssemblyName assemblyName, AssemblyName internalAssemblyName)
        {
            string extension;

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                extension = ".dll";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                extension = ".so";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                extension = ".dylib";
            }
            else
            {
                // Unknown platforms fail before any resource or file is touched.
                throw new Exception("Unsupported Platform");
            }

            var internalDllName = internalAssemblyName.Name + extension;
            var dllName = assemblyName.Name + extension;

            // A suffix match lets namespace-prefixed resource names qualify. When several match,
            // the first is used.
            var resources = from s in callingAssembly.GetManifestResourceNames() where s.EndsWith(internalDllName) select s;
            if (!resources.Any())
            {
                throw new DllNotFoundException("Failed to find an embedded " + internalDllName + " file");
            }

            // Copy embedded file as temporary file
            string tempPath;
            if (targetDirectory != null)
            {
                tempPath = targetDirectory;
            }
            else
            {
                tempPath = Path.Combine(Path.GetTempPath(), internalAssemblyName.Name);
            }
            // This does nothing if the directory already exists.
            Directory.CreateDirectory(tempPath);
            var tempFile = Path.Combine(tempPath, dllName);

            byte[] content;
            using (var resourceStream = callingAssembly.GetManifestResourceStream(resources.First()))
            {
                if (resourceStream == null)
                {
                    // A null stream ends the call silently, with nothing written or loaded.
                    return;
                }

                using (var buffer = new MemoryStream())
                {
                    resourceStream.CopyTo(buffer);
                    content = buffer.ToArray();
                }
            }

            // File.Create replaces any existing file. It fails, for example, while another process
            // holds the file open.
            try
            {
                using (var tempStream = File.Create(tempFile))
                {
                    tempStream.Write(content, 0, content.Length);
                }
            }
            catch
            {
                // An existing copy (e.g. one already loaded) is only used if it matches the embedded library
                if (!File.Exists(tempFile) || !FileHasContent(tempFile, content))
                {
                    throw new DllNotFoundException("Failed to write the native library \"" + tempFile + "\".");
                }
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // With this flag, dependencies of the library are also searched for in the
                // library's own directory.
                if (Windows.LoadLibraryEx(tempFile, IntPtr.Zero, LoadLibraryExFlags.LoadWithAlteredSearchPath) == IntPtr.Zero) //Preload Dependency
                {
                    var windowsErrorException = GetLastWin32ErrorAsException();
                    throw new DllNotFoundException("Failed to load the native library \"" + tempFile + "\".", windowsErrorException);
                }

                var hLib = IntPtr.Zero;
                // The module is looked up by file name, so it must already be loaded by the call
                // above. Pinning keeps it loaded until the process exits, whatever FreeLibrary
                // calls follow.
                if (Windows.GetModuleHandleEx(GetModuleHandleExFlags.Pin, dllName, ref hLib) == 0) //Pin Handle
                {
                    var windowsErrorException = GetLastWin32ErrorAsException();
                    throw new DllNotFoundException("Failed to pin the native library \"" + tempFile + "\".", windowsErrorException);
                }
            }
        }

        /// <summary>
        /// Lengths are compared first, and Read is looped because it may return fewer bytes than
        /// asked. Any I/O error counts as a mismatch. The share flags let the file be opened while
        /// others hold it.
        /// </summary>
        private static bool FileHasContent(string path, byte[] content)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    if (stream.Length != content.Length)
                    {
                        return false;
                    }

                    var existing = new byte[content.Length];
                    var read = 0;
                    while (read < existing.Length)
                    {
                        var n = stream.Read(existing, read, existing.Length - read);
                        if (n == 0)
                        {
                            return false;
                        }
                        read += n;
                    }

                    return existing.SequenceEqual(content);
                }
            }
            catch
            {
                return false;
            }
        }

        public static void ThrowLastWin32Error()
        {
            // This must run straight after the failing SetLastError import, before other calls
            // overwrite the code. Win32 codes are positive, so they are turned into HRESULTs,
            // which ThrowExceptionForHR raises; code 0 stays 0 and raises nothing.
            Marshal.ThrowExceptionForHR(Marshal.GetLastWin32Error() == 0 ? 0 : Marshal.GetHRForLastWin32Error());
        }

        /// <summary>
        /// Returns the exception that would be thrown, or null when the last Win32 error is 0.
        /// </summary>
        public static Exception GetLastWin32ErrorAsException()
        {
            try
            {
                ThrowLastWin32Error();
            }
            catch (Exception e)
            {
                return e;
            }

            return null;
        }

        [Flags]
        private enum GetModuleHandleExFlags : uint
        {
            None = 0x00000000,
            Pin = 0x00000001,
            UnchangedRefCount = 0x00000002,
            FromAddress = 0x00000004
        }

        [Flags]
        private enum LoadLibraryExFlags : uint
        {
            None = 0x00000000,
            DontResolveDllReferences = 0x00000001,
            LoadIgnoreCodeAuthzLevel = 0x00000010,
            LoadLibraryAsDatafile = 0x00000002,
            LoadLibraryAsDatafileExclusive = 0x00000040,
            LoadLibraryAsImageResource = 0x00000020,
            LoadLibrarySearchApplicationDir = 0x00000200,
            LoadLibrarySearchDefaultDirs = 0x00001000,
            LoadLibrarySearchDllLoadDir = 0x00000100,
            LoadLibrarySearchSystem32 = 0x00000800,
            LoadLibrarySearchUserDirs = 0x00000400,
            LoadWithAlteredSearchPath = 0x00000008,
        }

        /// <summary>
        /// SetLastError makes the runtime save each call's error code for GetLastWin32Error.
        /// </summary>
        private static class Windows
        {
            [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx", SetLastError = true)]
            internal static extern IntPtr LoadLibraryEx(string filename, IntPtr reserved, LoadLibraryExFlags flags);

            [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleEx", SetLastError = true)]
            internal static extern int GetModuleHandleEx(GetModuleHandleExFlags flags, string lpModuleName, ref IntPtr handle);
        }
    }
}
