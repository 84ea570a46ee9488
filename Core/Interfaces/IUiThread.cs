using System;

namespace Core.Interfaces
{
    /// <summary>
    /// Runs an action on the host's interface thread.
    /// </summary>
    public interface IUiThread
    {
        void Execute(Action action);
    }
}
