using System;
using System.IO;

namespace QuataTra.Tests
{
    /// <summary>
    /// A fresh host state folder holding the sample directory, set as WINDOWS_HOST_DIR.
    /// </summary>
    public static class TestHost
    {
        public static string Prepare()
        {
            string dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.json"), Path.Combine(dir, "directory.json"));
            Environment.SetEnvironmentVariable("WINDOWS_HOST_DIR", dir);
            return dir;
        }
    }
}
