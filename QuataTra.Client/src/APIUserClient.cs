/*
 * Holds client entries keyed by string, each with ID, name, contact data, two external ID strings,
 * numeric AD and state values, and vault and login flags.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIUserClient
    {
        public Dictionary<string, APIUserClientDetail> Results { get; set; }
    }

    public class APIUserClientDetail
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string Autotask_Id { get; set; }
        public string Connectwise_Id { get; set; }
        public int AD { get; set; }
        public int State_Id { get; set; }
        public bool IsVault { get; set; }
        /// <summary>
        /// Nullable, so null is distinct from false and means no value was set.
        /// </summary>
        public bool? Login_Enabled { get; set; }
    }
}
