namespace Core.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Management;

    using Core.Interfaces;

    using Logging;

    /// <summary>
    /// Provides capabitility to register for registry key changes
    /// </summary>
    public class RegistryWatcherService : IRegistryWatcherService
    {
        /// <summary>
        /// Gets value of <see cref="ManagementEventWatcher"/>
        /// </summary>
        private ManagementEventWatcher watcher;

        /// <summary>
        /// Holds the Action for the callback which is invoked after registry key change.
        /// </summary>
        private Action onRegistryKeyChange;

        /// <summary>
        /// Instance of <see cref="ILogger"/>
        /// </summary>
        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryWatcherService"/> class.
        /// </summary>
        public RegistryWatcherService()
            :this(LoggerManager.GetLogger("RegistryWatcherService"))
        {
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryWatcherService"/> class.
        /// </summary>
        public RegistryWatcherService(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Initiate registration of events, when key changes occurs callback will be invoked.
        /// </summary>
        /// <param name="watcherquery">Registry watcher query to execute</param>
        /// <param name="registrychangecallback">
        /// Callback that will be invoked after changes have been made to monitoring registry key
        /// </param>
        /// <returns>
        /// Bool indicates success or failure
        /// </returns>
        public bool Start(string watcherquery, Action registrychangecallback)
        {
            // One watcher per instance. A second Start throws internally, is logged, and returns
            // false. This happens even after Dispose, since the field is not cleared there.
            bool isOk = false;
            try
            {
                if (null != watcher)
                {
                    throw new Exception("Registry Watcher is already running");
                }

                // The query is WQL over WMI registry events. An invalid query or key usually fails
                // at watcher.Start and is caught below.
                var eQuery = new WqlEventQuery(watcherquery);
                this.watcher = new ManagementEventWatcher(eQuery);
                // The callback is stored and the handler attached before Start, so an event that
                // arrives at once is not lost.
                this.onRegistryKeyChange = registrychangecallback;
                this.watcher.EventArrived += this.handleevent;
                this.watcher.Start();
                isOk = true;
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }

            return isOk;
        }

        /// <summary>
        /// Dispose the <see cref="RegistryWatcherService"/>.
        /// Make stop the <see cref="ManagementEventWatcher"/>.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (null == this.watcher)
                {
                    return;
                }

                // Detaching first keeps an event that arrives during shutdown from reaching the
                // callback.
                this.watcher.EventArrived -= this.handleevent;
                this.watcher.Stop();
                this.watcher.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogException(ex);
            }
         }

        /// <summary>
        /// Handles the event which invoke this callback after registered key changes occur.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The <see cref="EventArrivedEventArgs"/>.
        /// </param>
        private void handleevent(object sender, EventArrivedEventArgs e)
        {
            // Runs on a WMI thread, not the caller's. An exception from the callback leaves this
            // method before the watcher is restarted.
            if (null != this.onRegistryKeyChange)
            {
                this.onRegistryKeyChange();
            }

            //restart the monitoring after handling the event
            this.watcher.Stop();
            // Stop followed by Start re-arms the event query after each change.
            this.watcher.Start();
        }
    }
}
