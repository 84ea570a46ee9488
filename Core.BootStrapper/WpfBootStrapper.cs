/*
 * Bootstraps a module with a WPF host registered by WpfHostingComponent and started by the base
 * RunHost through the container's IUiThread.
 */
using Core.Hosting;
using Core.Interfaces;

namespace Core.BootStrapper
{
    public class WpfBootStrapper<TModuleController> : BootStrapper<TModuleController>
        where TModuleController : ModuleController
    {
        public WpfBootStrapper()
            : base()
        {
            
        }

        protected override IRegisterComponent _hostcomponent
        {
            get
            {
                return new WpfHostingComponent();
            }
        }
    }
}
