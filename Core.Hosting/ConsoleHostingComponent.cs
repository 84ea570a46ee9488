/*
 * Maps IHost to ConsoleHost in the container passed to RegisterComponents.
 */
using Core.Interfaces;

namespace Core.Hosting
{
    public class ConsoleHostingComponent : IRegisterComponent
    {
        public void RegisterComponents(IContainer container)
        {
            container.RegisterType<IHost, ConsoleHost>();
        }
    }
}
