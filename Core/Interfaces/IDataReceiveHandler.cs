/*
 * Declares a single handler that processes an incoming ModuleInfo and returns a bool.
 */
using Core.Models;

namespace Core.Interfaces
{
    public interface IDataReceiveHandler
    {
        bool ProcessData(ModuleInfo inputinfo);
    }
}
