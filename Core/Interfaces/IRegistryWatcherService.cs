/*
 * A disposable watcher, started with a query and a callback to run when the registry changes.
 */
using System;

namespace Core.Interfaces
{
    public interface IRegistryWatcherService : IDisposable
    {
        bool Start(string watcherquery, Action registrychangecallback);
    }
}
