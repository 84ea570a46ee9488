/*
 * Runs a Windows Forms message loop on a hidden form and lets callers marshal actions onto that
 * loop's thread. Start blocks while Application.Run pumps messages. Stop closes the form through
 * Execute, which ends the loop, and writes any failure to the event log.
 */
namespace Core.Hosting
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;

    using Core.Interfaces;

    internal class WinFormHost : IHost, IUiThread
    {
        private Form form;

        public void Start()
        {
            this.form = this.GetInvisibleHost();
            Application.Run(this.form);
        }

        public void Stop()
        {
            try
            {
                // Close runs on the form's own thread, as Windows Forms requires.
                this.Execute(this.form.Close);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Apollo", ex.Message + ex.StackTrace);
            }
        }

        /// <summary>
        /// Before Start has created the form, the action runs on the caller's thread instead.
        /// </summary>
        public void Execute(Action action)
        {
            if (this.form != null)
            {
                this.form.Invoke(action);
            }
            else
            {
                action.Invoke();
            }
        }

        private Form GetInvisibleHost()
        {
            // Zero opacity, minimized and kept off the taskbar so it never shows; the Load handler
            // then hides it.
            var hostWindow = new Form { Name = "Win-Form", Opacity = 0, ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
            hostWindow.Load += this.window_Loaded;
            return hostWindow;
        }

        private void window_Loaded(object sender, EventArgs e)
        {
            this.form.Visible = false;
        }
    }
}
