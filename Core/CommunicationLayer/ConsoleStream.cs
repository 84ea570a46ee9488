/*
 * Carries framed messages for a module running as a child process. Start opens standard input,
 * output and error, then starts a reader thread that parses each input frame into a ModuleInfo and
 * passes it to OnDataReceive. WriteOutput and WriteError share one lock, so only one frame is
 * written at a time. SendEvent writes each envelope of an event as its own output frame. Stop only
 * sets a flag that the reader checks between frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Core.Interfaces;
using Core.Models;
using Logging;
using MITEVEX.Utility;
using Newtonsoft.Json;

namespace CommunicationLayer
{
    /// <summary>
    /// The module's end of the frames: requests come in on standard input, responses go out on
    /// standard output and errors on standard error.
    /// </summary>
    public class ConsoleStream : ICommunication, IModuleCommunication
    {
        private readonly IConsoleStream consolestream;
        private readonly ILogger logger = LoggerManager.GetLogger("ConsoleStream");
        private readonly object writelocker = new object();
        private Stream output;
        private Stream error;
        /// <summary>
        /// Stop sets this and the reader thread reads it, hence volatile. It is checked only before
        /// each frame, so a read blocked on input is not interrupted.
        /// </summary>
        private volatile bool stopped;

        public ConsoleStream(IConsoleStream consolestream)
        {
            this.consolestream = consolestream;
        }

        public Action<ModuleInfo> OnDataReceive { get; set; }

        public Result Start()
        {
            try
            {
                Stream input = consolestream.OpenStandardInput();
                // Output comes from Console directly, while input and error come from the injected
                // IConsoleStream.
                output = Console.OpenStandardOutput();
                error = consolestream.OpenStandardError();
                stopped = false;
                // This is a background thread, so a read blocked on input does not keep the
                // process alive at exit.
                new Thread(() => ReadFrames(input)) { IsBackground = true, Name = "ConsoleStream" }.Start();
                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        public Result Stop()
        {
            stopped = true;
            return new Result();
        }

        public void WriteOutput(ModuleInfo info)
        {
            Write(output, info);
        }

        public void WriteError(ModuleInfo info)
        {
            Write(error, info);
        }

        /// <summary>
        /// Sends the data as the envelopes of MessageUtils.GetEnvelopes, each in the Data of its
        /// own frame.
        /// </summary>
        public Result SendEvent(string modulename, string eventname, Dictionary<string, string> data)
        {
            try
            {
                // If a later step throws, envelopes already written stay sent and the Result
                // carries the exception.
                foreach (object envelope in MessageUtils.GetEnvelopes(JsonConvert.SerializeObject(data), eventname))
                {
                    var info = new ModuleInfo();
                    info.Attributes.Add("EventName", eventname);
                    info.Attributes.Add("ModuleName", modulename);
                    info.SetData(envelope);
                    WriteOutput(info);
                }

                return new Result();
            }
            catch (Exception ex)
            {
                return new Result(ex);
            }
        }

        private void Write(Stream stream, ModuleInfo info)
        {
            lock (writelocker)
            {
                stream.WriteFrame(info);
            }
        }

        /// <summary>
        /// Reads frames until the input ends or Stop is called; bytes outside a frame are skipped.
        /// </summary>
        private void ReadFrames(Stream input)
        {
            var header = new byte[5];
            while (!stopped && consolestream.ReadExact(input, header, 0, 1) == 1)
            {
                // A byte other than '^' is dropped and the scan moves on to the next byte, so
                // stray output before a frame is skipped.
                if (header[0] != '^')
                {
                    continue;
                }

                if (consolestream.ReadExact(input, header, 1, 4) < 4)
                {
                    break;
                }

                int length = consolestream.ByteToInt32(header, 1);
                var data = new byte[length];
                // A payload cut short by the end of input stops reading, so a partial frame is
                // never delivered.
                if (consolestream.ReadExact(input, data, 0, length) < length)
                {
                    break;
                }

                try
                {
                    // The payload must be a JSON object of string values. A parse error, or an
                    // exception thrown by the handler, is logged and reading goes on with the next
                    // frame.
                    var attributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(consolestream.GetUTF8String(data, 0, length));
                    OnDataReceive.SendIfNotNull(ModuleInfo.Clone(attributes));
                }
                catch (Exception ex)
                {
                    logger.LogException(ex);
                }
            }
        }
    }
}
