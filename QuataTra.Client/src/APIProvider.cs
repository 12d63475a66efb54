/*
 * Runs the agent's side of a remote HTTP API. It builds request URLs, sends GET, form-encoded POST
 * or PATCH, and multipart upload requests, and turns the JSON replies into API types. Keys and
 * tokens are kept in the static APIKeyDatastore. Authorize fills that store and saves tokens to
 * the registry, VerifyTokens refreshes or re-authorizes before v2 password saves, and most agent
 * endpoints carry the stored client token as a query value. Instance calls build their URL with
 * GetInitializedUri, rewrite the host in GetUpdatedURL, and send through GetResponse,
 * PostURLResponse or PostFile. Most failures are reported through SendErrorToPelrevio and then
 * rethrown. Paged credential fetches recurse until a page comes back short.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuataTra.Client.v2;
using QuataTra.Common;
using QuataTra.Common.Client;
using QuataTra.Common.Encryption;
using Constants = QuataTra.Common.Constants;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace QuataTra.Client
{
    /// <summary>
    /// Holds per-instance state (AgentID, the last raw reply in result, the local IP). Keys and
    /// tokens live in the static APIKeyDatastore, so they are shared by every instance and changed
    /// by any of them.
    /// </summary>
    public class APIProvider : IProvider
    {
        #region properties
        /// <summary>
        /// Sent as app_token when authorizing and as appToken in error reports. ValidateKeys
        /// refuses to authorize if it is empty.
        /// </summary>
        public string AppKey
        {
            get { return "YOUR_APP_KEY"; }
        }

        /// <summary>
        /// Set by Authenticate from GetVersion. It is null when the version endpoint answered with
        /// the literal text false.
        /// </summary>
        public string APIVersion { get; set; }

        /// <summary>
        /// Set once in the constructor and added by GetInitializedUri as the identifier query value
        /// on each request it builds.
        /// </summary>
        public Version AppVersion { get; set; }

        /// <summary>
        /// Resolved once when the instance is created. It is then reused as local_ip on each
        /// initialized URL and as LocalIPAddress in error payloads.
        /// </summary>
        private System.Net.IPAddress localIP = NetworkBrowser.LocalIPAddress();
        /// <summary>
        /// Null or 0 means the agent id is not known yet. GetAgentJobs fills it from the first job
        /// reply and then sends it back as agent_id. Error payloads send 0 while it is null.
        /// </summary>
        public long? AgentID;
        /// <summary>
        /// Raw reply text, overwritten by GetVersion, GetListOfPassword and GetRandomPassword on
        /// every call. It is instance state, not a local variable.
        /// </summary>
        private string result;
        #endregion

        #region constants
        /// <summary>
        /// API url template. Replace with the actual instance url and transaction type.
        /// </summary>
        protected const string URLGETTEMPLATE = "https://{0}/api/{1}";
        /// <summary>
        /// Chosen by GetInitializedUri when isAPIV2 is true. It adds the v2 path segment before the
        /// transaction type.
        /// </summary>
        protected const string URLGETTEMPLATEV2 = "https://{0}/api/v2/{1}";
        /// <summary>
        /// Page size sent as limit by GetListOfPassword. A page with exactly this many entries
        /// triggers a request for the next page: 250 results fetch page 2, while 249 stop the
        /// paging.
        /// </summary>
        protected const int passwordBatchLimit = 250;
        /// <summary>
        /// Read twice by HostOS, once for ProductName and once for ReleaseId.
        /// </summary>
        public const string REGKEY_VERSION = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        protected const string EXPIRED_TOKEN_MSG = "Expired Token";
        protected const int EXPIRED_TOKEN_CODE = 1004;
        /// <summary>
        /// Refresh_Token checks this message and the code below; a match on either one leads to
        /// full re-authorization.
        /// </summary>
        protected const string EXPIRED_REFRESH_TOKEN_MSG = "Expired Refresh Token";
        protected const int EXPIRED_REFRESH_TOKEN_CODE = 1010;
        #endregion

        /// <summary>
        /// Sets AppVersion from the entry assembly's version. It falls back to the executing
        /// assembly when GetEntryAssembly returns null.
        /// </summary>
        public APIProvider(UserLogin userLogin)
        {
            AppVersion = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
        }

        /// <summary>
        /// Read from the shared datastore on every access; nothing is cached here.
        /// </summary>
        public string EncryptedPassphrase { get { return APIKeyDatastore.Keys.EncryptedPassphrase; } }

        /// <summary>
        /// Built on every GetInitializedUri call, so the registry is read twice per request. With
        /// ProductName "Windows Server 2016 Standard" and ReleaseId "1607" it yields "Windows
        /// Server 2016 Standard 1607". A missing value falls back to the empty default and leaves a
        /// bare space.
        /// </summary>
        protected string HostOS
        {
            get
            {
                string productName = Registry.GetValue(REGKEY_VERSION, "ProductName", "").ToString();
                string buildNumber = Registry.GetValue(REGKEY_VERSION, "ReleaseId", "").ToString();
                return string.Format("{0} {1}", productName, buildNumber);
            }
        }

        #region APIV2

        /// <summary>
        /// Authorize keys and get tokens
        /// </summary>
        /// <param name="responseText"></param>
        /// <returns></returns>
        public APIV2Authentication Authorize(ref string errorMsg)
        {
            // Re-authorizes with the keys and client id already held in the datastore.
            // Refresh_Token, VerifyTokens and SavePassword_v2 use it to recover from expired or
            // rejected tokens.
            return Authorize(APIKeyDatastore.Keys.Key, APIKeyDatastore.Keys.Secret, APIKeyDatastore.Keys.Passphrase, APIKeyDatastore.ClientId, ref errorMsg);
        }

        /// <summary>
        /// Authorize keys and get tokens
        /// </summary>
        /// <param name="key"></param>
        /// <param name="secret"></param>
        /// <param name="passphrase"></param>
        /// <param name="clientId"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        APIV2Authentication Authorize(string key, string secret, string passphrase, long clientId, ref string errorMsg)
        {
            // Posted through the v2 URL template. Replies are read as APIV2Authentication on
            // success and on failure alike.
            string transactionType = "auth/consolidated_client_auth";

            // Local validation runs before any request. If it fails, the reasons have been
            // appended to errorMsg and null is returned, which is the only case where this method
            // returns null.
            if (!ValidateKeys(key, secret, passphrase, clientId, ref errorMsg))
            {
                return null;
            }

            Logger.Current.InfoFormat("Authorizing client {0}...", clientId);

            Uri uri = GetInitializedUri(transactionType, true);
            // The passphrase goes into the organization_key field, URL-encoded, together with the
            // stored app key and the client id.
            string postData = string.Format("scope=ad_agent&legacy_key={0}&legacy_secret={1}&app_token={2}&organization_key={3}&client_id={4}", key, secret, AppKey, HttpUtility.UrlEncode(passphrase), clientId);

            // Sent without an access-token header, because this call is what obtains the tokens.
            string responseText = PostURLResponse(uri.AbsoluteUri, postData);

            APIV2Authentication apiV2Authentication = (APIV2Authentication)new JavaScriptSerializer().Deserialize(responseText, typeof(APIV2Authentication));

            // On success the new tokens, expiry, organization and client name go into the shared
            // datastore and the registry. Later calls on any instance pick them up from there.
            if (apiV2Authentication.Success)
            {
                Logger.Current.InfoFormat("Client {0} authorized.", clientId);

                APIKeyDatastore.Keys.ClientToken = apiV2Authentication.Legacy_token;
                APIKeyDatastore.Keys.AccessToken = apiV2Authentication.Access_token;
                APIKeyDatastore.Keys.RefreshToken = apiV2Authentication.Refresh_token;
                // DateTime.Parse reads the server's expiry text with the current culture and
                // throws FormatException if it cannot parse it. VerifyTokens later compares this
                // value against DateTime.UtcNow.
                APIKeyDatastore.Keys.TokenExpires = DateTime.Parse(apiV2Authentication.Expiry_time);

                APIKeyDatastore.OrganizationId = apiV2Authentication.Organization_id.ToString();
                APIKeyDatastore.ClientName = apiV2Authentication.Client_name;
                // ClientId is stored only after a successful reply, so a failed attempt leaves the
                // previous client id in place.
                APIKeyDatastore.ClientId = clientId;

                // Save data in registry
                ADPasswordChangeService.RegistrySettings.SaveAPIV2Settings(apiV2Authentication.Access_token, apiV2Authentication.Refresh_token, DateTime.Parse(apiV2Authentication.Expiry_time));
            }
            else
            {
                Logger.Current.InfoFormat("Failed to authorize client: {0}. Error: {1}", clientId, apiV2Authentication.Message);
                // Overwrites errorMsg with the server's message. ValidateKeys, by contrast,
                // appends to it.
                errorMsg = apiV2Authentication.Message;
            }

            // Returned even when Success is false, so callers must check Success and not only test
            // for null.
            return apiV2Authentication;
        }

        /// <summary>
        /// Refresh token
        /// </summary>
        /// <returns></returns>
        APIV2Authentication Refresh_Token()
        {
            try
            {
                // Trades the stored refresh and access tokens for a new access token through the
                // v2 auth/refresh endpoint.
                string transactionType = "auth/refresh";

                Logger.Current.InfoFormat("Refreshing token...");

                Uri uri = GetInitializedUri(transactionType, true);
                // Both tokens come from the datastore as they stand, so VerifyTokens only calls
                // this method when both are non-empty.
                string postData = string.Format("scope=ad_agent&refresh_token={0}&access_token={1}", APIKeyDatastore.Keys.RefreshToken, APIKeyDatastore.Keys.AccessToken);

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                APIV2Authentication apiV2Authentication = (APIV2Authentication)new JavaScriptSerializer().Deserialize(responseText, typeof(APIV2Authentication));

                // On success only the access token and expiry change in memory. The stored refresh
                // token stays as it was, while the registry save takes all three values from the
                // reply.
                if (apiV2Authentication.Success)
                {
                    Logger.Current.InfoFormat("Token refreshed.");

                    APIKeyDatastore.Keys.AccessToken = apiV2Authentication.Access_token;
                    APIKeyDatastore.Keys.TokenExpires = DateTime.Parse(apiV2Authentication.Expiry_time);

                    // Save data in registry
                    ADPasswordChangeService.RegistrySettings.SaveAPIV2Settings(apiV2Authentication.Access_token, apiV2Authentication.Refresh_token, DateTime.Parse(apiV2Authentication.Expiry_time));

                    return apiV2Authentication;
                }
                else if (apiV2Authentication.Code == EXPIRED_REFRESH_TOKEN_CODE || apiV2Authentication.Message == EXPIRED_REFRESH_TOKEN_MSG)
                {
                    Logger.Current.InfoFormat("Refresh token expired. Reauthorizaing...");
                    string errorMsg = null;
                    return Authorize(ref errorMsg);
                }
                else
                {
                    // Any other refusal also re-authorizes; this branch differs from the one above
                    // only in its log line.
                    Logger.Current.InfoFormat("Token invalid. Reauthenticating...");
                    string errorMsg = null;
                    return Authorize(ref errorMsg);
                }
            }
            catch (Exception ex)
            {
                // Network, parse and authorization exceptions are reported to the server and then
                // rethrown to the caller.
                SendErrorToPelrevio("Error refreshing token", "Refresh_Token", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns null when Authorize gives no reply or the server refuses; errorMsg then tells why.
        /// </summary>
        public APIKeys AuthorizeKeys(string key, string secret, string passphrase, long clientId, ref string errorMsg)
        {
            // The private Authorize also writes the shared datastore and the registry on success,
            // so this call changes global token state and does not merely return keys.
            APIV2Authentication apiV2Authentication = Authorize(key, secret, passphrase, clientId, ref errorMsg);
            if (apiV2Authentication == null || !apiV2Authentication.Success)
                return null;
            // Key, secret and passphrase are the values passed in; everything else comes from the
            // authorization reply, with the expiry parsed the same way Authorize parses it.
            return new APIKeys() { Key = key, Secret = secret, Passphrase = passphrase, EncryptedPassphrase = apiV2Authentication.Encrypted_passphrase, ClientToken = apiV2Authentication.Legacy_token, AccessToken = apiV2Authentication.Access_token, RefreshToken = apiV2Authentication.Refresh_token, TokenExpires = DateTime.Parse(apiV2Authentication.Expiry_time) };
        }
        #endregion

        #region APIV1
        /// <summary>
        /// Access the Pelrevio API up to date
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool Authenticate(ref string errorMsg)
        {
            // GetVersion appends a message when the server answers with the literal text false.
            // Exceptions from the request are not caught here.
            APIVersion = GetVersion(ref errorMsg);

            if (APIVersion == null)
            {
                return false;
            }

            // Without persisted keys this returns false and leaves errorMsg unchanged. With them,
            // the stored tokens must pass VerifyTokens, which may refresh or re-authorize.
            if (APIKeyDatastore.IsAPIKeyPersisted && VerifyTokens(ref errorMsg))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Verify tokens are valid and refresh if needed
        /// </summary>
        /// <returns></returns>
        bool VerifyTokens(ref string errorMsg)
        {
            // A stored expiry still later than the current UTC time accepts the tokens without any
            // request. For example, an expiry of 10:00 UTC checked at 09:59 UTC returns true at
            // once.
            if (APIKeyDatastore.Keys.TokenExpires.HasValue)
            {
                if (APIKeyDatastore.Keys.TokenExpires.Value > DateTime.UtcNow)
                {
                    return true;
                }
            }

            // A refresh needs both tokens. If either is missing, the method skips straight to full
            // authorization with the stored keys.
            if (!String.IsNullOrEmpty(APIKeyDatastore.Keys.RefreshToken) && !String.IsNullOrEmpty(APIKeyDatastore.Keys.AccessToken))
            {
                // Refresh_Token may itself re-authorize, and any exception it throws propagates
                // out of this method.
                APIV2Authentication auth = Refresh_Token();

                // ValidateTokens runs on the datastore values after the refresh, so the new expiry
                // has to lie in the future. Both that check and the refresh reply must succeed.
                bool success = ValidateTokens(APIKeyDatastore.Keys.RefreshToken, APIKeyDatastore.Keys.AccessToken, APIKeyDatastore.Keys.TokenExpires, ref errorMsg) && auth?.Success == true;

                if (!success)
                {
                    // The server's message is appended after any messages ValidateTokens added. A
                    // null reply adds nothing.
                    errorMsg += auth?.Message;
                }

                return success;
            }
            else
            {
                // A null result, from a failed key check, counts as failure just like a reply with
                // Success false.
                return Authorize(ref errorMsg)?.Success == true;
            }
        }

        /// <summary>
        /// Validate tokens and expiration date
        /// </summary>
        /// <param name="refreshToken"></param>
        /// <param name="accessToken"></param>
        /// <param name="tokenExpires"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        bool ValidateTokens(string refreshToken, string accessToken, DateTime? tokenExpires, ref string errorMsg)
        {
            Logger.Current.InfoFormat("Validating tokens...");
            var errors = new List<string>();
            if (String.IsNullOrEmpty(refreshToken))
            {
                errors.Add("RefreshToken is empty.");
            }
            if (String.IsNullOrEmpty(accessToken))
            {
                errors.Add("AccessToken is empty.");
            }
            // A missing expiry and an expiry already passed give different messages. An expiry
            // exactly equal to the current time counts as expired.
            if (tokenExpires == null)
            {
                errors.Add("Token expiration date is empty.");
            }
            if (tokenExpires != null && tokenExpires <= DateTime.UtcNow)
            {
                errors.Add("Token has already expired.");
            }
            // Messages are joined with single spaces and appended to whatever errorMsg held. Empty
            // refresh token plus null expiry gives "RefreshToken is empty. Token expiration date
            // is empty.", and no errors append an empty string.
            errorMsg += String.Join(" ", errors);
            // The log shows the whole accumulated errorMsg, including text from earlier callers,
            // not just this method's messages.
            Logger.Current.InfoFormat("ValidateTokens Summary: errorCount={0}, errorMessage={1}.", errors.Count, errorMsg);
            return errors.Count == 0;
        }

        /// <summary>
        /// Validate keys and clientID
        /// </summary>
        /// <param name="key"></param>
        /// <param name="secret"></param>
        /// <param name="passphrase"></param>
        /// <param name="clientId"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        bool ValidateKeys(string key, string secret, string passphrase, long clientId, ref string errorMsg)
        {
            Logger.Current.InfoFormat("Validating api keys...");
            var errors = new List<string>();
            if (String.IsNullOrEmpty(key))
            {
                errors.Add("Legacy_Key is empty.");
            }
            if (String.IsNullOrEmpty(secret))
            {
                errors.Add("Legacy_Secret is empty.");
            }
            if (String.IsNullOrEmpty(passphrase))
            {
                errors.Add("OrgKey is empty.");
            }
            // The app key is checked along with the caller's values, so an empty app key blocks
            // every authorization.
            if (String.IsNullOrEmpty(AppKey))
            {
                errors.Add("AppKey is empty.");
            }
            // Zero and negative client ids are rejected. For example, a missing key and client id
            // 0 give "Legacy_Key is empty. Invalid client id."
            if (clientId <= 0)
            {
                errors.Add("Invalid client id.");
            }
            errorMsg += String.Join(" ", errors);
            Logger.Current.InfoFormat("ValidateAPIKeys Summary: errorCount={0}, errorMessage={1}.", errors.Count, errorMsg);
            return errors.Count == 0;
        }

        /// <summary>
        /// Returns true for any text Json.NET can parse as a JSON token, including bare values such
        /// as false or a number. Only JsonReaderException is turned into false; other exceptions
        /// propagate.
        /// </summary>
        public static bool ValidateJSON(string s)
        {
            try
            {
                JToken.Parse(s);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the agent configuration
        /// </summary>
        /// <returns>JSON string</returns>
        public APIAgentConfig GetAgentConfig()
        {
            try
            {
                string transactionType = "agent/get_agent_config";
                // Agent endpoints like this one use the v1 template and authenticate with the
                // client token as a query value, not an access-token header.
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                string responseText = GetURLResponse(uri.AbsoluteUri);

                // The whole reply is deserialized as the config type, and exceptions are reported
                // and rethrown.
                return (APIAgentConfig)new JavaScriptSerializer().Deserialize(responseText, typeof(APIAgentConfig));
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error getting agent config", "GetAgentConfig", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the agent jobs
        /// </summary>
        /// <returns>JSON string</returns>
        public APIAgentJob GetAgentJobs()
        {
            try
            {
                string transactionType = "agent/get_agent_jobs";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);
                // agent_id is added only once it is known, that is, non-null and non-zero.
                if (AgentID != null && AgentID != 0)
                    uri = AddQuery(uri, "agent_id", AgentID.Value.ToString());
                
                string responseText = GetURLResponse(uri.AbsoluteUri);

                var agentJob = new APIAgentJob();
                // The reply is read as a JSON array of job details, and that list becomes the
                // results of a freshly made APIAgentJob.
                agentJob.results = (List<APIAgentJobDetail>)new JavaScriptSerializer().Deserialize(responseText, typeof(List<APIAgentJobDetail>));

                if (agentJob.results != null)
                {
                    // The agent id is learned only once. With at least one job it takes the first
                    // job's agent_id; otherwise it rereads the same reply as an APIAgentJob and
                    // takes its id.
                    if (AgentID == null || AgentID == 0)
                    {
                        // Failures while learning the id are reported but not rethrown, so the
                        // jobs are still returned and AgentID stays unset.
                        try
                        {
                            if (agentJob.results.Count > 0)
                                AgentID = agentJob.results[0].agent_id;
                            else
                                AgentID = ((APIAgentJob)new JavaScriptSerializer().Deserialize(responseText, typeof(APIAgentJob))).id;
                        }
                        catch (Exception ex)
                        {
                            SendErrorToPelrevio("Error deserializing agent job", "GetAgentConfig", ex);
                        }
                    }
                }

                return agentJob;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error getting agent config", "GetAgentConfig", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets next agent command
        /// </summary>
        /// <returns>JSON string</returns>
        public APIAgentCommand GetNextAgentCommand()
        {
            try
            {
                string transactionType = "agent/get_next_agent_command";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                string responseText = GetURLResponse(uri.AbsoluteUri);

                // A reply holding the exact text "results":[] means no command is waiting, and
                // null is returned. The match is textual, so a different spacing would be
                // deserialized instead.
                return responseText.Contains("\"results\":[]") ? null : (APIAgentCommand)new JavaScriptSerializer().Deserialize(responseText, typeof(APIAgentCommand));
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error getting next agent command", "GetNextAgentCommand", ex);
                throw ex;
            }
        }
        /// <summary>
        /// Sends ConfigUpdate operation logs to pelrevio
        /// </summary>
        /// <param name="agentConfigUpdateLogs"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool SendAgentConfigUpdateLogs(List<APIAgentConfigUpdateLog> agentConfigUpdateLogs, ref string errorMsg)
        {
            try
            {
                string transactionType = "agent/add_agent_config_log";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                // The whole list is sent as one JSON string in the updateLogs form field,
                // URL-encoded.
                string logsList = javaScriptSerializer.Serialize(agentConfigUpdateLogs);

                string postData = string.Format("updateLogs={0}", HttpUtility.UrlEncode(logsList));

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                // Success is detected by the substring status":true in the raw reply. Anything
                // else is read as an APIError.
                if (responseText.Contains("status\":true"))
                    return true;

                // The error message is taken from Message when it is present, and otherwise from
                // the first entry of Errors.
                APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                
                if (!String.IsNullOrEmpty(apiError.Message))
                    errorMsg = String.Format("Error calling API to send config log: {0}", apiError.Message);
                else
                    errorMsg = String.Format("Error calling API to send config log: {0}", apiError.Errors[0].Error_Text);

                // This refusal path sets errorMsg and returns false without sending an error
                // report, unlike the command-log variant below.
                return false;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error sending agent config update logs", "SendAgentConfigUpdateLogs", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends CommandLogs to pelrevio
        /// </summary>
        /// <param name="agent_command_logs"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool SendAgentCommandLogs(List<APIAgentCommandLog> agentCommandLogs, ref string errorMsg)
        {
            try
            {
                string transactionType = "agent/add_agent_command_log";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                // Serialized and sent the same way as the config logs, but in the commandLogs
                // field.
                string logsList = javaScriptSerializer.Serialize(agentCommandLogs);

                string postData = string.Format("commandLogs={0}", HttpUtility.UrlEncode(logsList));

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                if (responseText.Contains("status\":true"))
                    return true;

                APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                if (!String.IsNullOrEmpty(apiError.Message))
                    errorMsg = String.Format("Error calling API to send command log: {0}", apiError.Message);
                else
                    errorMsg = String.Format("Error calling API to send command log: {0}", apiError.Errors[0].Error_Text);

                // A server refusal is reported to the error endpoint as well as returned through
                // errorMsg.
                SendErrorToPelrevio(errorMsg, "SendAgentCommandLogs");
                return false;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error sending agent command logs", "SendAgentCommandLogs", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Updates password flags when syncing has stopped for various reasons.
        /// </summary>
        /// <param name="passwordList"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        public bool UpdateCredentialList(Dictionary<string, APICredential> passwordList, ref string errorMsg)
        {
            try
            {
                string transactionType = "agent/update_passwords";
                Uri uri = GetInitializedUri(transactionType);

                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                // The dictionary is serialized as a JSON object whose property names are the
                // dictionary keys.
                string serializedPasswords = javaScriptSerializer.Serialize(passwordList);

                string postData = string.Format("passwords={0}", HttpUtility.UrlEncode(serializedPasswords));

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);
                if (responseText.Contains("status\":true"))
                    return true;

                // Only replies containing "error" are parsed as APIError. Any other non-success
                // reply, including an empty one, gets a generic message.
                if (!String.IsNullOrEmpty(responseText) && responseText.Contains("error"))
                {
                    APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                    // Message is preferred. When Errors is missing the raw reply becomes the
                    // message; otherwise the first error text is used.
                    if (!String.IsNullOrEmpty(apiError.Message))
                        errorMsg = String.Format("Error calling API to update password flags: {0}", apiError.Message);
                    else if (apiError == null || apiError.Errors == null)
                        errorMsg = responseText;
                    else
                        errorMsg = String.Format("Error calling API to update password flags: {0}", apiError.Errors[0].Error_Text);
                }
                else
                    errorMsg = "Unspecified server error.";


                SendErrorToPelrevio(errorMsg, "UpdateCredentialList");
                return false;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error updating credential list", "UpdateCredentialList", ex);
                // Unlike most methods here, exceptions are reported and turned into a false
                // result, with the exception text in errorMsg. Nothing is rethrown.
                errorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Get Password Rotations
        /// </summary>
        /// <returns>JSON string</returns>
        public APIPasswordRotationList GetPasswordRotations()
        {
            try
            {
                string transactionType = "agent/get_password_rotations";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                string responseText = GetURLResponse(uri.AbsoluteUri);

                // The reply is deserialized as a whole; any exception is reported and rethrown.
                return (APIPasswordRotationList)new JavaScriptSerializer().Deserialize(responseText, typeof(APIPasswordRotationList));
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error getting password rotations", "GetPasswordRotations", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Gets the list of admins whose passwords need to be reset
        /// </summary>
        /// <returns>a list of password ids</returns>
        public List<APIResetPassword> GetPasswordResetList()
        {
            try
            {
                string transactionType = "agent/get_password_resets";
                Uri uri = GetInitializedUri(transactionType);
                
                // The keys travel in the POST body, not in the query. Only page 1 in state 1 is
                // requested. Both passphrase values are URL-encoded.
                string postData = string.Format("passphrase={0}&phrase={1}&token={2}&page=1&state=1", HttpUtility.UrlEncode(APIKeyDatastore.Keys.Passphrase), HttpUtility.UrlEncode(APIKeyDatastore.Keys.EncryptedPassphrase), APIKeyDatastore.Keys.ClientToken);

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                APIResetListOnly apiResetList = new APIResetListOnly();

                var resetList = new List<APIResetPassword>();

                // The substring test looks for "reset" anywhere in the reply. When it matches,
                // exactly one reset entry (Results.Reset) is added, so the list holds zero or one
                // item.
                if (responseText.Contains("reset"))
                {
                    apiResetList = (APIResetListOnly)new JavaScriptSerializer().Deserialize(responseText, typeof(APIResetListOnly));
                    resetList.Add(apiResetList.Results.Reset);
                }

                return resetList;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error getting password reset list", "GetPasswordResetList", ex);
                throw ex;
            }
        }

        /// <summary>
        /// puts the list of users needing to be reset on notice by the SendEmailNoticeOnly function
        /// </summary>
        /// <param name="list of users"></param>
        /// <returns>true/false</returns>
        public bool SendTemporaryPasswords(List<APIResetPassword> passwordList, ref string errorMsg)
        {
            try
            {
                string transactionType = "agent/send_temporary_passwords";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);
                
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                // The reset entries are serialized as one JSON string and sent URL-encoded in the
                // users form field.
                string userIDList = javaScriptSerializer.Serialize(passwordList);

                string postData = string.Format("users={0}", HttpUtility.UrlEncode(userIDList));

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                if (responseText.Contains("status\":true"))
                    return true;

                APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                if (!String.IsNullOrEmpty(apiError.Message))
                    errorMsg = String.Format("Error calling API to send temporary password: {0}", apiError.Message);
                else
                    errorMsg = String.Format("Error calling API to end temporary password: {0}", apiError.Errors[0].Error_Text);

                SendErrorToPelrevio(errorMsg, "SendTemporaryPasswords");
                return false;
            }
            catch (Exception ex)
            { 
                SendErrorToPelrevio("Error sending temporary passwords", "SendTemporaryPasswords", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Posts one log entry for a credential and returns the parsed reply. Exceptions are
        /// reported and rethrown.
        /// </summary>
        public APILogReturn SaveLogs(APICredential apiPassword, APILogDetail newLog)
        {
            try
            {
                string transactionType = "logging/add";
                string postData = null;
                Uri uri = GetInitializedUri(transactionType);
                
                // Uses the token stamped on the credential by GetListOfPassword, not the datastore
                // token, so credentials from a list fetched with other keys log under those keys.
                uri = AddQuery(uri, "token", apiPassword.Token);

                // Machine name, service name and message are URL-encoded. Time is formatted by
                // DateTime.ToString with the current culture, and status is inserted as it stands.
                postData = string.Format("password_id={0}&machine_name={1}&service_name={2}&time={3}&message={4}&status={5}",
                    apiPassword.Id,
                    HttpUtility.UrlEncode(newLog.Machine_Name),
                    HttpUtility.UrlEncode(newLog.Service_Name),
                    newLog.Time.ToString(),
                    HttpUtility.UrlEncode(newLog.Message),
                    newLog.Status);

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                return (APILogReturn)new JavaScriptSerializer().Deserialize(responseText, typeof(APILogReturn));
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error saving logs", "SaveLogs", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Creates an APIV2 JSON object and sends it to the client_token/senderror endpoint via POST
        /// </summary>
        /// <param name="message"></param>
        /// <param name="method"></param>
        /// <param name="error"></param>
        public void SendErrorToPelrevio(string message, string method, Exception error = null)
        {
            try
            {
                string transactionType = "client_token/senderror";
                // AgentId is 0 while the agent id is unknown. Error holds the full exception text
                // (type, message and stack trace) when an exception is given, and otherwise the
                // message.
                APIV2SendErrorPayload payloadObject = new APIV2SendErrorPayload()
                {
                    Method = method,
                    AgentId = this.AgentID ?? 0,
                    ClientId = APIKeyDatastore.ClientId,
                    ClientName = APIKeyDatastore.ClientName,
                    OrganizationId = APIKeyDatastore.OrganizationId,
                    DataCenter = APIKeyDatastore.Datacenter,
                    DomainName = APIKeyDatastore.DomainName,
                    LocalIPAddress = this.localIP.ToString(),
                    HostName = Dns.GetHostName(),
                    Error = error == null ? message : error.ToString()
                };

                Uri uri = GetInitializedUri(transactionType, true);
                string access_token = APIKeyDatastore.Keys.AccessToken;
                // The payload is serialized with Json.NET rather than JavaScriptSerializer and
                // URL-encoded. The stored access token goes in a header.
                string postData = string.Format("message={0}&payload={1}&appToken={2}", HttpUtility.UrlEncode(message), HttpUtility.UrlEncode(JsonConvert.SerializeObject(payloadObject)), AppKey);

                // The reply is ignored; the post is best effort.
                PostURLResponse(uri.AbsoluteUri, postData, "POST", access_token);
            }
            catch (Exception ex)
            {
                // Every failure here is only logged locally, never thrown. Callers can therefore
                // use this method inside their own catch blocks before rethrowing, and it never
                // reports its own failures back to the server.
                Logger.Current.Error("Failed to send error to pelrevio. " + ex.Message);
            }
        }

        /// <summary>
        /// Saves with no domain name and the datastore keys, and without the re-authorized flag
        /// set.
        /// </summary>
        public APIV2PasswordSaveReturn SavePassword_v2(APICredential apiPassword, SecureString newPassword, string phrase, ADSyncFlag syncFlag)
        {
            return SavePassword_v2(apiPassword, newPassword, phrase, syncFlag, null, null);
        }

        /// <summary>
        /// Save the password data to the Pelrevio server
        /// </summary>
        /// <param name="apiPassword">Object containing all the password data from the API.</param>
        /// <param name="newPassword">String containing the new Active Directory password.</param>
        /// <param name="phrase">the encrypted passphrase that is sent along with the request</param>
        /// <param name="adFlag">The status of the attempted password change. Success or failure, etc.</param>
        /// <param name="reauthorized">True on the one repeat after a re-authorization.</param>
        /// <returns></returns>
        public APIV2PasswordSaveReturn SavePassword_v2(APICredential apiPassword, SecureString newPassword, string phrase, ADSyncFlag syncFlag, string domainName, APIKeys apiKeys = null, bool reauthorized = false)
        {
            try
            {
                // A credential with a positive Id is updated under its own path with PATCH, and
                // any other is created under the collection path with POST. Id 42 gives
                // client_token/passwords/42 sent as PATCH.
                string transactionType = apiPassword.Id > 0 ? "client_token/passwords/" + apiPassword.Id : "client_token/passwords";

                string errorMsg = null;
                // Tokens are checked, and refreshed or re-issued if needed, before every save. A
                // failed check throws, and the catch below reports the exception and rethrows it.
                if (!VerifyTokens(ref errorMsg))
                    throw new Exception("Error verifying tokens: " + errorMsg);

                Uri uri = GetInitializedUri(transactionType, true);

                // An access token from apiKeys wins over the stored one. Note that the check above
                // only covers the stored tokens.
                string access_token;
                if (apiKeys != null)
                    access_token = apiKeys.AccessToken;
                else access_token = APIKeyDatastore.Keys.AccessToken;

                // A credential with no folder is saved into the configured landing folder.
                string folderId = apiPassword.Folder_Id == null ? AppConfig.LandingFolder : apiPassword.Folder_Id;

                string postData;
                // With a credential name the type is sent by name (credentialTypeName); otherwise
                // it is sent by Credential_id as credentialTypeId. The password is read out of the
                // SecureString and, like username and description, URL-encoded. Initialize is sent
                // as 1 or 0, and the sync flag as its integer value in ad.
                if (!String.IsNullOrEmpty(apiPassword.Credential_name))
                    postData = string.Format(
                    "password={0}&username={2}&description={3}&ad={4}"
                    + "&credentialTypeName={6}&initialize={7}&domainName={8}&folderId={9}&date_password_expires={10}",

                    HttpUtility.UrlEncode(Secure.ReadSecureString(newPassword)),
                    apiPassword.Client_id,
                    HttpUtility.UrlEncode(apiPassword.Username),
                    HttpUtility.UrlEncode(apiPassword.Description),
                    (int)syncFlag,
                    apiPassword.Id,
                    apiPassword.Credential_name,
                    Convert.ToInt32(apiPassword.Initialize),
                    domainName,
                    folderId,
                    apiPassword.Date_password_expires);
                else
                    postData = string.Format(
                        "password={0}&username={2}&description={3}&ad={4}"
                        + "&credentialTypeId={6}&initialize={7}&domainName={8}&folderId={9}&date_password_expires={10}",

                        HttpUtility.UrlEncode(Secure.ReadSecureString(newPassword)),
                        apiPassword.Client_id,
                        HttpUtility.UrlEncode(apiPassword.Username),
                        HttpUtility.UrlEncode(apiPassword.Description),
                        (int)syncFlag,
                        apiPassword.Id,
                        apiPassword.Credential_id,
                        Convert.ToInt32(apiPassword.Initialize),
                        domainName,
                        folderId,
                        apiPassword.Date_password_expires);


                string method = apiPassword.Id > 0 ? "PATCH" : "POST";
                // Sent with the chosen access token in the x-access-token header.
                string responseText = PostURLResponse(uri.AbsoluteUri, postData, method, access_token);
                APIV2PasswordSaveReturn result = (APIV2PasswordSaveReturn)new JavaScriptSerializer().Deserialize(responseText, typeof(APIV2PasswordSaveReturn));

                if (!result.Success)
                {
                    // On an invalid-token or bad-passphrase reply, the client is re-authorized. If
                    // that succeeds, the whole save is repeated once through this same method,
                    // including the token check and the same reply handling. If re-authorization
                    // fails, or the repeat is refused again, the failed result is returned.
                    if (!reauthorized && (result.Code == 1007 || result.Message == "Invalid Token" || result.Message?.Contains("Your passphrase seems to be invalid") == true))
                    {
                        Logger.Current.Info("Invalid token. Requesting a new one...");
                        if (Authorize(ref errorMsg)?.Success == true)
                            return this.SavePassword_v2(apiPassword, newPassword, phrase, syncFlag, domainName, apiKeys, true);
                        else return result;

                    }
                    else
                        return result;
                }
                else
                    return result;
            }
            catch (Exception ex)
            {
                // A repeat after re-authorization runs inside this try. If the repeat throws, it
                // reports the error and rethrows it, and this outer catch then reports it again
                // before rethrowing.
                SendErrorToPelrevio("Error saving password", "SavePassword_v2", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Saves with no domain name and the datastore keys.
        /// </summary>
        public APICredentialReturn SavePassword_v1(APICredential apiPassword, SecureString newPassword, string phrase, ADSyncFlag syncFlag)
        {
            return SavePassword_v1(apiPassword, newPassword, phrase, syncFlag, null, null);
        }


        /// <summary>
        /// Save the password data to the Pelrevio server
        /// </summary>
        /// <param name="apiPassword">Object containing all the password data from the API.</param>
        /// <param name="newPassword">String containing the new Active Directory password.</param>
        /// <param name="phrase">the encrypted passphrase that is sent along with the request</param>
        /// <param name="adFlag">The status of the attempted password change. Success or failure, etc.</param>
        /// <returns></returns>
        public APICredentialReturn SavePassword_v1(APICredential apiPassword, SecureString newPassword, string phrase, ADSyncFlag syncFlag, string domainName, APIKeys apiKeys = null)
        {
            // Unlike the v2 save, there is no token check and no try/catch, so exceptions reach
            // the caller without an error report.
            string transactionType = "password/save";
            Uri uri = GetInitializedUri(transactionType);

            string postData = "";

            // Keys from apiKeys are preferred over the datastore. The phrase is inserted as given,
            // while the passphrase is URL-encoded.
            if (apiKeys != null)
                postData = string.Format("token={0}&phrase={1}&passphrase={2}", apiKeys.ClientToken, phrase, HttpUtility.UrlEncode(apiKeys.Passphrase));
            else postData = string.Format("token={0}&phrase={1}&passphrase={2}", APIKeyDatastore.Keys.ClientToken, phrase, HttpUtility.UrlEncode(APIKeyDatastore.Keys.Passphrase));

            string folderId = apiPassword.Folder_Id == null ? AppConfig.LandingFolder : apiPassword.Folder_Id;
            string apiPasswordData = "";

            // With a credential name the v1 body sends credential_name; otherwise it sends
            // credential_id. Unlike v2, the body also carries client_id and id.
            if (!String.IsNullOrEmpty(apiPassword.Credential_name))
            {
                apiPasswordData = string.Format(
                    "password={0}&client_id={1}&username={2}&description={3}&ad={4}&id={5}&credential_name={6}&initialize={7}&domain_name={8}&folder_id={9}",
                    HttpUtility.UrlEncode(Secure.ReadSecureString(newPassword)),
                    apiPassword.Client_id,
                    HttpUtility.UrlEncode(apiPassword.Username),
                    HttpUtility.UrlEncode(apiPassword.Description),
                    (int)syncFlag,
                    apiPassword.Id,
                    apiPassword.Credential_name,
                    Convert.ToInt32(apiPassword.Initialize),
                    domainName,
                    folderId);
            }
            else
            {
                apiPasswordData = string.Format(
                    "password={0}&client_id={1}&username={2}&description={3}&ad={4}&id={5}&credential_id={6}&initialize={7}&domain_name={8}&folder_id={9}",
                    HttpUtility.UrlEncode(Secure.ReadSecureString(newPassword)),
                    apiPassword.Client_id,
                    HttpUtility.UrlEncode(apiPassword.Username),
                    HttpUtility.UrlEncode(apiPassword.Description),
                    (int)syncFlag,
                    apiPassword.Id,
                    apiPassword.Credential_id,
                    Convert.ToInt32(apiPassword.Initialize),
                    domainName,
                    folderId);
            }
            // The key fields and the credential fields form one form body, joined by a single
            // ampersand.
            postData += "&" + apiPasswordData;

            string responseText = PostURLResponse(uri.AbsoluteUri, postData);

            return (APICredentialReturn)new JavaScriptSerializer().Deserialize(responseText, typeof(APICredentialReturn));
        }

        /// <summary>
        /// Takes a list of all the AD users and send them to the API
        /// </summary>
        /// <param name="userList"></param>
        /// <returns></returns>
        public bool PopulateWindowsUserForClient(string orgID, string clientID, bool lockedOnly, List<WindowsUser> userList, ref string errorMsg)
        {
            try
            {
                string transactionType = null;
                // The lockedOnly flag selects between the endpoint for locked users and the
                // endpoint for all users; the body format is the same.
                if (lockedOnly)
                {
                    transactionType = "agent/populate_locked_windows_users";
                }
                else
                {
                    transactionType = "agent/populate_windows_users";
                }
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                List<APIADUser> apiUserList = new List<APIADUser>();

                foreach (WindowsUser user in userList)
                {
                    // Null entries in the user list are skipped, so the uploaded list can be
                    // shorter than the input.
                    if (user != null)
                    {
                        APIADUser userInfo = new APIADUser();
                        userInfo.client_id = clientID;
                        userInfo.email = user.Email;
                        userInfo.first_name = user.FirstName;
                        userInfo.groups = user.Groups;
                        userInfo.last_name = user.LastName;
                        userInfo.organization_id = orgID;
                        userInfo.organizational_units = user.OrganizationalUnits;
                        userInfo.phone = user.PhoneNumber;
                        // Account names are sent as DOMAIN\SAMAccountName; Domain "CORP" and
                        // SAMAccountName "jdoe" give "CORP\jdoe".
                        userInfo.user_name = string.Format("{0}\\{1}", user.Domain, user.SAMAccountName);

                        apiUserList.Add(userInfo);
                    }
                }

                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                string serializedUsers = javaScriptSerializer.Serialize(apiUserList);

                string postData = string.Format("users={0}", HttpUtility.UrlEncode(serializedUsers));

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                if (responseText.Contains("status\":true"))
                    return true;

                // Parsing the error is guarded here, so a reply that is not an APIError puts the
                // raw server response into errorMsg rather than throwing.
                try
                {
                    APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                    // Message is used when it is present or when Errors is missing, so the message
                    // part can be empty. Otherwise the first error text is used.
                    if (!String.IsNullOrEmpty(apiError.Message) || apiError.Errors == null)
                        errorMsg = string.Format("Error calling API to populate Windows User Forest: {0}", apiError.Message);
                    else
                        errorMsg = string.Format("Error calling API to populate Windows User Forest: {0}", apiError.Errors[0].Error_Text);
                }
                catch (Exception)
                {
                    errorMsg = string.Format("Error calling API to populate Windows User Forest.  Server response = {0}", responseText);
                }

                SendErrorToPelrevio(errorMsg, "PopulateWindowsUserForClient");
                return false;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error populating windows users for client", "PopulateWindowsUserForClient", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sends OU Structure file to API
        /// </summary>
        /// <param name="clientId"></param>
        /// <returns></returns>
        public bool SendOUStructure(string clientId, ref string errorMsg)
        {
            try
            {
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                // The OU collection is read and serialized before the request is built, so a
                // failure while reading it is reported like a request failure.
                string ouStructure = javaScriptSerializer.Serialize(AuthenticationServices.GetAllOrganizationUnits());

                string transactionType = "agent/send_ou_structure";
                Uri uri = GetInitializedUri(transactionType);
                
                uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                // The OU structure is URL-encoded. The client id is the caller's string, inserted
                // as it stands.
                string postData = string.Format("ou_structure={0}&client_id={1}", HttpUtility.UrlEncode(ouStructure), clientId);

                string responseText = PostURLResponse(uri.AbsoluteUri, postData);

                if (responseText.Contains("status\":true"))
                    return true;

                APIError apiError = (APIError)new JavaScriptSerializer().Deserialize(responseText, typeof(APIError));
                if (!String.IsNullOrEmpty(apiError.Message) || apiError.Errors == null)
                    errorMsg = string.Format("Error calling API to populate Sending OU Structure: {0}", apiError.Message);
                else
                    errorMsg = string.Format("Error calling API to populate Sending OU Structure: {0}", apiError.Errors[0].Error_Text);

                SendErrorToPelrevio(errorMsg, "SendOUStructure");
                return false;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error sending OU structure", "SendOUStructure", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Uploads the agent log files to Pelrevio
        /// </summary>
        /// 
        /// <param name="clientID">the ID of the client who is uploading the file</param>
        /// <returns></returns>
        public bool UploadAgentFiles(long clientID, bool entireFolder)
        {
            try
            {
                bool success = false;
                var allFiles = new List<FileInfo>();
                var compressor = new Compression();
                // All folders are resolved under the application's base directory.
                string assemblyLocation = AppDomain.CurrentDomain.BaseDirectory + "\\";
                var baseDir = new DirectoryInfo(assemblyLocation);
                var updaterDir = new DirectoryInfo(assemblyLocation + "Updater\\");
                var logsDir = new DirectoryInfo(assemblyLocation + "Logs\\");
                var updaterLogsDir = new DirectoryInfo(assemblyLocation + "Updater\\Logs\\");
                var tempDir = new DirectoryInfo(assemblyLocation + "Temp\\");
                // Temp dir does not seem to exist sometimes
                if (!tempDir.Exists)
                {
                    tempDir.Create();
                }
                // The zip name carries the client id and the local time, so client 7 gives
                // agentLogs_7_ followed by yyyy-MM-dd_HH-mm-ss. entireFolder switches the prefix
                // to agentFolder.
                string uploadFileName = string.Format("agentLogs_{0}_{1}.zip", clientID.ToString(), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
                
                if (entireFolder)
                {
                    // Only top-level files of the base folder are taken, excluding the two named
                    // files (case-insensitive). Files directly in Updater are added when that
                    // folder exists.
                    allFiles = baseDir.GetFiles().Where(x => !string.Equals(x.Name, "plug_add.db", StringComparison.OrdinalIgnoreCase) && !string.Equals(x.Name, "api.nfo", StringComparison.OrdinalIgnoreCase)).ToList();
                    uploadFileName = string.Format("agentFolder_{0}_{1}.zip", clientID.ToString(), DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));

                    if (updaterDir.Exists)
                    {
                        allFiles = allFiles.Concat(updaterDir.GetFiles()).ToList();
                    }
                }
                // Log files are included in both modes when the Logs folder exists. First throws
                // if no file with the matched name is in the list, and the upload then fails
                // through the outer catch.
                if (logsDir.Exists)
                {
                    allFiles = allFiles.Concat(logsDir.GetFiles()).ToList();
                    // Duplicate the garbevio.log file then re-add it to the base log file list with a different name.  
                    FileInfo garbevioLog = allFiles.Where(x => x.Name.ToLower() == "garbevio.log").First();
                    // The copy is what gets zipped, under the name garbevio.log.current.log. An
                    // earlier copy is overwritten, and the original is dropped from the list.
                    FileInfo copyLog = garbevioLog.CopyTo(garbevioLog.FullName + ".current.log", true);
                    allFiles.Remove(garbevioLog);
                    allFiles.Add(copyLog);


                }
                // Updater logs are included in both modes when that folder exists.
                if (updaterLogsDir.Exists)
                {
                    allFiles = allFiles.Concat(updaterLogsDir.GetFiles()).ToList();
                }
                Logger.Current.InfoFormat("Compressing agent files {0}...", baseDir);
                // The zip is written into Temp. Upload happens only when compression reports
                // success; otherwise the method returns false without any request.
                if (compressor.CompressFiles(allFiles.ToArray(), tempDir.FullName + uploadFileName))
                {
                    Logger.Current.InfoFormat("Uploading file {0}...", uploadFileName);
                    string transactionType = "agent/uploadLogs";
                    Uri uri = GetInitializedUri(transactionType);
                    
                    uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

                    // The whole zip is read into memory and posted as one multipart part.
                    byte[] fileData = File.ReadAllBytes(tempDir.FullName + uploadFileName);
                    string responseText = PostFile(uri.AbsoluteUri, fileData, uploadFileName);

                    // The result is the Success flag from the upload reply; a reply that cannot be
                    // parsed throws and is reported, then rethrown.
                    success = ((APIAgentLogUpload)new JavaScriptSerializer().Deserialize(responseText, typeof(APIAgentLogUpload))).Success;
                }
                return success;
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error uploading agent files", "UploadAgentFiles", ex);
                throw ex;
            }
        }
        #endregion

        /// <summary>
        /// checks the database for latest agent update. If a new agent update is available, it downloads the update and saves to the updater app
        /// </summary>
        public APIAgentUpgrade CheckAgentUpdate(string versionNumber, bool forceUpdate)
        {
            if (forceUpdate)
            {
                versionNumber = "1.0.0.0";
            }

            string transactionType = "agent/get_stable_version";
            // The URL is built outside the try, so exceptions there propagate. Request and parse
            // failures inside the try are reported and give null.
            Uri uri = GetInitializedUri(transactionType);
            
            uri = AddQuery(uri, "client_version", versionNumber);
            uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);

            try
            {
                string responseText = GetURLResponse(uri.AbsoluteUri);
                return (APIAgentUpgrade)new JavaScriptSerializer().Deserialize(responseText, typeof(APIAgentUpgrade));
            }
            catch (Exception ex)
            {
                SendErrorToPelrevio("Error checking agent update", "CheckAgentUpdate", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns the initialized Uri for each different call to pelrevio. 
        /// </summary>
        /// <param name="transactionType"></param>
        /// <returns></returns>
        protected Uri GetInitializedUri(string transactionType, bool isAPIV2 = false)
        {
            Uri url = new Uri(string.Format(isAPIV2 ? URLGETTEMPLATEV2 : URLGETTEMPLATE, APIKeyDatastore.Datacenter, transactionType));
            
            // Each built URL carries the app version, host OS text, local IP and host name as
            // query values, ahead of any call-specific values.
            url = AddQuery(url, "identifier", this.AppVersion.ToString());
            url = AddQuery(url, "agent_os", this.HostOS);
            url = AddQuery(url, "local_ip", localIP.ToString());
            url = AddQuery(url, "hostname", Dns.GetHostName());
            
            // In development mode an extra query value is appended to every built URL.
            if (AppConfig.IsDevelopment)
            {
                url = AddQuery(url, "XDEBUG_SESSION_START", "PHPSTORM");
            }
            return url;
        }

        /// <summary>
        /// Gets the API version number
        /// </summary>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        protected string GetVersion(ref string errorMsg)
        {
            string transactionType = "version";
            Uri uri = GetInitializedUri(transactionType);
            
            // The reply is kept in the shared result field. Request exceptions propagate to
            // Authenticate's caller.
            result = GetURLResponse(uri.AbsoluteUri);

            // Only the exact reply text false is treated as a failure. Any other text is
            // deserialized, and the version string is taken from Results.Version.
            if (result == "false")
            {
                errorMsg += "Error communicating with pelrevio server: " + APIKeyDatastore.Datacenter;
                return null;
            }
            else
            {
                return ((APIVersion)new JavaScriptSerializer().Deserialize(result, typeof(APIVersion))).Results.Version;
            }
        }

        /// <summary>
        /// Static, so it uses a fixed host instead of the datastore datacenter. It sends no
        /// identity query values and goes through GetResponse directly, skipping the host rewrite
        /// in GetUpdatedURL.
        /// </summary>
        public static List<APIDatacenterDetail> GetDataCenters(bool cloverServersOnly = true)
        {
            try
            {
                string transactionType = "datacenter/get";
                Uri uri = new Uri(string.Format(URLGETTEMPLATE, "region1-agent.vault.example", transactionType));
                
                if (AppConfig.IsDevelopment)
                {
                    // Development mode switches to a plain-http development host.
                    uri = new Uri(string.Format(URLGETTEMPLATE.Replace("https", "http"), "devserver.example:81", transactionType));
                }
                // cloverServersOnly is sent as 1 or 0.
                uri = AddQuery(uri, "is_clover", Convert.ToInt32(cloverServersOnly).ToString());
                
                string responseText = GetResponse(uri.AbsoluteUri);

                return ((APIDatacenter)new JavaScriptSerializer().Deserialize(responseText, typeof(APIDatacenter))).Results.ToList();
            }
            catch (Exception)
            {
                // Any failure gives null without an error report; a static method has no instance
                // from which to call SendErrorToPelrevio.
                return null;
            }
        }

        /// <summary>
        /// Gets the list of all the admin passwords to sync.
        /// </summary>
        /// <returns>An object containing all the passwords in the API, including metadata.</returns>
        public APICredentialList GetListOfCredentials(bool windowsOnly, APIKeys apiKeys = null)
        {
            // Fetches every page with no previous list and no integration filter.
            return GetListOfPasswords(windowsOnly, null, null, apiKeys);
        }

        public APICredentialList GetListOfPasswords(bool windowsOnly, APICredentialList previousPasswordList, Constants.PasswordIntegration? integrationType, APIKeys apiKeys = null)
        {
            return GetListOfPasswords(null, windowsOnly, previousPasswordList, integrationType, apiKeys);
        }
        public APICredentialList GetListOfPasswords(string stateID, bool windowsOnly, APICredentialList previousPasswordList, Constants.PasswordIntegration? integrationType, APIKeys apiKeys = null)
        {
            APICredentialList apiPasswordList = new APICredentialList();

            // A null state id means state "1"; paging always starts at page 1.
            if (stateID == null)
            {
                GetListOfPassword(ref apiPasswordList, 1, "1", windowsOnly, previousPasswordList, integrationType, apiKeys);
            }
            else
            {
                GetListOfPassword(ref apiPasswordList, 1, stateID, windowsOnly, previousPasswordList, integrationType, apiKeys);
            }

            // May return null when the server reply was empty or an error, because
            // GetListOfPassword sets the ref list to null.
            return apiPasswordList;
        }


        /// <summary>
        /// Fetches one page and merges it into masterList through the ref parameter, recursing for
        /// the next page while pages come back full. Its return value matches masterList.
        /// </summary>
        private APICredentialList GetListOfPassword(ref APICredentialList masterList, int pageID, string stateID, bool windowsOnly, APICredentialList previousPasswordList, Constants.PasswordIntegration? integrationType, APIKeys apiKeys = null)
        {
            try
            {
                string transactionType = "agent/get_passwords";
                Uri uri = GetInitializedUri(transactionType);

                // Keys from apiKeys are used when given; otherwise the passphrase, encrypted
                // passphrase and client token come from the datastore.
                if (apiKeys == null)
                {
                    uri = AddQuery(uri, "passphrase", APIKeyDatastore.Keys.Passphrase);
                    uri = AddQuery(uri, "phrase", APIKeyDatastore.Keys.EncryptedPassphrase);
                    uri = AddQuery(uri, "token", APIKeyDatastore.Keys.ClientToken);
                }
                else
                {
                    uri = AddQuery(uri, "passphrase", apiKeys.Passphrase);
                    uri = AddQuery(uri, "phrase", apiKeys.EncryptedPassphrase);
                    uri = AddQuery(uri, "token", apiKeys.ClientToken);
                }
                uri = AddQuery(uri, "page", pageID.ToString());
                uri = AddQuery(uri, "state", stateID);
                uri = AddQuery(uri, "limit", passwordBatchLimit.ToString());
                if (integrationType != null)
                {
                    // The integration type is sent as its integer enum value.
                    uri = AddQuery(uri, "integration_type", ((int)integrationType).ToString());
                }
                if (windowsOnly)
                {
                    // bool.ToString gives "True", and ad_only is sent only when windowsOnly is
                    // set.
                    uri = AddQuery(uri, "ad_only", windowsOnly.ToString());
                }

                result = GetURLResponse(uri.AbsoluteUri);

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                // The serializer's length limit is raised to Int32.MaxValue so that a full page of
                // credentials is not rejected for size.
                serializer.MaxJsonLength = Int32.MaxValue;


                // An empty reply or the text null sets the list to null. On a later page this also
                // discards the pages already merged.
                if (string.IsNullOrEmpty(result) || result == "null")
                {
                    Logger.Current.Error("An error occured retrieving synced credentials. The results were empty.");
                    masterList = null;
                }
                else if (result.Contains("\"status\":false") || result.Contains("\"errors\":"))
                {
                    // Replies containing "status":false or an "errors" key are parsed as APIError;
                    // the first error text is logged when there is one, and the list is set to
                    // null.
                    APIError apiError = (APIError)serializer.Deserialize(result, typeof(APIError));
                    if (apiError.Errors != null && apiError.Errors.Count > 0)
                    {
                        Logger.Current.ErrorFormat("An error occured retrieving synced credentials. Error: {0}", apiError.Errors.First().Error_Text);
                    }
                    else
                    {
                        Logger.Current.Error("An error occured retrieving synced credentials.");
                    }
                    masterList = null;
                }
                else if (!result.Contains("\"results\":[]"))
                {
                    // Reached only when the reply has a non-empty results value.
                    APICredentialList tempList = (APICredentialList)serializer.Deserialize(result, typeof(APICredentialList));

                    // A full page signals more data. With 600 credentials, pages 1 and 2 return
                    // 250 each and page 3 returns 100 and stops. With exactly 500, page 3 comes
                    // back as "results":[] and falls through unchanged.
                    bool isMoreData = tempList.Results.Count > 0 && tempList.Results.Count == passwordBatchLimit;

                    // The first page seeds masterList from the parsed page through
                    // APICredentialList's copy constructor; later pages only add entries.
                    if (masterList.Results == null)
                    {
                        masterList = new APICredentialList(tempList);
                    }

                    var token = apiKeys == null ? APIKeyDatastore.Keys.ClientToken : apiKeys.ClientToken;

                    foreach (var pwdKey in tempList.Results.Keys)
                    {
                        // Each credential is stamped with the token it was fetched under, which
                        // SaveLogs later sends.
                        tempList.Results[pwdKey].Token = token;
                        // Across pages the first entry with a given key wins; later duplicates of
                        // that key are skipped.
                        if (!masterList.Results.ContainsKey(pwdKey))
                        {
                            masterList.Results.Add(pwdKey, tempList.Results[pwdKey]);
                        }
                    }

                    // one more pass to remove duplicate usernames if windows only i.e. some accounts have two entries of the same username
                    // This happens sometimes with masterVaults too, where we have duplicated credentials - ticket #333015
                    if (windowsOnly)
                    {
                        // Duplicates are found only within the current page, grouped by Username.
                        // Each entry except the first in its group is removed from masterList,
                        // using Id.ToString() as the key.
                        foreach (var masterListDuplicates in tempList.Results.Values.GroupBy(x => x.Username).Where(g => g.Count() > 1))
                        {
                            foreach (var duplicateCred in masterListDuplicates)
                            {
                                // Entries are compared by reference with the group's first member.
                                // For ids 10, 11 and 12 sharing one username and enumerated in
                                // that order, keys "11" and "12" are removed.
                                if (duplicateCred != masterListDuplicates.First())
                                {
                                    masterList.Results.Remove(duplicateCred.Id.ToString());
                                }
                            }
                        }
                    }

                    // if we have more data, increase the page id and try that page now
                    if (isMoreData)
                    {
                        // Each further page is one deeper recursive call, and results reach the
                        // caller through the ref list.
                        pageID++;
                        GetListOfPassword(ref masterList, pageID, stateID, windowsOnly, previousPasswordList, integrationType, apiKeys);
                    }
                    return masterList;
                }
                else if (result.Contains("\"reset\":{"))
                {
                    // A reset reply replaces the list with an empty credential list carrying the
                    // reset data from CopyFromResetList. Its Results is then set to a new empty
                    // dictionary.
                    APIResetList apiResetList = (APIResetList)serializer.Deserialize(result, typeof(APIResetList));
                    APICredentialList apiCredentialList = new APICredentialList();
                    apiCredentialList.CopyFromResetList(apiResetList);
                    apiCredentialList.Results = new Dictionary<string, APICredential>();
                    masterList = apiCredentialList;
                    return masterList;
                }
                else if (result.Contains("\"agentCommand\":{"))
                {
                    // The empty results entry and its trailing comma are removed, so the
                    // agentCommand reply is deserialized without an empty results array.
                    result = result.Replace("\"results\":[],", "");
                    APICredentialList apiCredentialList = (APICredentialList)serializer.Deserialize(result, typeof(APICredentialList));
                    masterList = apiCredentialList;
                    return masterList;
                }

                // An empty page that matches none of the branches above leaves masterList
                // unchanged.
                return masterList;
            }
            catch (Exception ex) 
            {
                SendErrorToPelrevio("Error getting agent passwords", "GetListOfPassword", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Requests and returns a strong random password from the API
        /// </summary>
        /// <returns>return a strong random password from the API</returns>
        private string GetRandomPassword(string clientKey)
        {
            string transactionType = "password_generator";
            Uri uri = GetInitializedUri(transactionType);
            
            // Here the token is the clientKey argument, not the stored client token.
            uri = AddQuery(uri, "token", clientKey);
            result = GetURLResponse(uri.AbsoluteUri);

            if (!result.Contains("\"results\":[]"))
            {
                APIRandomPassword apiPassword = (APIRandomPassword)new JavaScriptSerializer().Deserialize(result, typeof(APIRandomPassword));
                string newPassword = apiPassword.Password;
                // The password string is copied out before the reply object is disposed.
                apiPassword.Dispose();

                return newPassword;
            }
            else
            {
                return null;
            }

        }
        /// <summary>
        /// In development mode every "https" in the URL becomes "http". The host replacements then
        /// run as a chain: the first replacement produces the v2 name that the next one turns into
        /// the agent name, so both older host names end up on the agent host. Reordering them would
        /// leave the v2 name in place.
        /// </summary>
        protected string GetUpdatedURL(string url)
        {
            if (AppConfig.IsDevelopment)
            {
                url = url.Replace("https", "http");
            }
            url = url.Replace(@"region1.vault.example", @"region1-v2.vault.example");
            url = url.Replace(@"region1-v2.vault.example", @"region1-agent.vault.example")
                     .Replace(@"region2.vault.example", @"region2-v2.vault.example")
                     .Replace(@"region2-v2.vault.example", @"region2-agent.vault.example");

            return url;
        }

        /// <summary>
        /// Rewrites the host, then performs a GET without an access-token header.
        /// </summary>
        protected string GetURLResponse(string url)
        {
            url = GetUpdatedURL(url);
            return GetResponse(url);
        }

        protected static string GetResponse(string url, string access_token = null)
        {
            if (AppConfig.IsDevelopment || AppConfig.IsLocalDebug)
            {
                // Only the part before '?' is logged, so query values such as tokens stay out of
                // the log.
                Logger.Current.InfoFormat("GET: {0}", url.Split(new char[] { '?' })[0]);
            }
            string responseFromServer = null;
            var myreq = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlDecode(url));
            // A null proxy sends the request directly, bypassing any configured proxy, and
            // KeepAlive false closes the connection after each reply.
            myreq.Proxy = null;
            myreq.KeepAlive = false;
            myreq.Credentials = CredentialCache.DefaultCredentials;
            myreq.ContentType = @"text/html";
            myreq.Method = @"GET";
            // No cached reply is used or stored for any request.
            myreq.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            // Every request carries this agent header; the access token is added only when one is
            // given.
            myreq.Headers.Add("Pelrevio-Agent", "AD");
            if (!string.IsNullOrEmpty(access_token))
            {
                myreq.Headers.Add("x-access-token", access_token);
            }

            myreq.AllowWriteStreamBuffering = false;
            // Redirects are not followed.
            myreq.AllowAutoRedirect = false;
            // These ServicePointManager settings are process-wide and are set again on every
            // request: TLS 1.2 only, Expect: 100-continue, and certificate revocation checks.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
            // HttpWebRequest throws WebException for error status codes, so callers see HTTP
            // failures as exceptions rather than reply text.
            var resp = (HttpWebResponse)myreq.GetResponse();
            
            using (Stream respStream = resp.GetResponseStream())
            using (StreamReader readerResponseStream = new StreamReader(respStream))
                responseFromServer = readerResponseStream.ReadToEnd();
            // In diagnostic modes the full body is logged only when it looks like a failure or is
            // not valid JSON.
            if ((AppConfig.IsDevelopment || AppConfig.IsDetailedLogs || AppConfig.IsLocalDebug) && (responseFromServer.Contains("\"status\":false") || responseFromServer.Contains("\"success\":false") || !ValidateJSON(responseFromServer)))
            {
                Logger.Current.InfoFormat("GET RESULT: {0} ", responseFromServer);
            }
            return responseFromServer;
        }

        /// <summary>
        /// Posts an uploaded file(s) to specified URL.
        /// </summary>
        /// <param name="url">URL to post filename to.</param>
        /// <param name="filename">Absolute local file name to be posted.</param>
        /// <returns></returns>
        protected string PostFile(string url, byte[] fileData, string filename)
        {
            // The multipart boundary is built from the current UTC time text.
            string boundary = "----PELREVIO-BOUNDARY" + DateTime.UtcNow.ToString();
            url = GetUpdatedURL(url);

            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlDecode(url));

            myReq.Method = "POST";
            myReq.KeepAlive = false;
            myReq.Proxy = null;
            myReq.Credentials = CredentialCache.DefaultCredentials;
            myReq.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            myReq.ContentType = "multipart/form-data; boundary=" + boundary;
            myReq.Headers.Add("Pelrevio-Agent", "AD");
            myReq.AllowWriteStreamBuffering = false;
            myReq.AllowAutoRedirect = false;
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;

            // A single form part named file, carrying the given file name.
            string head = "--" + boundary + "\r\n" +
                "Content-Disposition: form-data; name=\"file\"; filename=\"" + filename + "\"\r\n" +
                "Content-Type: \"form-data\"\r\n\r\n";

            string tail = "\r\n--" + boundary + "--";

            byte[] headb = System.Text.Encoding.UTF8.GetBytes(head);
            byte[] tailb = System.Text.Encoding.UTF8.GetBytes(tail);

            // With write buffering off, ContentLength must equal the bytes written: head, file
            // data and tail.
            myReq.ContentLength = headb.Length + fileData.Length + tailb.Length;
            using (Stream requestStream = myReq.GetRequestStream())
            {
                requestStream.Write(headb, 0, headb.Length);

                // Write the file
                requestStream.Write(fileData, 0, fileData.Length);

                requestStream.Write(tailb, 0, tailb.Length);
            }

            string responseFromServer = null;

            using (WebResponse response = myReq.GetResponse())
            using (Stream respStream = response.GetResponseStream())
            using (StreamReader readerResponseStream = new StreamReader(respStream))
                responseFromServer = readerResponseStream.ReadToEnd();


            return responseFromServer;
        }

        /// <summary>
        /// POST is the default method; SavePassword_v2 passes PATCH to update an existing
        /// credential with the same form body.
        /// </summary>
        protected string PostURLResponse(string url, string postData, string method = "POST", string access_token = null)
        {
            url = GetUpdatedURL(url);
            // Logs the method and the URL path without its query in diagnostic modes.
            if (AppConfig.IsDevelopment || AppConfig.IsDetailedLogs || AppConfig.IsLocalDebug)
            {
                Logger.Current.InfoFormat("{0} {1}", method, url.Split(new char[] { '?' })[0]);
            }
            string responseFromServer = null;

            HttpWebRequest myReq = (HttpWebRequest)WebRequest.Create(HttpUtility.UrlDecode(url));
            myReq.Method = method;
            myReq.KeepAlive = false;
            myReq.Proxy = null;
            myReq.Credentials = CredentialCache.DefaultCredentials;
            myReq.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            myReq.ContentType = "application/x-www-form-urlencoded";
            myReq.Headers.Add("Pelrevio-Agent", "AD");
            if (!string.IsNullOrEmpty(access_token))
            {
                myReq.Headers.Add("x-access-token", access_token);
            }
            myReq.AllowWriteStreamBuffering = false;
            myReq.AllowAutoRedirect = false;
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.CheckCertificateRevocationList = true;
            // The body is UTF-8 encoded, and its byte length is set before the request stream is
            // opened, as unbuffered writes require.
            byte[] postBytes = Encoding.UTF8.GetBytes(postData);
            myReq.ContentLength = postBytes.Length;
            using (Stream requestStream = myReq.GetRequestStream())
                requestStream.Write(postBytes, 0, postBytes.Length);

            using (WebResponse response = myReq.GetResponse())
            using (Stream respStream = response.GetResponseStream())
            using (StreamReader readerResponseStream = new StreamReader(respStream))
                responseFromServer = readerResponseStream.ReadToEnd();
            // Failure-looking or non-JSON replies are logged in full only in diagnostic modes.
            if ((AppConfig.IsDevelopment || AppConfig.IsDetailedLogs || AppConfig.IsLocalDebug) && (responseFromServer.Contains("\"status\":false") || responseFromServer.Contains("\"success\":false") || !ValidateJSON(responseFromServer)))
            {
                Logger.Current.InfoFormat("POST RESULT: {0}", responseFromServer);
            }

            return responseFromServer;
        }


        /// <summary>
        /// Parses the existing query, adds the value already URL-encoded, and rebuilds the URI. The
        /// collection's ToString encodes values again, so values end up double-encoded: "a b"
        /// becomes "a+b" and then "a%2bb". The UrlDecode in the request methods removes one layer
        /// before sending.
        /// </summary>
        public static Uri AddQuery(Uri uri, string name, string value)
        {
            var httpValueCollection = HttpUtility.ParseQueryString(uri.Query);

            httpValueCollection.Add(name, HttpUtility.UrlEncode(value));

            var ub = new UriBuilder(uri);
            ub.Query = httpValueCollection.ToString();

            return ub.Uri;
        }

    }
}
