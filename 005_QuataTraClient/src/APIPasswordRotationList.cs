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
        public string Username { get; set; }
        public int Rotation_Days { get; set; }
        public string Date_Password_Change { get; set; }
    }
}
