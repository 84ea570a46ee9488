namespace Core.Interfaces
{
    /// <summary>
    /// Registers and resolves the services of a module or host.
    /// </summary>
    public interface IContainer
    {
        void RegisterType<TFrom, TTo>() where TTo : TFrom;

        void RegisterInstance<T>(T instance);

        T Resolve<T>();

        T Resolve<T>(string name);
    }
}
