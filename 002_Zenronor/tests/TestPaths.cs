/*
 * Gives each test its own new folder under zenronor-tests in the system temp path, named by a
 * fresh GUID.
 */
using System;
using System.IO;

namespace Zenronor.Tests
{
    static class TestPaths
    {
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "zenronor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
