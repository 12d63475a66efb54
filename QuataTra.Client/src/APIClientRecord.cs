/*
 * Holds a record reply: an ID plus Results, where each detail has its own ID and a Record list of
 * user details.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIClientRecord : APIBase
    {
        public long ID { get; set; }
        public List<APIClientRecordDetail> Results { get; set; }
    }

    public class APIClientRecordDetail : APIBase
    {
        public long ID { get; set; }
        public List<APIClientUserDetails> Record { get; set; }
    }
}
