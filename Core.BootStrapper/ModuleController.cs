using System;
using System.Collections.Generic;
using System.IO;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Logging;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Core.BootStrapper
{
    /// <summary>
    /// Base class for device controllers. It answers the host's GetDeviceStatus request and tracks
    /// session lock state.
    /// </summary>
    public abstract class ModuleController : IDisposable
    {
        protected readonly IModuleCommunication commLayer;
        protected readonly IAssemblyResolver assemblyResolver;
        protected readonly ISubscriber eventsubscriber;
        protected readonly ILogger log;
        protected readonly IUiThread uithread;
        protected bool moduleLocked;

        //Modulename
        protected readonly string modulename;

        //Device status
        private bool _coredevicestatus;
        private bool _isdeviceconfigured;
        protected bool IsDeviceConfigured
        {
            get
            {
                return _isdeviceconfigured;
            }
            // The change callback fires only when the value changes, but the status is sent to the
            // core on every assignment.
            private set
            {
                if (_isdeviceconfigured != value)
                {
                    _isdeviceconfigured = value;
                    DeviceConfigurationCallback(value);
                }

                SendDeviceConfigStatus(value);
            }

        }
        protected Action<bool> OnDeviceConfigurationChange { get; set; }

        #region Constructor for module controller

        public ModuleController(IAssemblyResolver assemblyResolver, IModuleCommunication commLayer, ISubscriber eventsubscriber) :
            this(assemblyResolver, commLayer, eventsubscriber, null, null)
        {

        }

        public ModuleController(IAssemblyResolver assemblyResolver, IModuleCommunication commLayer, ISubscriber eventsubscriber, IUiThread uithread) :
            this(assemblyResolver, commLayer, eventsubscriber, uithread, null)
        {

        }
        public ModuleController(IAssemblyResolver assemblyResolver, IModuleCommunication commLayer, ISubscriber eventsubscriber, ILogger log) :
            this(assemblyResolver, commLayer, eventsubscriber, null, log)
        {

        }
        public ModuleController(IAssemblyResolver assemblyResolver, IModuleCommunication commLayer, ISubscriber eventsubscriber, IUiThread uithread, ILogger log)
        {
            this.commLayer = commLayer;
            this.assemblyResolver = assemblyResolver;
            this.eventsubscriber = eventsubscriber;
            // Without a logger, the one the bootstrapper registers for the controller's type.
            this.log = log ?? LoggerManager.GetLogger(GetType().ToString());
            this.uithread = uithread;

            //Subscribe GetDeviceStatus command
            eventsubscriber.Subscribe<bool>("GetDeviceStatus", GetDeviceStatus);

            // The module name is the name of the base directory folder.
            modulename = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Name;
            // This static event holds a reference to the controller until Dispose unsubscribes.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
        }
        #endregion

        /// <summary>
        /// Virtual method, implement in child class
        /// This method is used to check device is connected or not
        /// by default it returns the device status reported by core
        /// Need to implement in child class for actual device connection check
        /// </summary>
        protected virtual bool IsDeviceConnected()
        {
            return _coredevicestatus;

        }

        /// <summary>
        /// This method is used to check whether device sdk member is installed or not
        /// </summary>
        protected virtual bool SoftwareInstalled()
        {
            // Defaults to false, so a device counts as configured only once a subclass overrides
            // this.
            return false;
        }

        /// <summary>
        /// This method is used to send event to core
        /// </summary>
        protected Result SendEvent(string eventname, Dictionary<string, string> dict)
        {
            Result result;
            if (commLayer != null)
                result = commLayer.SendEvent(modulename, eventname, dict);
            else
                result = new Result(new Exception("Communication object is null, it is not initialized"));

            if (result.HasError)
                log.Log(LogLevel.Error, result.FormatErrorString());

            return result;
        }

        /// <summary>
        /// Add Sdk path to AssemblyResolver
        /// This is used to increase probing path for assembly/dll resolve at runtime
        /// </summary>
        protected void AddSdkPath(string directoryPath)
        {
            if (assemblyResolver != null)
                assemblyResolver.SetProbePath(directoryPath);
        }
        /// <summary>
        /// Remove Sdk path from AssemblyResolver
        /// </summary>
        protected void RemoveSdkPath(string directoryPath)
        {
            if (assemblyResolver != null)
                assemblyResolver.DeleteProbePath(directoryPath);
        }
        public virtual void Dispose()
        {
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        #region Device Status

        /// <summary>
        /// This method is used to get whether device is connected or not
        /// Send IsDeviceconfigure acknowledgement to core
        /// </summary>
        private void GetDeviceStatus(bool coredevicestatus)
        {
            bool isdeviceconfigured = false;
            try
            {
                if (_coredevicestatus != coredevicestatus)
                {
                    _coredevicestatus = coredevicestatus;
                }

                // Both the connection check and the software check must pass. An exception here
                // counts as not configured.
                isdeviceconfigured = IsDeviceConnected() && SoftwareInstalled();
            }
            catch (Exception e)
            {
                log.LogException(e);
                isdeviceconfigured = false;
            }
            finally
            {
                // Set in the finally block, so a reply is always sent to the core, even after an
                // exception.
                IsDeviceConfigured = isdeviceconfigured;
            }
        }
        public bool IsSoftwareInstalled()
        {
            try
            {
                return SoftwareInstalled();
            }
            catch (Exception e)
            {
                log.LogException(e);
                
            }

            return false;
        }
        #endregion

        #region Session Monitor

        /// <summary>
        /// This method is used to monitor session lock and unlock
        /// </summary>
        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // Locking or disconnecting the console sets moduleLocked; unlocking or reconnecting
            // clears it. Other reasons leave it as it is.
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.ConsoleDisconnect)
            {
                moduleLocked = true;
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock || e.Reason == SessionSwitchReason.ConsoleConnect)
            {
                moduleLocked = false;
            }

        }
        #endregion

        #region Device Configuration Event
        private void DeviceConfigurationCallback(bool isdeviceconfigured)
        {
            try
            {
                var onDeviceConfigurationChange = OnDeviceConfigurationChange;
                if (onDeviceConfigurationChange != null)
                {
                    // BeginInvoke runs the handler on a thread-pool thread, so handlers must not
                    // touch the UI directly.
                    onDeviceConfigurationChange.BeginInvoke(isdeviceconfigured, null, null);
                }
            }
            catch (Exception e)
            {
                log.LogException(e);
            }
        }
        private void SendDeviceConfigStatus(bool isdeviceconfigure)
        {
            try
            {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                // The status is sent as JSON text, so Data holds "true" or "false".
                string content = JsonConvert.SerializeObject(isdeviceconfigure);
                dict.Add("Data", content);
                commLayer.SendEvent("GetDeviceStatus", "GetDeviceStatus", dict);
                
            }
            catch (Exception e)
            {
                log.LogException(e);
            }
        }

        #endregion
    }
}
