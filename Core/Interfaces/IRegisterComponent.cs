namespace Core.Interfaces
{
    /// <summary>
    /// Adds a group of registrations to a container.
    /// </summary>
    public interface IRegisterComponent
    {
        void RegisterComponents(IContainer container);
    }
}
