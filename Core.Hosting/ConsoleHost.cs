/*
 * Blocks the thread that calls Start on an unsignaled event until Stop, called from another
 * thread, sets it.
 */
namespace Core.Hosting
{
    using System.Threading;

    using Core.Interfaces;

    internal class ConsoleHost : IHost
    {
        private ManualResetEvent manualResetEvent;

        public void Start()
        {
            if (this.manualResetEvent == null)
            {
                this.manualResetEvent = new ManualResetEvent(false);
                this.manualResetEvent.WaitOne();
            }
        }

        /// <summary>
        /// Before Start has created the event, Stop does nothing.
        /// </summary>
        public void Stop()
        {
            if (this.manualResetEvent != null)
            {
                this.manualResetEvent.Set();
            }
        }
    }
}
