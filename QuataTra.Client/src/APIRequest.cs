/*
 * Holds keyed APIKeys results, errors and a passphrase pair; SyncEncryptedPassprase pushes the
 * top-level EncryptedPassphrase into each key set.
 */
using System;
using System.Collections.Generic;

namespace QuataTra.Client
{
    public class APIRequest : APIBase
    {
        public Dictionary<string, APIKeys> Results { get; set; }
        public List<APIError> Errors { get; set; }
        public string EncryptedPassphrase { get; set; }
        public String Passphrase { get; set; }

        /// <summary>
        /// Overwrites every entry's EncryptedPassphrase, null included; Results must be non-null
        /// before the call, and an empty dictionary leaves nothing changed.
        /// </summary>
        public void SyncEncryptedPassprase()
        {
            foreach (var r in Results.Values)
            {
                r.EncryptedPassphrase = EncryptedPassphrase;
            }
        }
    }
}
