/*
 * Declares a loadable module's lifecycle (load, create, destroy, lock, reload, update), its
 * device, instance and visibility state, and how it receives data and auto-update requests.
 */
using Core.Models;

namespace Core.Interfaces
{
    public interface IModulePlugin
    {
        /// <summary>
        /// Takes the module's directory, the callback it reports through, and a previous plugin
        /// instance.
        /// </summary>
        void Load(string moduledir, IModuleCallback callback, IModulePlugin oldmoduleplugin);

        string Moduletype { get; }

        void CreateModule();

        void DestroyModule();

        void LockModule();

        void UnLockModule();

        void Reload();

        void UpdateModule();

        bool GetDeviceStatus();

        DeviceConnectStatus IsDeviceconnected { get; set; }

        ModuleInstanceMode InstanceMode { get; set; }

        bool IsModuleVisible { get; set; }

        bool IsPersist { get; }

        void ExecData(ModuleInfo info);

        void InvokeAutoUpdate(ModuleAttributeCollection data);
    }
}
