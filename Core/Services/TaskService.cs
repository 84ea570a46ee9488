namespace Core.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;
    using System.Threading.Tasks;

    using Core.Interfaces;

    /// <summary>
    /// Core task service.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class TaskService : ITaskService
    {
        /// <summary>
        /// The start new.
        /// </summary>
        /// <param name="action">
        /// The action.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation Token.
        /// </param>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public Task StartNew(Action action, CancellationToken cancellationToken)
        {
            // Without explicit options this runs on TaskScheduler.Current. A token already
            // cancelled gives a cancelled task whose action never runs.
            return Task.Factory.StartNew(action, cancellationToken);
        }

        public void ContinueWith(Task taskListener, Action<Task> action)
        {
            // The continuation runs whether the task succeeded, faulted or was cancelled. The task
            // it returns is discarded.
            taskListener.ContinueWith(action);
        }
    }
}
