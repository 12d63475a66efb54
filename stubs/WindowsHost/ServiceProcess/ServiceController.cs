// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager's client),
// working on the services map (ServiceMap). Start launches `mono <exe> <args>` with the service name in
// the environment; Stop and ExecuteCommand queue requests that ServiceBase.Run in that process takes.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using WindowsHost;

namespace System.ServiceProcess
{
    /// <summary>
    /// The System.ServiceProcess enum also has ContinuePending, PausePending and Paused; only these
    /// four states exist here.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : Component
    {
        private readonly string folder = ServiceMap.Folder(null);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; set; }

        /// <summary>
        /// Read from the services map on each get, whereas the real Status keeps its last value
        /// until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get { return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ServiceMap.StateOf(Record())); }
        }

        public void Start()
        {
            Start(new string[0]);
        }

        /// <summary>
        /// The arguments go on the mono command line, whereas the real Start hands them to the
        /// service's OnStart through the SCM.
        /// </summary>
        public void Start(string[] args)
        {
            var record = Record();
            if (record.StartMode == ServiceStartMode.Disabled.ToString())
                throw Failure("start", new Win32Exception(1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it."));
            if (ServiceMap.StateOf(record) != "Stopped")
                throw Failure("start", new Win32Exception(1056, "An instance of the service is already running."));

            // sh redirects the output to services/<Name>.log and then becomes mono (exec keeps the pid).
            var psi = new ProcessStartInfo("/bin/sh", "-c " + Quote("exec mono \"$@\" >>\"$0\" 2>&1 </dev/null") + " "
                + Quote(Path.Combine(folder, ServiceName + ".log")) + " " + Quote(record.PathName)
                + string.Concat((args ?? new string[0]).Select(a => " " + Quote(a))))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(record.PathName)
            };
            psi.EnvironmentVariables[ServiceMap.ServiceVariable] = ServiceName;
            psi.EnvironmentVariables["WINDOWS_HOST_DIR"] = HostState.Folder;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            ServiceMap.Change(folder, ServiceName, r =>
            {
                using (var process = Process.Start(psi))
                    r.ProcessId = process.Id;
                r.State = "StartPending";
                r.Commands.Clear();
                return 0;
            });
        }

        public void Stop()
        {
            Queue("stop", "stop");
        }

        public void ExecuteCommand(int command)
        {
            Queue(command.ToString(), "control");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        private void Queue(string request, string verb)
        {
            Record();
            ServiceMap.Change(folder, ServiceName, r =>
            {
                if (ServiceMap.StateOf(r) == "Stopped")
                    throw Failure(verb, new Win32Exception(1062, "The service has not been started."));
                r.Commands.Add(request);
                if (request == "stop")
                    r.State = "StopPending";
                return 0;
            });
        }

        private ServiceRecord Record()
        {
            if (!ServiceMap.Exists(folder, ServiceName))
                throw new InvalidOperationException(string.Format("Service {0} was not found on computer '.'.", ServiceName), new Win32Exception(1060, "The specified service does not exist as an installed service."));
            return ServiceMap.Read(folder, ServiceName);
        }

        private InvalidOperationException Failure(string verb, Exception inner)
        {
            return new InvalidOperationException(string.Format("Cannot {0} {1} service on computer '.'.", verb, ServiceName), inner);
        }

        private static string Quote(string text)
        {
            return "'" + text.Replace("'", "'\\''") + "'";
        }
    }
}
