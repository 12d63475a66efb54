/*
 * Starts the agent in one of two ways: from an interactive session it runs as a console program,
 * and otherwise it runs under the service control manager through Service1, which passes lifecycle
 * calls to an agent from AgentServiceFactory.
 */
using System;
using System.Management;
using System.ServiceProcess;

namespace GarbeVio
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                var agentService = AgentServiceFactory.GetInstance();
                agentService.RunAsConsole(args);
            }
            else
            {
                Service1 service = new Service1();
                ServiceBase.Run(service);
            }
        }
    }
}
