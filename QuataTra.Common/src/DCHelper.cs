using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
namespace QuataTra.Common {
	/// <summary>
	/// Resets computer account passwords in the current domain.
	/// </summary>
	public class DCHelper {

        /// <summary>
        /// Sets a new random password whose length comes from GetRandomInt(64, 120), then saves it
        /// to the directory.
        /// </summary>
        public void ResetComputerMachineAccount(string distinguishedName)
        {
            using (var context = new PrincipalContext(ContextType.Domain, AuthenticationServices.CurrentDomain))
            using (var computer = ComputerPrincipal.FindByIdentity(context, IdentityType.DistinguishedName, distinguishedName))
            {
                computer.SetPassword(AESEncryption.GenerateRandomPassword(AESEncryption.GetRandomInt(64, 120)));
                computer.Save();
            }
        }



        /// <summary>
        /// Domain controllers are removed from the list first, so only the other computers get a
        /// new password. Keys are short names: "dc1.corp.local" minus ".corp.local" gives "dc1".
        /// The first failure stops the loop and is only logged.
        /// </summary>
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
                catch (Exception ex)
                {
                    Logger.Current.ErrorFormat("Unable to reset the computer accounts. {0}", ex);
                }
            

        }
	}
}
