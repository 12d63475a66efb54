/*
 * Returns a list of APIPassword entries, with a Count stored separately from Data, on top of the
 * base fields.
 */
using System.Collections.Generic;
using QuataTra.Client.v2;

namespace QuataTra.Client.v2
{
    public class APIV2PasswordReturn : APIV2BaseResponse
    {        
        public int Count { get; set; }
        public List<APIPassword> Data { get; set; }
    }
}
