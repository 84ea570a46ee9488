using System;
using Core.Models;

namespace Core.Interfaces
{
    /// <summary>
    /// One end of the frames exchanged between a host and a module process.
    /// </summary>
    public interface ICommunication
    {
        Result Start();

        Result Stop();

        Action<ModuleInfo> OnDataReceive { get; set; }

        void WriteOutput(ModuleInfo info);

        void WriteError(ModuleInfo info);
    }
}
