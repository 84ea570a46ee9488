/*
 * Carries the path of the executable that a process-based stream launches.
 */
namespace Core.Interfaces
{
    public interface IProcessParam
    {
        string ProcessFilePath { get; set; }
    }
}
