/*
 * Starts a module process. Run sets up logging and lets each registered component, then the host
 * component, fill the container. It then starts the communication layer, builds the controller,
 * wires incoming data to the resolved handler, announces the module to core and finally starts the
 * host. Any exception in Run is logged rather than thrown. Subclasses choose the host by supplying
 * _hostcomponent and may override RunHost. When the command line carries a numeric parent process
 * id, a background task polls that process and calls Dispose once it is gone, and Dispose always
 * ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Core.Engine;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Logging;

namespace Core.BootStrapper
{
    public abstract class BootStrapper<TModuleController> : IBootStrapper
        where TModuleController : ModuleController
    {
        protected IContainer _container;
        private TModuleController _instance;
        protected IHost host;
        protected ILogger logger;

        private ICommunication _commLayer;
        private IDataReceiveHandler _datareceivehandler;

        //Initialize AssemblyResolver in Constructor
        private IAssemblyResolver _assemblyResolver;

        /// <summary>
        /// Filled by the constructor and RegisterComponent, then read once in list order by
        /// RegisterContainers during Run, so components added after Run are never registered.
        /// </summary>
        protected readonly List<IRegisterComponent> _components;

        protected abstract IRegisterComponent _hostcomponent { get; }

        public BootStrapper()
            : this(new AssemblyResolver(AppDomain.CurrentDomain))
        {


        }

        /// <summary>
        /// Defaults to a new ContainerService and a component list holding only the core
        /// registrations for the controller type.
        /// </summary>
        public BootStrapper(IAssemblyResolver assemblyResolver)
            : this(assemblyResolver, new ContainerService(), new List<IRegisterComponent>() { new RegisterCoreComponents<TModuleController>() })
        {

        }
        public BootStrapper(IAssemblyResolver assemblyResolver, IContainer container, List<IRegisterComponent> components)
        {
            _assemblyResolver = assemblyResolver;
            _container = container;
            // A null list becomes empty so RegisterComponent and RegisterContainers can add to and
            // iterate it.
            _components = components ?? new List<IRegisterComponent>();

            //Monitor the parent process when its id is passed as argument
            string[] args = Environment.GetCommandLineArgs();
            // args[0] is the program itself, so the parent id is the first real argument.
            if (args != null && args.Length > 1)
            {
                MonitorParentProcessRunning(args[1]);
            }
        }
        protected void SetLogger()
        {
            // With a base directory root/modules/X the grandparent is root, giving
            // root/modules/CoreModule for the log schema and root/Logs for log files.
            string sourceBaseDirPath = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Parent.FullName;

            string coreModulePath = Path.Combine(sourceBaseDirPath, "modules", "CoreModule");

            string logDirectoryPath = Path.Combine(sourceBaseDirPath, "Logs");

            LoggerManager.SchemaFilePath = Path.Combine(coreModulePath, "Logging.xsl");
            LoggerManager.LogBaseFolderPath = logDirectoryPath;
            logger = LoggerManager.GetLogger("BootStrapper");
        }

        protected virtual void RunHost()
        {
            IUiThread uiThread = _container.Resolve<IUiThread>();
            // The resolved UI thread object must also implement IHost; otherwise the cast yields
            // null and Start throws.
            host = uiThread as IHost;
            host.Start();
        }
        private void StartCommLayer()
        {
            _commLayer = _container.Resolve<IModuleCommunication>() as ICommunication;
            // An error Result becomes an exception, which ends Run before the controller or host
            // are created.
            Result result = _commLayer.Start();
            if (result.HasError)
            {
                throw new Exception(result.FormatErrorString());
            }
        }

        private void CreateController()
        {
            //Resolve the instance of controller which has been registered in RegisterController Method
            _instance = _container.Resolve<TModuleController>();
            _container.RegisterInstance<TModuleController>(_instance);

            if (_instance == null)
            {
                throw new Exception(string.Format("Controller instance type: {0} is not initialized", typeof(TModuleController)));
            }
        }

        private void RegisterContainers()
        {
            foreach (IRegisterComponent component in this._components)
            {
                component.RegisterComponents(_container);
            }

            // Host registrations come after every component in _components.
            _hostcomponent.RegisterComponents(_container);

            //Register AssemblyResolver to Resolve UnmanagedDll Time
            _container.RegisterInstance<IAssemblyResolver>(_assemblyResolver);
            // Every consumer of ILogger from the container gets a logger named after the
            // controller type.
            _container.RegisterInstance<ILogger>(LoggerManager.GetLogger(typeof(TModuleController).ToString()));
            _container.RegisterInstance<IContainer>(_container);            
            // Code without the container, such as EventDataReceiver's one-argument constructor,
            // finds the module's event aggregator here.
            ServiceLocator.RegisterInstance<ISubscriber>(_container.Resolve<ISubscriber>());
        }

        private void RunContainers()
        {
            StartCommLayer();
            CreateController();
            // The handler is resolved before the callback is attached, so data arriving from core
            // always finds a handler.
            _datareceivehandler = _container.Resolve<IDataReceiveHandler>();
            _commLayer.OnDataReceive = OnDataReceive;

            //send module initialized data to core for each module
            ModuleInfo moduleinfo = new ModuleInfo();
            // Core is told the module is ready only after the controller exists and the callback
            // is wired.
            moduleinfo.Attributes.Add("EventName", "moduleinitialized");
            _commLayer.WriteOutput(moduleinfo);
            logger.Log(LogLevel.Info, "Module is initialized");
        }

        private void OnDataReceive(ModuleInfo inputinfo)
        {
            _datareceivehandler.ProcessData(inputinfo);
        }

        private void MonitorParentProcessRunning(string parentprocid)
        {
            //Convert parent pid string to int
            int procid = -1;
            // A non-numeric argument such as "abc" leaves monitoring off.
            bool result = int.TryParse(parentprocid, out procid);
            if (result)
            {
                try
                {
                    // The polling runs in a background task so the constructor returns at once.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            // Polled, since under Mono WaitForExit on a process that is not this
                            // one's child does not follow its exit: it can return at once.
                            Process parentproc = Process.GetProcessById(procid);
                            while (!parentproc.HasExited)
                            {
                                // Checked every half second, so the module exits within about 500
                                // ms of the parent ending.
                                Thread.Sleep(500);
                            }

                            // Dispose ends the process, so this task never returns normally.
                            Dispose();
                        }
                        catch (Exception e)
                        {
                            // A parent that is already gone tears the module down too. This runs
                            // from the constructor, so logger can still be null before SetLogger.
                            if (logger != null)
                                logger.LogException(e);
                            Dispose();
                        }
                    });
                }
                catch (Exception e)
                {
                    logger.LogException(e);
                }
            }
        }
        public void RegisterComponent(IRegisterComponent component)
        {
            // Null is ignored, and a component only takes effect if it is added before Run.
            if (component != null)
                _components.Add(component);
        }

        public void Run()
        {
            try
            {
                // Order matters. The logger comes first because later steps log through it,
                // registration precedes any Resolve, and the host starts only after the module is
                // announced.
                SetLogger();
                RegisterContainers();
                RunContainers();
                RunHost();
                logger.Log(LogLevel.Info, "Host started");
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
        }
        public void Dispose()
        {
            // Each step is skipped when its object was never created, since Dispose can run from
            // the parent monitor before Run. The finally block exits the process with code 0
            // whether or not a step threw.
            try
            {
                //Dispose Controller
                if (_instance != null)
                    _instance.Dispose();

                //Stop Communication Layer
                if (_commLayer != null)
                {
                    // The callback is detached before Stop so no further data reaches the handler
                    // during shutdown.
                    _commLayer.OnDataReceive = null;
                    _commLayer.Stop();
                }

                // Unhooks the resolver's app domain events.
                if (_assemblyResolver != null)
                    _assemblyResolver.Dispose();

                if (host != null)
                    host.Stop();
            }
            catch (Exception e)
            {
                logger.LogException(e);
            }
            finally
            {
                //Kill the current process
                Environment.Exit(0);
            }

        }
    }
}
