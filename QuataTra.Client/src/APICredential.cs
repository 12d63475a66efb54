/*
 * Data shapes for credential records exchanged with an API: a page of credentials keyed by string,
 * a plain result wrapper with a message, and the credential record itself. The list's copy
 * constructor takes a page's metadata and gives the copy its own empty Results to fill. Two
 * credential flags are computed on read by combining a stored value with a test on Username or
 * Credential_name. Dispose clears only the password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuataTra.Common.Constants;

namespace QuataTra.Client
{
    /// <summary>
    /// Results maps a string key to each credential; null until a constructor or caller sets it.
    /// </summary>
    public class APICredentialList : APIResetList
    {
        public APIAgentCommandRow AgentCommand { get; set; }
        public Dictionary<string, APICredential> Results { get; set; }

        public APICredentialList()
        {
        }

        /// <summary>
        /// Copies the metadata of a page and starts an empty Results.
        /// </summary>
        public APICredentialList(APICredentialList list)
        {
            // The five shared metadata fields come from the helper; Ray and AgentCommand are
            // assigned here because the helper does not copy them.
            CopyFromResetList(list);
            this.Ray = list.Ray;
            this.AgentCommand = list.AgentCommand;
            // A new dictionary, so adding results to the copy never changes the source page's
            // Results.
            this.Results = new Dictionary<string, APICredential>();
        }

        /// <summary>
        /// Copies exactly these five fields and nothing else, leaving this object's Results
        /// untouched.
        /// </summary>
        public void CopyFromResetList(APIResetList resetList)
        {
            this.Error = resetList.Error;
            this.Limit = resetList.Limit;
            this.Reset = resetList.Reset;
            this.Status = resetList.Status;
            this.Two_Way_Sync = resetList.Two_Way_Sync;
        }
    }

    public class APICredentialReturn : APIBase
    {
        public string message { get; set; }
        /// <summary>
        /// Unlike the page type, results here are an ordered list with no keys.
        /// </summary>
        public List<APICredential> results { get; set; }
    }

    public class APICredential : APIBase, IDisposable
    {
        /// <summary>
        /// These hold only what the setters store; the getters OR them with a check on other
        /// fields.
        /// </summary>
        private bool isAzure = false;
        private bool isAzureAdmin = false;

        public string Token { get; set; }
        public Nullable<long> Id { get; set; }
        public long Credential_id { get; set; }
        public long Client_id { get; set; }
        public string Credential_name { get; set; }
        public string Client_name { get; set; }
        public int Complexity_id { get; set; }
        public string State_id { get; set; }
        public string Username { get; set; }
        public string Description { get; set; }
        public string Date_change { get; set; }
        public string Date_password_change { get; set; }
        public string Date_ad_check { get; set; }
        public string Url { get; set; }
        public string AD { get; set; }
        public bool Expires { get; set; }
        public string Date_password_expires { get; set; }
        public string Password { get; set; }
        public bool IsVault { get; set; }
        public string Folder_Name { get; set; }
        public string Folder_Id { get; set; }
        public string Notes { get; set; }
        public List<int> Flags { get; set; }
        public bool Initialize { get; set; }
        public StatusFlag UpdateFlag { get; set; }
        public string FlagNote { get; set; }
        public bool Is_Azure {
            get
            {
                // Any username containing "@" reads as true even after the setter stores false; a
                // null Username reads as no "@".
                return (this.Username != null && this.Username.Contains("@")) || this.isAzure;
            }
            set
            {
                this.isAzure = value;
            }
        }
        
        public bool Is_Azure_Admin { 
            get
            {
                // Exact, case-sensitive match: "azuread/office365 admin" gives false unless the
                // stored flag is true.
                return this.Credential_name == "AzureAD/Office365 Admin" || this.isAzureAdmin;
            }
            set
            {
                this.isAzureAdmin = value;
            }
        }

        /// <summary>
        /// Drops the password once the credential has been checked; the flags stay for the update.
        /// </summary>
        public void Dispose()
        {
            // Only Password is cleared, so calling this again has no further effect.
            Password = null;
        }
    }
}
