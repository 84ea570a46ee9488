/*
 * Maps the core service interfaces to their concrete types in the container passed to
 * RegisterComponents. The generic controller type is passed through to the data receive handler;
 * every other mapping is fixed.
 */
namespace Core.Services
{
    using System.Diagnostics.CodeAnalysis;

    using CommunicationLayer;

    using Core.Engine;
    using Core.Interfaces;
    using Core.Models;

    /// <summary>
    /// This class registers the core engine dependencies.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class RegisterCoreComponents<TModuleController> : IRegisterComponent
    {
        /// <summary>
        /// Register components with the  <see cref="IContainer"/>.
        /// </summary>
        /// <param name="container">
        /// The container.
        /// </param>
        public void RegisterComponents(IContainer container)
        {
            container.RegisterType<ISubscriber, EventAggregator>();
            container.RegisterType<IModuleCommunication, ConsoleStream>();
            // The controller type this class was created with closes the generic handler, so each
            // controller type needs its own RegisterCoreComponents.
            container.RegisterType<IDataReceiveHandler, DataReceiveHandler<TModuleController>>();
            container.RegisterType<IDirectoryService, DirectoryService>();
            // RegistryService and InstallationInfoService take an IRegistryFactory in their
            // constructors.
            container.RegisterType<IRegistryFactory,
                Core.Concrete.SystemRegistryFactory>();

            container.RegisterType<IWebClientFactory,
                Core.Concrete.SystemWebClientFactory>();

            // Both FileDownloadService constructors take the IWebClientFactory mapped above.
            container.RegisterType<IFileDownLoadService, FileDownloadService>();
            container.RegisterType<IRegistryService, RegistryService>();
            container.RegisterType<ICertificateService, CertificateService>();
            container.RegisterType<ITaskService, TaskService>();
            container.RegisterType<IConsoleStream, ConsoleStreamService>();
            container.RegisterType<IChunkDataHandler, ChunkDataHandler>();
            container.RegisterType<IInstallationInfoService, InstallationInfoService>();
        }
    }
}
