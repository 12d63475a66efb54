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

        /// <summary>
        /// Starts the vault stand-in on a free loopback port and returns the port.
        /// </summary>
        public static int StartVault(VaultApi.VaultServer vault, string statePath)
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            vault.Start(port, statePath);
            return port;
        }
    }
}
