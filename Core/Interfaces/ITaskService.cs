/*
 * Wraps starting a task with a cancellation token and attaching a continuation, so scheduling can
 * be substituted.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Interfaces
{
    public interface ITaskService
    {
        Task StartNew(Action action, CancellationToken cancellationToken);

        void ContinueWith(Task taskListener, Action<Task> action);
    }
}
