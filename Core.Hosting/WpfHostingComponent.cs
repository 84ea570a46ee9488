/*
 * Maps IUiThread to WpfHost in the container passed to RegisterComponents.
 */
using Core.Interfaces;

namespace Core.Hosting
{
    public class WpfHostingComponent : IRegisterComponent
    {
        public void RegisterComponents(IContainer container)
        {
            container.RegisterType<IUiThread, WpfHost>();
        }
    }
}
