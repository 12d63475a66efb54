using System;
using System.Collections.Concurrent;
using System.Management;
using System.Security;
using System.Threading.Tasks;
using Microsoft.Win32.TaskScheduler;
using QuataTra.Client;
using QuataTra.Common;
using QuataTra.Common.Encryption;
using Task = Microsoft.Win32.TaskScheduler.Task;

namespace GarbeVio
{
    /// <summary>
    /// Puts a changed password on the Windows services (WMI Win32_Service) and the scheduled tasks
    /// that run under the account on each computer of the network, with a log line for each.
    /// </summary>
    public class ServicesCheck
    {
        /// <summary>
        /// Holds one entry for each service or task that was tried. It is a concurrent bag because
        /// AddLog runs from the parallel loop.
        /// </summary>
        public ConcurrentBag<APILogDetail> ServiceUpdateLogs { get; } = new ConcurrentBag<APILogDetail>();

        public void UpdateNetworkServices(string domain, string userName, SecureString password)
        {
            string name = LogOnHelper.GetUserName(userName);
            // Both WMI and the Task Scheduler take the password as a plain string, so it is read
            // out once for the whole run.
            string plainPassword = password.ReadSecureString();

            Logger.Current.InfoFormat("Searching the network for services and scheduled tasks running under {0}...", userName);
            // Computers are handled in parallel, so log lines and ServiceUpdateLogs entries come
            // in no fixed order. A failure on one computer is caught inside its own update and
            // does not stop the others.
            Parallel.ForEach(new NetworkBrowser().GetNetworkComputers(), computer =>
            {
                UpdateServices(computer, domain, name, plainPassword);
                UpdateScheduledTasks(computer, domain, name, plainPassword);
            });
        }

        private void UpdateServices(string computer, string domain, string userName, string password)
        {
            try
            {
                var scope = new ManagementScope(string.Format(@"\\{0}\root\cimv2", computer));
                // An unreachable computer throws here. The error is logged below, its services are
                // skipped, and its scheduled tasks are still tried.
                scope.Connect();

                using (var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT * FROM Win32_Service")))
                using (var services = searcher.Get())
                {
                    foreach (ManagementObject service in services)
                    {
                        string startName = service["StartName"] as string;
                        if (!IsLogonOf(startName, domain, userName))
                            continue;

                        // Passing the current StartName back keeps the service's account and
                        // changes only its password; the null arguments leave the other settings
                        // as they are. A result of 0 means success, and any other value is the WMI
                        // error code logged below.
                        string serviceName = service["Name"] as string;
                        // Change(DisplayName, PathName, ServiceType, ErrorControl, StartMode, DesktopInteract, StartName, StartPassword, ...)
                        uint result = Convert.ToUInt32(service.InvokeMethod("Change", new object[] { null, null, null, null, null, null, startName, password, null, null, null }));
                        AddLog(computer, serviceName, result == 0, result == 0
                            ? string.Format("Updated the logon password of service {0} running under {1}.", serviceName, startName)
                            : string.Format("Failed to update the logon password of service {0} running under {1}. Error code: {2}", serviceName, startName, result));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to search the services of {0}. {1}", computer, ex.Message);
            }
        }

        private void UpdateScheduledTasks(string computer, string domain, string userName, string password)
        {
            try
            {
                // The library needs Windows' Task Scheduler: elsewhere its type fails to start, and
                // the half-made instance then fails again in the finalizer, which ends the process.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    throw new PlatformNotSupportedException("The Task Scheduler is not available on this system.");

                UpdateTasks(computer, domain, userName, password);
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to search the scheduled tasks of {0}. {1}", computer, ex.Message);
            }
        }

        private void UpdateTasks(string computer, string domain, string userName, string password)
        {
            using (var taskService = new TaskService(computer))
            {
                // Only tasks that store a password (LogonType Password) are picked; tasks with
                // other logon types keep no password that could be updated.
                foreach (Task task in taskService.FindAllTasks(t => t.Definition.Principal.LogonType == TaskLogonType.Password && IsLogonOf(t.Definition.Principal.UserId, domain, userName)))
                {
                    // Each task has its own try, so one failed task is logged and the rest are
                    // still updated.
                    try
                    {
                        // Registering the definition again with TaskCreation.Update keeps the task
                        // as it is and stores the new password for its current UserId.
                        task.Folder.RegisterTaskDefinition(task.Name, task.Definition, TaskCreation.Update, task.Definition.Principal.UserId, password, TaskLogonType.Password);
                        AddLog(computer, task.Path, true, string.Format("Updated the password of scheduled task {0} running under {1}.", task.Path, task.Definition.Principal.UserId));
                    }
                    catch (Exception ex)
                    {
                        AddLog(computer, task.Path, false, string.Format("Failed to update the password of scheduled task {0}. {1}", task.Path, ex.Message));
                    }
                }
            }
        }

        /// <summary>
        /// A logon name (DOMAIN\user or user@domain) of the user in the domain, by NetBIOS or DNS name.
        /// </summary>
        private static bool IsLogonOf(string logonName, string domain, string userName)
        {
            // Services with no StartName, or a call with no domain, never match.
            if (string.IsNullOrEmpty(logonName) || string.IsNullOrEmpty(domain))
                return false;

            string name = logonName;
            string logonDomain = LogOnHelper.GetDomainFromUserName(ref name);
            // Domains are compared by their first label only, so a NetBIOS name matches its DNS
            // name. For example, "corp.example.com" and "CORP" both give "corp". When the helper
            // finds no domain part, the name does not match.
            return logonDomain != null
                && string.Equals(name, userName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(logonDomain.Split('.')[0], domain.Split('.')[0], StringComparison.OrdinalIgnoreCase);
        }

        private void AddLog(string computer, string serviceName, bool success, string message)
        {
            if (success)
                Logger.Current.Info(message);
            else
                Logger.Current.Error(message);

            ServiceUpdateLogs.Add(new APILogDetail() { Machine_Name = computer, Service_Name = serviceName, Time = DateTime.Now, Message = message, Status = success ? "Success" : "Failed" });
        }
    }
}
