/*
 * Exercises registry lookups, installer-status storage, file downloads, scheduled tasks,
 * port-to-process lookup and a cleanup executable against the real registry, local HTTP and TCP
 * listeners, and helper commands on PATH. The static constructor points SCHTASKS_DIR at a temp
 * folder once, before any test runs. Task tests and the cleanup test then check for task files
 * named after each task, with an .xml extension, in that folder. Tests that write registry keys
 * either delete them in a finally block or clear both hives before and after, so a rerun starts
 * from an empty state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Core.Concrete;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Microsoft.Win32;
using MITEVEX.Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Registry on Mono's own registry; downloads, scheduled tasks and port lookup through the
    /// stand-ins in stubs/, which the test command puts on PATH.
    /// </summary>
    public class WindowsServicesTests
    {
        /// <summary>
        /// Relative to LocalMachine; tests that go through the registry factory or service prefix
        /// it with "Computer\HKEY_LOCAL_MACHINE\".
        /// </summary>
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// Initialized before the static constructor body runs, so TaskDir already exists when it
        /// is exported.
        /// </summary>
        private static readonly string TaskDir = Path.Combine(TestPaths.NewTempDir(), "tasks");

        static WindowsServicesTests()
        {
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", TaskDir);
        }

        [Fact]
        public void MsiStatusRoundTripsAndSyncsFromMachineToUser()
        {
            var service = new InstallationInfoService(new SystemRegistryFactory());
            const string state = @"SOFTWARE\DraveRia\elneLixDeviceManager\InstallerState";
            // Passing false makes deletion of a missing key a no-op; both hives are cleared so the
            // null results below really mean "nothing stored".
            Registry.LocalMachine.DeleteSubKeyTree(state, false);
            Registry.CurrentUser.DeleteSubKeyTree(state, false);
            Assert.Null(service.GetSystemAutoUpdateStatus());
            // With no machine status stored, sync has nothing to copy and returns null.
            Assert.Null(service.SyncAutoUpdateStatus());

            var machine = new MsiStatus { InstallDate = new DateTime(2026, 5, 4, 3, 2, 1), InstallDir = "/opt/app", InstallStatus = "Installed", InstallVersion = "3.1.0", InstallMessage = "done", IsAutoupdate = true, RetryCount = 2 };
            service.SetSystemAutoUpdateStatus(machine);
            MsiStatus read = service.GetSystemAutoUpdateStatus();
            Assert.Equal(machine.InstallDate, read.InstallDate);
            // Only the date is compared directly; IsSynced covers the remaining fields for the
            // round trip.
            Assert.True(machine.IsSynced(read));

            Assert.Null(service.GetUserAutoUpdateStatus());
            // The first sync copies the machine status to the user hive and returns it; the second
            // returns null because both sides now agree.
            Assert.Equal("3.1.0", service.SyncAutoUpdateStatus().InstallVersion);
            Assert.True(machine.IsSynced(service.GetUserAutoUpdateStatus()));
            Assert.Null(service.SyncAutoUpdateStatus());

            // Cleanup repeats the initial deletion so later runs start empty.
            Registry.LocalMachine.DeleteSubKeyTree(state, false);
            Registry.CurrentUser.DeleteSubKeyTree(state, false);
        }

        [Fact]
        public void InstalledProductsAreFoundByDisplayName()
        {
            string name = "Test Product " + Guid.NewGuid().ToString("N");
            // The "B" format wraps the GUID in braces, so each run gets its own uninstall subkey.
            string subkey = Uninstall + @"\" + Guid.NewGuid().ToString("B");
            using (RegistryKey product = Registry.LocalMachine.CreateSubKey(subkey))
            {
                product.SetValue("DisplayName", name + " 3.1");
                product.SetValue("InstallLocation", "/opt/product");
            }

            try
            {
                var info = new InstallationInfoService(new SystemRegistryFactory());
                // Without the exact flag, the name minus its " 3.1" suffix still finds the
                // product; with it, only the full DisplayName matches.
                Assert.Equal("/opt/product", info.GetInstallationInfo(name).InstallLocation);
                Assert.Null(info.GetInstallationInfo(name, true));
                Assert.Equal(name + " 3.1", info.GetInstallationInfo(name + " 3.1", true).DisplayName);

                bool isinstalled;
                var registry = new RegistryService(new SystemRegistryFactory());
                Assert.Equal("/opt/product", registry.GetInstalledLocation(@"Computer\HKEY_LOCAL_MACHINE\" + Uninstall, name + " 3.1", out isinstalled));
                Assert.True(isinstalled);
                // A root path that doesn't exist yields null and sets isinstalled to false instead
                // of throwing.
                Assert.Null(registry.GetInstalledLocation(@"Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Missing" + Guid.NewGuid(), name, out isinstalled));
                Assert.False(isinstalled);

                Assert.Equal("/opt/product", DirectoryUtils.GetInstalledLocation(name + " 3.1", out isinstalled));
                Assert.True(isinstalled);
                // Here the bare name finds nothing, so this lookup needs the full display name.
                Assert.Null(DirectoryUtils.GetInstalledLocation(name, out isinstalled));
                Assert.False(isinstalled);

                using (IRegistryKey uninstall = new SystemRegistryFactory().Create(@"Computer\HKEY_LOCAL_MACHINE\" + Uninstall))
                {
                    // Opening a missing subkey through the wrapper returns null.
                    Assert.Null(uninstall.OpenSubKey("Missing" + Guid.NewGuid()));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the uniquely named product key never
                // outlives the test.
                Registry.LocalMachine.DeleteSubKeyTree(subkey, false);
            }
        }

        [Fact]
        public void FilesAreDownloadedFromAnHttpServer()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port + "/";
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // The server thread echoes each request path in the body and answers 404 for paths
                // starting with "/missing". GetContext throws once the using block closes the
                // listener, which ends the loop. IsBackground keeps the thread from holding the
                // process open.
                new Thread(() =>
                {
                    while (server.IsListening)
                    {
                        try
                        {
                            HttpListenerContext context = server.GetContext();
                            byte[] body = Encoding.UTF8.GetBytes("payload of " + context.Request.Url.AbsolutePath);
                            context.Response.StatusCode = context.Request.Url.AbsolutePath.StartsWith("/missing") ? 404 : 200;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                    }
                }) { IsBackground = true }.Start();

                var downloads = new FileDownloadService(new SystemWebClientFactory());
                string file = Path.Combine(TestPaths.NewTempDir(), "setup.msi");
                Assert.True(downloads.DownloadFile(url + "setup.msi", file));
                Assert.Equal("payload of /setup.msi", File.ReadAllText(file));
                Assert.Equal("payload of /a", Encoding.UTF8.GetString(downloads.DownloadFileToStream(url + "a").ToArray()));
                Assert.Equal("payload of /b", Encoding.UTF8.GetString(FileDownloadUtils.DownloadFileToStream(url + "b").ToArray()));
                // A 404 response makes DownloadFile return false.
                Assert.False(downloads.DownloadFile(url + "missing", file));
            }
        }

        [Fact]
        public void ScheduledTasksAreCreatedAndDeleted()
        {
            var scheduler = new TaskSchedulerService(new ProcessFactory());
            const string xml = "<?xml version=\"1.0\"?><Task><Actions><Exec><Command>agent.exe</Command></Exec></Actions></Task>";
            bool created = false;

            var tasks = new TaskService();
            // Createtask runs on a TaskService task and is waited on; the lambda writes the
            // captured flag, which is read only after Wait returns.
            tasks.StartNew(() => created = scheduler.Createtask("MITEVEX_Test", xml), CancellationToken.None).Wait();

            Assert.True(created);
            // The created task is expected as "<name>.xml" in TaskDir, holding the XML passed in.
            Assert.Contains("agent.exe", File.ReadAllText(Path.Combine(TaskDir, "MITEVEX_Test.xml")));
            Assert.True(scheduler.DeleteTask("MITEVEX_Test"));
            Assert.False(File.Exists(Path.Combine(TaskDir, "MITEVEX_Test.xml")));
            // Deleting a task that is already gone returns false.
            Assert.False(scheduler.DeleteTask("MITEVEX_Test"));
        }

        [Fact]
        public void APortIsTracedToTheProcessHoldingIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // While this test's listener holds the port, the lookup must report the current
                // process.
                Assert.Equal(Process.GetCurrentProcess().Id, PortUtils.GetProcessIdFromPort(port));
            }
            finally
            {
                listener.Stop();
            }

            // A port nobody holds maps to -1.
            Assert.Equal(-1, PortUtils.GetProcessIdFromPort(FreePort()));
        }

        [Fact]
        public void CleanupAllRemovesWhatTheProductLeft()
        {
            // The nested WindowsService/openssl/cert folder gives the "--certificate" option
            // something to remove.
            string installdir = Path.Combine(TestPaths.NewTempDir(), "Agent" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(installdir, "WindowsService", "openssl", "cert"));
            string cleanupdir = TestPaths.NewTempDir();
            string exe = Path.Combine(cleanupdir, "MITEVEXCleanupExecutable.exe");
            File.Copy(Path.Combine(TestPaths.Root, "bin", "MITEVEXCleanupExecutable.exe"), exe);
            // The executable reads these CRLF-terminated files next to itself. The install-dir
            // file holds a path to a file inside the folder, and the product code forms the suffix
            // of the task name created below.
            File.WriteAllText(Path.Combine(cleanupdir, "install_dir.txt"), Path.Combine(installdir, "agent.exe") + "\r\n");
            File.WriteAllText(Path.Combine(cleanupdir, "productcode.txt"), "{AB-12}\r\n");
            Assert.True(new TaskSchedulerService(new ProcessFactory()).Createtask("MITEVEX_{AB-12}", "<Task />"));
            const string state = @"SOFTWARE\ObmelorHealth\obmelorNetDeviceManager\InstallerState";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(state))
            {
                key.SetValue("InstallDir", installdir);
            }

            // The log config in the temp folder is created if absent, so the test can check that
            // cleanup deletes it.
            string templog = Path.Combine(Path.GetTempPath(), "Logging.xml");
            if (!File.Exists(templog))
            {
                File.WriteAllText(templog, "<log4net />");
            }

            using (Process cleanup = Process.Start(new ProcessStartInfo(exe, "--certificate --all") { UseShellExecute = false }))
            {
                // A 60-second limit makes a hung cleanup fail the test instead of blocking it.
                Assert.True(cleanup.WaitForExit(60000));
            }

            // Cleanup must remove the install folder, the product's task file, the installer-state
            // key and the temp log config.
            Assert.False(Directory.Exists(installdir));
            Assert.False(File.Exists(Path.Combine(TaskDir, "MITEVEX_{AB-12}.xml")));
            Assert.Null(Registry.LocalMachine.OpenSubKey(state));
            Assert.False(File.Exists(templog));
        }

        /// <summary>
        /// Returns a port that was free when checked; the listener is stopped first so callers can
        /// bind it.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
