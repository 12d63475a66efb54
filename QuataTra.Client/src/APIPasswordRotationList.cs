using System.Collections.Generic;

namespace QuataTra.Client
{
    /// <summary>
    /// Credentials whose rotation is due.
    /// </summary>
    public class APIPasswordRotationList : APIBase
    {
        public List<APIPasswordRotation> Results { get; set; }
    }

    public class APIPasswordRotation
    {
        public long Id { get; set; }
    }
}
