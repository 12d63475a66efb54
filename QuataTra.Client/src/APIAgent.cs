using System.Collections.Generic;

namespace QuataTra.Client
{
    /// <summary>
    /// The agent's settings as kept by the service, by name.
    /// </summary>
    public class APIAgentConfig : APIBase
    {
        public Dictionary<string, string> Results { get; set; }
    }

    public class APIAgentConfigUpdateLog
    {
        public long Agent_Id { get; set; }
        public string Setting { get; set; }
        public string Value { get; set; }
        public bool Success { get; set; }
    }

    public class APIAgentJob
    {
        public long id { get; set; }
        public List<APIAgentJobDetail> results { get; set; }
    }

    public class APIAgentJobDetail
    {
        public long agent_id { get; set; }
    }

    public class APIAgentCommand : APIBase
    {
        public APIAgentCommandRow Results { get; set; }
    }

    public class APIAgentCommandRow
    {
        public long Id { get; set; }
        public string Command { get; set; }
    }

    public class APIAgentCommandLog
    {
        public long Command_Id { get; set; }
        public long Agent_Id { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class APIAgentLogUpload
    {
        public bool Success { get; set; }
    }

    /// <summary>
    /// URL is set only when a newer stable agent exists.
    /// </summary>
    public class APIAgentUpgrade : APIBase
    {
        public string URL { get; set; }
    }
}
