using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
namespace QuataTra.Common {
	public class DCHelper {

        public void ResetComputerMachineAccount(string distinguishedName)
        {
            
        }



        public void ResetAllComputerMachineAccounts()
        {
            
                NetworkBrowser networkBrowser = new NetworkBrowser();
                try
                {
                Domain domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain();
                
                   Dictionary<string, string> networkComputers = networkBrowser.GetNetworkComputersDN();
                   foreach (DomainController dc in domain.DomainControllers)
                   {
                       if (networkComputers.Keys.Contains(dc.Name.Replace("."+dc.Domain.Name, "")) == true)
                       {
                             networkComputers.Remove(dc.Name.Replace("."+dc.Domain.Name, ""));
                       }
                   }

                    foreach (string distinguishedName in networkComputers.Values)
                    {
                      ResetComputerMachineAccount(distinguishedName);
                       
                    }
                 
                }
                catch (Exception)
                {
                }
            

        }
	}
}
