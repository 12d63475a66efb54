// Stand-in for System.ServiceProcess.ServiceBase: in a process that the SCM stand-in
// (ServiceController.Start) launched, Run calls OnStart with the start arguments, records the process
// as running in the services map, then takes the queued requests: custom command numbers go to
// OnCustomCommand, "stop" goes to OnStop and ends Run.
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WindowsHost;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnCustomCommand(int command)
        {
        }

        public static void Run(ServiceBase[] services)
        {
            // Only the first service is run and the rest of the array is ignored, unlike the real
            // Run, which starts every service in it.
            Run(services[0]);
        }

        public static void Run(ServiceBase service)
        {
            string name = Environment.GetEnvironmentVariable(ServiceMap.ServiceVariable);
            if (string.IsNullOrEmpty(name))
            {
                Console.Error.WriteLine("Cannot start service from the command line or a debugger. A Windows Service must first be installed and then started with the Service Control Manager.");
                return;
            }

            string folder = ServiceMap.Folder(null);
            int pid = Process.GetCurrentProcess().Id;
            try
            {
                service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Service {0} failed to start: {1}", name, ex);
                ServiceMap.Change(folder, name, r => { r.State = "Stopped"; r.ProcessId = 0; return 0; });
                return;
            }
            ServiceMap.Change(folder, name, r => { r.ProcessId = pid; r.State = "Running"; return 0; });

            while (true)
            {
                // Requests are picked up by polling the record every 200 ms, not delivered at once
                // by the service control manager as on Windows.
                Thread.Sleep(200);
                if (ServiceMap.Read(folder, name).Commands.Count == 0)
                    continue;
                var requests = ServiceMap.Change(folder, name, r => { var taken = r.Commands.ToList(); r.Commands.Clear(); return taken; });
                foreach (var request in requests)
                {
                    if (request == "stop")
                    {
                        try { service.OnStop(); }
                        catch (Exception ex) { Console.Error.WriteLine("Service {0} failed to stop: {1}", name, ex); }
                        ServiceMap.Change(folder, name, r => { r.State = "Stopped"; r.ProcessId = 0; return 0; });
                        return;
                    }
                    try { service.OnCustomCommand(int.Parse(request)); }
                    catch (Exception ex) { Console.Error.WriteLine("Service {0} failed on command {1}: {2}", name, request, ex); }
                }
            }
        }
    }
}
