using System.Collections.Generic;

namespace QuataTra.Client
{
    /// <summary>
    /// A directory user as sent to the service.
    /// </summary>
    public class APIADUser
    {
        public string client_id { get; set; }
        public string organization_id { get; set; }
        public string user_name { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
        public List<string> groups { get; set; }
        public List<string> organizational_units { get; set; }
    }
}
