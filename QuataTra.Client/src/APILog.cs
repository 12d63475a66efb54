using System;

namespace QuataTra.Client
{
    public class APILogReturn : APIBase
    {
    }

    /// <summary>
    /// One log line attached to a credential.
    /// </summary>
    public class APILogDetail
    {
        public string Machine_Name { get; set; }
        public string Service_Name { get; set; }
        public DateTime Time { get; set; }
        public string Message { get; set; }
        public string Status { get; set; }
    }
}
