/*
 * Holds the same keyed APIKeys results, errors and EncryptedPassphrase as APIRequest, with no
 * plain Passphrase and no sync step.
 */
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIRequest2 : APIBase
    {
        public Dictionary<string, APIKeys> Results { get; set; }
        public List<APIError> Errors { get; set; }
        public string EncryptedPassphrase { get; set; }
    }
}
