/*
 * Holds one credential with its secret, username, type, URL, notes, folder, client and status
 * flags, plus the APIBase reply fields it inherits.
 */
using System;
using System.Collections.Generic;

namespace QuataTra.Client.v2
{
    public class APIPassword : APIBase
    {
        public long Id { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Expires and ExpiresAt are separate properties, and nothing in this class keeps them in
        /// step.
        /// </summary>
        public bool Expires { get; set; }
        public string Username { get; set; }
        public string Description { get; set; }
        public string CredentialTypeName { get; set; }
        public int CredentialTypeId { get; set; }
        /// <summary>
        /// TOTP and ADStatus are 16-bit numbers rather than bools, so any value in the Int16 range
        /// can be stored.
        /// </summary>
        public Int16 TOTP { get; set; }
        public Int16 ADStatus { get; set; }
        /// <summary>
        /// ADDateCheck, ExpiresAt, DatePasswordChange and DateModified are non-nullable, so an
        /// unset date reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime ADDateCheck { get; set; }
        public DateTime ExpiresAt { get; set; }
        public bool IsActive { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
        public int ComplexityId { get; set; }
        public bool IsShared { get; set; }
        public bool IsMaster { get; set; }
        public bool IsInMyVault { get; set; }
        public bool IsFavourite { get; set; }
        public DateTime DatePasswordChange { get; set; }
        public DateTime DateModified { get; set; }
        public APIClient Client { get; set; }
        public List<string> Flags { get; set; }
        public long FolderId { get; set; }
        public string FolderName { get; set; }
    }
}
