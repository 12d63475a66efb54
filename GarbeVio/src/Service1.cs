/*
 * Windows service shell that gets an IAgentService from AgentServiceFactory when it is
 * constructed. For start, stop and custom commands, ServiceBase handles the event first and the
 * call is then forwarded to that agent.
 */
using System.ServiceProcess;

namespace GarbeVio
{
    public class Service1 : ServiceBase
    {
        private IAgentService agentService;
        private System.ComponentModel.IContainer components;

        public Service1()
        {
            this.InitializeComponent();

            this.agentService = AgentServiceFactory.GetInstance();
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            this.agentService.OnStart(args);
        }

        protected override void OnStop()
        {
            base.OnStop();
            this.agentService.OnStop();
        }

        protected override void OnCustomCommand(int command)
        {
            base.OnCustomCommand(command);
            this.agentService.OnCustomCommand(command);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
