/*
 * Runs a module as a child process and exchanges frames with it. Start launches the executable at
 * ProcessFilePath with every stream redirected. It forwards frames read from the child's output to
 * OnDataReceive and logs frames from its error stream. WriteOutput sends a frame to the child's
 * standard input under a lock. Stop kills the child, and StartMonitoring logs any exit that Stop
 * did not cause.
 */
using System;
using System.Diagnostics;
using System.IO;
using Core.Interfaces;
using Core.Models;
using Logging;
using Newtonsoft.Json;

namespace CommunicationLayer
{
    /// <summary>
    /// The host's end of the frames: it starts the module process with this process's id as its
    /// argument, writes requests to its standard input and reads its standard output.
    /// </summary>
    public class ProcessStream : ICommunication, IProcessParam, IMonitor
    {
        private readonly IProcessFactory processFactory;
        private readonly ILogger logger = LoggerManager.GetLogger("ProcessStream");
        private readonly object writelocker = new object();
        private IProcessService process;
        private volatile bool stopped;

        public ProcessStream(IProcessFactory processFactory)
        {
            this.processFactory = processFactory;
        }

        public string ProcessFilePath { get; set; }

        public Action<ModuleInfo> OnDataReceive { get; set; }

        public Result Start()
        {
            try
            {
                // The host's own process id is the child's only argument, and the working
                // directory is the executable's folder.
                var startinfo = new ProcessStartInfo(ProcessFilePath, Process.GetCurrentProcess().Id.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(ProcessFilePath)
                };
                process = processFactory.Create(startinfo);
                // Cleared before the child starts, so an early exit seen by the monitor is still
                // logged.
                stopped = false;
                process.Start();
                // The lambda reads OnDataReceive on every frame, so a handler assigned after Start
                // still receives data.
                process.BeginOutputStream(info => OnDataReceive.SendIfNotNull(info));
                process.BeginErrorStream(info => WriteError(info));
                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        public Result Stop()
        {
            try
            {
                // Set before Kill so the monitor callback treats this exit as expected and does
                // not log it.
                stopped = true;
                if (process != null && !process.HasExited())
                {
                    process.Kill();
                }

                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        public void WriteOutput(ModuleInfo info)
        {
            lock (writelocker)
            {
                // process is null until Start runs, so a write before Start throws.
                process.GetStandardInputStream().WriteFrame(info);
            }
        }

        /// <summary>
        /// Errors of the module process are logged on the host's side.
        /// </summary>
        public void WriteError(ModuleInfo info)
        {
            logger.Log(LogLevel.Error, string.Format("{0}: {1}", ProcessFilePath, JsonConvert.SerializeObject(info.ToDictionary())));
        }

        public void StartMonitoring()
        {
            IProcessService monitored = process;
            // The callback compares against the captured process so that, once a later Start
            // replaces process, the old child's exit is not logged.
            monitored.BeginMonitor(() =>
            {
                if (monitored == process && !stopped)
                {
                    logger.LogFormat(LogLevel.Error, "Module process {0} exited with code {1}", ProcessFilePath, monitored.ExitCode);
                }
            });
        }
    }
}
