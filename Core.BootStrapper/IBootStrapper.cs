/*
 * A disposable entry point whose Run starts the module.
 */
using System;

namespace Core.BootStrapper
{
    public interface IBootStrapper : IDisposable
    {
        void Run();
    }
}
