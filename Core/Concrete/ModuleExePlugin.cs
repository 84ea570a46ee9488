/*
 * Runs a module as a separate executable and talks to it through a communication layer that the
 * factory supplies. Create starts the process and blocks for up to two minutes until OnDataReceive
 * signals the "moduleinitialized" event through resetevent. If the signal arrives, the instance is
 * marked live, sent the current connection state and monitored; on a timeout it is destroyed and
 * marked faulty. OnDataReceive also handles status reports and device-status replies, and forwards
 * every other event as a response. The module named "coremodule" skips the idle timer, and its
 * updates go to the auto-update service instead of a folder copy.
 */
using MITEVEX.Utility;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Core.Concrete
{
    public class ModuleExePlugin : BasePlugin
    {
        private ICommunication commLayer;

        private readonly IFactory factory;

        /// <summary>
        /// Signalled by OnDataReceive and waited on by Create. It is replaced after each successful
        /// wait so that the next start waits for a new signal.
        /// </summary>
        private ManualResetEventSlim resetevent = new ManualResetEventSlim();

        private IAutoUpdateService autoUpdateService;

        private readonly IDirectoryService directoryService;

        public ModuleExePlugin(IAutoUpdateService autoUpdateService, IFactory factory, IDirectoryService directoryService,ILogger logger) : base(logger)
        {
            this.autoUpdateService = autoUpdateService;
            this.factory = factory;
            this.directoryService = directoryService;
        }

        public ModuleExePlugin(IAutoUpdateService autoUpdateService, IFactory factory, IDirectoryService directoryService) : this(autoUpdateService,factory, directoryService, LoggerManager.GetLogger("ModuleExePlugin"))
        {
        }

        protected override void Create()
        {
            // Each Create builds a new communication layer. The executable path is the module
            // folder plus its own name, e.g. folder "...\Scanner" gives "...\Scanner\Scanner.exe".
            commLayer = factory.Create<ICommunication>();

            (commLayer as IProcessParam).ProcessFilePath = Path.Combine(moduledir, Path.GetFileName(moduledir) + ".exe");
            // The handler is attached before Start so that the process's first events, including
            // the initialization one, reach OnDataReceive.
            commLayer.OnDataReceive = OnDataReceive;
            var startresponse = commLayer.Start();
            // A failed start returns without setting IsPersist or isfaultymodule. ExecData then
            // skips Exec, and the next CreateModule tries again.
            if (startresponse.HasError)
            {
                log.Log(LogLevel.Error, startresponse.FormatErrorString());
                return;
            }

            // The wait is 120000 ms, i.e. two minutes. The caller holds objLocker through
            // CreateModule, so other threads that need that lock, such as ExecData's counter, wait
            // as well.
            if (resetevent.Wait(120000))
            {
                // Setting IsPersist starts the idle timer and notifies the callback, and only then
                // is the new process sent the connection state.
                IsPersist = true;
                UpdateModuleInfo();
                resetevent = new ManualResetEventSlim();
                (commLayer as IMonitor).StartMonitoring();
            }
            else
            {//Destroy on fail to initialize
                log.LogFormat(LogLevel.Error, "Error creation module : {0} - initialize time out", this.modulename);
                // isfaultymodule is set after Destroy, so CreateModule never tries this module
                // again.
                Destroy();
                isfaultymodule = true;
                return;
            }
            log.Log(LogLevel.Debug, string.Format("Module instance created : {0}", this.modulename));
        }

        protected override void Destroy()
        {
            if (commLayer != null)
            {
                var destroyresponse = commLayer.Stop();
                // On a stop error it returns early, so IsPersist stays true and the instance still
                // counts as live.
                if (destroyresponse.HasError)
                {
                    log.Log(LogLevel.Error, destroyresponse.FormatErrorString());
                    return;
                }
            }

            //Initial device status after stop, module instance destroyed
            moduledevicestatus = null;
            lastused = null;
            IsPersist = false;
        }

        private void OnDataReceive(ModuleInfo datainfo)
        {
            try
            {

                if (datainfo == null)
                {//Empty data: exit the function, else it would be send as response (same as unexpected data) and crash
                    return;
                }

                // Lower-casing makes event matching case-insensitive; any exception in this
                // handler is logged below and the event is dropped.
                string eventName = datainfo.Attributes.Get("EventName").ToLower();
                switch (eventName)
                {
                    case "moduleinitialized":
                        log.LogFormat(LogLevel.Debug, "Module : {0} is initialized", this.modulename);
                        resetevent.Set();
                        break;
                    case "coremodule"://Module trigger instruction
                        // The payload's "data" entry holds a JSON dictionary of attributes.
                        // Without a "ModuleName" entry the event is ignored.
                        var attributedata = datainfo.GetData<Dictionary<string, string>>();

                        bool isModuleVisible = false;
                        DeviceConnectStatus moduleConnectStatus = DeviceConnectStatus.NotKnown;
                        ModuleInstanceMode instanceMode = ModuleInstanceMode.OnDemand;
                        Dictionary<string, string> moduleAttributes = new Dictionary<string, string>();
                        if (attributedata.ContainsKey("data"))
                        {
                            moduleAttributes = JsonConvert.DeserializeObject<Dictionary<string, string>>(attributedata["data"]);
                        }
                        if (!moduleAttributes.ContainsKey("ModuleName"))
                        {
                            return;
                        }
                        // Missing or unparsable values give false or the enum's zero value,
                        // because TryParse overwrites the initial values when it fails.
                        bool.TryParse(moduleAttributes.ContainsKey("IsModuleVisible") ? moduleAttributes["IsModuleVisible"] : null, out isModuleVisible);
                        Enum.TryParse<DeviceConnectStatus>(moduleAttributes.ContainsKey("IsModuleConnected") ? moduleAttributes["IsModuleConnected"] : null, out moduleConnectStatus);
                        Enum.TryParse<ModuleInstanceMode>(moduleAttributes.ContainsKey("InstanceMode") ? moduleAttributes["InstanceMode"] : null, out instanceMode);
                        // The named module may differ from this one; the callback applies the
                        // status to that name.
                        callback.UpdateModuleStatus(moduleAttributes["ModuleName"], moduleConnectStatus, instanceMode, isModuleVisible);
                        break;
                    case "getdevicestatus":
                        var moduledeviceinfo = datainfo.GetData<Dictionary<string, string>>();

                        // A reply such as {"Data":true} sets moduledevicestatus to true, which
                        // notifies the callback only on change. Without a "data" entry the status
                        // is left as it was.
                        if (moduledeviceinfo.ContainsKey("data"))
                        {//Connected module
                            var isoutput = new { Data = false };
                            isoutput = JsonConvert.DeserializeAnonymousType(moduledeviceinfo["data"], isoutput);
                            moduledevicestatus = isoutput.Data;
                        }
                        break;
                    default:
                        // Any other event is treated as a reply to an earlier request.
                        callback.SendResponseAsync(datainfo);
                        break;
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }

        /// <summary>
        /// Copies the update only when the temp folder exists. Under objLocker, the previous
        /// instance, or this one when there is none, is destroyed first, and then the folder is
        /// copied over the module directory with overwrite. It returns true only if the copy
        /// finishes without throwing.
        /// </summary>
        private bool ApplyUpdate(string tempfolder)
        {
            bool isautoupdateapplied = false;
            try
            {
                if (!string.IsNullOrEmpty(tempfolder) && Directory.Exists(tempfolder))
                {
                    lock (objLocker)
                    {
                        if (oldmoduleplugin != null)
                        {
                            oldmoduleplugin.DestroyModule();
                        }
                        else
                        {
                            Destroy();
                        }

                        directoryService.Copy(tempfolder, moduledir, true);
                        isautoupdateapplied = true;
                    }
                }
                else
                {
                    log.Log(LogLevel.Error, "Temp folder does not exists");
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
            return isautoupdateapplied;
        }

        protected override void UpdateModuleInfo()
        {
            try
            {
                ModuleInfo info = new ModuleInfo();
                // Example: with IsDeviceconnected at Connected the data is
                // {"coredevicestatus":true}; NotConnected or NotKnown send false. Write failures
                // are logged only.
                info.Attributes.Add("ActionName", "GetDeviceStatus");
                // The current connection state is sent to the new process right after it starts,
                // under the parameter name of ModuleController.GetDeviceStatus. Its reply comes
                // back through the "getdevicestatus" event.
                info.Attributes.Add("Data", JsonConvert.SerializeObject(new { coredevicestatus = this.IsDeviceconnected == DeviceConnectStatus.Connected }));

                commLayer.WriteOutput(info);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }

        /// <summary>
        /// The request is written as it stands; its reply arrives later through the default branch
        /// of OnDataReceive.
        /// </summary>
        protected override void Exec(ModuleInfo info)
        {
            commLayer.WriteOutput(info);
        }

        /// <summary>
        /// Core module will not have life span since it is only module which track module life span, allow the process to life like console
        /// </summary>
        protected override void StartTimer()
        {
            if (!this.modulename.Equals("coremodule", StringComparison.OrdinalIgnoreCase))
            {
                base.StartTimer();
            }
        }
        /// <summary>
        /// Core module will not have life span since it is only module which track module life span, allow the process to life like console
        /// </summary>
        protected override void StopTimer()
        {
            if (!this.modulename.Equals("coremodule", StringComparison.OrdinalIgnoreCase))
            {
                base.StopTimer();
            }
        }

        #region Auto update
        /// <summary>
        /// Non-core modules answer the console with an "AsyncTrayAppResponse" event tagged
        /// "UpdateAll", reporting success or failure.
        /// </summary>
        public override void InvokeAutoUpdate(ModuleAttributeCollection autoupdateData)
        {
            string tempfolder = autoupdateData.Get("TempFolder");
            //Core auto update, close communication , destroy all instances and exit core
            if (this.modulename.Equals("coremodule", StringComparison.OrdinalIgnoreCase))
            {
                autoUpdateService.AutoUpdateCoreModule(this.moduledir, tempfolder);
                return;
            }

            var isApplied = this.ApplyUpdate(tempfolder);
            ModuleInfo responsedata = new ModuleInfo();
            responsedata.Attributes.Add("ClientGuid", autoupdateData.Get("ClientGuid"));
            responsedata.Attributes.Add("EventName", "AsyncTrayAppResponse");
            responsedata.Attributes.Add("ModuleName", this.modulename);
            responsedata.Attributes.Add("Caller", "UpdateAll");

            if (isApplied)
            {
                if (callback != null)
                {
                    responsedata.SetData(JSONOutputMessage.Output(false, "Autoupdate successful for module : " + modulename, null, false));
                    callback.SendAutoupdateAsync(responsedata);
                }
                // The temp folder is deleted only after a successful copy, so a failed update
                // leaves it in place.
                directoryService.DeleteDirectory(tempfolder);
            }
            else
            {
                if (callback != null)
                {
                    responsedata.SetData(JSONOutputMessage.Output(true, "Autoupdate failed for module : " + modulename, null, false));
                    callback.SendAutoupdateAsync(responsedata);
                }
            }
        }
        #endregion
    }
}
