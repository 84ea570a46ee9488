/*
 * Helpers shared by the tests: the paths of the build output and of fresh temp directories, a
 * builder for request ModuleInfos, and an IModuleCallback that queues responses and autoupdates so
 * a test can wait for them. The assembly attribute makes the tests run one at a time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Core.Interfaces;
using Core.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Where the build laid things out: out/tests holds these tests, out/ is the install root.
    /// </summary>
    internal static class TestPaths
    {
        /// <summary>
        /// Set once, when the class is first used, from where the test assembly was loaded.
        /// </summary>
        public static readonly string Tests = Path.GetDirectoryName(typeof(TestPaths).Assembly.Location);

        public static readonly string Root = Directory.GetParent(Tests).FullName;

        public static string NewTempDir()
        {
            // A GUID in "N" format has no hyphens and makes each name unique; the directory is
            // created here and not removed.
            string dir = Path.Combine(Path.GetTempPath(), "cf-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static ModuleInfo Request(string actionname, string data)
        {
            var info = new ModuleInfo();
            info.Attributes.Add("ActionName", actionname);
            // With null data the request gets no Data attribute, so its GetData returns an empty
            // string.
            if (data != null)
            {
                info.SetData(data);
            }

            return info;
        }
    }

    /// <summary>
    /// A module manager's callback that keeps what the plugin sends it.
    /// </summary>
    internal class RecordingCallback : IModuleCallback
    {
        /// <summary>
        /// Filled by SendResponseAsync on whatever thread the plugin calls it from, and emptied by
        /// Next.
        /// </summary>
        public readonly BlockingCollection<ModuleInfo> Responses = new BlockingCollection<ModuleInfo>();

        public readonly BlockingCollection<ModuleInfo> Autoupdates = new BlockingCollection<ModuleInfo>();

        public void RefreshModule(string modulename)
        {
        }

        public void SendNotification(string modulename)
        {
        }

        public void UpdateModuleStatus(string modulename, DeviceConnectStatus connectstatus, ModuleInstanceMode instancemode, bool ismodulevisible)
        {
        }

        public void SendResponseAsync(ModuleInfo info)
        {
            Responses.Add(info);
        }

        public void SendAutoupdateAsync(ModuleInfo info)
        {
            Autoupdates.Add(info);
        }

        /// <summary>
        /// The next response, or null when none comes within the time.
        /// </summary>
        public ModuleInfo Next(int seconds = 30)
        {
            ModuleInfo info;
            // TryTake blocks until a response is queued or the time runs out, so by default a test
            // waits up to 30 seconds.
            return Responses.TryTake(out info, TimeSpan.FromSeconds(seconds)) ? info : null;
        }
    }
}
