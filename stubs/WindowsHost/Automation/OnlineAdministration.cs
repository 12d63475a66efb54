// Stand-in for Microsoft.Online.Administration (the MSOnline PowerShell module's object types):
// the objects that the MSOnline cmdlets in Cmdlets.cs write for the Azure AD tenant of the host
// state. Only the members the code reads.
using System;

namespace Microsoft.Online.Administration
{
    public class User
    {
        public string UserPrincipalName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string PhoneNumber { get; set; }
        public bool? BlockCredential { get; set; }
        public bool? PasswordNeverExpires { get; set; }
        public DateTime? LastPasswordChangeTimestamp { get; set; }
    }

    public class Group
    {
        public Guid? ObjectId { get; set; }
        public string DisplayName { get; set; }
    }

    public class GroupMember
    {
        public string EmailAddress { get; set; }
    }

    public class Domain
    {
        public string Name { get; set; }
    }

    public class PasswordPolicy
    {
        public uint? ValidityPeriod { get; set; }
    }
}
