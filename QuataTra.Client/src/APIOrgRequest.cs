/*
 * Wraps a single APIKeys result together with a list of APIError entries and the APIBase status
 * fields.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIOrgRequest : APIBase
    {
        public APIKeys Results { get; set; }
        public List<APIError> Errors { get; set; }
    }
}
