/*
 * Wraps a child process: starting, killing, exit checks and waits, its standard input stream, and
 * asynchronous reads of its output and error delivered as ModuleInfo values.
 */
using System;
using System.IO;
using Core.Models;

namespace Core.Interfaces
{
    public interface IProcessService
    {
        bool Start();

        void BeginOutputStream(Action<ModuleInfo> onDataReceive);

        void BeginErrorStream(Action<ModuleInfo> onDataReceive);

        void Kill();

        bool HasExited();

        Stream GetStandardInputStream();

        void CloseStandardInput();

        bool WaitForExit(int miliseconds);

        void WaitForExit();

        void BeginMonitor(Action onProcessTerminated);

        IntPtr Handle { get; }

        int ExitCode { get; }
    }
}
