/*
 * Lists the computers known to the current domain and answers a few questions about the local
 * machine. GetNetworkComputersDN searches the domain directory for computer accounts and maps each
 * name to its distinguished name, and GetNetworkComputers returns just those names. Directory
 * failures are logged rather than thrown. The local machine is added if it is missing, so the list
 * is never empty. The static helpers compare a name with the local machine name and pick a local
 * IPv4 address.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices.AccountManagement;

namespace QuataTra.Common
{
    public sealed class NetworkBrowser
    {
        public List<string> GetNetworkComputers()
        {
            return GetNetworkComputersDN().Keys.ToList();
        }

        public Dictionary<string, string> GetNetworkComputersDN()
        {
            var dicMachines = new Dictionary<string, string>();

            try
            {
                Logger.Current.Info("Browsing network for available computers...");

                // Binds to the domain named by AuthenticationServices.CurrentDomain under the
                // current security context.
                using (var context = new PrincipalContext(ContextType.Domain, AuthenticationServices.CurrentDomain))
                {
                    using (var computer = new ComputerPrincipal(context))
                    {
                        // This is a query by example: the wildcard name makes the searcher match
                        // every computer account.
                        computer.Name = "*";

                        using (var pSearcher = new PrincipalSearcher())
                        {
                            pSearcher.QueryFilter = computer;

                            using (var results = pSearcher.FindAll())
                            {
                                foreach (ComputerPrincipal computerFound in results)
                                {
                                    // Uses indexer assignment, so a repeated name overwrites the
                                    // earlier distinguished name instead of throwing.
                                    dicMachines[computerFound.Name] = computerFound.DistinguishedName;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed, so callers still get whatever was gathered before
                // the failure, plus the local machine.
                Logger.Current.ErrorFormat("Error discovering computers on network. {0}", e.Message);
            }

            //Ensure machine adding is on the list
            if (!dicMachines.ContainsKey(Environment.MachineName))
                dicMachines.Add(Environment.MachineName, Environment.MachineName);

            // When the directory did not list this machine, its value is its plain name rather
            // than a distinguished name. The key check is case-sensitive.
            return dicMachines;
        }

        public static bool IsThisMachineName(string machineName)
        {
            // The comparison ignores case, so 'host01' matches 'HOST01'.
            return string.Compare(Environment.MachineName, machineName, ignoreCase: true) == 0;
        }

        /// <summary>
        /// Writes a block of details for each network adapter to the console and returns nothing.
        /// </summary>
        private void GetNetworkDevices()
        {
            // Get a list of all network interfaces (usually one per network card, dialup, and VPN connection) 
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            Console.WriteLine("Retriving basic information of network.\n\n");

            foreach (NetworkInterface netInterface in networkInterfaces)
            {
                Console.WriteLine("Network Discription  :  " + netInterface.Description);
                Console.WriteLine("Network ID  :  " + netInterface.Id);
                Console.WriteLine("Network Name  :  " + netInterface.Name);
                Console.WriteLine("Network interface type  :  " + netInterface.NetworkInterfaceType.ToString());
                Console.WriteLine("Network Operational Status   :   " + netInterface.OperationalStatus.ToString());
                Console.WriteLine("Network Spped   :   " + netInterface.Speed.ToString());
                Console.WriteLine("Support Multicast   :   " + netInterface.SupportsMulticast.ToString());
                Console.WriteLine();
            }
        }

        public static IPAddress LocalIPAddress()
        {
            // Returns null when no network interface is available, without doing a DNS lookup.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }

            var host = Dns.GetHostEntry(Dns.GetHostName());

            // Takes the first IPv4 entry in the DNS answer for the local host name. IPv6 addresses
            // are skipped, and null is returned if there is no IPv4 address.
            return host.AddressList
                .FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
