/*
 * Holds a list of datacenter entries, each with an Id, Title, Domain and IsClover flag; unlike
 * most reply types here it does not derive from APIBase.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIDatacenter
    {
        public List<APIDatacenterDetail> Results { get; set; }
    }

    public class APIDatacenterDetail
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public string Domain { get; set; }
        public bool IsClover { get; set; }
    }
}
