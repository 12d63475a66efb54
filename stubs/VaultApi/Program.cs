// Stand-in for the cloud vault API: runs VaultServer on 127.0.0.1 until stopped.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace VaultApi
{
    public static class Program
    {
        /// <summary>
        /// VaultApi.exe PORT STATE_FILE [HOST:PORT ...] (the state file is seeded when missing; each
        /// HOST:PORT is served as well).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VaultApi.exe PORT STATE_FILE [HOST:PORT ...]");
                return 2;
            }
            var server = new VaultServer();
            server.Start(int.Parse(args[0]), args[1], args.Skip(2).ToArray());
            Console.WriteLine("Vault API stand-in on http://127.0.0.1:{0}/, state in {1}", args[0], Path.GetFullPath(args[1]));
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
