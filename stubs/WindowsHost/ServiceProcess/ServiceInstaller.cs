// Stand-in for the installer types of System.ServiceProcess (the settings that installutil hands to
// the Windows service control manager). Here a service is registered by a file in the services map
// (stubs/start-host.sh writes them), so these only carry the settings the installer classes set.
using System.Configuration.Install;

namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public enum ServiceAccount
    {
        LocalSystem = 2
    }

    public class ServiceProcessInstaller : Installer
    {
        public ServiceAccount Account { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ServiceInstaller : Installer
    {
        public string ServiceName { get; set; }
        public string Description { get; set; }
        public ServiceStartMode StartType { get; set; }
    }
}
