/*
 * Checks PasswordPolicy's read and write of the domain default password policy. The constructor
 * calls TestHost.Prepare, so each test starts from the sample directory's policy (maximum age 42
 * days, minimum length 7). Get returns named members whose Value can be edited. Update writes the
 * members back for a named domain, and a later Get is expected to show the change.
 */
using System;
using System.Linq;
using System.Management.Automation;
using QuataTra.Common;
using Xunit;

namespace QuataTra.Tests
{
    public class PasswordPolicyTests
    {
        public PasswordPolicyTests()
        {
            TestHost.Prepare();
        }

        [Fact]
        public void GetListsTheSimplePropertiesOfTheDomainPolicy()
        {
            var members = PasswordPolicy.GetADDefaultPasswordPolicy();

            // Names are sorted before the comparison, so the order Get returns them in does not
            // matter.
            Assert.Equal(new[] { "ComplexityEnabled", "LockoutThreshold", "MaxPasswordAge", "MinPasswordAge", "MinPasswordLength", "PasswordHistoryCount", "ReversibleEncryptionEnabled" },
                members.Select(m => m.Name).OrderBy(n => n).ToArray());
            Assert.Equal(TimeSpan.FromDays(42), members.Single(m => m.Name == "MaxPasswordAge").Value);
        }

        [Fact]
        public void UpdateChangesWhatTheNextGetReturns()
        {
            var members = PasswordPolicy.GetADDefaultPasswordPolicy();
            // Values are set on the returned members themselves; Update receives the same list, so
            // nothing needs copying back.
            members.Single(m => m.Name == "MinPasswordLength").Value = 12;
            members.Single(m => m.Name == "MaxPasswordAge").Value = TimeSpan.FromDays(60);

            PasswordPolicy.UpdateADDefaultPasswordPolicy(members, "example.local");

            var again = PasswordPolicy.GetADDefaultPasswordPolicy();
            Assert.Equal(12, again.Single(m => m.Name == "MinPasswordLength").Value);
            Assert.Equal(TimeSpan.FromDays(60), again.Single(m => m.Name == "MaxPasswordAge").Value);
        }

        [Fact]
        public void UpdateForAnUnknownDomainThrowsAndChangesNothing()
        {
            var members = PasswordPolicy.GetADDefaultPasswordPolicy();
            members.Single(m => m.Name == "MinPasswordLength").Value = 3;

            // A domain other than example.local must throw RuntimeException before anything is
            // written: the minimum length stays at the seeded 7, not 3.
            Assert.Throws<RuntimeException>(() => PasswordPolicy.UpdateADDefaultPasswordPolicy(members, "other.local"));
            Assert.Equal(7, PasswordPolicy.GetADDefaultPasswordPolicy().Single(m => m.Name == "MinPasswordLength").Value);
        }
    }
}
