/*
 * Bootstraps a module with a WinForms host registered by WinformHostingComponent; the base RunHost
 * starts it through the container's IUiThread.
 */
using Core.Hosting;
using Core.Interfaces;

namespace Core.BootStrapper
{
    public class WinFormBootStrapper<TModuleController> : BootStrapper<TModuleController>
        where TModuleController: ModuleController
    {
        public WinFormBootStrapper()
            : base()
        {
            
        }

        protected override IRegisterComponent _hostcomponent
        {
            get
            {
                return new WinformHostingComponent();
            }
        }
    }
}
