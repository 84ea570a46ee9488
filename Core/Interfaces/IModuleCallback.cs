using Core.Models;

namespace Core.Interfaces
{
    /// <summary>
    /// The module manager's side of a plugin: it receives responses and state changes.
    /// </summary>
    public interface IModuleCallback
    {
        void RefreshModule(string modulename);

        void SendNotification(string modulename);

        void UpdateModuleStatus(string modulename, DeviceConnectStatus connectstatus, ModuleInstanceMode instancemode, bool ismodulevisible);

        void SendResponseAsync(ModuleInfo info);

        void SendAutoupdateAsync(ModuleInfo info);
    }
}
