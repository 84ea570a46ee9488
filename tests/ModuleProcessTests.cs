/*
 * Runs EchoModule as a real child process behind ModuleExePlugin, built from the same container
 * registrations the console host uses. It checks replies, device status, exit when the parent
 * ends, and auto update. Replies are JSON with Error, Data and Message fields, read through
 * Output. Two tests need no module process. One calls a ModuleController that has no logger or
 * communication layer. The other runs actions on the thread of the WinForms host from
 * WinformHostingComponent. The parent test depends on sh, mono and /proc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CommunicationLayer;
using Core.BootStrapper;
using Core.Concrete;
using Core.Engine;
using Core.Hosting;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A real EchoModule process behind ModuleExePlugin and ProcessStream, joined as a module
    /// manager joins them.
    /// </summary>
    public class ModuleProcessTests
    {
        private static readonly string EchoModuleDir = Path.Combine(TestPaths.Root, "modules", "EchoModule");

        private static ModuleExePlugin Load(string moduledir, RecordingCallback callback)
        {
            var container = new ContainerService();
            container.RegisterInstance<IContainer>(container);
            container.RegisterType<ICommunication, ProcessStream>();
            container.RegisterType<IProcessFactory, ProcessFactory>();
            container.RegisterType<IFactory, Factory>();
            container.RegisterType<IDirectoryService, DirectoryService>();
            var plugin = new ModuleExePlugin(null, container.Resolve<IFactory>(), container.Resolve<IDirectoryService>());
            plugin.Load(moduledir, callback, null);
            return plugin;
        }

        private static JObject Output(ModuleInfo response)
        {
            return JObject.Parse(response.GetData());
        }

        [Fact]
        public void EchoAnswersAndAnUnknownActionIsAnError()
        {
            var callback = new RecordingCallback();
            var plugin = Load(EchoModuleDir, callback);
            try
            {
                plugin.ExecData(TestPaths.Request("Echo", "{\"text\":\"hello\"}"));
                JObject echoed = Output(callback.Next(60));
                // Error set to false with Data holding the echoed text is the shape of a
                // successful action.
                Assert.False((bool)echoed["Error"]);
                Assert.Equal("hello", (string)echoed["Data"]);

                plugin.ExecData(TestPaths.Request("Nothing", "{}"));
                JObject refused = Output(callback.Next());
                Assert.True((bool)refused["Error"]);
                // EchoController has no public method named Nothing, so the reply is an error
                // whose message names the action.
                Assert.Contains("Invalid action:Nothing", (string)refused["Message"]);
            }
            finally
            {
                // DestroyModule runs even when an assertion fails.
                plugin.DestroyModule();
            }
        }

        [Fact]
        public void DeviceStatusFollowsTheModulesOwnReply()
        {
            var callback = new RecordingCallback();
            var plugin = Load(EchoModuleDir, callback);
            // The status is forced to Connected first, so a later change to false can only come
            // from the module's reply.
            plugin.IsDeviceconnected = DeviceConnectStatus.Connected;
            Assert.True(plugin.GetDeviceStatus());
            try
            {
                plugin.ExecData(TestPaths.Request("Echo", "{\"text\":\"x\"}"));
                Assert.NotNull(callback.Next(60));

                // EchoModule's device is not configured, so its reply is false.
                for (int i = 0; i < 50 && plugin.GetDeviceStatus(); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.False(plugin.GetDeviceStatus());
            }
            finally
            {
                plugin.DestroyModule();
            }
        }

        [Fact]
        public void TheModuleExitsOnceItsParentEnds()
        {
            // The parent, a shell, starts the module with its own id, as a host does, then
            // lives four more seconds.
            var shell = new ProcessStartInfo("sh", "-c 'mono \"$0\" $$ </dev/null >/dev/null 2>&1 & echo $!; sleep 4' " + Path.Combine(EchoModuleDir, "EchoModule.exe"))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process parent = Process.Start(shell))
            {
                string module = parent.StandardOutput.ReadLine().Trim();
                // Two seconds in, the module must still be alive while its parent sleeps.
                Thread.Sleep(2000);
                Assert.True(Running(module));

                parent.WaitForExit();
                // Waits up to 100 × 100 ms, ten seconds, for the module to exit after its parent
                // has.
                for (int i = 0; i < 100 && Running(module); i++)
                {
                    Thread.Sleep(100);
                }

                Assert.False(Running(module));
            }
        }

        /// <summary>
        /// A process that has ended, a zombie included, has no command line.
        /// </summary>
        private static bool Running(string pid)
        {
            // For pid 4321 this reads /proc/4321/cmdline. A missing file or empty text counts as
            // not running.
            string cmdline = Path.Combine("/proc", pid, "cmdline");
            return File.Exists(cmdline) && File.ReadAllText(cmdline).Length > 0;
        }

        [Fact]
        public void AutoUpdateCopiesTheTempFolderOverTheModule()
        {
            string root = TestPaths.NewTempDir();
            string moduledir = Path.Combine(root, "modules", "EchoModule");
            string tempfolder = Path.Combine(root, "update");
            var directories = new DirectoryService();
            // The module is copied to a temp tree, so the update does not change the shared module
            // folder.
            directories.Copy(EchoModuleDir, moduledir);
            directories.Copy(EchoModuleDir, tempfolder);
            // new.txt exists only in the update folder, so finding it in moduledir afterwards
            // proves the copy ran.
            File.WriteAllText(Path.Combine(tempfolder, "new.txt"), "2.0");
            var callback = new RecordingCallback();
            var plugin = Load(moduledir, callback);
            // One action is answered first, so the module is running when InvokeAutoUpdate is
            // called.
            plugin.ExecData(TestPaths.Request("Echo", "{\"text\":\"before\"}"));
            Assert.NotNull(callback.Next(60));

            var update = new ModuleAttributeCollection();
            update.Add("TempFolder", tempfolder);
            update.Add("ClientGuid", "client-1");
            plugin.InvokeAutoUpdate(update);

            ModuleInfo report;
            // The report comes through the autoupdate callback, not as a response, and is awaited
            // for up to ten seconds.
            Assert.True(callback.Autoupdates.TryTake(out report, TimeSpan.FromSeconds(10)));
            Assert.False((bool)Output(report)["Error"]);
            Assert.Equal("client-1", report.Attributes.Get("ClientGuid"));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(moduledir, "new.txt")));
            // After the update, the temp folder is gone, the report carries the ClientGuid back,
            // and IsPersist is false.
            Assert.False(Directory.Exists(tempfolder));
            Assert.False(plugin.IsPersist);
        }

        private class BareController : ModuleController
        {
            /// <summary>
            /// Only an event aggregator is supplied; the other two arguments are null.
            /// </summary>
            public BareController() : base(null, null, new EventAggregator())
            {
            }

            public Result Send()
            {
                return SendEvent("ping", new Dictionary<string, string>());
            }
        }

        [Fact]
        public void AControllerWithoutLoggerOrCommLayerReturnsTheError()
        {
            using (var controller = new BareController())
            {
                // SendEvent reports the failure through its Result instead of throwing.
                Assert.True(controller.Send().HasError);
            }
        }

        [Fact]
        public void TheWinFormsHostRunsActionsOnItsOwnThreadUntilStopped()
        {
            var container = new ContainerService();
            new WinformHostingComponent().RegisterComponents(container);
            IUiThread uithread = container.Resolve<IUiThread>();
            // Resolving twice gives the same instance, so the host started below and the Execute
            // calls share one object.
            Assert.Same(uithread, container.Resolve<IUiThread>());

            int hostthread = 0;
            var host = new Thread(() =>
            {
                hostthread = Thread.CurrentThread.ManagedThreadId;
                ((IHost)uithread).Start();
            });
            // The host thread is set to STA, which WinForms needs.
            host.SetApartmentState(ApartmentState.STA);
            host.Start();

            int ranon = 0;
            // Tries up to 100 times, 100 ms apart, until the action reports running on the host
            // thread.
            for (int i = 0; i < 100 && ranon != hostthread; i++)
            {
                Thread.Sleep(100);
                try
                {
                    uithread.Execute(() => ranon = Thread.CurrentThread.ManagedThreadId);
                }
                catch (InvalidOperationException)
                {
                    // The form's window is not made yet.
                }
            }

            Assert.Equal(hostthread, ranon);
            // The action ran on the host thread, not on the test thread.
            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, ranon);

            // Under Mono a close that comes while the form is still loading is lost.
            Thread.Sleep(1000);
            ((IHost)uithread).Stop();
            // Stop must let Start return so the host thread ends, checked with a ten-second join.
            Assert.True(host.Join(10000));
        }
    }
}
