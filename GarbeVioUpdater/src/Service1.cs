/*
 * Windows service host that forwards start, stop and custom commands to one UpdaterService
 * instance. The field initializer creates that instance, and its constructor initializes the
 * logger, before the Service1 constructor body runs. Errors from a custom command are logged at
 * Info level and not rethrown.
 */
using QuataTra.Common;
using QuataTra.Migration;
using QuataTra.Services.Base;
using System;
using System.ServiceProcess;

namespace GarbeVioUpdater
{
    public partial class Service1 : ServiceBase
    {
        public Service1()
        {
            QuataTra.Common.Logger.Init();
            InitializeComponent();
        }
        UpdaterService updaterService = new UpdaterService();



        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            updaterService.OnStart(args);
            
            
        }

        protected override void OnStop()
        {
            base.OnStop();
            updaterService.OnStop();

        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            try
            {
                updaterService.OnCustomCommand(command);                
            }
            catch(Exception ex)
            {
                QuataTra.Common.Logger.Current.Info("Error OnCustomCommand " + ex);
            }
        }
    }
}
