/*
 * Supplies assemblies the runtime cannot find on its own by probing a list of directories. The
 * constructor hooks the app domain's AssemblyResolve and UnhandledException events and seeds the
 * list with a CoreModule folder beside the base directory. SetProbePath and DeleteProbePath edit
 * the list, and Dispose unhooks both events. The list is static, so every instance reads and edits
 * the same directories.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Core.BootStrapper
{
    internal class AssemblyResolver : IDisposable, IAssemblyResolver
    {
        private readonly AppDomain appDomain;
        /// <summary>
        /// Directories are probed in insertion order. Entries stay after Dispose, and each
        /// construction adds the CoreModule folder again if it exists.
        /// </summary>
        private static List<string> resolvedirs = new List<string>();

        public AssemblyResolver(AppDomain appdomain)
        {
            appDomain = appdomain;
            if (appDomain != null)
            {
                appDomain.AssemblyResolve += appdomain_AssemblyResolve;
                appDomain.UnhandledException += (appdomain_UnhandledException);
            }

            //Always set modules/Coremodule path for handling dll
            string workingdir = Path.Combine(new DirectoryInfo(appdomain.BaseDirectory).Parent.FullName, "CoreModule");
            // For a base directory root/modules/X the parent is root/modules, so this probes
            // root/modules/CoreModule.
            if (Directory.Exists(workingdir))
                resolvedirs.Add(workingdir);
        }

        /// <summary>
        /// Resolves assemblies from the probe directories
        /// </summary>
        private static Assembly appdomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                //Get Just Name of Assembly that needs to be load
                string assemblyname = new Regex(@"^([^,]+)").Match(args.Name).Groups[1].Value + ".dll";


                foreach (DirectoryInfo directoryinfo in resolvedirs.Select((string dir) => new DirectoryInfo(dir)))
                {
                    string path = Path.Combine(directoryinfo.FullName, assemblyname);
                    if (File.Exists(path))
                        return Assembly.LoadFrom(path);
                }

            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Apollo", e.Message + e.StackTrace);
            }

            // Returning null lets the runtime treat the assembly as not found, which also happens
            // after a logged error.
            return null;
        }

        private static void appdomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                Exception exception = e != null ? e.ExceptionObject as Exception : null;

                if (exception != null)
                {
                    EventLog.WriteEntry("Apollo", exception.Message + exception.StackTrace);
                }

            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("Apollo", ex.Message + ex.StackTrace);
            }
        }

        public void SetProbePath(string directoryPath)
        {
            // Duplicates are not checked, so the same path can be added more than once.
            if (!string.IsNullOrEmpty(directoryPath) && Directory.Exists(directoryPath))
                resolvedirs.Add(directoryPath);
        }

        public void DeleteProbePath(string directoryPath)
        {
            // List.Remove drops only the first match, so a path added twice stays probed once.
            if (resolvedirs.Contains(directoryPath))
                resolvedirs.Remove(directoryPath);
        }

        public void Dispose()
        {
            try
            {
                if (appDomain != null)
                {
                    appDomain.AssemblyResolve -= appdomain_AssemblyResolve;
                    appDomain.UnhandledException -= appdomain_UnhandledException;
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry("Apollo", e.Message + e.StackTrace);
            }
        }
    }
}
