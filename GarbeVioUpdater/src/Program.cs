using System.ServiceProcess;

using GarbeVioUpdater;

namespace GarbeVioUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks until the service stops; the Service Control Manager must launch this
            // process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
