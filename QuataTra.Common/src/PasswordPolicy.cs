/*
 * Reads and sets the Active Directory default domain password policy by running the
 * ActiveDirectory PowerShell cmdlets in an in-process PowerShell instance. Both calls keep only
 * the property members of each returned object that pass IsDesiredMember.
 * UpdateADDefaultPasswordPolicy turns each member back into a cmdlet parameter by name and value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;

namespace QuataTra.Common
{
    public class PasswordPolicy
    {
        /// <summary>
        /// No Identity is passed here. Members from every returned object are merged into one list.
        /// </summary>
        public static List<PSMemberInfo> GetADDefaultPasswordPolicy()
        {
            List<PSMemberInfo> results = new List<PSMemberInfo>();

            using (PowerShell psInstance = PowerShell.Create())
            {
                psInstance.AddCommand("Get-ADDefaultDomainPasswordPolicy");

                foreach (PSObject result in psInstance.Invoke())
                {
                    foreach (PSMemberInfo x in result.Members)
                    {
                        if (x.MemberType == PSMemberTypes.Property && IsDesiredMember(x))
                        {
                            results.Add(x);
                        }
                    }
                }

                return results;
            }
        }

        /// <summary>
        /// Excludes properties whose type name mentions Collection or Byte, as well as
        /// PropertyCount and DistinguishedName, leaving plain values.
        /// </summary>
        private static bool IsDesiredMember(PSMemberInfo x)
        {
            var typeName = x.TypeNameOfValue;

            // non standard type: contains either Collection or is byte
            if (typeName.Contains("Collection") || typeName.Contains("Byte"))
                return false;

            // desired members: not Property count or distinguished name member
            return x.Name != "PropertyCount" && x.Name != "DistinguishedName";
        }

        /// <summary>
        /// Returns the same list instance it was given, with the filtered properties of any objects
        /// the cmdlet outputs appended after the submitted ones.
        /// </summary>
        public static List<PSMemberInfo> UpdateADDefaultPasswordPolicy(List<PSMemberInfo> members, string domain)
        {
            using (PowerShell psInstance = PowerShell.Create())
            {
                psInstance.AddCommand("Set-ADDefaultDomainPasswordPolicy");

                foreach (var parameter in members) 
                {
                    // Each member's Name becomes a parameter name, so every submitted member must
                    // match a parameter of the cmdlet.
                    psInstance.AddParameter(parameter.Name, parameter.Value);
                }

                // Identity selects the domain whose policy is written.
                psInstance.AddParameter("Identity", domain);
                foreach (PSObject result in psInstance.Invoke())
                {
                    foreach (PSMemberInfo x in result.Members)
                    {
                        if (x.MemberType == PSMemberTypes.Property && IsDesiredMember(x))
                        {
                            members.Add(x);
                        }
                    }
                }
     
                return members;
            }

        }
    }
}
