/*
 * A WPF control that checks an agent install key and passphrase against an API and tells the host
 * application the outcome. Clicking Authenticate runs Authenticate(true), which gets keys either
 * from APIKeyDatastore or from the key text box and reports each result as a bubbling routed event
 * plus a log entry. On success the control raises SetApiKeys with the keys, datacenter, client id
 * and client name, then sets Authenticated. Continue raises RunService only after that. ApiKeys,
 * ClientId and APIKeyDatastore.Datacenter are the state shared between these steps.
 */
using QuataTra.Client;
using QuataTra.Client.Database.Controllers;
using QuataTra.Client.Database.Entities;
using QuataTra.Common;
using QuataTra.Common.Client;
using QuataTra.Controls.Events;
using QuataTra.Controls.Properties;
using QuataTra.Services.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Printing;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Web.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuataTra.Controls
{
	/// <summary>
	/// Interaction logic for OrganizationAuthenticationControl.xaml
	/// </summary>
	public partial class OrganizationAuthenticationControl : UserControl
	{
		public static string DBFileName = "plug_add.db";

		#region Properties
		public string AppKey { get; set; }
		public APIProvider ApiProvider { get; set; }
		public APIKeys ApiKeys { get; set; }
		public long ClientId { get; set; }       
		public Version AppVersion { get; set; }
		#endregion

		#region Delegates
		public event EventHandler RunService;
		public event EventHandler StartService;
		public event EventHandler InitializationComplete;
		public event EventHandler ControlLoaded;
        public event EventHandler OnReset;

        /// <summary>
        /// Payload for SetApiKeys, built after a successful button-driven authentication from this
        /// control's ApiKeys and ClientId and from APIKeyDatastore's datacenter and client name at
        /// that moment.
        /// </summary>
        public class SetApiKeysCommandsArgs : EventArgs
        {
            public APIKeys ApiKeys;
            public string Datacenter;
            public long ClientId;
            public string ClientName;
        }
        public event EventHandler<SetApiKeysCommandsArgs> SetApiKeys;
		/// <summary>
		/// Registered with bubbling routing, so any ancestor element can handle authentication
		/// result messages without holding a reference to this control.
		/// </summary>
		public static readonly RoutedEvent OrganizationAuthenticationSaveResultEvent = EventManager.RegisterRoutedEvent("OrganizationAuthenticationSaveResult", RoutingStrategy.Bubble, typeof(MessageEventHandler), typeof(OrganizationAuthenticationControl));
		public event MessageEventHandler OrganizationAuthenticationSaveResult
		{
			// Subscriptions go through the routed-event system instead of a delegate field, so
			// handlers run when OnAuthenticationResult calls RaiseEvent.
			add { AddHandler(OrganizationAuthenticationSaveResultEvent, value); }
			remove { RemoveHandler(OrganizationAuthenticationSaveResultEvent, value); }
		}
		#endregion

		#region Initialization
		private bool ServerOverride;
		private List<APIDatacenterDetail> serverList;
		private bool Initializing;
		#endregion

		#region Dependency Properties
		/// <summary>
		/// Both properties default to false, and IsOrg must be true or SaveAuthentication throws.
		/// </summary>
		public static readonly DependencyProperty IsOrgProperty = DependencyProperty.Register("IsOrg", typeof(bool), typeof(OrganizationAuthenticationControl), new PropertyMetadata(false));
		public static readonly DependencyProperty IsExtractorProperty = DependencyProperty.Register("IsExtractor", typeof(bool), typeof(OrganizationAuthenticationControl), new PropertyMetadata(false));
		#endregion
		public bool IsOrg
		{
			get { return (bool)GetValue(IsOrgProperty); }
			set { SetValue(IsOrgProperty, value); }
		}
		public bool IsExtractor
		{
			get { return (bool)GetValue(IsExtractorProperty); }
			set { SetValue(IsExtractorProperty, value); }
		}

		public OrganizationAuthenticationControl()
		{
			InitializeComponent();
			// Every instance starts with a provider built from a null argument and with
			// Authenticated false.
			ApiProvider = new APIProvider(null);

			Authenticated = false;
        }


		private string clientPassword;
		public string ClientPassword
		{
			get { return clientPassword; }
			set { clientPassword = value; }
		}
		public bool FullAccess
		{
			// True exactly when ClientPassword is null or empty. The setter discards whatever is
			// assigned.
			get { return string.IsNullOrEmpty(this.ClientPassword); }
			set { }
		}

		public string ClientPassphrase
		{
            // Trimmed here, while Authenticate reads TbxPassphrase.Password untrimmed.
            get { return  TbxPassphrase.Password.Trim(); }
		}

		private string newKey;
		public string NewKey
		{
			get { return newKey; }
			set { newKey = value; }
		}
		public string Secret
		{
			get;
			set;
		}

		/// <summary>
		/// Stores whether we've logged in successfully or not.
		/// </summary>
		public bool Authenticated { get; private set; }

		/// <summary>
		/// Perform a server Authentication.  
		/// </summary>
		/// <returns>
		/// Returns true if successful.
		/// </returns>
		public bool Authenticate(bool proceedToService)
		{
			try
			{
				string errorMsg = string.Empty;
				string passphrase = TbxPassphrase.Password;

				// Any argument beyond the executable path makes the stored keys win over the text
				// box. For example, a launch with one argument gives a count of 2.
				if (Environment.GetCommandLineArgs().Count() > 1)
				{ 
                    ClientId = APIKeyDatastore.ClientId;
                    // The stored client id is used both for ClientId and as the id passed to
                    // authorization.
                    this.ApiKeys = this.ApiProvider.AuthorizeKeys(APIKeyDatastore.Keys.Key, 
                        APIKeyDatastore.Keys.Secret, passphrase, APIKeyDatastore.ClientId, ref errorMsg);
				}
                else if (TbxAgentKey.Text.Contains(':'))
                {
                    // Expected form is key:secret:clientId:datacenter. For "k:s:42:dc:8443", key
                    // is "k", secret is "s", ClientId is 42 and Datacenter becomes "dc:8443": the
                    // split stops at the fourth part, so the datacenter keeps all its colons.
                    // Fewer than four parts, or a non-numeric client id, throws and is reported
                    // through the catch block.
                    string[] splitKeys = TbxAgentKey.Text.Split(new[] { ':' }, 4);
                    var secret = splitKeys[1];
                    var key = splitKeys[0];
                    ClientId = long.Parse(splitKeys[2]);

                    // The datacenter is written to the shared datastore before authorization, so
                    // it stays changed even if authorization then fails.
                    APIKeyDatastore.Datacenter = splitKeys[3];

                    this.ApiKeys = this.ApiProvider.AuthorizeKeys(key, secret, passphrase, long.Parse(splitKeys[2]), ref errorMsg);
                }
                else
                {
                    // Reached when the text contains no colon, which includes an empty box.
                    errorMsg = "Agent Install Key is not not correct.";
                    OnAuthenticationResult(errorMsg);
                    Logger.Current.ErrorFormat(errorMsg);
                    ControllersFactory.Log.Save(errorMsg, MessageType.Error);
                    return false;
                }

                // A null result counts as failure. The message reported is whatever the provider
                // left in errorMsg, or the empty string if it wrote nothing.
                if (this.ApiKeys == null)
				{
                    OnAuthenticationResult(errorMsg);
                    ControllersFactory.Log.Save(errorMsg, MessageType.Error);
                    return false;
                }

                // Success is reported through the same routed event and logged as Good, and the
                // method returns true after the try block.
                errorMsg = "Successfully authenticated.";
                OnAuthenticationResult(errorMsg);
                ControllersFactory.Log.Save(errorMsg, MessageType.Good);
            }
            catch (Exception ex)
			{
                // Parse errors and index errors from a short key arrive here too, and their
                // exception message is reported and logged in place of a custom one.
                OnAuthenticationResult(ex.Message);
                Logger.Current.ErrorFormat(ex.Message);
                ControllersFactory.Log.Save(ex.Message, MessageType.Error);
                return false;
			}

            return true;
		}

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
        }
        /// <summary>
        /// Raises the bubbling save-result event with this control as the source.
        /// </summary>
        protected void OnAuthenticationResult(string message)
		{
			MessageEventArgs args = new MessageEventArgs(OrganizationAuthenticationSaveResultEvent, this, message);
			this.RaiseEvent(args);
		}

		/// <summary>
		/// Throws when IsOrg is false.
		/// </summary>
		public APIKeys SaveAuthentication()
		{
			if (IsOrg == false)
			{
				throw new Exception("Client not selected.");
			}

			return null;
		}

		#region Methods
		private bool RefreshProvider()
		{
			if (this.ApiProvider == null)
				return true;

			return false;
		}

		private bool Authenticate(ref string errorMsg)
		{ 
			bool result = false;

			ControllersFactory.Log.Save(errorMsg, MessageType.Error);

			return result;
		}
		#endregion

		#region Events
		private void BtnAuthenticate_Click(object sender, RoutedEventArgs e)
		{
			// Cleared first so that a failed attempt leaves Continue unable to raise RunService.
			this.Authenticated = false;
			if (Authenticate(true))
			{
                var eventArgs = new SetApiKeysCommandsArgs()
                {
                    ApiKeys = this.ApiKeys,
                    Datacenter = APIKeyDatastore.Datacenter,
                    ClientId = ClientId,
                    ClientName = APIKeyDatastore.ClientName
                };

                // The client label is updated only when a SetApiKeys handler is attached, but
                // Authenticated becomes true either way.
                if (SetApiKeys != null)
                { 
                    LblClientName.Content = eventArgs.ClientName;

                    SetApiKeys(this, eventArgs);
                }

                this.Authenticated = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closes the whole hosting window, not just this control.
            var window = Window.GetWindow(this);

            window.Close();
        }

        #endregion
        #region Service
        /// <summary>
        /// True only when both named services report Running. Any other status, such as
        /// StartPending or Stopped, gives false.
        /// </summary>
        public bool CheckServices()
        {
            ServiceControllerStatus status = ServiceHelper.GetServiceStatus("Pelrevio");
            ServiceControllerStatus update = ServiceHelper.GetServiceStatus("PelrevioUpdater");

            if (status == ServiceControllerStatus.Running && 
                update == ServiceControllerStatus.Running)
            {
                return true;
            }

            return false;
        }
        #endregion Service

        /// <summary>
        /// Collapses Authenticate and Close, which leaves Continue and the input boxes visible.
        /// </summary>
        public void HideButtons()
		{
			BtnAuthenticate.Visibility = Visibility.Collapsed;
			BtnClose.Visibility = Visibility.Collapsed;
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
            // Handlers receive null in place of EventArgs.
            ControlLoaded?.Invoke(this, null);
        }

        private void cbxClients_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a successful authentication has set Authenticated.
            if (Authenticated)
            { 
                RunService?.Invoke(this, new EventArgs());
            }
        }
    }
}
