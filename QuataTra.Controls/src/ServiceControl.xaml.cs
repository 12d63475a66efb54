/*
 * A WPF control that gives the agent's two Windows services (the main service and its updater) a
 * service account and starts them, in one of three modes. In the interactive primary mode, the
 * user enters a login, password and domain. Authenticate then checks the account and may create
 * it, sets it on both services, makes sure it has the logon-as-a-service right, starts the
 * services, and saves the account to the vault. In the unattended mode, the constructor fills the
 * same fields from command-line arguments, clicks the button in code and shuts the application
 * down. In secondary mode (ServiceSettings.IsPrimaryAgent false), the credential inputs are hidden
 * and the services are only set to automatic start and started. The public fields ApiKeys,
 * ClientId, ClientName, Datacenter and SharedKey are shared state that Authenticate and
 * SavePelrevioServiceAccount read, so they must be filled before those run.
 */
using InterAgent.NetworkService;
using QuataTra.Common;
using QuataTra.Client.Database.Controllers;
using QuataTra.Common.Encryption;
using QuataTra.Client.Database.Entities;
using QuataTra.Client;
using QuataTra.Common.Client;
using QuataTra.Client.v2;
using QuataTra.Services.Base;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace QuataTra.Controls
{
    /// <summary>
    /// Interaction logic for ServiceControl.xaml
    /// </summary>
    public partial class ServiceControl
    {
        /// <summary>
        /// Set to true only by ProcessCMDLineInstall. While it is true, confirmation prompts are
        /// skipped: account creation and the logon-as-a-service grant go ahead without asking, and
        /// the warning boxes about group names and slow permission updates are not shown.
        /// </summary>
        private bool IsCommandLine = false;
        /// <summary>
        /// Copied from APIKeyDatastore after key authorization. It is the last of the key-related
        /// values in the main service's start argument list.
        /// </summary>
        public string Datacenter;
        /// <summary>
        /// Used as the first main service argument and as Client_id on a newly built vault
        /// credential.
        /// </summary>
        public long ClientId;
        public string ClientName;
        /// <summary>
        /// Result of AuthorizeKeys on the command-line path. The primary branch of Authenticate and
        /// SavePelrevioServiceAccount both read its members, so it must be set before either runs.
        /// </summary>
        public APIKeys ApiKeys;
        /// <summary>
        /// When non-null, the main service starts with this value as its only argument instead of
        /// the full key list, in both Authenticate and StartSecondaryAgentServices.
        /// </summary>
        public string SharedKey;

        /// <summary>
        /// Raised by the Back button through OnStartService.
        /// </summary>
        public event EventHandler StartService;
        /// <summary>
        /// Raised through OnOpenInstallControl once the secondary-command checks in
        /// BtnGenerateSecondaryCommmand_Click all pass.
        /// </summary>
        public event EventHandler SecondaryInstall;
        /// <summary>
        /// SavePelrevioServiceAccount compares the save result's Code against this value.
        /// </summary>
        const int NoUpdateOnIdenticalCredentialErrorCode = 69;
        /// <summary>
        /// Init runs right after InitializeComponent, so in secondary mode the credential inputs
        /// are hidden before anything else reads or fills them.
        /// </summary>
        public ServiceControl()
        {
            InitializeComponent();
            Init();
            // Element 0 is the program path, so a length of 3 or more means at least two real
            // arguments were given, and that selects the unattended install.
            string[] clArgs = Environment.GetCommandLineArgs();
            // The domain box can be edited only on a machine joined to a domain; otherwise it
            // keeps the default filled in below.
            TbxDomain.IsEnabled = AuthenticationServices.IsADMember;
            //User does not want to remove permission
            cbxRemovePermissionCheck.Visibility = Visibility.Hidden;
            if (clArgs.Length >= 3)
            {
                this.ProcessCMDLineInstall();
                // Raising Click runs BtnAuthenticate_Click and so Authenticate synchronously, and
                // its result is discarded. Shutdown is requested whether or not the install
                // worked.
                BtnAuthenticate.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Application.Current.Shutdown();
            }
            // Domain default: a joined machine gets its computer domain name upper-cased, so
            // "corp.local" becomes "CORP.LOCAL", and a standalone machine gets its machine name
            // for local accounts.
            if (string.IsNullOrEmpty(TbxDomain.Text))
            {
                if (AuthenticationServices.IsADMember)
                {
                    TbxDomain.Text = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name.ToUpper();
                }
                else
                {
                    TbxDomain.Text = Environment.MachineName;
                }
            }
        }

        /// <summary>
        /// Reads the install arguments in this order: API keys, key authorization, copying the
        /// datastore values into the fields, domain, then either the secondary-agent settings or
        /// the domain user's login and password.
        /// </summary>
        private void ProcessCMDLineInstall()
        {
            //command line install
            IsCommandLine = true;
            string errorMsg = null;
            // The returned string is either the decoded Base64 argument or the raw argument, and
            // the replacement below works on either form.
            string authorizeKey = GetAPIKeysFromArgs();
            // Quotation marks arrive encoded as a placeholder token so they survive command-line
            // quoting. Both the org key and the key string are restored before use.
            string orgKey = CmdArgs.GetArgument(CmdArgs.ArgKey.ORGKEY).Replace("~QuotationMarkReplacement~", "\"");
            authorizeKey = authorizeKey.Replace("~QuotationMarkReplacement~", "\"");

            APIProvider api = new APIProvider(null);
            // On this path, APIKeyDatastore.FromString parses the key string and fills Keys and
            // ClientId, which are then passed to AuthorizeKeys.
            if (ServiceSettings.IsPrimaryAgent == false)
            {
                APIKeyDatastore.FromString(authorizeKey);
                this.ApiKeys = api.AuthorizeKeys(APIKeyDatastore.Keys.Key, APIKeyDatastore.Keys.Secret, orgKey, APIKeyDatastore.ClientId, ref errorMsg);
            }
            else
            {
                // Field order is key, secret, client id, datacenter. The split stops at the fourth
                // part, so a datacenter value that itself contains colons stays whole: with
                // "k:s:7:host:443" the Datacenter is "host:443".
                string[] decodedKeys = authorizeKey.Split(new[] { ':' }, 4);
                // The indexing needs all four parts: a string with fewer than four colon-separated
                // parts throws IndexOutOfRangeException, and a non-numeric third part makes
                // long.Parse throw FormatException.
                string secret = decodedKeys[1];
                string key = decodedKeys[0];
                ClientId = long.Parse(decodedKeys[2]);
                APIKeyDatastore.Datacenter = decodedKeys[3];

                this.ApiKeys = api.AuthorizeKeys(key, secret, orgKey, long.Parse(decodedKeys[2]), ref errorMsg);
            }

            // Both branches read these three fields back from APIKeyDatastore, so from here on the
            // datastore is the source of Datacenter, ClientId and ClientName.
            this.Datacenter = APIKeyDatastore.Datacenter;
            this.ClientId = APIKeyDatastore.ClientId;
            this.ClientName = APIKeyDatastore.ClientName;

            // An explicit DOMAIN argument replaces anything in the box. When it is empty, the same
            // default as in the constructor applies.
            TbxDomain.Text = CmdArgs.GetArgument(CmdArgs.ArgKey.DOMAIN);

            if (string.IsNullOrEmpty(TbxDomain.Text))
            {
                if (AuthenticationServices.IsADMember)
                {
                    TbxDomain.Text = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name.ToUpper();
                }
                else
                {
                    TbxDomain.Text = Environment.MachineName;
                }
            }

            string primaryServer = CmdArgs.GetArgument(CmdArgs.ArgKey.PRIMARYIP);
            string sharedKey = CmdArgs.GetArgument(CmdArgs.ArgKey.SHAREDKEY);
            // A primary address together with a shared key switches this install to secondary
            // mode. The return skips filling the login and password, so Authenticate later goes
            // straight to StartSecondaryAgentServices.
            if (!string.IsNullOrEmpty(primaryServer) && !string.IsNullOrEmpty(sharedKey))
            {
                ServiceSettings.IsPrimaryAgent = false;
                string name = CmdArgs.GetArgument(CmdArgs.ArgKey.SECONDARYID);
                string authID = CmdArgs.GetArgument(CmdArgs.ArgKey.AUTH_ID);
                this.SharedKey = CmdArgs.GetArgument(CmdArgs.ArgKey.SHAREDKEY);
                string baseUrl = CmdArgs.GetArgument(CmdArgs.ArgKey.PRIMARYIP);
                ServiceSettings.InstallSecondaryAgentConfig(name, authID, baseUrl);
                return;
                
            }
            
            // On the primary path the domain user's credentials go into the boxes, because Login,
            // Password and Domain read their values only from those controls.
            this.TbxLogin.Text = CmdArgs.GetArgument(CmdArgs.ArgKey.DOMAINUSER);
            this.TbxPassword.Password = CmdArgs.GetArgument(CmdArgs.ArgKey.DOMAINPASSWORD);
        }

        /// <summary>
        /// Tries Base64 first and decodes it as UTF-8. If decoding throws (text that is not Base64,
        /// or a null argument), the raw argument is returned. A raw value that happens to be valid
        /// Base64 is therefore always decoded.
        /// </summary>
        private string GetAPIKeysFromArgs()
        {
            string jsonKeys = null;
            try
            {
                jsonKeys = Encoding.UTF8.GetString(Convert.FromBase64String(CmdArgs.GetArgument(CmdArgs.ArgKey.APIKEYS)));

            }
            catch (Exception)
            {
                jsonKeys = CmdArgs.GetArgument(CmdArgs.ArgKey.APIKEYS);

            }
            return jsonKeys;
        }

        /// <summary>
        /// Trimmed on each read. CheckServiceLogin lower-cases it again before logging on.
        /// </summary>
        public string Login
        {
            get { return TbxLogin.Text.Trim(); }
        }

        /// <summary>
        /// Builds a new SecureString from the trimmed box text on every access, so leading or
        /// trailing spaces in a password are dropped.
        /// </summary>
        public SecureString Password
        {
            get { return Secure.GetSecureString(TbxPassword.Password.Trim()); }
        }

        public string Domain
        {
            get { return TbxDomain.Text.Trim(); }
        }
        /// <summary>
        /// Secondary-mode start: both services must first switch to automatic start, and only if
        /// both switches succeed are they started. Any failure or exception is logged and gives
        /// false.
        /// </summary>
        private bool StartSecondaryAgentServices()
        {
            try
            {
                bool primaryStart = ServiceHelper.ChangeStartMode("Pelrevio", System.ServiceProcess.ServiceStartMode.Automatic);
                bool updaterStart = ServiceHelper.ChangeStartMode("PelrevioUpdater", System.ServiceProcess.ServiceStartMode.Automatic);
                if (primaryStart && updaterStart)
                {
                    // With a shared key present, the main service receives it as its single start
                    // argument; otherwise it starts with no arguments.
                    bool primaryServiceStarted = (!string.IsNullOrEmpty(SharedKey) ? 
                        ServiceHelper.StartService("Pelrevio", new string[] { SharedKey }) : 
                        ServiceHelper.StartService("Pelrevio"));
                    
                    bool updaterServiceStarted = ServiceHelper.StartService("PelrevioUpdater");
                    if (primaryServiceStarted == false || updaterServiceStarted == false)
                    {
                        ControllersFactory.Log.Save("Unable to start the services", MessageType.Error);
                        Logger.Current.Warn("Unable able to Automatically start the Pelrevio Service and Updater Service. Please manually set start to Automatic and start the services.");
                        return false;
                    }
                }
                else
                {
                    ControllersFactory.Log.Save("Unable to start the services", MessageType.Error);
                    Logger.Current.Warn("Unable able to Automatically start the Pelrevio Service and Updater Service. Please manually set start to Automatic and start the services.");
                    return false;
                }
                ControllersFactory.Log.Save("Succesfully start services", MessageType.Good);
                Logger.Current.Info("Succesfully start services");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Current.Info("Failed to start secondary with error");
                Logger.Current.Info(ex);
                return false;
            }
        }
        /// <summary>
        /// Returns true only when both services were given the account, the account holds the
        /// logon-as-a-service right, and both services started. Every return after the cursor is
        /// set to Wait puts it back to Arrow first.
        /// </summary>
        public bool Authenticate()
        {
            // Secondary agents skip every credential check and only start the services.
            if (ServiceSettings.IsPrimaryAgent == false)
            {
                return StartSecondaryAgentServices();
            }
            Mouse.OverrideCursor = Cursors.Wait;
            if (!AreCredentialsEntered()) 
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                return false;
            }
            string errorMessage = null;
            // CheckServiceLogin fills the UserType flags from a logon attempt.
            // ProvisionNewServiceAccount may create the account and return a fresh set of flags.
            List<UserType> userType = this.CheckServiceLogin();
            userType = this.ProvisionNewServiceAccount(userType, ref errorMessage);
            // Any error text here has already been logged by ProvisionNewServiceAccount.
            if (!string.IsNullOrEmpty(errorMessage)) 
            {
                Mouse.OverrideCursor = Cursors.Arrow;
                return false;
            }

            // NotExist still present means the account was neither found nor created, or the
            // password was wrong.
            if (userType.Contains(UserType.NotExist))
            {
                string message = "Cannot start agent service.  Please confirm your user account information is accurate";
                Logger.Current.InfoFormat("Domain Login={0}, Domain={1}", Login, Domain);
                Logger.Current.Error(message);

                ControllersFactory.Log.Save(message, MessageType.Error);
                Mouse.OverrideCursor = Cursors.Arrow;
                return false;
            }

            // Only a flag list containing NotAdmin goes on to configure the services. Any other
            // list falls through to the final return false.
            if (userType.Contains(UserType.NotAdmin))
            {
                // A confirmed bypass checkbox adds both rights flags, so the two checks below pass
                // without real group membership.
                if (cbxRemovePermissionCheck.IsChecked.Value)
                {
                    userType.Add(UserType.DomainAdmin);
                    userType.Add(UserType.RemoteAndLocalAdmin);
                }
                if (userType.Contains(UserType.DomainAdmin))
                {
                    if (userType.Contains(UserType.RemoteAndLocalAdmin))
                    {
                        IPelrevioUser user = PelrevioUserFactory.GetPelrevioUser(Login, Password, Domain);

                        ControllersFactory.Log.Save("User account passed.  Starting services...", MessageType.Good);

                        // Credentials are set on both services before the logon right is checked.
                        // A false result here leads to that service being disabled further down.
                        bool isPelrevioApplied = user.ChangeServiceCredentials("Pelrevio");
                        bool isUpdaterApplied = user.ChangeServiceCredentials("PelrevioUpdater");
                        bool userHasLogonAsAService = user.CheckUserLogonAsAService();
                        if (!userHasLogonAsAService)
                        {
                            // Unattended runs grant the right without asking; interactive runs
                            // grant it only after a Yes.
                            if (IsCommandLine)
                            {
                                userHasLogonAsAService = user.GrantUserLogOnAsAServicePermission(ref errorMessage);
                                if (!string.IsNullOrEmpty(errorMessage))
                                {
                                    ControllersFactory.Log.Save(errorMessage, MessageType.Error);
                                }
                            }
                            else
                            {
                                if (System.Windows.MessageBox.Show("The service account does not have the required 'Logon as a Service' permission.  Add this permission now?",
                                    "Insufficient Rights", MessageBoxButton.YesNo, MessageBoxImage.Hand) == MessageBoxResult.Yes)
                                {
                                    userHasLogonAsAService = user.GrantUserLogOnAsAServicePermission(ref errorMessage);
                                    if (!string.IsNullOrEmpty(errorMessage))
                                    {
                                        ControllersFactory.Log.Save(errorMessage, MessageType.Error);
                                    }
                                }
                            }
                        }
                        // SharedKey picks the start arguments: non-null gives a single argument,
                        // otherwise the twelve key and token values in this fixed order.
                        // TokenExpires must have a value, since reading Value on an empty nullable
                        // throws InvalidOperationException.
                        if (isPelrevioApplied & userHasLogonAsAService)
                        {
                            if(SharedKey != null)
                            {
                                isPelrevioApplied = ServiceHelper.StartService("Pelrevio", new string[] { SharedKey });
                            }
                            else
                            {
                                List<string> argList = new List<string>() 
                            {
                                ClientId.ToString(), ClientName, ApiKeys.EncryptedPassphrase, ApiKeys.Key, ApiKeys.Secret, ApiKeys.Passphrase, Datacenter
                                ,Domain,ApiKeys.ClientToken,ApiKeys.AccessToken,ApiKeys.RefreshToken,ApiKeys.TokenExpires.Value.ToString() };

                                isPelrevioApplied = ServiceHelper.StartService("Pelrevio", argList.ToArray());
                            }
                            
                        }
                        else
                        {
                            // The main service is left disabled, not set to start, and the message
                            // says whether the missing logon right or the credentials were the
                            // cause.
                            isPelrevioApplied = ServiceHelper.ChangeStartMode("Pelrevio", ServiceStartMode.Disabled);
                            if (!userHasLogonAsAService)
                            {
                                string message = "Cannot start agent service.  Please confirm your account has \"Log on as a service\" rights on this server.";
                                Logger.Current.Error(message);
                                ControllersFactory.Log.Save(message, MessageType.Error);
                            }
                            else
                            {
                                string message = "Cannot start service {0} with current credentials.";
                                Logger.Current.Error(string.Format(message, "Pelrevio"));
                                ControllersFactory.Log.Save(string.Format(message, "Pelrevio"), MessageType.Error);
                            }
                            Mouse.OverrideCursor = Cursors.Arrow;
                            return false;
                        }
                        // By this point the main service may already be running, and an updater
                        // failure still makes Authenticate return false.
                        if (isUpdaterApplied & userHasLogonAsAService)
                        {
                            isUpdaterApplied = ServiceHelper.StartService("PelrevioUpdater");
                        }
                        else
                        {
                            isUpdaterApplied = ServiceHelper.ChangeStartMode("PelrevioUpdater", ServiceStartMode.Disabled);
                            if (!userHasLogonAsAService)
                            {
                                string message = $"Cannot start the updater service.  Please confirm your account has \"Log on as a service\" rights on this server.";
                                Logger.Current.Error(message);
                                ControllersFactory.Log.Save(message, MessageType.Error);
                            }
                            else
                            {
                                Logger.Current.Error(string.Format("Cannot start service {0} with current credentials.", "PelrevioUpdater"));
                            }
                            Mouse.OverrideCursor = Cursors.Arrow;
                            return false;
                        }

                        // Failing to save the account to the vault is only logged; the services
                        // are running, so the method still returns true.
                        if (isPelrevioApplied && isUpdaterApplied && userHasLogonAsAService)
                        {
                            if (!SavePelrevioServiceAccount(ref errorMessage)) 
                            {
                                Logger.Current.InfoFormat("Domain Login={0}, Domain={1}", Login, Domain);
                                Logger.Current.Error($"Unable to store Service Account on Pelrevio. Please add manually.");
                                Logger.Current.Error(errorMessage);
                            }

                            string message = "Pelrevio Windows Services were restarted successfully. You may close this window.";
                            Logger.Current.Info(message);
                            ControllersFactory.Log.Save(message, MessageType.Good);
                            Mouse.OverrideCursor = Cursors.Arrow;
                            return true;
                        }
                        // Reached when starting the main service or the updater returned false.
                        Logger.Current.Error($"Not all services settings were set.");

                        Mouse.OverrideCursor = Cursors.Arrow;
                    }
                    else
                    {
                        // Rights failures reveal the bypass checkbox, so the user can confirm it
                        // and try again.
                        Logger.Current.Error($"User needs to be added to the Administrators group.");
                        ControllersFactory.Log.Save("User needs to be added to the Administrators group.", MessageType.Error);
                        cbxRemovePermissionCheck.Visibility = Visibility.Visible;
                        Mouse.OverrideCursor = Cursors.Arrow;
                        return false;
                    }
                }
                else
                {
                    Logger.Current.Error("User requires domain admin rights.");
                    ControllersFactory.Log.Save("User requires domain admin rights.", MessageType.Error);
                    cbxRemovePermissionCheck.Visibility = Visibility.Visible;
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return false;
                }
            }
            Mouse.OverrideCursor = Cursors.Arrow;
            return false;
        }

        /// <summary>
        /// Both properties trim, so a login or password made only of spaces counts as missing. Each
        /// failure logs its own message.
        /// </summary>
        private bool AreCredentialsEntered()
        {
            if (string.IsNullOrEmpty(Login))
            {
                ControllersFactory.Log.Save("Login is required.", MessageType.Error);
                return false;
            }
            if (string.IsNullOrEmpty(Secure.ReadSecureString(Password)))
            {
                ControllersFactory.Log.Save("Password is required.", MessageType.Error);
                return false;
            }
            return true;
        }

        private void BtnAuthenticate_Click(object sender, RoutedEventArgs e)
        {
            this.Authenticate();
        }

        /// <summary>
        /// Secondary-command gate. It needs entered credentials, a running main service, the
        /// DomainAdmin flag, a successful logon and a granted logon-as-a-service right, and only
        /// then raises SecondaryInstall. Each failed step logs or shows why and stops.
        /// </summary>
        private void BtnGenerateSecondaryCommmand_Click(object sender, RoutedEventArgs e)
        {
            if (!AreCredentialsEntered())
            {
                return;
            }

            var serviceStatus = ServiceHelper.GetServiceStatus("Pelrevio");
            if (serviceStatus != ServiceControllerStatus.Running)
            {
                MessageBox.Show("The pelrevio service is not running. Press 'Save and Start Agent'.", "Service not started");
                return;
            }
            
            List<UserType> userType = CheckServiceLogin();
            if (!userType.Contains(UserType.DomainAdmin))
            {
                ControllersFactory.Log.Save("Unable to succesfully authenticate Windows Service Account", MessageType.Error);
                return;
            }
            // This logon uses the untrimmed box text for login and domain, while the user object
            // below uses the trimmed properties.
            if (LogOnHelper.LogOn(TbxLogin.Text, Password, TbxDomain.Text))
            {
                IPelrevioUser user = PelrevioUserFactory.GetPelrevioUser(Login, Password, Domain);
                string errorMessage = "";
                bool result = user.GrantUserLogOnAsAServicePermission(ref errorMessage);
                // Either returned error text or a false result counts as failure.
                if (string.IsNullOrEmpty(errorMessage) == false || result == false)
                {
                    ControllersFactory.Log.Save("Windows Service Account does not have Logon As Service permission", MessageType.Error);
                    return;
                }
                
                ControllersFactory.Log.Save("Successfully Authenticated", MessageType.Good);
                this.OnOpenInstallControl();
                return;
            }
            ControllersFactory.Log.Save("Unable to succesfully authenticate Windows Service Account", MessageType.Error);
        }

        /// <summary>
        /// Raises the event only when a handler is attached.
        /// </summary>
        private void OnOpenInstallControl()
        {
            if (SecondaryInstall != null)
            {
                SecondaryInstall(this, new EventArgs());
            }
        }
        private void OnStartService()
        {
            if (StartService != null)
            {
                StartService(this, new EventArgs());
            }
        }

        /// <summary>
        /// Secondary mode hides every credential input and the Back, random-password and
        /// secondary-command buttons, and relabels the main button. Primary mode leaves the layout
        /// as declared.
        /// </summary>
        private void Init()
        {
            if (ServiceSettings.IsPrimaryAgent == false)
            {
                LblLogin.Visibility = Visibility.Hidden;
                LblDomain.Visibility = Visibility.Hidden;
                LblInfo.Visibility = Visibility.Hidden;
                LblPassword.Visibility = Visibility.Hidden;
                TbxDomain.Visibility = Visibility.Hidden;
                TbxLogin.Visibility = Visibility.Hidden;
                TbxPassword.Visibility = Visibility.Hidden;
                BtnBack.Visibility = Visibility.Hidden;
                btnRandomPassword.Visibility = Visibility.Hidden;
                BtnGenerateSecondaryCommmand.Visibility = Visibility.Hidden;
                BtnAuthenticate.Content = "Start Secondary Agent";

               

            }
           
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            this.OnStartService();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes whichever window hosts this control.
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Returns a new flag list each call, filled by LogOnHelper through the ref argument. The
        /// overload with a domain is used only when the domain box is not empty, and the login is
        /// lower-cased first.
        /// </summary>
        private List<UserType> CheckServiceLogin()
        {
            List<UserType> userType = new List<UserType>();
            if (!string.IsNullOrEmpty(Domain))
            {
                LogOnHelper.LogOn(Login.ToLower(), Password, Domain, ref userType);
            }
            else
            {
                LogOnHelper.LogOn(Login.ToLower(), Password, ref userType);
            }
            return userType;
        }

        /// <summary>
        /// Acts only when the logon reported NotExist. If the account exists, the failure is taken
        /// to be the password. Otherwise the account is created, added to Domain Admins and local
        /// Admins, saved to the vault and granted the logon right, each step only after the
        /// previous one succeeds. Any step's error text is logged at the end.
        /// </summary>
        private List<UserType> ProvisionNewServiceAccount(List<UserType> userType, ref string errorMessage)
        {
            if (userType.Contains(UserType.NotExist))
            {
                if (!AuthenticationServices.UserExists(Domain, Login))
                {
                    if (IsCommandLine || System.Windows.MessageBox.Show("The service account does not exist.  Create this account now?", "Invalid user",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        // A 21-character name, for example, returns the flags unchanged with no
                        // error text, so Authenticate then stops at its NotExist check.
                        if (Login.Length > 20)
                        {
                            if (!IsCommandLine)
                            {
                                System.Windows.MessageBox.Show("The user name cannot be longer than 20 characters.", "Max length exceeded");
                            }
                            return userType;
                        }
                        // Interactive users can cancel when a group name is non-standard;
                        // unattended runs always go ahead.
                        if (AuthenticationServices.IsAdminGroupNameStandard() == false && !IsCommandLine)
                        {
                            if (System.Windows.MessageBox.Show("Creating a user in a non standard Admin group name will be a lengthy process (10+ mins). Continue?", "Warning",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                            {
                                return userType;
                            }
                        }
                        if (AuthenticationServices.IsDomainGroupNameStandard(Domain) == false && !IsCommandLine)
                        {
                            if (System.Windows.MessageBox.Show("Creating a user in a non standard Domain Admin group name will be a lengthy process (10+ mins). Continue?", "Warning",
                                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                            {
                                return userType;
                            }
                        }
                        ControllersFactory.Log.Save("Creating new domain user...", MessageType.Good);
                        if (AuthenticationServices.CreateUserAccount(Domain, Login, Password, ref errorMessage))
                        {
                            // Waits three seconds after creating the account before the group
                            // additions.
                            Thread.Sleep(3000);
                            ControllersFactory.Log.Save("Adding to Domain Admins...", MessageType.Good);
                            if (AuthenticationServices.AddUserToDomainAdmins(Login, Domain, ref errorMessage))
                            {
                                ControllersFactory.Log.Save("Adding to Local Admins...", MessageType.Good);
                                if (AuthenticationServices.AddUserToLocalAdmins(Login, Domain, ref errorMessage))
                                {
                                    ControllersFactory.Log.Save("Adding pelrevio user...", MessageType.Good);
                                    if (SavePelrevioServiceAccount(ref errorMessage))
                                    {
                                        ControllersFactory.Log.Save("Granting logon as a service...", MessageType.Good);
                                        if (ServiceHelper.GrantUserLogOnAsAServicePermission(Login, Domain, ref errorMessage))
                                        {
                                            // Re-checks up to seven times in total (the counter
                                            // runs from 0 to 5 inclusive), sleeping 5 s after each
                                            // check, about 30 s overall. The notice fires only when
                                            // the account is still not seen as a domain admin.
                                            int i = 0;
                                            userType = CheckServiceLogin();
                                            while (!userType.Contains(UserType.DomainAdmin) && i <= 5)
                                            {
                                                ControllersFactory.Log.Save("Verifying new account...", MessageType.Good);
                                                userType = CheckServiceLogin();
                                                Thread.Sleep(5000);
                                                i++;
                                            }
                                            // Unless the loop saw DomainAdmin, the returned list
                                            // has no DomainAdmin, so Authenticate stops at its
                                            // rights checks.
                                            if (!userType.Contains(UserType.DomainAdmin) && !IsCommandLine)
                                            {

                                                MessageBox.Show("The domain controller API has accepted the request.  While the user has been created, it may take a while to reflect the new permissions on this user.  Please try again in 10 mins.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            ControllersFactory.Log.Save(errorMessage, MessageType.Error);
                        }
                    }
                }
                else
                {
                    ControllersFactory.Log.Save("Incorrect password", MessageType.Error);
                }
            }
            return userType;
        }

        /// <summary>
        /// Stores the service account in the vault under the name "Domain Administrator". An empty
        /// ClientToken stops it early with false. An existing entry with the same user name
        /// (compared case-insensitively) and that name is reused as is; otherwise a new credential
        /// is built. Any save exception or an unsuccessful result returns false.
        /// </summary>
        private bool SavePelrevioServiceAccount(ref string errorMsg)
        {
            
            if (string.IsNullOrEmpty(ApiKeys.ClientToken))
            {
                // This logs the text passed in by the caller, because this method has not set any
                // message of its own at this point.
                ControllersFactory.Log.Save(errorMsg, MessageType.Error);
                return false;
            }

            APIProvider api = new APIProvider(null);
            
            APICredentialList listOfCredentials = api.GetListOfCredentials(true, ApiKeys);

                APICredential existingCredential = null;
            if (listOfCredentials != null && listOfCredentials.Results != null && listOfCredentials.Results.Values != null && listOfCredentials.Results.Values.Count > 0)
            {
                existingCredential = listOfCredentials.Results.Values.Where(x => x.Username.ToLower() == this.Login.ToLower() && x.Credential_name == "Domain Administrator").FirstOrDefault();
            }

                // A reused entry keeps all its stored fields; only new entries get the fixed
                // description, Credential_id 1, the client id and the token.
                APICredential cred = new APICredential();
                if (existingCredential != null)
                {
                    cred = existingCredential;
                }
                else
                {
                    cred.Username = Login;
                    cred.Description = "AD Agent Service";
                    cred.Credential_name = "Domain Administrator";
                    cred.Credential_id = 1;
                    cred.Client_id = ClientId;
                    cred.AD = "Change Password";
                    cred.Token = ApiKeys.ClientToken;
                }

            APIV2PasswordSaveReturn result = null;
            try
            {
                // The password is saved with the UpdateAD flag and the encrypted passphrase from
                // ApiKeys.
                result = api.SavePassword_v2(cred, Password, ApiKeys.EncryptedPassphrase, ADSyncFlag.UpdateAD, null, ApiKeys);
            }
            catch (Exception ex)
            {
                Logger.Current.Debug("Error saving service account to Pelrevio:" + ex.ToString());
                ControllersFactory.Log.Save("Failed to save service credential to Pelrevio.", MessageType.Error);
                return false;
            }
            finally 
            {
                listOfCredentials = null;
            }
            // The code 69 means the vault already holds an identical credential, and that is
            // treated as success. A null result would throw here.
            if (result.Success || result.Code == NoUpdateOnIdenticalCredentialErrorCode) 
                {
                    return true;
                }

            ControllersFactory.Log.Save(result.Message, MessageType.Error);
            return false;
        }


        private void btnRandomPassword_Click(object sender, RoutedEventArgs e)
        {
            // The new password's length comes from GetRandomInt between 15 and 30, and the
            // password replaces whatever is in the box.
            int r = AESEncryption.GetRandomInt(15, 30);
            TbxPassword.Password = AESEncryption.GenerateRandomPassword(r);
        }

        /// <summary>
        /// The Checked event fires only when the box becomes checked. Declining the warning
        /// unchecks it again, so Authenticate bypasses the rights checks only after the user
        /// confirms.
        /// </summary>
        private void cbxRemovePermissionCheck_Checked(object sender, RoutedEventArgs e)
        {
            if (cbxRemovePermissionCheck.IsChecked.Value)
            {
                if (MessageBox.Show("Warning, removing the permission validation may cause this agent to fail during certain operations.  Continue?",
                            "Remove Permission Check", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes)
                {
                    cbxRemovePermissionCheck.IsChecked = false;
                }
            }
        }
    }
}
