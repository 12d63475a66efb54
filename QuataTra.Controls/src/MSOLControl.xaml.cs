/*
 * Lets the user enter, verify and save the AzureAD/Office 365 admin account. Each time the control
 * becomes visible, Init fills login, password and domain from the first stored credential flagged
 * as Azure admin. Verify checks the login and fills the domain list, and picking a domain stores
 * it in AuthenticationServices.CurrentMSOLDomain. Authenticate validates the inputs, checks the
 * login, then creates or updates the stored admin credential, and raises RunService only when both
 * steps succeed. The wait cursor is shown while the remote calls run and is reset afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuataTra.Client.Database.Entities;
using System.ServiceProcess;
using QuataTra.Common;
using QuataTra.Client;
using QuataTra.Common.Client;
using System.Security;
using QuataTra.Common.Encryption;
using QuataTra.Client.Database.Controllers;

namespace QuataTra.Controls
{
    public partial class MSOLControl : UserControl
    {
        private bool IsCommandLine;

        public event EventHandler Back;
        /// <summary>
        /// Raised by Authenticate after both the login check and the credential save succeed.
        /// </summary>
        public event EventHandler RunService;

        public MSOLControl()
        {
            InitializeComponent();
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(Control_IsVisibleChanged);
        }

        void Control_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reloads the stored credential each time the control is shown, overwriting whatever
            // was typed before.
            if ((bool)e.NewValue)
            {
                this.Init();
            }
        }

        #region Public Properties

        public string Login
        {
            get { return TbxLogin.Text.Trim();}
            set { TbxLogin.Text = value; }
        }

        public SecureString Password
        {
            // Surrounding whitespace is trimmed from the typed password before it is converted.
            get { return Secure.GetSecureString(TbxPassword.Password.Trim()); }
            set { TbxPassword.Password = Secure.ReadSecureString(value); }
        }

        public string Domain
        {
            get { return cmbDomain.Text; }
            set { cmbDomain.Text = value; }
        }
        #endregion 

        #region Public Methods

        /// <summary>
        /// Returns true only when login and password are both non-empty and both the login check
        /// and the credential save succeed; a failure of either step logs one generic message.
        /// </summary>
        public bool Authenticate()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (String.IsNullOrEmpty(this.Login))
                {
                    ControllersFactory.Log.Save("Login is required.", MessageType.Error);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return false;
                }
                if (String.IsNullOrEmpty(Secure.ReadSecureString(this.Password)))
                {
                    ControllersFactory.Log.Save("Password is required.", MessageType.Error);
                    Mouse.OverrideCursor = Cursors.Arrow;
                    return false;
                }

                string errorMessage = null;
                // The && short-circuits, so the stored credential is created or updated only after
                // the login check passes; errorMessage from these calls is not shown here.
                if (CheckMSOLAdminLogin(ref errorMessage) && CreateOrUpdateMSOLAdminAccount(ref errorMessage))
                {
                    if (RunService != null)
                        RunService(this, new EventArgs());
                    return true;
                }
                ControllersFactory.Log.Save("A valid AzureAD/Office 365 admin account is required", MessageType.Error);
                return false;
            }
            finally
            {
                // Resets the cursor on every path, including exceptions from the calls above.
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }
        #endregion

        private void BtnAuthenticate_Click(object sender, RoutedEventArgs e)
        {
            // Authenticate raises RunService on success.
            this.Authenticate();
        }

        /// <summary>
        /// Raises Back.
        /// </summary>
        private void OnBack()
        {
            if (Back != null)
            {
                Back(this, new EventArgs());
            }
        }

        private void Init()
        {
            // A failure to load the credential is ignored, and the fields keep what they held.
            string errorMessage = null;
            GetMSOLAdminAccount(ref errorMessage);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            this.OnBack();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the whole window that hosts this control, not just the control.
            Window.GetWindow(this).Close();
        }

        #region

        /// <summary>
        /// Signs in only when the typed name or password differs from the values held by
        /// PelrevioUserMSOL; otherwise logonResult stays null and the login counts as valid. A null
        /// or empty logon result means success, and the current domain is then recorded as
        /// CurrentMSOLDomain.
        /// </summary>
        private bool CheckMSOLAdminLogin(ref string errorMessage)
        {
            Mouse.OverrideCursor = Cursors.Wait;

            string logonResult = null;
            if ((PelrevioUserMSOL.MSOLAdminUserName != Login) || (PelrevioUserMSOL.MSOLAdminUserPassword != Password))
            {
                var pelrevioUser = PelrevioUserFactory.GetPelrevioUser(Login, Password, Domain, true, true);
                pelrevioUser.GetLogonResult(ref logonResult); // call Service Call
            }
            Mouse.OverrideCursor = Cursors.Arrow;

            if (String.IsNullOrEmpty(logonResult))
            {
                ControllersFactory.Log.Save("AzureAD/Office 365 admin successfully authenticated", MessageType.Good);
                AuthenticationServices.CurrentMSOLDomain = Domain;
                return true;
            }
            else
            {
                ControllersFactory.Log.Save("Bad username or password", MessageType.Error);
            }
            return false;
        }

        /// <summary>
        /// Copies the first stored credential flagged as Azure admin into the fields; returns false
        /// when the API sign-in fails, no such credential exists, or any exception is raised.
        /// </summary>
        private bool GetMSOLAdminAccount(ref string errorMsg)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                APIProvider apiProvider = new APIProvider(null);
                if (apiProvider.Authenticate(ref errorMsg))
                {
                    APICredentialList credentialsList = apiProvider.GetListOfCredentials(true, APIKeyDatastore.Keys);
                    APICredential azureCreds = null;
                    if (credentialsList != null && credentialsList.Results != null && credentialsList.Results.Values != null && credentialsList.Results.Values.Count > 0)
                    {
                        azureCreds = credentialsList.Results.Values.FirstOrDefault(x => x.Is_Azure_Admin == true);
                    }

                    if (azureCreds != null)
                    {
                        Login = azureCreds.Username;
                        Password = Secure.GetSecureString(azureCreds.Password);
                        // The domain is not part of the credential, so it comes from the one last
                        // recorded in AuthenticationServices.
                        Domain = AuthenticationServices.CurrentMSOLDomain;
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// Saves the typed login and password as the Azure admin credential, reusing the stored one
        /// or building a new one if none exists. The save call runs only when something changed, so
        /// an unchanged credential returns true without a remote write.
        /// </summary>
        private bool CreateOrUpdateMSOLAdminAccount(ref string errorMsg)
        {
            APIProvider apiProvider = new APIProvider(null);
            if (apiProvider.Authenticate(ref errorMsg))
            {
                APICredentialList credentialsList = apiProvider.GetListOfCredentials(true, APIKeyDatastore.Keys);
                APICredential azureCreds = null;
                if (credentialsList != null && credentialsList.Results != null && credentialsList.Results.Values != null && credentialsList.Results.Values.Count > 0)
                {
                    azureCreds = credentialsList.Results.Values.FirstOrDefault(x => x.Is_Azure_Admin == true);
                }

                APICredentialReturn returnVal = null;

                bool isCredentialChanged = false; 

                if ( azureCreds == null )
                {
                    azureCreds = new APICredential();
                    azureCreds.Id = null;
                    azureCreds.Is_Azure_Admin = true;
                    azureCreds.Is_Azure = true;
                    azureCreds.Description = "AzureAD/Office365 Admin";
                    azureCreds.Credential_name = "AzureAD/Office365 Admin";
                    // A new credential takes its client id and token from the stored keys.
                    azureCreds.Client_id = APIKeyDatastore.ClientId;
                    azureCreds.AD = "Change Password";
                    azureCreds.Token = APIKeyDatastore.Keys.ClientToken;

                    // A newly built credential always needs saving.
                    isCredentialChanged = true; 
                }
                else
                {
                    // For example, a stored username equal to Login and a stored password equal to
                    // the typed one give false, so nothing is saved.
                    isCredentialChanged = (azureCreds.Username != Login) || (azureCreds.Password != Secure.ReadSecureString(Password) ); 
                }

                // Setting credential fields from UI inputs provided by user: 
                azureCreds.Username = Login;

                if ( isCredentialChanged )
                {                
                    // The password is passed separately as a SecureString together with the
                    // provider's encrypted passphrase; the Username set above travels on
                    // azureCreds.
                    returnVal = apiProvider.SavePassword_v1(azureCreds, Password, apiProvider.EncryptedPassphrase, ADSyncFlag.AzureAD);
                
                    if (returnVal.Status)
                    {
                        ControllersFactory.Log.Save("AzureAD/Office 365 admin successfully authenticated", MessageType.Good);
                        return true;
                    }
                }
                else
                    return true;
                
                // Reached only when the save ran and returned a false Status.
                ControllersFactory.Log.Save(returnVal.Error, MessageType.Error);
            }
            else
                ControllersFactory.Log.Save(errorMsg, MessageType.Error);
            return false;
        }
        #endregion

        /// <summary>
        /// Handles clicking Verify button. 
        /// </summary>
        private void btnVerify_Click(object sender, RoutedEventArgs e)
        {
            string errorMessage = null;

            // Clearing the text makes Domain read empty, so the check runs without a domain and,
            // on success, records an empty CurrentMSOLDomain until a domain is picked.
            cmbDomain.Text = "";
            if (CheckMSOLAdminLogin(ref errorMessage))
            {
                BindDomains();
            }
        }

        private void BindDomains()
        {
            string errorMessage = null;
            // The domains returned for the verified login become the list's items; errorMessage
            // from the call is not shown.
            var pelrevioUser = (PelrevioUserMSOL)PelrevioUserFactory.GetPelrevioUser(Login, Password, Domain, true, true);
            cmbDomain.ItemsSource = pelrevioUser.GetMSOLDomains(ref errorMessage);
        }

        private void cmbDomain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and the domain is then cleared too.
            AuthenticationServices.CurrentMSOLDomain = cmbDomain.SelectedItem?.ToString();
        }
    }
}
