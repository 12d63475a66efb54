using QuataTra.Common;
using QuataTra.Services;
using System;
using System.IO;
using System.ServiceProcess;

namespace QuataTra.Tests.TestService
{
    /// <summary>
    /// A service that writes each start, command and stop it receives to &lt;service name&gt;.txt in the
    /// host state folder. As the updater service does, it applies Creds.obj on the password update command.
    /// </summary>
    public class RecordingService : ServiceBase
    {
        private static readonly string Received = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_HOST_DIR") ?? Path.GetTempPath(),
            Environment.GetEnvironmentVariable("WINDOWS_HOST_SERVICE") + ".txt");

        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new RecordingService() });
        }

        protected override void OnStart(string[] args)
        {
            File.AppendAllText(Received, "start " + string.Join(" ", args) + Environment.NewLine);
        }

        protected override void OnCustomCommand(int command)
        {
            File.AppendAllText(Received, "command " + (QuataTraServices.ServiceCommands)command + Environment.NewLine);
            if (command == (int)QuataTraServices.ServiceCommands.PasswordUpdate)
                AgentHelper.UpdateAgentCredentials();
        }

        protected override void OnStop()
        {
            File.AppendAllText(Received, "stop" + Environment.NewLine);
        }
    }
}
