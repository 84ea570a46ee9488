/*
 * Declares chunk aggregation: each chunk arrives as a ModuleInfo, and results and errors leave
 * through two callbacks.
 */
using System;
using Core.Models;

namespace Core.Interfaces
{
    public interface IChunkDataHandler
    {
        void AggregateChunk(ModuleInfo info, Action<ModuleInfo> senddata, Action<Exception> senderror);
    }
}
