/*
 * Lets the host build a secondary install command: the two generate buttons raise
 * GenerateInstallCommand carrying the machine name typed in TbxMachineName, Back raises
 * OpenAdminLogin, and Close shuts the containing window.
 */
using GarbeVio;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuataTra.Controls
{
    public partial class SecondaryInstallCommandControl : UserControl
    {
        /// <summary>
        /// Hooked event to pass up to the host
        /// </summary>
        public event EventHandler<GenerateInstallCommandsArgs> GenerateInstallCommand;
        public event EventHandler OpenAdminLogin;

        public SecondaryInstallCommandControl()
        {
            InitializeComponent();
        }

        private void GenerateCommand(SecondaryAgentInstaller.CopyCommandType copyType)
        {
            // Nothing is built or sent when no handler is subscribed.
            if(GenerateInstallCommand!=null)
            {
                var args = new GenerateInstallCommandsArgs();
                // The machine name is passed exactly as typed, with no trimming and no check for
                // empty text.
                args.Args.SecondaryID = TbxMachineName.Text;
                args.Args.CopyCommandType = copyType;
                GenerateInstallCommand(this, args);
            }
        }

        private void OpenPreviousPage()
        {
            if (OpenAdminLogin != null)
            {
                OpenAdminLogin(this, new EventArgs());
            }
        }

        #region Event Handlers

        private void BtnGenerateSecondaryCommmand_Click(object sender, RoutedEventArgs e)
        {
            // The Copy and Show buttons differ only in the copy type they send: Clipboard here, Modal
            // for Show.
            GenerateCommand(SecondaryAgentInstaller.CopyCommandType.Clipboard);
        }

        private void BtnGenerateSecondaryCommmandShow_Click(object sender, RoutedEventArgs e)
        {
            GenerateCommand(SecondaryAgentInstaller.CopyCommandType.Modal);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            OpenPreviousPage();
        }

        #endregion

        /// <summary>
        /// Event data for GenerateInstallCommand; handlers read the machine name and copy type from
        /// its Args field.
        /// </summary>
        public class GenerateInstallCommandsArgs : EventArgs
        {
            public SecondaryAgentInstaller.CommandLineArgs Args;
        }
    }
}
