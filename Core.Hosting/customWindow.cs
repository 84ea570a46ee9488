/*
 * Window that publishes a sourceinitialized message tagged sourcetype wpf once WPF has created its
 * native window source.
 */
namespace Core.Hosting
{
    using System.Collections.Generic;
    using System.Windows;

    using Core.Engine;
    using Core.Interfaces;

    internal class customWindow : Window
    {
        protected readonly IPublisher publisher;

        public customWindow(IPublisher publisher)
        {
            this.publisher = publisher;
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Without an injected publisher it tries the located ISubscriber as an IPublisher; if
            // that also fails, nothing is published.
            var publisher = this.publisher ?? ServiceLocator.GetInstance<ISubscriber>() as IPublisher;
            if (publisher != null)
            {
                publisher.Publish(
                    "sourceinitialized",
                    new Dictionary<string, object> { { "sourcetype", "wpf" } });
            }
        }
    }
}
