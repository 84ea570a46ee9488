/*
 * Bootstraps a module with a console host, registering ConsoleHostingComponent and resolving IHost
 * directly instead of through IUiThread.
 */
using Core.Hosting;
using Core.Interfaces;

namespace Core.BootStrapper
{
    public class ConsoleBootStrapper<TModuleController> : BootStrapper<TModuleController>
        where TModuleController : ModuleController
    {
        public ConsoleBootStrapper()
            : base()
        {
            
        }

        protected override void RunHost()
        {
            host = _container.Resolve<IHost>();
            host.Start();
        }

        /// <summary>
        /// A new component instance is built on each read.
        /// </summary>
        protected override IRegisterComponent _hostcomponent
        {
            get
            {
                return new ConsoleHostingComponent();
            }
        }
    }
}
