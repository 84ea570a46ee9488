namespace Core.Services
{
    using Core.Interfaces;

    using Unity;
    using Unity.Lifetime;

    /// <summary>
    /// IContainer over Unity. Each registered type gets one container-owned instance, so every
    /// service of a module shares the same event aggregator, console stream and host.
    /// </summary>
    public class ContainerService : IContainer
    {
        private readonly IUnityContainer container = new UnityContainer();

        public void RegisterType<TFrom, TTo>() where TTo : TFrom
        {
            this.container.RegisterType<TFrom, TTo>(new ContainerControlledLifetimeManager());
        }

        public void RegisterInstance<T>(T instance)
        {
            this.container.RegisterInstance<T>(instance);
        }

        public T Resolve<T>()
        {
            return this.container.Resolve<T>();
        }

        public T Resolve<T>(string name)
        {
            return this.container.Resolve<T>(name);
        }
    }
}
