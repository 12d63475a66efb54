// Stand-in for the Windows command interpreter running WMIC against the Windows Installer products of
// another computer: `cmd /c wmic /node:<ip> product where name="<name>" get IdentifyingNumber` and
// `... call uninstall`, answered from the installed products of the host state (products.json).
using System;
using System.Linq;
using WindowsHost;

namespace Cmd
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // The words after /c, as Mono splits them: wmic /node:<ip> product where name=<name> get IdentifyingNumber | call uninstall
            string[] words = args.SkipWhile(a => !string.Equals(a, "/c", StringComparison.OrdinalIgnoreCase)).Skip(1).ToArray();
            // Unlike cmd, which runs its own built-ins such as echo and dir, this stub accepts
            // only wmic; any other command gets the not-recognized message.
            if (words.Length == 0 || !string.Equals(words[0], "wmic", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("'{0}' is not recognized as an internal or external command, operable program or batch file.", words.FirstOrDefault());
                return 1;
            }

            string node = words.Where(w => w.StartsWith("/node:", StringComparison.OrdinalIgnoreCase)).Select(w => w.Substring(6)).FirstOrDefault();
            string name = words.Where(w => w.StartsWith("name=", StringComparison.OrdinalIgnoreCase)).Select(w => w.Substring(5).Trim('"')).FirstOrDefault();
            int verb = Array.FindIndex(words, w => w == "get" || w == "call");
            if (node == null || name == null || !words.Contains("product", StringComparer.OrdinalIgnoreCase) || verb < 0 || verb + 1 >= words.Length)
            {
                Console.Error.WriteLine("Invalid query");
                return 1;
            }

            var products = InstalledProducts.Read();
            var found = products.Where(p => p.Node == node && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
            {
                Console.Error.WriteLine("No Instance(s) Available.");
                return 0;
            }

            string what = words[verb + 1];
            if (words[verb] == "get")
            {
                if (!string.Equals(what, "IdentifyingNumber", StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("Invalid GET Expression.");
                    return 1;
                }
                Console.WriteLine("IdentifyingNumber");
                foreach (var product in found)
                    Console.WriteLine(product.IdentifyingNumber);
                return 0;
            }

            if (!string.Equals(what, "uninstall", StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine("Invalid method Name(s).");
                return 1;
            }
            // Uninstall here only drops the matching records from products.json, whereas
            // Win32_Product.Uninstall has Windows Installer remove the product.
            products.RemoveAll(found.Contains);
            InstalledProducts.Write(products);
            foreach (var product in found)
                Console.WriteLine("Executing (\\\\{0}\\ROOT\\CIMV2:Win32_Product.IdentifyingNumber=\"{1}\",Name=\"{2}\")->Uninstall()\r\nMethod execution successful.", node, product.IdentifyingNumber, product.Name);
            return 0;
        }
    }
}
