namespace Core.Interfaces
{
    /// <summary>
    /// Keeps a module process alive from Start until Stop.
    /// </summary>
    public interface IHost
    {
        void Start();

        void Stop();
    }
}
