/*
 * Declares one call that starts monitoring; ProcessStream uses it to watch its child process exit.
 */
namespace Core.Interfaces
{
    public interface IMonitor
    {
        void StartMonitoring();
    }
}
