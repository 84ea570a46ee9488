using Core.Interfaces;
using Core.Services;
using System.Diagnostics.CodeAnalysis;

namespace Core.Concrete
{
    [ExcludeFromCodeCoverage]
    public class Factory : IFactory
    {
        private readonly IContainer container;
        public Factory(IContainer container)
        {
            this.container = container;
        }
        /// <summary>
        /// Resolves a named registration from the container.
        /// </summary>
        public T Create<T>(string type)
        {
            return container.Resolve<T>(type);
        }

        public T Create<T>()
        {
            return container.Resolve<T>();
        }
    }

    [ExcludeFromCodeCoverage]
    public class ProcessFactory :IProcessFactory
    {
        /// <summary>
        /// Each call wraps the start info in a new ProcessService. Nothing is shared or cached
        /// between calls.
        /// </summary>
        public IProcessService Create(System.Diagnostics.ProcessStartInfo info)
        {
            return new ProcessService(info);
        }
    }
}
