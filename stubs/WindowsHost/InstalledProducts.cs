// Stand-in for the Windows Installer product database of the computers on the network (what
// `wmic /node:<ip> product` lists): products.json in the host state folder, one entry per product
// and node, written by the AgentNetworkInstaller and cmd stand-ins.
using System.Collections.Generic;
using System.IO;

namespace WindowsHost
{
    public class InstalledProduct
    {
        public string Node { get; set; }
        public string Name { get; set; }
        public string IdentifyingNumber { get; set; }
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public static class InstalledProducts
    {
        private static string FileName { get { return Path.Combine(HostState.Folder, "products.json"); } }

        public static List<InstalledProduct> Read()
        {
            return HostState.ReadJson<List<InstalledProduct>>(FileName);
        }

        public static void Write(List<InstalledProduct> products)
        {
            HostState.WriteJson(FileName, products);
        }
    }
}
