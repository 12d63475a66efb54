/*
 * Lets the agent manage Windows services and the service-logon right without exceptions reaching
 * its callers. Start and stop act only from Stopped or Running and then wait up to ServiceTimeout
 * for the target state. Start mode and logon account changes go through InvokeServiceMethod, which
 * treats a WMI return code of 0 as success. The two LSA methods share WithPolicy: it resolves the
 * account's SID with the two-call LookupAccountName pattern, opens the local policy, runs the
 * given action and closes the handle afterwards. Errors raised there are thrown, then logged and
 * turned into false by the public method.
 */
using QuataTra.Common;
using QuataTra.Common.Encryption;
using System;
using System.ComponentModel;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Text;

namespace QuataTra.Services.Base
{
    /// <summary>
    /// Starts, stops and messages the Windows services through the service control manager, changes
    /// their start mode and logon account through WMI (Win32_Service), and checks or grants the
    /// "Log on as a service" right through the LSA calls of advapi32. Every call returns false (or
    /// Stopped) on failure instead of throwing.
    /// </summary>
    public static class ServiceHelper
    {
        /// <summary>
        /// WaitForStatus throws System.ServiceProcess.TimeoutException once this passes, and the
        /// catch blocks turn that into false.
        /// </summary>
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The right's name is matched exactly against each enumerated right and passed as-is when
        /// granting.
        /// </summary>
        private const string LogonAsAServiceRight = "SeServiceLogonRight";
        /// <summary>
        /// The two access bits are OR-ed for LsaOpenPolicy. Lookup access serves enumeration and
        /// adding, and create-account access lets LsaAddAccountRights create the policy account
        /// when it does not exist.
        /// </summary>
        private const uint POLICY_CREATE_ACCOUNT = 0x10;
        private const uint POLICY_LOOKUP_NAMES = 0x800;

        public static bool StartService(string serviceName)
        {
            // An empty array, not null, is handed to ServiceController.Start.
            return StartService(serviceName, new string[0]);
        }

        /// <summary>
        /// Starts the service with the arguments and waits until it runs; true also when it already runs.
        /// </summary>
        public static bool StartService(string serviceName, string[] args)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // Only a Stopped service is started; any other state just waits. A Paused
                    // service, for example, never reaches Running, so the wait throws after 30
                    // seconds and the method returns false.
                    if (service.Status == ServiceControllerStatus.Stopped)
                        service.Start(args);

                    // This also covers a service already in StartPending, which is left to finish
                    // on its own.
                    service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A service name that does not exist makes Status throw, which lands here as well.
                Logger.Current.ErrorFormat("Unable to start service {0}. {1}", serviceName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stops the service and waits until it has stopped; true also when it was not running.
        /// </summary>
        public static bool StopService(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // Only Running is stopped. A service in StopPending is only waited on, while a
                    // Paused one times out and gives false.
                    if (service.Status == ServiceControllerStatus.Running)
                        service.Stop();

                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to stop service {0}. {1}", serviceName, ex.Message);
                return false;
            }
        }

        public static bool SendServiceMessage(string serviceName, QuataTraServices.ServiceCommands command)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // The enum value is cast to int and sent as the custom control code. A
                    // rejected code or an unknown service throws and gives false.
                    service.ExecuteCommand((int)command);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to send {0} to service {1}. {2}", command, serviceName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The service's status; Stopped for a service that does not exist.
        /// </summary>
        public static ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    // Every call reads the status fresh from the service control manager, because
                    // a new controller is created each time.
                    return service.Status;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to read the status of service {0}. {1}", serviceName, ex.Message);
                // A missing service and a failed query both read as Stopped, so callers cannot
                // tell them apart from a stopped service.
                return ServiceControllerStatus.Stopped;
            }
        }

        public static bool ChangeStartMode(string serviceName, ServiceStartMode startMode)
        {
            // ServiceStartMode names such as "Automatic", "Manual" and "Disabled" match the
            // strings that WMI's ChangeStartMode takes.
            return InvokeServiceMethod(serviceName, "ChangeStartMode", new object[] { startMode.ToString() });
        }

        /// <summary>
        /// Sets the account (domain\user) the service logs on as; it takes effect on the next start.
        /// </summary>
        public static bool ChangeServiceCredentials(string serviceName, string userName, SecureString password, string domain)
        {
            // "." means the local machine. For example, (null, "svc") gives ".\svc" and ("CORP",
            // "svc") gives "CORP\svc".
            string startName = (string.IsNullOrEmpty(domain) ? "." : domain) + "\\" + userName;
            // Win32_Service.Change takes eleven parameters: StartName is the seventh and
            // StartPassword the eighth, and the null parameters leave those settings as they are.
            return InvokeServiceMethod(serviceName, "Change", new object[] { null, null, null, null, null, null, startName, password.ReadSecureString(), null, null, null });
        }

        private static bool InvokeServiceMethod(string serviceName, string method, object[] args)
        {
            try
            {
                // The name is put between single quotes in the WMI object path for Win32_Service.
                using (var service = new ManagementObject(new ManagementPath(string.Format("Win32_Service.Name='{0}'", serviceName))))
                {
                    // The WMI method's result is its return code; any non-zero value is logged
                    // with the code and gives false.
                    uint result = Convert.ToUInt32(service.InvokeMethod(method, args));
                    if (result != 0)
                        Logger.Current.ErrorFormat("{0} of service {1} returned {2}.", method, serviceName, result);

                    return result == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to call {0} on service {1}. {2}", method, serviceName, ex.Message);
                return false;
            }
        }

        public static bool CheckUserLogonAsAService(string userName, string domain)
        {
            try
            {
                // Errors inside WithPolicy, such as an unresolvable account, surface here as
                // exceptions and give false.
                return WithPolicy(userName, domain, (policy, sid) =>
                {
                    IntPtr rights;
                    uint count;
                    // An account without any right gives STATUS_OBJECT_NAME_NOT_FOUND.
                    if (LsaEnumerateAccountRights(policy, sid, out rights, out count) != 0)
                        return false;

                    try
                    {
                        // The rights come back as a contiguous array of count LSA_UNICODE_STRING
                        // structures, so each one is read at its struct-size offset.
                        for (int i = 0; i < count; i++)
                        {
                            var right = (LSA_UNICODE_STRING)Marshal.PtrToStructure(rights + i * Marshal.SizeOf(typeof(LSA_UNICODE_STRING)), typeof(LSA_UNICODE_STRING));
                            // Length counts bytes, so halving it gives the character count. For
                            // example, 38 bytes yield 19 characters, because the buffer need not
                            // be null-terminated.
                            if (Marshal.PtrToStringUni(right.Buffer, right.Length / 2) == LogonAsAServiceRight)
                                return true;
                        }
                        return false;
                    }
                    finally
                    {
                        // Freed in finally, so the early return on a match also releases the
                        // LSA-allocated array.
                        LsaFreeMemory(rights);
                    }
                });
            }
            catch (Exception ex)
            {
                Logger.Current.ErrorFormat("Unable to check the logon as a service right of {0}\\{1}. {2}", domain, userName, ex.Message);
                return false;
            }
        }

        public static bool GrantUserLogOnAsAServicePermission(string userName, string domain, ref string errorMsg)
        {
            try
            {
                string error = null;
                bool granted = WithPolicy(userName, domain, (policy, sid) =>
                {
                    // Length excludes the terminator and MaximumLength includes it, both in bytes.
                    // The 19-character right gives 38 and 40.
                    var right = new LSA_UNICODE_STRING
                    {
                        Buffer = Marshal.StringToHGlobalUni(LogonAsAServiceRight),
                        Length = (ushort)(LogonAsAServiceRight.Length * 2),
                        MaximumLength = (ushort)((LogonAsAServiceRight.Length + 1) * 2)
                    };
                    try
                    {
                        // The call returns an NTSTATUS, and 0 means success.
                        uint status = LsaAddAccountRights(policy, sid, new[] { right }, 1);
                        if (status != 0)
                            error = new Win32Exception(LsaNtStatusToWinError(status)).Message;

                        return status == 0;
                    }
                    finally
                    {
                        // The unmanaged copy of the right's name is released whether or not the
                        // call succeeded.
                        Marshal.FreeHGlobal(right.Buffer);
                    }
                });
                // errorMsg is written only on failure, so on success it keeps whatever the caller
                // passed in.
                if (!granted)
                    errorMsg = error;

                return granted;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                Logger.Current.ErrorFormat("Unable to grant the logon as a service right to {0}\\{1}. {2}", domain, userName, ex.Message);
                return false;
            }
        }

        private static bool WithPolicy(string userName, string domain, Func<IntPtr, byte[], bool> action)
        {
            // Without a domain the bare user name is resolved by LookupAccountName's own search
            // order.
            string account = string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName;
            uint sidSize = 0, domainSize = 0;
            int sidUse;
            // This first call passes no buffers only to learn the needed SID and domain sizes, so
            // its expected failure is ignored.
            LookupAccountName(null, account, null, ref sidSize, null, ref domainSize, out sidUse);
            var sid = new byte[sidSize];
            // The second call fills the SID; for an unknown account it fails, and the Win32 error
            // is thrown to the public caller.
            if (!LookupAccountName(null, account, sid, ref sidSize, new StringBuilder((int)domainSize), ref domainSize, out sidUse))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            // A zeroed attributes structure is passed, as LsaOpenPolicy expects, and IntPtr.Zero
            // as the system name opens the local machine's policy.
            var attributes = new LSA_OBJECT_ATTRIBUTES();
            IntPtr policy;
            uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT, out policy);
            // A non-zero NTSTATUS is converted to a Win32 error before being thrown.
            if (status != 0)
                throw new Win32Exception(LsaNtStatusToWinError(status));

            try
            {
                return action(policy, sid);
            }
            finally
            {
                // The policy handle is closed after the action, even when it returns early or
                // throws.
                LsaClose(policy);
            }
        }

        /// <summary>
        /// Mirrors the native counted Unicode string: both lengths are in bytes and Buffer points
        /// to unmanaged memory.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Only used zero-filled, as the attributes argument of LsaOpenPolicy.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure reason after the second
        /// lookup.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref uint sidSize, StringBuilder referencedDomainName, ref uint domainSize, out int sidUse);

        /// <summary>
        /// These LSA imports return NTSTATUS values rather than Win32 error codes.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, uint desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid, out IntPtr userRights, out uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);
    }
}
