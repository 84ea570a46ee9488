/*
 * Runs a WPF dispatcher loop on a hidden customWindow and marshals actions onto its thread through
 * the window's Dispatcher, falling back to the caller's thread before Start. Start blocks in
 * Application.Run. Stop closes the window on its dispatcher, then shuts the dispatcher down, and
 * writes failures to the event log.
 */
using System;

using Unity;

namespace Core.Hosting
{
    using System.Diagnostics;
    using System.Windows;
    using Core.Interfaces;

    internal class WpfHost : IHost, IUiThread
    {
        protected readonly IPublisher publisher;
        private Window window;

        public WpfHost()
        {
        }

        /// <summary>
        /// Unity uses this constructor; the subscriber is kept as publisher only if it also
        /// implements IPublisher, otherwise publisher is null.
        /// </summary>
        [InjectionConstructor]
        public WpfHost(ISubscriber subscriber)
        {
            this.publisher = subscriber as IPublisher;
        }

        public void Start()
        {
            this.window = this.GetInvisibleHost();

            // WPF allows one Application per AppDomain, so an existing one is reused rather than
            // created again.
            if (Application.Current == null)
            {
                new Application();
            }

            Application.Current.Run(this.window);
        }

        public void Stop()
        {
            // Stop before Start is a no-op.
            if (this.window == null)
            {
                return;
            }

            try
            {
                this.window.Dispatcher.Invoke(() =>
                {
                    this.window.Close();
                });
                this.window.Dispatcher.InvokeShutdown();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Apollo", ex.Message + ex.StackTrace);
            }
        }

        public void Execute(Action action)
        {
            if (this.window != null && this.window.Dispatcher != null)
            {
                this.window.Dispatcher.Invoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        private Window GetInvisibleHost()
        {
            var hostWindow = new customWindow(this.publisher) { Title = "Wpf-Window", Opacity = 0, ShowInTaskbar = false, WindowState = WindowState.Minimized };
            hostWindow.Loaded += this.window_Loaded;
            return hostWindow;
        }

        private void window_Loaded(object sender, RoutedEventArgs e)
        {
            this.window.Visibility = Visibility.Hidden;
        }
    }
}
