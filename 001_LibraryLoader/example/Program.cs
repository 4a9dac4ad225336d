using System;
using System.Reflection;
using System.Runtime.InteropServices;
using LibraryLoader;

// Writes the embedded zlib beside this program, then calls it through DllImport.
Loader.targetDirectory = AppContext.BaseDirectory;
Loader.PinDllImportLibrary(new AssemblyName("zcopy"));
Console.WriteLine("zlib " + Marshal.PtrToStringAnsi(Zlib.zlibVersion()));

static class Zlib
{
    [DllImport("zcopy.so")]
    public static extern IntPtr zlibVersion();
}
