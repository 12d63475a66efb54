/*
 * Holds a user reply: a Message and Results keyed by string, each value an APIClientUserDetails
 * with names, contact data, state and group IDs and two flags, plus the APIBase status fields it
 * inherits.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIClientUser : APIBase
    {
        public string Message { get; set; }
        public Dictionary<string, APIClientUserDetails> Results { get; set; }
    }

    public class APIClientUserDetails
    {
        public long ID { get; set; }
        public string Name_First { get; set; }
        public string Name_Last { get; set; }
        public string Display_Name { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// State_ID and Group_ID are plain ints, so a value that was never set reads as 0.
        /// </summary>
        public int State_ID { get; set; }
        public int Group_ID { get; set; }
        public bool Lite { get; set; }
        public bool Setup { get; set; }
    }
}
