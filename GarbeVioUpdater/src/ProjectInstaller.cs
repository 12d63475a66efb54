/*
 * Installer found through RunInstaller that registers the PelrevioUpdater service to run as
 * LocalSystem, with its start type set to Disabled.
 */
using System.Configuration.Install;
using System.ServiceProcess;


namespace GarbeVioUpdater
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void serviceProcessInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {

        }
    }
}
