using System.Collections.Generic;

namespace QuataTra.Client
{
    /// <summary>
    /// Error reply of the service: a message, or a list of errors each with its text.
    /// </summary>
    public class APIError
    {
        public string Message { get; set; }
        public string Error_Text { get; set; }
        public List<APIError> Errors { get; set; }
    }
}
