/*
 * Maps string keys to Credential entries as its only content, and it does not derive from APIBase.
 */
using System.Collections.Generic;
using QuataTra.Client.v2;

namespace QuataTra.Client.v2
{
    public class APIPasswordList
    {
        public Dictionary<string, Credential> Results { get; set; }
    }
}
