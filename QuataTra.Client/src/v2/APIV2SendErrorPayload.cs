/*
 * Gathers error context into one object: agent and client IDs, client name, organization,
 * datacenter, domain, local IP, host name, the error text and the method name.
 */
namespace QuataTra.Client.v2
{
    public class APIV2SendErrorPayload
    {
        public long AgentId { get; set; }
        public long ClientId { get; set; }
        public string ClientName { get; set; }
        /// <summary>
        /// OrganizationId is a string here, while APIV2Authentication holds Organization_id as a
        /// long, so callers convert between them.
        /// </summary>
        public string OrganizationId { get; set; }
        public string DataCenter { get; set; }
        public string DomainName { get; set; }
        public string LocalIPAddress { get; set; }
        public string HostName { get; set; }
        public string Error { get; set; }
        public string Method { get; set; }
    }
}
