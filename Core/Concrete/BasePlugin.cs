using Core.Interfaces;
using Core.Models;
using Logging;
using System;
using System.Timers;
using System.IO;
using MITEVEX.Utility;
using Core.Services;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Core.Concrete
{
    /// <summary>
    /// Base for module hosts. Subclasses supply Create, Destroy, Exec and UpdateModuleInfo, and
    /// every create, destroy, reload and update step in this class runs under objLocker so that
    /// they never overlap.
    /// </summary>
    public abstract class BasePlugin : IModulePlugin
    {
        /// <summary>
        /// Directory name of the module
        /// </summary>
        protected string moduledir;

        /// <summary>
        /// File name (or Relative path to module directory) of the module Executable
        /// </summary>
        protected string Modulelibpath;

        /// <summary>
        /// Reference to the module manager callback
        /// </summary>
        protected IModuleCallback callback;

        /// <summary>
        /// Module name
        /// </summary>
        protected string modulename;

         /// <summary>
        ///  Logger Intialisation
        /// </summary>
        protected readonly ILogger log;

        /// <summary>
        /// Guards the in-progress counter and every create, destroy, reload and update step.
        /// Destroy is always called while this lock is held or from code already inside it.
        /// </summary>
        protected readonly object objLocker = new object();

        /// <summary>
        /// Old module instance to destroy
        /// </summary>
        protected IModulePlugin oldmoduleplugin;

        /// <summary>
        /// Module Instance Idle time out, to unload if not in use for certain mins
        /// </summary>
        private int moduleidletimeoutMins = 5;

        /// <summary>
        /// Last used time, used in determining whether the module is idle or not
        /// </summary>
        protected DateTime? lastused;

        /// <summary>
        /// The no of request in progress, Module will not be destroyed while executing requests
        /// </summary>
        protected long execdatainprogress;

        /// <summary>
        /// If there is some problem with the module, the module instance is marked as faulty.Module activation will not be tried
        /// </summary>
        protected bool isfaultymodule;
         
        /// <summary>
        /// Timer to catch whether the module instance is in use, unload module in case the instance is not in use
        /// </summary>
        System.Timers.Timer moduleidletimer;

        /// <summary>
        /// Property notifies whether the module instance is activated or destroyed
        /// </summary>
        bool ispersist;

        /// <summary>
        /// NotConnected decides GetDeviceStatus. Connected and NotKnown fall back to the last
        /// status the module returned, which it works out from this value.
        /// </summary>
        DeviceConnectStatus isdeviceconnected = DeviceConnectStatus.NotKnown;

        ModuleInstanceMode instancemode = ModuleInstanceMode.OnDemand;

        /// <summary>
        /// Null means the running instance has not reported a device status yet. Destroy resets it
        /// to null.
        /// </summary>
        bool? _moduledevicestatus = null;

        bool isdevicevisible = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public BasePlugin(ILogger logger)
        {
            log = logger;
        }

        /// <summary>
        /// Initialise the module by passing the module directory,reference to the module manager callback and the old module instance
        /// </summary>  
        public void Load(string moduledir, IModuleCallback callback, IModulePlugin oldmoduleplugin)
        {
            this.moduledir = moduledir;
            this.modulename = Path.GetFileName(moduledir);
            // Module names follow their folder. For example, folder "Mods\\Scan" gives the path
            // "Mods\\Scan\\Scan.exe", or "Scan.dll" when Moduletype is "dll".
            Modulelibpath = Path.Combine(moduledir, modulename + "." + Moduletype);
            this.callback = callback;
            this.oldmoduleplugin = oldmoduleplugin;

            //Create timer, start timer when module is activated
            moduleidletimer = new Timer(120000);
            moduleidletimer.Elapsed += CheckIfModuleIdle;
        }

        /// <summary>
        /// Handles idle time out  timer elapsed, destroy the module instance if not in use
        /// </summary>
        private void CheckIfModuleIdle(object sender, ElapsedEventArgs e)
        {
            // Permanent instances are never unloaded for being idle. InstanceMode is checked on
            // each tick, so a mode change takes effect without restarting the timer.
            if (InstanceMode != ModuleInstanceMode.Permanent)
            {
                // This check runs once without the lock to avoid contention, then again under the
                // lock, because a request may have started in between. A null lastused, such as
                // after a destroy, counts as idle.
                if (execdatainprogress == 0 && (!lastused.HasValue || (DateTime.Now - lastused.Value).TotalMinutes > moduleidletimeoutMins))
                {
                    lock (objLocker)
                    {
                        if (execdatainprogress == 0 && (!lastused.HasValue || (DateTime.Now - lastused.Value).TotalMinutes > moduleidletimeoutMins))
                        {

                            log.Log(LogLevel.Debug, string.Format("Module : {0} is not in use, destroying the instance", this.modulename));
                            Destroy();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the timer, to track module idletime
        /// </summary>
        protected virtual void StartTimer()
        {
           moduleidletimer.Enabled = true;
           moduleidletimer.Start();
        }

        /// <summary>
        /// Stops the timer, to track module idle time (happens when the module instance is destroyed)
        /// </summary>
        protected virtual void StopTimer()
        {
            moduleidletimer.Stop();
            moduleidletimer.Enabled = false;
        }

        /// <summary>
        /// The module is process based or executable based
        /// Extention depedns on this property
        /// </summary>
        public virtual string Moduletype
        {
            get
            {
                return "exe";
            }
        }

        /// <summary>
        /// Create module instance
        /// EG: dll - initialize loader in new appdomain and load the dll
        /// exe - start process
        /// </summary>
        public void CreateModule()
        {
            // Any failure while creating marks the module faulty, and after that CreateModule
            // never tries again. Until that flag is cleared, requests are silently skipped because
            // IsPersist stays false.
            try
            {
                // The state is checked again inside the lock, so concurrent requests create only
                // one instance.
                if (!IsPersist && !isfaultymodule)
                {
                    lock (objLocker)
                    {
                        if (!IsPersist && !isfaultymodule)
                        {
                            Create();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                isfaultymodule = true;
                log.LogException(ex);
            }
        }

        /// <summary>
        /// Destroy module instance
        /// EG: dll - destroy the module instance if its instantiated and unload loader instance
        /// exe - kill the process running the module instance
        /// </summary>
        public void DestroyModule()
        {
            try
            {
                if (IsPersist)
                {
                    lock (objLocker)
                    {
                        if (IsPersist)
                        {
                            Destroy();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }

        /// <summary>
        /// Notifies process need to be locked
        /// </summary>
        public virtual void LockModule()
        {

        }

		/// <summary>
        /// Notifies process need to be unlocked
        /// </summary>
        public virtual void UnLockModule()
        {

        }

        /// <summary>
        /// Reload module instance
        /// EG: dll - destroy the instance, to force create
        /// </summary>
        public virtual void Reload()
        {
            try
            {
                lock (objLocker)
                {
                    // The instance is destroyed here and not recreated. The next ExecData creates
                    // it again on demand.
                    Destroy();
                    callback.RefreshModule(this.modulename);
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }

        /// <summary>
        /// This would helps to update attribute which are returning only during runtime dynamically, needs to be informed to console
        /// Eg:GetDeviceStatus,IsModuleVisible
        /// </summary>
        public void UpdateModule()
        {
            // Under objLocker, so the idle timer cannot destroy the instance meanwhile.
            lock (objLocker)
            {
                if (!IsPersist)
                {
                   return;
                }
                UpdateModuleInfo();
            }
        }

        /// <summary>
        /// A faulty module always reports false. Connected defaults to true and NotKnown defaults
        /// to false unless the module itself has reported a status.
        /// </summary>
        public bool GetDeviceStatus()
        {
            if (isfaultymodule)
            {
                return false;
            }

            switch (IsDeviceconnected)
            {
                case DeviceConnectStatus.Connected:
                    return moduledevicestatus.HasValue ? moduledevicestatus.Value : true;

                case DeviceConnectStatus.NotConnected:
                    return false;

                default:
                    return moduledevicestatus.HasValue ? moduledevicestatus.Value : false;
            }
        }

        public DeviceConnectStatus IsDeviceconnected
        {
            get
            {
                return isdeviceconnected;
            }
            set
            {
                // Each of these setters notifies the manager only when the value actually changes.
                // Setting the same value again sends no notification.
                if (isdeviceconnected != value)
                {
                    isdeviceconnected = value;
                    callback.SendNotification(modulename);
                }
            }
        }

        public ModuleInstanceMode InstanceMode
        {
            get
            {
                return instancemode;
            }
            set
            {
                if (instancemode != value)
                {
                    instancemode = value;
                    callback.SendNotification(modulename);
                }
            }
        }

        protected bool? moduledevicestatus
        {
            set
            {
                if (_moduledevicestatus != value)
                {
                    _moduledevicestatus = value;
                    callback.SendNotification(modulename);
                }
            }
            get
            {
                return _moduledevicestatus;
            }
        }

        public bool IsModuleVisible
        {
            get
            {
                return isdevicevisible;
            }
            set
            {
                if (isdevicevisible != value)
                {
                    isdevicevisible = value;
                    callback.SendNotification(modulename);
                }
            }
        }

        /// <summary>
        /// Returns whether the module instantiated or not
        /// </summary>
        public bool IsPersist
        {
            get
            {
                return ispersist;
            }
            protected set
            {
                // The idle timer runs only while an instance exists, and the manager is notified
                // on every change.
                if (ispersist != value)
                {
                    ispersist = value;
                    if (ispersist)
                    {
                        StartTimer();
                    }
                    else
                    {
                        StopTimer();
                    }
                    callback.SendNotification(modulename);
                }
            }
        }

        /// <summary>
        /// Updates the available module info in ModuleInfo variable.
        /// EG: GetDeviceStatus
        /// </summary>
        protected abstract void UpdateModuleInfo();

        /// <summary>
        /// Create Instance or start Process
        /// </summary>
        protected abstract void Create();

        /// <summary>
        /// Destroy Instance or kill process
        /// </summary>
        protected abstract void Destroy();

        /// <summary>
        /// Execute data in module, send instruction to the executile with workitem/data
        /// The module is YET to be instantiated, create the instance too before sending instruction
        /// </summary>
        protected abstract void Exec(ModuleInfo info);

        protected virtual string LogType
        {
            get
            {
                return "ModuleBasePlugin";
            }
        }

        /// <summary>
        /// Executes workitem or command on module
        /// </summary>
        public virtual void ExecData(ModuleInfo info)
        {
            string actionname = string.Empty;
            try
            {
                // The count goes up before anything else and comes down in finally. While it is
                // above zero, the idle timer and the update steps will not destroy the instance.
                IncrementLock();
                actionname = info.Attributes.Get("ActionName");
                if (actionname != null)
                {
                    switch (actionname)
                    {
                        // Status and visibility queries are answered from cached state, without
                        // creating the instance or updating lastused. Because of this they never
                        // keep a module alive.
                        case "GetDeviceStatus":
                            {
                                ModuleInfo ret = new ModuleInfo();
                                foreach (string key in info.Attributes.GetKeys())
                                {
                                    ret.Attributes.Add(key, info.Attributes.Get(key));
                                }

                                var output = JSONOutputMessage.Output(false, "success", GetDeviceStatus() ? "1" : "0", false);

                                ret.SetData(output);
                                OnSendResponseAsync(ret);
                            }
                            return;
                        case "GetDeviceVisibility":
                            {
                                ModuleInfo ret = new ModuleInfo();
                                foreach (string key in info.Attributes.GetKeys())
                                {
                                    ret.Attributes.Add(key, info.Attributes.Get(key));
                                }

                                var output = JSONOutputMessage.Output(false, "success", isdevicevisible ? "1" : "0", false);
                                ret.SetData(output);
                                OnSendResponseAsync(ret);
                            }
                            return;
                    }
                }

                // lastused is set before CreateModule, so an instance that has just been created
                // is not immediately judged idle.
                lastused = DateTime.Now;//Set before executing, modulemanager if the module is idle (when request running), module will not be unloaded
                CreateModule();
                // When creation fails or is skipped, the request gets no response from this path.
                if (IsPersist)
                {
                    Exec(info);
                }
            }
            catch (Exception ex)
            {
                log.Log(LogLevel.Error, string.Format("Unable to execute {0}.{1}: Outer catch ", this.modulename, actionname) + ex.Message);
                // The same info object is sent back with an error payload, so the caller's
                // attributes, such as the callback, are kept.
                info.SetData(JSONOutputMessage.Output(true, string.Format("Unable to load assembly, module:{0},action:{1},errormessage:{2}", this.modulename, actionname, ex.Message), null, false));
                callback.SendResponseAsync(info);
            }
            finally
            {
                DecrementLock();
            }
        }

        private void IncrementLock()
        {
            lock (objLocker)
            {
                execdatainprogress = execdatainprogress + 1;
            }
        }

        private void DecrementLock()
        {
            lock (objLocker)
            {
                // The count never goes below zero, even if decrements are unbalanced.
                if (execdatainprogress > 0)
                {
                    execdatainprogress = execdatainprogress - 1;
                }
            }
        }

        #region Auto update

        public virtual void InvokeAutoUpdate(ModuleAttributeCollection data)
        {

        }
        #endregion

        protected void OnSendResponseAsync(ModuleInfo info)
        {
            // One response is sent for each envelope. When there are no envelopes, a single
            // response with no Data is still sent so the caller always gets a reply.
            List<object> values = MessageUtils.GetEnvelopes(info.GetData(), info.Attributes.Get("Callback"));
            // Data is left out here because it is replaced with each serialized envelope.
            var keys = info.Attributes.GetKeys().Where(key => key != "Data");

            if (values == null || values.Count == 0)
            {
                values = new List<object>();
                values.Add(null);
            }

            foreach (object obj in values)
            {
                Dictionary<string, string> moduleinfodata = new Dictionary<string, string>();
                foreach (string key in keys)
                {
                    if (!moduleinfodata.ContainsKey(key) && !string.IsNullOrEmpty(key))
                        moduleinfodata.Add(key, info.Attributes.Get(key));
                }

                if (obj != null)
                {
                    moduleinfodata.Add("Data", JsonConvert.SerializeObject(obj));
                }


                callback.SendResponseAsync(ModuleInfo.Clone(moduleinfodata));
            }
        }
    }
}
