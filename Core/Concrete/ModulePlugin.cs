/*
 * Hosts a module DLL in its own AppDomain. Create checks the file and its certificate, builds a
 * domain that probes the module folder, and creates a Loader inside it. Through that Loader it
 * creates "Apollo.Main" and calls its members by name. Destroy calls the module's "Destroy" and
 * unloads the domain. Reloads and updates are deferred: Reload sets a flag and InvokeAutoUpdate
 * stores the update data, and AutoUpdatePostExecData applies both under objLocker after an
 * ExecData once no request is running. The static ResolveModuleDirs map, keyed by domain name,
 * holds the directories that AssemblyResolveHandler searches.
 */
using MITEVEX.Utility;
using Core.Interfaces;
using Core.Models;
using Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Policy;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace Core.Concrete
{
    public class ModulePlugin : BasePlugin
    {
        /// <summary>
        /// The domain, a Loader proxy created inside it, and the module object; all three are set
        /// together by Create and cleared together by Destroy.
        /// </summary>
        private AppDomain appdomain;
        private Loader loader;
        private object apolloMain;

        private readonly IChunkDataHandler chunkDataHandler;

        private readonly ICertificateService certificateService;

        private readonly IDirectoryService directoryService;

        private readonly object objappdomainlocker = new object();

        /// <summary>
        /// Shared by all instances. It maps a domain's FriendlyName to the directories
        /// AssemblyResolveHandler searches first for that domain.
        /// </summary>
        static Dictionary<string, List<DirectoryInfo>> ResolveModuleDirs = new Dictionary<string, List<DirectoryInfo>>();

        /// <summary>
        /// static constructor, setting up the probe path
        /// </summary>
        static ModulePlugin()
        {
            // Runs once, before the type is first used, so the map is filled before any domain is
            // created.
            SetupprobePath();
        }

        /// <summary>
        /// Setup probe path, replace existing if already setup
        /// </summary>
        private static void SetupprobePath()
        {
            AppDomain currentdomain = AppDomain.CurrentDomain;
            if (currentdomain != null)
            {
                // Only a domain with a RelativeSearchPath gets an entry, and only one entry per
                // name. It lists that directory and all its subdirectories, recursively; a missing
                // directory stores an empty list.
                if (!string.IsNullOrEmpty(currentdomain.RelativeSearchPath) && !string.IsNullOrEmpty(currentdomain.FriendlyName))
                {
                    if (!ResolveModuleDirs.ContainsKey(currentdomain.FriendlyName))
                    {
                        List<DirectoryInfo> probedirectories = new List<DirectoryInfo>();
                        DirectoryInfo root = new DirectoryInfo(currentdomain.RelativeSearchPath);
                        if (root.Exists)
                        {
                            probedirectories.Add(root);
                            foreach (var dir in root.GetDirectories("*", SearchOption.AllDirectories))
                            {
                                probedirectories.Add(dir);
                            }
                        }
                        ResolveModuleDirs.Add(currentdomain.FriendlyName, probedirectories);
                    }
                }
            }
        }

        public ModulePlugin(IChunkDataHandler chunkDataHandler, ICertificateService certificateService, IDirectoryService directoryService, ILogger logger) : base(logger)
        {
            this.chunkDataHandler = chunkDataHandler;
            this.certificateService = certificateService;
            this.directoryService = directoryService;
        }

        public ModulePlugin(IChunkDataHandler chunkDataHandler, ICertificateService certificateService, IDirectoryService directoryService) : this(chunkDataHandler, certificateService, directoryService, LoggerManager.GetLogger("ModulePlugin"))
        {
        }

        /// <summary>
        /// Exceptions thrown here reach BasePlugin.CreateModule, which marks the module faulty so
        /// that no later load is tried. Modulelibpath here is
        /// "&lt;moduledir&gt;\&lt;modulename&gt;.dll", because Moduletype returns "dll".
        /// </summary>
        protected override void Create()
        {
            //Go create assembly in the new domain
            //If not successful , IsPersist = false;
            if (!Directory.Exists(moduledir) || !File.Exists(Modulelibpath))
            {
                throw new Exception("Module not found : " + modulename);
            }
            // The file is held open with read-only sharing while the certificate is checked and
            // the assembly is loaded, so it cannot be replaced between the two.
            using (FileStream moduleFile = File.Open(Modulelibpath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // An unverified file throws before any domain is created, so nothing needs to be
                // cleaned up.
                if (!certificateService.VerifyAthenaCertificate(Modulelibpath))
                {
                    throw new Exception(string.Format("Module file {0} is unsigned or is corrupted", Modulelibpath));
                }

                //Delete pending delete files from the previous run
                directoryService.DeleteFiles(moduledir, "_Delete");

                // The domain is named after the module, and that name is also the key looked up in
                // ResolveModuleDirs. Assemblies are probed from the host's base directory and from
                // the module folder.
                appdomain = AppDomain.CreateDomain(modulename, null, new AppDomainSetup
                {
                    ApplicationBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
                    PrivateBinPath = moduledir,
                });

                // Both handlers are detached in Destroy before the domain is unloaded.
                appdomain.AssemblyResolve += AssemblyResolveHandler;
                appdomain.UnhandledException += appdomain_UnhandledException;

                // CreateLoader returns null on failure, so the CreateInstance call below then
                // throws, and CreateModule marks the module faulty.
                loader = CreateLoader();
                apolloMain = loader.CreateInstance(Path.Combine(moduledir, modulename + ".dll"), "Apollo.Main");
            }

            // Only an ApolloModule gets a listener; its messages go out through
            // OnSendResponseAsync, one response per envelope.
            var apolloModule = apolloMain as ApolloModule;
            if (apolloModule != null)
            {
                apolloModule.SetListner(new SendEventListener(this.OnSendResponseAsync));
            }

            // The listener is attached before "Instantiate" runs, so messages sent during
            // instantiation can be delivered.
            loader.CallInternalOnObject("Instantiate", null, apolloMain);
            apolloMain.GetType();

            // Reached only if every step above succeeded. Setting IsPersist starts the idle timer
            // and notifies the callback.
            IsPersist = true;
            //Load complete;
            log.Log(LogLevel.Debug, string.Format("Module instance created : {0}", modulename));
        }

        /// <summary>
        /// Static, so one handler serves every module domain. Errors are written to the "Apollo"
        /// event-log source, and a failure while writing is written to the same source.
        /// </summary>
        private static void appdomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception exception = e != null ? e.ExceptionObject as Exception : null;
                if (exception != null)
                {
                    System.Diagnostics.EventLog.WriteEntry("Apollo",exception.Message+exception.StackTrace);
                }
            }
            catch(Exception exe)
            {
                System.Diagnostics.EventLog.WriteEntry("Apollo", exe.Message + exe.StackTrace);
            }
        }

        protected override void Destroy()
        {
            // With no domain loaded, nothing changes, including IsPersist.
            if (appdomain != null)
            {
                // The module gets a "Destroy" call before the domain is unloaded. If that call
                // fails, the domain is still unloaded; if unloading fails, the module is marked
                // faulty, but its references are still cleared.
                try
                {
                    if (loader != null && apolloMain != null)
                    {//Destroy
                        loader.CallInternalOnObject("Destroy", null, apolloMain);
                    }
                }
                catch (Exception ex)
                {
                    log.LogException(ex);
                }
                appdomain.AssemblyResolve -= AssemblyResolveHandler;
                appdomain.UnhandledException -= appdomain_UnhandledException;

                try
                {
                    AppDomain.Unload(appdomain);
                }
                catch (CannotUnloadAppDomainException ex)
                {
                    isfaultymodule = true;
                    log.LogException(ex);
                }
                // The references and IsPersist are cleared even after a failed unload, but
                // isfaultymodule then stops CreateModule from loading the module again.
                appdomain = null;
                loader = null;
                apolloMain = null;
                lastused = null;
                IsPersist = false;
            }
        }

        public override string Moduletype
        {
            get
            {
                return "dll";
            }
        }

        /// <summary>
        /// reloadModule is a pending-reload flag cleared by ReloadModule. reloadmodulesupported is
        /// read once from the module, and only "1" allows reloads.
        /// </summary>
        bool reloadModule;
        string reloadmodulesupported;

        /// <summary>
        /// Until UpdateModuleInfo has read the support value it is null, so calls before then do
        /// nothing. The flag is acted on later by AutoUpdatePostExecData.
        /// </summary>
        public override void Reload()
        {
            if (!reloadModule && reloadmodulesupported == "1")
            {
                lock (objLocker)
                {
                    if (!reloadModule)
                    {
                        reloadModule = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sent through ExecData, so it loads the module if needed and counts as a running request
        /// while it executes.
        /// </summary>
        public override void LockModule()
        {
            var itemtolock = new ModuleInfo();
            itemtolock.Attributes.Add("ActionName", "LockModule");
            ExecData(itemtolock);
        }

        public override void UnLockModule()
        {
            var itemunlock = new ModuleInfo();
            itemunlock.Attributes.Add("ActionName", "UnLockModule");
            ExecData(itemunlock);
        }
        /// <summary>
        /// AggregateChunk calls the first delegate with the assembled input and the second on
        /// failure. The reply copies the original request's attributes, not those of the assembled
        /// input, and calls the module member named by "ActionName".
        /// </summary>
        protected override void Exec(ModuleInfo info)
        {
            chunkDataHandler.AggregateChunk(info, (inputinfo) =>
            {                            
                var response = loader.CallInternalOnObject(inputinfo.Attributes.Get("ActionName"),inputinfo.GetData(), apolloMain);

                ModuleInfo responsedata = new ModuleInfo();
                foreach (string key in info.Attributes.GetKeys())
                {
                    responsedata.Attributes.Add(key, info.Attributes.Get(key));
                }
                responsedata.SetData(response);
                OnSendResponseAsync(responsedata);

            }, (ex) =>
            {
                log.LogException(ex);
                // The caller still gets an answer, with the error as its data.
                info.SetError(ex.Message);
                OnSendResponseAsync(info);
            });
        }

        /// <summary>
        /// The base ExecData has already decremented the request count in its own finally block, so
        /// a pending update or reload can apply as soon as the last request ends.
        /// </summary>
        public override void ExecData(ModuleInfo info)
        {
            try
            {
                base.ExecData(info);
            }
            finally
            {
                AutoUpdatePostExecData();
            }
        }

        #region Auto update

        /// <summary>
        /// If autoupdate is found, module is replaced with the temp folder. Module load process is skipped
        /// And the same update is notified to the console;
        /// </summary>
        public override void InvokeAutoUpdate(ModuleAttributeCollection data)
        {
            string tempfolder = data.Get("TempFolder");

            // An empty TempFolder is ignored. Otherwise the data is kept until an ExecData
            // finishes, or applied at once when the module DLL is missing.
            if (!string.IsNullOrEmpty(tempfolder))
            {
                lock (objLocker)
                {
                    autoupdateData = data;
                }
                //Manual update, if the update module not exists to execute auto update or reload module command
                ManualUpdateIfModuleNotexists();
                //Idle time auto update not required, since auto update data is tested with updated info and found all matching

            }
        }

        ModuleAttributeCollection autoupdateData = null;

        /// <summary>
        /// The GetType call serves as a liveness probe: if it throws, the module is destroyed and
        /// created again. This nesting works under UpdateModule's objLocker because C# locks are
        /// re-entrant on the same thread. A "FetchDeviceStatus" result of "1" gives true, and
        /// anything else gives false.
        /// </summary>
        protected override void UpdateModuleInfo()
        {
            try
            {
                string isModuleDeviceConnected = "";
                try
                {
                   apolloMain.GetType();
                }
                catch (Exception ex) {
                    log.LogException(ex);
                    log.Log(LogLevel.Debug, "Reloading module : " + this.modulename);
                    DestroyModule();
                    CreateModule();
                }
                isModuleDeviceConnected = loader.GetData<string>("FetchDeviceStatus", apolloMain, new object[0]);
                moduledevicestatus = isModuleDeviceConnected == "1";

                // Asked only while the value is still null or empty, so a module that returns a
                // value is asked once.
                if (string.IsNullOrEmpty(reloadmodulesupported))
                {
                    reloadmodulesupported = loader.GetData<string>("IsReloadModuleSupported", apolloMain, new object[0]);
                }

            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }

        /// <summary>
        /// Applies the pending update
        /// </summary>
        /// <returns>true if apply update operation successful, false otherwise</returns>
        private bool ApplyUpdate(string tempfolderpath)
        {
            // Unlike ModuleExePlugin, it does not check that the folder exists. A missing folder
            // or any other failure in the destroy or copy steps is logged and gives false.
            bool isautoupdateapplied = false;
            try
            {
                if (oldmoduleplugin != null)
                {
                    oldmoduleplugin.DestroyModule();
                }
                else
                {
                    Destroy();
                }

                directoryService.Copy(tempfolderpath, moduledir,true);
                log.Log(LogLevel.Debug, "Auto update successful for module : " + modulename);
                isautoupdateapplied = true;
            }
            catch (Exception ex)
            {
                log.LogFormat(LogLevel.Error, "Failed to apply auto update for module : {0} errormessage : {1}", this.modulename, ex.Message);
                return false;
            }
            return isautoupdateapplied;
        }

        /// <summary>
        /// Only unloads the module; the next ExecData creates it again through CreateModule. The
        /// flag is cleared even when Destroy throws, so a failing reload is not repeated after
        /// every request.
        /// </summary>
        private void ReloadModule()
        {
            try
            {
                Destroy();
                log.Log(LogLevel.Debug, "Reload successful for module : " + modulename);
            }
            catch (Exception ex)
            {
                log.LogFormat(LogLevel.Error, "Failed to reload module : {0} errormessage : {1}", this.modulename, ex.Message);
            }
            finally
            {
                reloadModule = false;
            }
        }

        /// <summary>
        /// On success the temp folder is deleted and autoupdateData is cleared. On failure the data
        /// is kept, so the update is tried again after the next ExecData.
        /// </summary>
        private void ApplyUpdate()
        {
            var tempfolder = autoupdateData.Get("TempFolder");
            var isApplied = this.ApplyUpdate(tempfolder);
            ModuleInfo responsedata = new ModuleInfo();
            responsedata.Attributes.Add("ClientGuid", autoupdateData.Get("ClientGuid"));
            responsedata.Attributes.Add("ModuleName", this.modulename);
            responsedata.Attributes.Add("Caller", "UpdateAll");
            if (isApplied)
            {
                //Response - success
                if (callback != null)
                {
                    responsedata.SetData(JSONOutputMessage.Output(false, "Autoupdate successful for module : " + modulename, null, false));
                    callback.SendAutoupdateAsync(responsedata);
                }
                directoryService.DeleteDirectory(tempfolder);
                autoupdateData = null;
            }
            else
            {
                //Response - fail
                if (callback != null)
                {
                    responsedata.SetData(JSONOutputMessage.Output(true, "Autoupdate failed for module : " + modulename, null, false));
                    callback.SendAutoupdateAsync(responsedata);
                }
            }
        }

        /// <summary>
        /// Checks first without the lock and again under objLocker, so ordinary requests skip
        /// locking. A pending update runs before a pending reload, and both can run in the same
        /// pass.
        /// </summary>
        private void AutoUpdatePostExecData()
        {
            //If autoupdate data is found or reload module command receieved, start process
            if (autoupdateData != null || reloadModule)
            {
                if (execdatainprogress == 0)//Check, Modules will not be destroyed during request execution
                {
                    lock (objLocker)
                    {
                        if (autoupdateData != null || reloadModule)
                        {
                            if (execdatainprogress == 0)//Check, Modules will not be destroyed during request execution
                            {
                                if (autoupdateData != null)
                                {
                                    ApplyUpdate();
                                }

                                if (reloadModule)
                                {
                                    ReloadModule();
                                }
                            }
                        }
                    }
                }
            }
        }

        #region Module manually updated
        /// <summary>
        /// Checks if the module is existing, if not apply autoupdate
        /// Collis up when the module load process (from shell extension, executing around 30 time at startup) disturbes the module update process
        /// </summary>
        private void ManualUpdateIfModuleNotexists()
        {
            //Even after checking if the directory exists for each updates, this may require
            //Since atuto update process and request execution are two different flow, may coincide at somepoint
            if (autoupdateData != null && !File.Exists(Modulelibpath))
            { 
                // Checked again under objLocker, because AutoUpdatePostExecData may apply and
                // clear the same update at the same time.
                lock (objLocker)
                {
                    if (autoupdateData != null && !File.Exists(Modulelibpath))
                    {
                        ApplyUpdate();
                    }
                }
            }
        }
        #endregion

        public static Assembly AssemblyResolveHandler(object sender, ResolveEventArgs args)
        {
            List<DirectoryInfo> locations = new List<DirectoryInfo>();
            AppDomain domain = sender as AppDomain;
            var referencedassemblyname = new Regex(@"^([^,]+)").Match(args.Name).Groups[1].Value + ".dll";
            //Add searchpath defined from setup
            if (domain != null && !string.IsNullOrEmpty(domain.FriendlyName) && ResolveModuleDirs.ContainsKey(domain.FriendlyName) && ResolveModuleDirs[domain.FriendlyName] != null)
            {//Add from setup search path
                locations.AddRange(ResolveModuleDirs[domain.FriendlyName]);
            }
            else if (args.RequestingAssembly != null)
            {//Add from requesting directory
                locations.Add(new DirectoryInfo(Path.GetDirectoryName(args.RequestingAssembly.Location)));
            }

            string[] probepaths = (domain.GetData("ProbePath") as string[]);
            if (probepaths != null && probepaths.Length > 0)
            {
                foreach (string path in probepaths)
                {
                    if (Directory.Exists(path))
                    {
                        locations.Add(new DirectoryInfo(path));
                    }
                }
            }

            foreach (var dirinfo in locations)
            {
                var assemblyfullpath = Path.Combine(dirinfo.FullName, referencedassemblyname);
                if (File.Exists(assemblyfullpath))
                {
                    return Assembly.LoadFrom(assemblyfullpath);
                }
            }

            return null;
        }

        private Loader CreateLoader()
        {
            try
            {
                // Creates the Loader inside the module domain and returns a handle usable from
                // this domain. A failure is logged and gives null, which Create then trips over.
                return (Loader)appdomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(Loader).FullName);
            }
            catch (Exception ex)
            {
                log.LogException(ex);
                return null;
            }
        }
        #endregion
    }
}
