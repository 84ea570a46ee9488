/*
 * Maps IUiThread to WinFormHost in the container passed to RegisterComponents.
 */
namespace Core.Hosting
{
    using Core.Interfaces;

    public class WinformHostingComponent : IRegisterComponent
    {
        public void RegisterComponents(IContainer container)
        {
            container.RegisterType<IUiThread, WinFormHost>();
        }
    }
}
