/*
 * Runs one credential-check cycle for a given password integration type against the domain this
 * agent is joined to. Run calls RefreshCheckList to fetch credentials through the shared
 * APIProvider, then tests each item with a real logon and records a status flag on it. For items
 * in change-password mode, ProcessPasswordUpdates may instead set the directory password and push
 * it to network services and to the agent's own service logon. Run then calls
 * UpdateCredentialList, which sends all items back in batches of 100. The static GlobalCheckList,
 * ProcessingPasswords and previousCredentialList fields carry state between cycles and callers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Client.Database.Controllers;
using QuataTra.Client.Database.Entities;
using QuataTra.Common.Client;
using QuataTra.Common.Encryption;
using QuataTra.Client.v2;
using Constants = QuataTra.Common.Constants;

namespace GarbeVio
{
    public sealed class CredentialCheck
    {
        #region Fields
        /// <summary>
        /// Maximum records per UpdateCredentialList request; 250 checked items become three
        /// requests of 100, 100 and 50.
        /// </summary>
        const int CredentialListBatchSizeLimit=100;
        /// <summary>
        /// Windows usernames whose passwords are handled elsewhere. This class only reads it: Run
        /// and ProcessPasswordUpdates skip any user listed here. Contains on a ConcurrentBag is a
        /// linear scan.
        /// </summary>
        public static ConcurrentBag<string> ProcessingPasswords = new ConcurrentBag<string>();
        /// <summary>
        /// Latest fetched credentials from every integration type, keyed as the server returns
        /// them. RefreshCheckList drops one type's entries and re-adds that type's new results.
        /// </summary>
        public static ConcurrentDictionary<string, APICredential> GlobalCheckList = new ConcurrentDictionary<string, APICredential>();
        #endregion
        #region Private Properties

        private static Version appVersion;
        private static APIProvider apiProviderKeys;
        private static List<APIAuthorization> authList;

        #endregion

        #region Properties

        /// <summary>
        /// A missing key reads as false, but a present value that is not "true" or "false" makes
        /// bool.Parse throw FormatException. The setter writes through AppConfig.UpdateAppSetting.
        /// </summary>
        public static bool AgentMuted { get => bool.Parse(System.Configuration.ConfigurationManager.AppSettings["AgentMuted"] == null ? "false" : System.Configuration.ConfigurationManager.AppSettings["AgentMuted"].ToString()); set => AppConfig.UpdateAppSetting("AgentMuted", value.ToString()); }

        public static bool AgentOverridesBlinkSettings { get => bool.Parse(System.Configuration.ConfigurationManager.AppSettings["AgentOverridesBlinkSettings"] == null ? "false" : System.Configuration.ConfigurationManager.AppSettings["AgentOverridesBlinkSettings"].ToString()); set => AppConfig.UpdateAppSetting("AgentOverridesBlinkSettings", value.ToString()); }

        /// <summary>
        /// Unlike the neighbouring flags, a missing key here defaults to true.
        /// </summary>
        public static bool OneTimeUsePasswordResets { get => bool.Parse(System.Configuration.ConfigurationManager.AppSettings["OneTimeUsePasswordResets"] == null ? "true" : System.Configuration.ConfigurationManager.AppSettings["OneTimeUsePasswordResets"].ToString()); set => AppConfig.UpdateAppSetting("OneTimeUsePasswordResets", value.ToString()); }

        public static bool UseGroupPolicyPasswordExpire { get => bool.Parse(System.Configuration.ConfigurationManager.AppSettings["UseGroupPolicyPasswordExpire"] == null ? "false" : System.Configuration.ConfigurationManager.AppSettings["UseGroupPolicyPasswordExpire"].ToString()); set => AppConfig.UpdateAppSetting("UseGroupPolicyPasswordExpire", value.ToString()); }

        public static Version AppVersion
        {
            get
            {
                if (appVersion == null)
                {
                    // Computed once and cached. Falls back to this class's assembly when
                    // GetEntryAssembly returns null, as it can under unmanaged hosts. There is no
                    // lock, so a race only recomputes the same value.
                    appVersion = (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(CredentialCheck).Assembly).GetName().Version;
                }

                return appVersion;
            }
        }

        public static APIProvider DefaultAPIProviderKeys
        {
            get
            {
                if (apiProviderKeys == null)
                {
                    // Built on first access with a null argument, then reused by every API call in
                    // this class.
                    apiProviderKeys = new APIProvider(null);
                }

                return apiProviderKeys;
            }
        }

        public static void UpdateDataCenter(string newDatacenter)
        {
            APIKeyDatastore.Datacenter = newDatacenter;
        }

        public static List<APIAuthorization> AuthList { get => null; }

        #endregion

        #region Controller Methods

        /// <summary>
        /// The nested try blocks make sure no exception leaves Run. Item errors are logged per item
        /// and the loop moves on. Flags are still sent for the whole list after the loop.
        /// </summary>
        public static void Run(Constants.PasswordIntegration integrationType)
        {
            try
            {
                // Shared by ref with RefreshCheckList, GetLogonResult and UpdateCredentialList, so
                // each can overwrite it. The text logged after a failed update is whatever the
                // last writer left.
                string message=null;

                try
                {
                    Logger.Current.InfoFormat("Connected to server: {0} with Agent v{1}.", APIKeyDatastore.DomainName, AppVersion.ToString());
                    var checkList = RefreshCheckList(ref message,integrationType);

                    if (checkList == null)
                    {
                        // A null list means either the fetch failed or it had no Results. Only the
                        // first case puts a reason in message; otherwise it is still null here.
                        Logger.Current.InfoFormat("No passwords to process for {0} cycle. {1}", integrationType.ToString(), message);
                        return;
                    }

                    // The client name comes from the first item only.
                    if (checkList.Count > 0)
                        Logger.Current.Info(string.Format("Processing passwords for client: {0}...", checkList.Values.First().Client_name));

                    // Counts items in change-password mode ("2"). It is logged only for
                    // MIRROR_PELREVIO cycles; other cycles log the full count.
                    var passwordsToRepair = checkList.Values.Count(x => x.AD == ChangePassword);

                    if (integrationType == Constants.PasswordIntegration.MIRROR_PELREVIO)
                        Logger.Current.InfoFormat("Number of Passwords to update={0}", passwordsToRepair);
                    else
                        Logger.Current.InfoFormat("Number of Passwords to check={0}", checkList.Count);

                    // The domain controller is probed once per cycle, on the first item that
                    // passes the filters above. If that probe fails, every later item is flagged
                    // DOMAIN_CONTROLLER_UNREACHABLE without another probe.
                    var checkDomainController=true;
                    var isDCAlive = true;

                    foreach (var passwordItem in checkList.Values)
                    {
                        try
                        {
                            LogOnHelper.Clear();
                            // The stored plain password is wrapped in a SecureString for the user
                            // object.
                            IPelrevioUser ppUser = PelrevioUserFactory.GetPelrevioUser(passwordItem.Username, Secure.GetSecureString(passwordItem.Password), APIKeyDatastore.DomainName);
                            // On a machine that is not an AD member, only items whose domain names
                            // this machine are processed. Others are skipped and keep whatever
                            // flag they had.
                            if (!AuthenticationServices.IsADMember && !NetworkBrowser.IsThisMachineName(ppUser.Domain))
                                continue;

                            // Items with an empty password are skipped with no flag set.
                            if (string.IsNullOrEmpty(Secure.ReadSecureString(ppUser.Password)))
                            {
                                Logger.Current.InfoFormat("Cannot set user {0} password to null.", ppUser.WindowsUsername);
                                continue;
                            }

                            //Filter users synced from an older database that no longer exist on the server
                            var username = passwordItem.Username;
                            // The local copy is passed by ref, so passwordItem.Username is left
                            // untouched while the domain prefix is split off.
                            var domain = LogOnHelper.GetDomainFromUserName(ref username);

                            // On a domain member, items with a domain prefix that differs from the
                            // current domain are skipped. The comparison is case-insensitive,
                            // after sanitizing. Items with no prefix pass.
                            if (AuthenticationServices.IsADMember && !string.IsNullOrEmpty(domain) && string.Compare(AuthenticationServices.GetSanitizedDomainName(domain), AuthenticationServices.GetSanitizedDomainName(AuthenticationServices.CurrentDomain), true) != 0)
                                continue;

                            //Skip any password already being processed by AD Password Change Services
                            if (ProcessingPasswords.Contains(ppUser.WindowsUsername))
                            {
                                Logger.Current.InfoFormat("User {0} password is being processed by Active Directory.", ppUser.WindowsUsername);
                                continue;
                            }

                            if (checkDomainController)
                            {
                                Logger.Current.InfoFormat("Checking status of domain controller: {0}...", ppUser.Domain);
                                isDCAlive = ppUser.IsDCAlive;

                                if (isDCAlive)
                                    Logger.Current.InfoFormat("Domain controller status = GOOD.", ppUser.Domain);

                                checkDomainController = false;
                            }

                            // This applies to each remaining item once the single probe has
                            // failed.
                            if (!isDCAlive)
                            {
                                passwordItem.UpdateFlag = Constants.StatusFlag.DOMAIN_CONTROLLER_UNREACHABLE;
                                passwordItem.FlagNote = $"The domain controller {ppUser.Domain} is not reachable";
                                Logger.Current.InfoFormat("The domain controller {0} is not reachable", ppUser.Domain);
                                continue;
                            }

                            // The check time is stamped only on items that reach a live domain
                            // controller.
                            passwordItem.Date_ad_check = DateHelper.ToUnixTime(DateTime.Now).ToString();

                            // The agent's own logon account is unlocked before its logon is
                            // tested, using LockOrUnlockAccount(true).
                            if (ppUser.IsAgentLogonAccount && ppUser.IsUserLockedOrDisabled)
                            {
                                Logger.Current.InfoFormat("Agent account {0} was locked.  Unlocking...", ppUser.WindowsUsername);
                                ppUser.LockOrUnlockAccount(true);
                            }

                            var passwordExpire = ppUser.PasswordExpirationDate;

                            // Date_password_expires ends up as the earlier of the password and
                            // account expiry, or null when neither applies. For example, if the
                            // password expires in 30 days and the account in 10, the account date
                            // is kept.
                            if (ppUser.PasswordExpires && passwordExpire.HasValue)
                                passwordItem.Date_password_expires = passwordExpire.Value.ToString("yyyy-MM-dd HH:mm:ss");
                            else
                                passwordItem.Date_password_expires = null;

                            var accountExpire = ppUser.AccountExpirationDate;

                            if (accountExpire.HasValue)
                            {
                                // The string written above is parsed back with the current
                                // culture. The yyyy-MM-dd HH:mm:ss form is the one being compared.
                                if (passwordItem.Date_password_expires == null || (accountExpire < DateTime.Parse(passwordItem.Date_password_expires)))
                                    passwordItem.Date_password_expires = accountExpire.Value.ToString("yyyy-MM-dd HH:mm:ss");

                                // Expired accounts are flagged ACCOUNT_EXPIRED and are never
                                // logon-tested.
                                if (accountExpire < DateTime.Now)
                                {
                                    passwordItem.UpdateFlag = Constants.StatusFlag.ACCOUNT_EXPIRED;
                                    passwordItem.FlagNote = "Account expired on: " + accountExpire.Value.ToString("yyyy-MM-dd HH:mm:ss");
                                    continue;
                                }
                            }

                            // These users are not logon-tested, and no FlagNote is set.
                            if (ppUser.UserChangePasswordNextLogin)
                            {
                                Logger.Current.InfoFormat("User {0} password is set to reset on next login.  Skipping...", ppUser.WindowsUsername);
                                passwordItem.UpdateFlag = Constants.StatusFlag.USER_SHOULD_RESET_PASSWORD_NEXT_LOGIN;
                                continue;
                            }

                            // Performs an actual logon with the stored password. Its result picks
                            // the flag below.
                            var logonResult = ppUser.GetLogonResult(ref message);

                            //Report Password Mismatches
                            Logger.Current.InfoFormat("User {0} login to domain {1} was {2}. Status = {3}.", ppUser.WindowsUsername, ppUser.Domain, logonResult == LogonAttemptStatus.Success ? "successful" : "unsuccessful", logonResult.ToString("g"));

                            // The item's AD value picks the mode: "1" and "3" both only report
                            // mismatches, and "2" changes passwords. Any other value is logged but
                            // gets no flag.
                            if (passwordItem.AD == ReportPasswordMismatches || passwordItem.AD == MirrorADChanges)
                                ProcessPasswordMismatches(logonResult, ppUser, passwordItem);
                            //Update AD Passwords
                            else if (passwordItem.AD == ChangePassword)
                                ProcessPasswordUpdates(logonResult, ppUser, passwordItem);
                        }
                        catch (Exception exItem)
                        {
                            Logger.Current.ErrorFormat("An error occured during processing REPORT MISMATCH cycle. Error: {0}", exItem.ToString());
                        }
                        finally
                        {
                            // Runs for skipped items too, including those left by continue. The
                            // disposed items are the same objects later sent by
                            // UpdateCredentialList.
                            passwordItem.Dispose();
                        }
                    }
                    // Sends every item in checkList, including skipped ones, with whatever flags
                    // they now carry.
                    if (!UpdateCredentialList(checkList, ref message))
                        Logger.Current.ErrorFormat("Failed to update password flags. Error: {0}", message);
                }
                catch (Exception ex)
                {
                    Logger.Current.ErrorFormat("An error occured during processing REPORT MISMATCH cycle. Error: {0}", ex.ToString());
                    // Only failures caught at this level are also saved through the controller
                    // log.
                    ControllersFactory.Log.Save(ex.Message, MessageType.Error);
                }
            }
            catch (Exception e)
            {
                Logger.Current.ErrorFormat("An error occured during processing REPORT MISMATCH cycle. Error: {0}", e.ToString());
            }

            // This only logs the detected change; no restart is performed in this method.
            if (UpdaterHelper.LogonAccountUpdated)
            {
                Logger.Current.Info("An update to the service logon account was detected. The service will be restarted now...");
            }
        }

        /// <summary>
        /// Values of APICredential.AD that select the per-item mode in Run.
        /// </summary>
        private const string ReportPasswordMismatches = "1";
        private const string ChangePassword = "2";
        private const string MirrorADChanges = "3";
        /// <summary>
        /// The list from the last fetch, passed into the next GetListOfPasswords call. It is
        /// overwritten even with null, so after a failed fetch the next call receives null.
        /// </summary>
        private static APICredentialList previousCredentialList=null;

        /// <summary>
        /// Maps a logon result to a status flag. Only the missing-user case also sets a FlagNote.
        /// Any status not listed leaves the item's flag as it was.
        /// </summary>
        private static void ProcessPasswordMismatches(LogonAttemptStatus logonResult, IPelrevioUser ppUser, APICredential aPasswordItem)
        {
            switch (logonResult)
            {
                case LogonAttemptStatus.Success:
                    {
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.PASSWORD_MATCH;
                        break;
                    }
                case LogonAttemptStatus.UserNotExist:
                    {
                        Logger.Current.InfoFormat("Directory entry for user: {0} is missing.", ppUser.WindowsUsername);
                        //User's directory entry is missing
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.DIRECTORY_ENTRY_MISSING;
                        aPasswordItem.FlagNote = "Account missing on " + ppUser.Domain;
                        break;
                    }
                case LogonAttemptStatus.PasswordMismatch:
                    {
                        Logger.Current.InfoFormat("Directory entry for user: {0} is present, but the password is incorrect.", ppUser.WindowsUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.PASSWORD_MISMATCH;
                        break;
                    }
                case LogonAttemptStatus.GeneralFailure:
                    {
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.OTHER_ERROR;
                        break;
                    }
                case LogonAttemptStatus.AccountLocked:
                    {
                        Logger.Current.InfoFormat("Directory entry for user: {0} is present, but the user account locked.", ppUser.WindowsUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.USER_ACCOUNT_LOCKED;
                        break;
                    }
                case LogonAttemptStatus.AccountDisabled:
                    {
                        Logger.Current.InfoFormat("Directory entry for user: {0} is present, but the user account disabled.", ppUser.WindowsUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.USER_ACCOUNT_DISABLED;
                        break;
                    }
            }
        }

        /// <summary>
        /// Change-password mode. Success, locked and disabled results never trigger a password
        /// change: a successful logon means the stored password already works. Any other result
        /// either creates a missing user or sets the stored password on the account.
        /// </summary>
        public static void ProcessPasswordUpdates(LogonAttemptStatus logonResult, IPelrevioUser ppUser, APICredential aPasswordItem)
        {
            if (logonResult == LogonAttemptStatus.Success || logonResult == LogonAttemptStatus.AccountDisabled || logonResult == LogonAttemptStatus.AccountLocked)
            {
                // A successful logon with State_id "0" while AlwaysDisableUserAccounts is on
                // disables the account instead. If disabling fails, the flag is left unchanged.
                // Both paths return early.
                if (logonResult == LogonAttemptStatus.Success && aPasswordItem.State_id == "0" && AppConfig.AlwaysDisableUserAccounts)
                {
                    Logger.Current.InfoFormat("Attempting to disable user {0}", ppUser.WindowsUsername);

                    if (ppUser.LockOrUnlockAccount(false))
                    {
                        Logger.Current.InfoFormat("Successfully disabled account {0}", ppUser.WindowsUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.USER_ACCOUNT_DISABLED;
                    }
                    else
                    {
                        Logger.Current.InfoFormat("Failed to disable account {0}", ppUser.WindowsUsername);
                    }
                    return;
                }

                if (logonResult != LogonAttemptStatus.Success)
                {
                    if (logonResult == LogonAttemptStatus.AccountLocked)
                    {
                        Logger.Current.InfoFormat("Directory entry for user: {0} is present, but the user account locked.", ppUser.WindowsUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.USER_ACCOUNT_LOCKED;
                    }
                    else
                    {
                        if (logonResult == LogonAttemptStatus.AccountDisabled)
                        {
                            Logger.Current.InfoFormat("Directory entry for user: {0} is present, but the user account disabled.", ppUser.WindowsUsername);
                            aPasswordItem.UpdateFlag = Constants.StatusFlag.USER_ACCOUNT_DISABLED;
                        }
                        else
                        {
                            if (logonResult == LogonAttemptStatus.UserNotExist)
                                aPasswordItem.UpdateFlag = Constants.StatusFlag.MISSING_USER_AUTO_CREATE_ABORTED;
                            else
                                aPasswordItem.UpdateFlag = Constants.StatusFlag.CHANGE_FAILED;

                            Logger.Current.InfoFormat("Directory entry for user: {0} is {1}", ppUser.WindowsUsername, aPasswordItem.UpdateFlag == Constants.StatusFlag.MISSING_USER_AUTO_CREATE_ABORTED ? "null" : "not null");
                            aPasswordItem.FlagNote = "Account missing on " + ppUser.Domain;
                        }
                    }
                }
                else
                {
                    // The stored password already logs on, so no change is attempted.
                    aPasswordItem.UpdateFlag = Constants.StatusFlag.CREATE_USER_WITH_CURRENT_PASSWORD;
                }
            }
            else
            {
                if (logonResult == LogonAttemptStatus.UserNotExist)
                {
                    // When creation fails, the item gets OTHER_ERROR with the error text as its
                    // note. When it succeeds, no password-setting step follows in this method.
                    if (AppConfig.CreateMissingUsersWithPasswordUpdate)
                    {
                        Logger.Current.InfoFormat("User {0} does not exist.  Attempting to create...", ppUser.PelrevioUsername);
                        string message = null;

                        if (!ppUser.CreateUserAccount(ref message))
                        {
                            Logger.Current.ErrorFormat(message);
                            aPasswordItem.UpdateFlag = Constants.StatusFlag.OTHER_ERROR;
                            aPasswordItem.FlagNote = message;
                            return;
                        }
                        Logger.Current.ErrorFormat("Successfully created new user {0} on the domain {1}.", ppUser.PelrevioUsername, ppUser.Domain);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.CREATE_USER_WITH_CURRENT_PASSWORD;
                    }
                    else
                    {
                        Logger.Current.InfoFormat("CreateMissingUsersWithPasswordUpdate flag is set to false in config.  Aborting auto create user {0}.", ppUser.PelrevioUsername);
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.MISSING_USER_AUTO_CREATE_ABORTED;
                        aPasswordItem.FlagNote = "Account missing on " + ppUser.Domain;
                        return;
                    }
                }
                else
                {
                    Logger.Current.InfoFormat("Attempting to change password on user {0}...", ppUser.WindowsUsername);

                    //Verify Password exists
                    if (string.IsNullOrEmpty(Secure.ReadSecureString(ppUser.Password)))
                    {
                        Logger.Current.InfoFormat("Password is blank on user {0}. Aborting change.", ppUser.WindowsUsername);
                        return;
                    }

                    //Change password
                    string message=string.Empty;

                    //Skip any password already being processed by AD Password Change Services
                    if (ProcessingPasswords.Contains(ppUser.WindowsUsername))
                    {
                        Logger.Current.InfoFormat("User {0} password is being processed by Active Directory.", ppUser.WindowsUsername);
                        return;
                    }

                    // On failure the item gets CHANGE_FAILED and the returned message as its note.
                    // The logged code comes from LogOnHelper's last error.
                    if (!ppUser.SetCurrentPassword(ref message))
                    {
                        Logger.Current.ErrorFormat("Change password for user: {0} was UNSUCCESSFUL. Error code : {1} ", ppUser.WindowsUsername, LogOnHelper.LastErrorResult.ToString());
                        aPasswordItem.UpdateFlag = Constants.StatusFlag.CHANGE_FAILED;
                        aPasswordItem.FlagNote = message;
                        return;
                    }
                    else
                    {
                        Logger.Current.InfoFormat("Change password for user: {0} was successful.", ppUser.WindowsUsername);
                        // A successful change assigns no flag. It updates network service logons,
                        // saving their logs against this item, then the agent's own service logon
                        // if it is the same account, and optionally unlocks the account.
                        UpdateNetworkCredentials(ppUser.Domain, ppUser.WindowsUsername, ppUser.Password, aPasswordItem);
                        UpdateAgentLoginCredentials(ppUser.Domain, ppUser.WindowsUsername, ppUser.Password);

                        if (AppConfig.AlwaysUnlockAccounts)
                            ppUser.UnlockAccount(ref message);
                    }
                }
            }
        }
        #endregion

        #region API Communication Methods
        /// <summary>
        /// Reads AlwaysDisableUserAccounts straight from ConfigurationManager rather than
        /// AppConfig, and passes null instead of "1" as the first GetListOfPasswords argument when
        /// it is true.
        /// </summary>
        public static Dictionary<string, APICredential> RefreshCheckList(ref string message,Constants.PasswordIntegration integrationType)
        {
            APICredentialList credList=null;
            if (bool.Parse(System.Configuration.ConfigurationManager.AppSettings["AlwaysDisableUserAccounts"].ToString()))
                credList = DefaultAPIProviderKeys.GetListOfPasswords(null, true, previousCredentialList,integrationType);
            else
                credList = DefaultAPIProviderKeys.GetListOfPasswords("1", true, previousCredentialList,integrationType);

            if (credList==null)
            {
                message = string.Format("Unable to retrieve the {0} credentials from the server.", integrationType);
                ControllersFactory.Log.Save(message, MessageType.Error);
            }

            previousCredentialList = credList;

            // Removes only this integration type's entries, matching AD against the enum's numeric
            // value; a type with value 2 removes items whose AD is "2". ConcurrentDictionary
            // allows removal while it is being enumerated.
            foreach (var removeItem in CredentialCheck.GlobalCheckList.Where(x=>x.Value.AD==((int)integrationType).ToString()))
            {
                APICredential value;
                CredentialCheck.GlobalCheckList.TryRemove(removeItem.Key, out value);
            }


            // After a failed fetch, this type's entries have already been removed above, so
            // GlobalCheckList holds none for it.
            if (credList!=null && credList.Results !=null)
            {
                SyncGlobalCheckList(credList.Results);
                return credList.Results;
            }

            return null;
        }

        /// <summary>
        /// Each key is overwritten by a remove followed by an add. The pair is not atomic, so a
        /// concurrent reader may briefly find the key absent.
        /// </summary>
        private static void SyncGlobalCheckList(Dictionary<string, APICredential> checklist)
        {
            foreach(var item in checklist)
            {
                APICredential value;
                GlobalCheckList.TryRemove(item.Key, out value);
                GlobalCheckList.TryAdd(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Returns true when there is nothing to send. Otherwise the result is the AND of all batch
        /// results. A failed batch does not stop later ones, and errorMsg keeps what the last call
        /// wrote.
        /// </summary>
        private static bool UpdateCredentialList(Dictionary<string, APICredential> checklist, ref string errorMsg)
        {
            try
            {
                if (checklist != null && checklist.Count > 0 && DefaultAPIProviderKeys!=null)
                {
                    Logger.Current.InfoFormat("Updating Pelrevio credentials for client: {0}...", checklist.First().Value.Client_name);
                    try
                    {
                        // Batch is lazy, so batches.Count() in the log line re-runs the grouping
                        // on each pass.
                        var batches=checklist.Batch(CredentialListBatchSizeLimit);
                        int inx=1;
                        bool res=true;
                        foreach (var batch in batches)
                        {
                            var tempRes = DefaultAPIProviderKeys.UpdateCredentialList(batch.ToDictionary(x=>x.Key, x=>x.Value),ref errorMsg);
                            // With 250 items this logs batch 1 of 3 with 100 records, and ends
                            // with batch 3 of 3 with 50.
                            Logger.Current.InfoFormat("Sent credential batch {0} of {1}. Records={2}, Success={3}", inx, batches.Count(), batch.Count(), tempRes);
                            inx++;
                            res &= tempRes;
                        }
                        Logger.Current.InfoFormat("Finished updating Pelrevio credentials for client: {0}.", checklist.First().Value.Client_name);
                        return res;
                    }
                    catch (Exception exAPI)
                    {
                        errorMsg = exAPI.Message;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Current.Error(e.ToString());
                return false;
            }
        }
        #endregion

        #region Misc
        /// <summary>
        /// Sends each service log in its own call, tied to the given credential.
        /// </summary>
        internal static void SaveLogs(APICredential apiPassword, ConcurrentBag<APILogDetail> logs)
        {
            foreach (var serviceLog in logs)
            {
                DefaultAPIProviderKeys.SaveLogs(apiPassword, serviceLog);
            }
        }

        /// <summary>
        /// Passes the returned Credential only when the save succeeded. Otherwise the cast null
        /// selects the APICredential overload, which then saves no logs.
        /// </summary>
        internal static void UpdateNetworkCredentials(string domain, string userName, SecureString password, APIV2PasswordSaveReturn aPasswordItemReturn)
        {
            if (aPasswordItemReturn != null && aPasswordItemReturn.Success && aPasswordItemReturn.Credential != null)
                UpdateNetworkCredentials(domain, userName, password, aPasswordItemReturn.Credential);
            else
                UpdateNetworkCredentials(domain, userName, password, (APICredential)null);
        }
        
        /// <summary>
        /// This overload updates the services but saves no service logs for the item.
        /// </summary>
        internal static void UpdateNetworkCredentials(string domain, string userName, SecureString password, QuataTra.Client.v2.APIPassword aPasswordItem)
        {
            if (AppConfig.SyncNetworkServiceLogons)
            {
                ServicesCheck pSvcCheck = new ServicesCheck();
                pSvcCheck.UpdateNetworkServices(domain, userName, password);
            }
            else
                Logger.Current.InfoFormat("Aborting network search for services and scheduled tasks running under {0}. Enable the 'SyncNetworkServiceLogons' agent setting to perform this operation.", userName);
        }
        /// <summary>
        /// Service logs are saved only when an item is given. Nothing is saved when the setting is
        /// off.
        /// </summary>
        internal static void UpdateNetworkCredentials(string domain, string userName, SecureString password, APICredential aPasswordItem)
        {
            if (AppConfig.SyncNetworkServiceLogons)
            {
                ServicesCheck pSvcCheck = new ServicesCheck();
                pSvcCheck.UpdateNetworkServices(domain, userName, password);
                ConcurrentBag<APILogDetail> serviceLogs = pSvcCheck.ServiceUpdateLogs;
                if (aPasswordItem != null)
                {
                    SaveLogs(aPasswordItem, serviceLogs);
                }
            }
            else
                Logger.Current.InfoFormat("Aborting network search for services and scheduled tasks running under {0}. Enable the 'SyncNetworkServiceLogons' agent setting to perform this operation.", userName);
        }

        /// <summary>
        /// Acts only when userName is the account this agent service runs under.
        /// </summary>
        internal static void UpdateAgentLoginCredentials(string domain, string userName, SecureString password)
        {
            //Update agent logon account
            if (UpdaterHelper.IsAgentLogonAccount(userName))
            {
                Logger.Current.InfoFormat("Agent Logon changed detected {0}.  Agent service password will be updated.", userName);
                UpdaterHelper.UpdateLogonAccount(userName, password, domain);
            }
        }
        #endregion

    }

    public static class EnumerableExtensions {
        /// <summary>
        /// Groups items by index divided by maxItems. Five items with maxItems 2 give indexes
        /// 0,1,2,3,4, then keys 0,0,1,1,2, so the batches are [a,b], [c,d], [e]. A maxItems of 0
        /// throws DivideByZeroException once enumerated.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int maxItems)
        {
            return items.Select((item, inx) => new {item, inx})
                        .GroupBy(x => x.inx / maxItems)
                        .Select(g => g.Select(x => x.item));
        }
    }
    /// <summary>
    /// Appends timestamped lines to a file named fileName.log under the application's Logs folder.
    /// </summary>
    public class FileLogger
    {
        private string FilePath;

        public FileLogger(string fileName)
        {
            // The Logs folder must already exist, or File.Create throws
            // DirectoryNotFoundException.
            FilePath = AppDomain.CurrentDomain.BaseDirectory + "Logs\\" + fileName + ".log";
            if (!System.IO.File.Exists(FilePath))
                System.IO.File.Create(FilePath).Dispose();
        }
        public void Info(string message)
        {
            // The timestamp uses the current culture's default date format.
            var localDate = DateTime.Now.ToLocalTime().ToString();
            // Each call opens, appends to and closes the file, with no locking between threads.
            System.IO.File.AppendAllText(FilePath,$"{localDate} - {message}{Environment.NewLine}");
        }
    }
}
