namespace Core.Services
{
    using System;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    using CommunicationLayer;

    using Core.Interfaces;

    using Core.Models;

    using Logging;

    using Newtonsoft.Json;

    /// <summary>
    /// Core service that handles execution of the process.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class ProcessService : IProcessService
    {
        /// <summary>
        /// The _process.
        /// </summary>
        private readonly Process process;

        private static readonly ILogger log =
            LoggerManager.GetLogger("ProcessService");

        /// <summary>
        /// Length of the header is hardcoded
        /// </summary>
        private static readonly int headerlen = "^".Length;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcessService"/> class.
        /// </summary>
        /// <param name="processStartInfo">
        /// The process start info.
        /// </param>
        public ProcessService(ProcessStartInfo processStartInfo)
        {
            // The process is not started here. StartInfo must have UseShellExecute false and
            // redirect the streams used, or StandardOutput, StandardError and StandardInput throw
            // InvalidOperationException.
            this.process = new Process();
            this.process.StartInfo = processStartInfo;
        }

        /// <summary>
        /// Initiates a process
        /// </summary>
        /// <returns>
        /// bool value indicates whether the process is initiated or not
        /// </returns>
        public bool Start()
        {
            return this.process.Start();
        }

        /// <summary>
        /// Initiate read of standard output for given process.
        /// </summary>
        /// <param name="onDataReceive">
        /// callback which will be invoke after receiving the data from process.
        /// </param>
        public void BeginOutputStream(Action<ModuleInfo> onDataReceive)
        {
            // The raw BaseStream is read rather than the StreamReader, because frames carry binary
            // length fields.
            this.StartAsync(onDataReceive, this.process.StandardOutput.BaseStream);
        }

        /// <summary>
        /// Initiate read of error stream for given process.
        /// </summary>
        /// <param name="onDataReceive">
        /// The on data receive callback.
        /// </param>
        public void BeginErrorStream(Action<ModuleInfo> onDataReceive)
        {
            this.StartAsync(onDataReceive, this.process.StandardError.BaseStream);
        }

        /// <summary>
        /// Kills the Process id
        /// </summary>
        public void Kill()
        {
            this.process.Kill();
        }

        /// <summary>
        /// Determines whether the process has exited.
        /// </summary>
        /// <returns>
        /// bool value indicates whether the the process has exited or not.
        /// </returns>
        public bool HasExited()
        {
            return this.process.HasExited;
        }

        /// <summary>
        /// The get standard input stream.
        /// </summary>
        /// <returns>
        /// The <see cref="Stream"/>.
        /// </returns>
        public Stream GetStandardInputStream()
        {
            return process.StandardInput.BaseStream;
        }

        /// <summary>
        /// The close standard input.
        /// </summary>
        public void CloseStandardInput()
        {
            process.StandardInput.Close();
        }

        /// <summary>
        /// The is valid stream.
        /// </summary>
        /// <param name="buffer">
        /// The buffer.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool IsValidStream(byte[] buffer)
        {
            try
            {
                // The buffer holds one byte, and only the "^" marker passes. Any other byte,
                // including one that does not decode to a valid UTF-8 character, gives false.
                var data = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                return data == "^";
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }

            return false;
        }

        /// <summary>
        /// Starts the async loop which will be constantly listening on the given stream
        /// </summary>
        /// <param name="onDataReceive">
        /// Callback which will be invoked after reciving the data.
        /// </param>
        /// <param name="stream">
        /// The stream.
        /// </param>
        private void StartAsync(Action<ModuleInfo> onDataReceive, Stream stream)
        {
            // Frame layout: a "^" byte, a 4-byte Int32 length in machine byte order, then that
            // many bytes of UTF-8 JSON holding one object. For example, 5E 09 00 00 00 followed by
            // {"a":"b"}. LongRunning gives the blocking read loop its own thread for the life of
            // the child.
            Task.Factory.StartNew(
                () =>
                {
                    try
                    {
                        var datastream = stream;
                        // The loop stops when the child exits or a read reports zero bytes. An
                        // exception within one message is logged and reading carries on, so after
                        // a bad length or bad JSON the reader scans forward for the next marker.
                        while (!this.process.HasExited)
                        {
                            try
                            {
                                var headerdata = new byte[headerlen];
                                // A zero count is treated as end of stream.
                                var len = datastream.ReadExact(headerdata, 0, headerdata.Length);
                                if (len == 0)
                                {
                                    break;
                                }

                                // Bytes outside a frame are dropped one at a time, so stray output
                                // before a marker is skipped.
                                if (!this.IsValidStream(headerdata))
                                {
                                    // keep on searching header
                                    continue;
                                }

                                headerdata = new byte[4];
                                len = datastream.ReadExact(headerdata, 0, headerdata.Length);

                                if (len == 0)
                                {
                                    log.Log(LogLevel.Error, "Unexpected end-of-stream while reading a message");
                                    break;
                                }

                                // For example, bytes 09 00 00 00 give 9 on a little-endian
                                // machine. A negative length makes the array allocation throw, and
                                // the catch below drops the message.
                                var dataLen = BitConverter.ToInt32(headerdata, 0);
                                var data = new byte[dataLen];

                                len = datastream.ReadExact(data, 0, data.Length);

                                if (len == 0)
                                {
                                    log.Log(LogLevel.Error, "Unexpected end-of-stream while reading a message");
                                    break;
                                }

                                // Only the bytes actually read are decoded. A payload that is not
                                // a JSON object throws here, and the message is dropped.
                                var datadic =
                                    JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(
                                        Encoding.UTF8.GetString(data, 0, len));
                                var moduleinfo = new ModuleInfo();

                                foreach (var valpair in datadic)
                                {
                                    moduleinfo.Attributes.Add(valpair.Key, valpair.Value);
                                }
                                
                                // The callback runs on the reader thread. A slow callback stalls
                                // reading, and an exception it throws is logged while reading
                                // continues.
                                onDataReceive(moduleinfo);
                            }
                            catch (Exception ex)
                            {
                                log.LogException(ex);
                            }
                        }

                        // Reached after end of stream while the child still runs. The child is
                        // killed because its output can no longer be read.
                        if (!this.process.HasExited)
                        {
                            log.Log(LogLevel.Warning, "Killing child process due to an invalid stream state");
                            this.process.Kill();
                        }
                    }
                    catch (Exception ex)
                    {
                        log.LogException(ex);
                    }
                },
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
              TaskScheduler.Default);
        }

        /// <summary>
        /// The wait for exit.
        /// </summary>
        /// <param name="miliseconds">
        /// The miliseconds.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool WaitForExit(int miliseconds)
        {
            return process.WaitForExit(miliseconds);
        }

        /// <summary>
        /// The wait for exit.
        /// </summary>
        public void WaitForExit()
        {
            process.WaitForExit();
        }

        /// <summary>
        /// Starts a process to monitor its termination, once it's terminated execute callback
        /// </summary>
        /// <param name="onProcessTerminated">
        /// The action that should be executed once the process is terminated.
        /// </param>
        public void BeginMonitor(Action onProcessTerminated)
        {
            if (onProcessTerminated != null)
            {
                // With a null callback no task is started. Otherwise a pool thread stays blocked
                // until the child exits, and then the callback runs on that thread.
                Task.Factory.StartNew(() =>
                {
                    process.WaitForExit();
                    onProcessTerminated();
                });
            }
        }

        /// <summary>
        /// Gets handle of the process
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                // Throws if the process was never started.
                return process.Handle;
            }
        }

        /// <summary>
        /// Gets exit code value of the processs
        /// </summary>
        public int ExitCode
        {
            get
            {
                // Throws InvalidOperationException until the process has exited.
                return process.ExitCode;
            }
        }
    }
}
