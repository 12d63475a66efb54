/*
 * Drives ServiceHelper and UpdaterHelper against services registered in the host state's service
 * map, each a JSON ServiceRecord naming the program to run. Each test calls TestHost.Prepare for a
 * fresh host folder before registering, so registrations do not carry over between tests. The
 * registered program logs its start arguments, commands and stop into a text file named after the
 * service. Received polls that file, turning the services' asynchronous behaviour into an ordered
 * list of lines for the asserts.
 */
using QuataTra.Common;
using QuataTra.Common.Encryption;
using QuataTra.Services.Base;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using WindowsHost;
using Xunit;

namespace QuataTra.Tests
{
    /// <summary>
    /// ServiceHelper and UpdaterHelper against registered services running tests/TestService
    /// (it writes what it receives to &lt;service&gt;.txt in the host folder).
    /// </summary>
    public class ServiceControlTests
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A service exists only once a record is at the file ServiceMap chooses for its name;
        /// start mode and account are left unset here.
        /// </summary>
        private static void Register(string name, string exe)
        {
            HostState.WriteJson(ServiceMap.FileOf(HostState.ServicesFolder, name), new ServiceRecord { Name = name, PathName = exe });
        }

        /// <summary>
        /// Polls up to 100 times, 100 ms apart (about 10 seconds), until the file contains last. It
        /// returns the lines as read then, or an empty array if the file never appeared, so a
        /// timeout ends as a failed comparison rather than an exception.
        /// </summary>
        private static string[] Received(string hostDir, string service, string last)
        {
            string file = Path.Combine(hostDir, service + ".txt");
            for (int i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains(last)); i++)
                Thread.Sleep(100);
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        [Fact]
        public void StartsMessagesAndStopsAService()
        {
            string hostDir = TestHost.Prepare();
            Register("TestSvc", Path.Combine(Bin, "TestService.exe"));

            // The service logs its arguments joined by spaces after "start", so "two words"
            // appears as two plain words in that line.
            Assert.True(ServiceHelper.StartService("TestSvc", new[] { "key", "two words" }));
            Assert.Equal(ServiceControllerStatus.Running, ServiceHelper.GetServiceStatus("TestSvc"));
            Assert.True(ServiceHelper.SendServiceMessage("TestSvc", QuataTraServices.ServiceCommands.RecheckAccess));
            // Waits for the command to be logged before stopping, so the stop line lands after it
            // in the file.
            Received(hostDir, "TestSvc", "RecheckAccess");
            Assert.True(ServiceHelper.StopService("TestSvc"));

            Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("TestSvc"));
            Assert.Equal(new[] { "start key two words", "command RecheckAccess", "stop" }, Received(hostDir, "TestSvc", "stop"));
        }

        [Fact]
        public void ChangesStartModeAndLogonAccountInTheServiceMap()
        {
            TestHost.Prepare();
            Register("TestSvc", Path.Combine(Bin, "TestService.exe"));

            // The Disabled start mode is stored, and it later makes StartService return false.
            Assert.True(ServiceHelper.ChangeStartMode("TestSvc", ServiceStartMode.Disabled));
            Assert.True(ServiceHelper.ChangeServiceCredentials("TestSvc", "svc-sync", Secure.GetSecureString("S3cret!"), "EXAMPLE"));

            var service = ServiceMap.Read(HostState.ServicesFolder, "TestSvc");
            // The account is stored as EXAMPLE\svc-sync, and the password read back equals the one
            // given.
            Assert.Equal(new[] { "Disabled", @"EXAMPLE\svc-sync", "S3cret!" }, new[] { service.StartMode, service.StartName, service.StartPassword });
            Assert.False(ServiceHelper.StartService("TestSvc"));
        }

        [Fact]
        public void MissingServiceAndLogonRightGiveFalse()
        {
            TestHost.Prepare();
            string error = null;

            // Each call on an unregistered service returns false rather than throwing, and the
            // status of such a service reads as Stopped.
            Assert.False(ServiceHelper.StartService("NoSuchService"));
            Assert.False(ServiceHelper.StopService("NoSuchService"));
            Assert.False(ServiceHelper.SendServiceMessage("NoSuchService", QuataTraServices.ServiceCommands.FileUpdate));
            Assert.False(ServiceHelper.ChangeStartMode("NoSuchService", ServiceStartMode.Automatic));
            Assert.Equal(ServiceControllerStatus.Stopped, ServiceHelper.GetServiceStatus("NoSuchService"));
            // advapi32's LSA calls do not exist here.
            Assert.False(ServiceHelper.CheckUserLogonAsAService("svc-sync", "EXAMPLE"));
            // The grant reports its failure both by returning false and by filling error.
            Assert.False(ServiceHelper.GrantUserLogOnAsAServicePermission("svc-sync", "EXAMPLE", ref error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void UpdateLogonAccountHasTheUpdaterApplyIt()
        {
            string hostDir = TestHost.Prepare();
            // The updater runs from Updater under the agent's folder (here the tests' folder).
            string updaterDir = Path.Combine(Bin, "Updater");
            Directory.CreateDirectory(updaterDir);
            // The updater's copy of the program needs the tests' DLLs beside it to load from its
            // own folder.
            foreach (var file in Directory.GetFiles(Bin, "*.dll").Concat(new[] { Path.Combine(Bin, "TestService.exe") }))
                File.Copy(file, Path.Combine(updaterDir, Path.GetFileName(file)), true);
            // Updater and agent run the same program, so each logs what it receives to its own
            // file.
            Register(QuataTraServices.QuataTraServiceUpdater, Path.Combine(updaterDir, "TestService.exe"));
            Register(QuataTraServices.QuataTraService, Path.Combine(Bin, "TestService.exe"));
            try
            {
                Assert.True(ServiceHelper.StartService(QuataTraServices.QuataTraServiceUpdater));

                // Goes through the running updater, which is expected to change the agent's
                // account and send it RecheckAccess.
                Assert.True(UpdaterHelper.UpdateLogonAccount("svc-agent", Secure.GetSecureString("N3w-pass"), "EXAMPLE"));

                Assert.Contains("command RecheckAccess", Received(hostDir, QuataTraServices.QuataTraService, "RecheckAccess"));
                var agent = ServiceMap.Read(HostState.ServicesFolder, QuataTraServices.QuataTraService);
                Assert.Equal(new[] { @"EXAMPLE\svc-agent", "N3w-pass" }, new[] { agent.StartName, agent.StartPassword });
                // Given only the user name, without the domain, and expected to match the account
                // set above.
                Assert.True(UpdaterHelper.IsAgentLogonAccount("svc-agent"));
                Assert.False(UpdaterHelper.IsAgentLogonAccount("svc-other"));
            }
            finally
            {
                // Both stops sit in finally, so a failing assert does not leave the services
                // running for later tests.
                ServiceHelper.StopService(QuataTraServices.QuataTraService);
                ServiceHelper.StopService(QuataTraServices.QuataTraServiceUpdater);
            }
        }
    }
}
