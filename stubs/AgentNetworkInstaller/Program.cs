// Stand-in for AgentNetworkInstaller.exe, which installs the agent's MSI on another domain controller:
// it takes the install properties (NAME="value" ...), checks the MSI and that the product is not
// already there, and records the product "Pelrevio Agent" as installed on TARGETIP, with its
// properties, in the host state (products.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WindowsHost;

namespace AgentNetworkInstaller
{
    internal static class Program
    {
        private const string ProductName = "Pelrevio Agent";

        private static int Main(string[] args)
        {
            var properties = args.Where(a => a.Contains("=")).ToDictionary(a => a.Substring(0, a.IndexOf('=')).ToUpperInvariant(), a => a.Substring(a.IndexOf('=') + 1));
            string target, msi;
            properties.TryGetValue("TARGETIP", out target);
            properties.TryGetValue("MSILOCATION", out msi);

            if (string.IsNullOrEmpty(target))
            {
                Console.Error.WriteLine("No target computer given (TARGETIP).");
                return 1;
            }
            if (string.IsNullOrEmpty(msi) || !File.Exists(msi))
            {
                Console.Error.WriteLine("Unable to find the installer package {0}.", msi);
                return 1;
            }

            List<InstalledProduct> products = InstalledProducts.Read();
            if (products.Any(p => p.Node == target && string.Equals(p.Name, ProductName, StringComparison.OrdinalIgnoreCase)))
            {
                Console.Error.WriteLine("Another version of this product is already installed on {0}.", target);
                return 1638;
            }

            products.Add(new InstalledProduct { Node = target, Name = ProductName, IdentifyingNumber = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}", Properties = properties });
            InstalledProducts.Write(products);
            Console.WriteLine("{0} installed on {1}.", ProductName, target);
            return 0;
        }
    }
}
