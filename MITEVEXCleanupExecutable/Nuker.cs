/*
 * Uninstall cleanup that stops the product's running module processes and then removes its
 * certificate folder, scheduled task, install directory, machine registry key and a temp log file,
 * chosen by command-line flags. Main fills the shared static fields productdir, productname and
 * productcode first, and each later step reads them and does nothing when its value is empty.
 * Processes are killed before any deletion so they no longer hold files. Most steps catch their
 * own exceptions and write them to the Application event log, so one failing step does not stop
 * the rest of its block.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Text.RegularExpressions;

#endregion

namespace MITEVEXCleanupExecutable
{
   static class Nuker
   {
      /// <summary>
      /// Resolved once from the current user's temp folder when the class is first used;
      /// ClearTemporaryFiles deletes this file.
      /// </summary>
      internal static readonly string TempLogFilePath = Path.Combine(Path.GetTempPath(), "Logging.xml");
      /// <summary>
      /// Event log source for every error entry; Main registers it under the Application log if it
      /// is missing.
      /// </summary>
      const string eventSource = "Apollo";

      /// <summary>
      /// Last segment of productdir, e.g. "C:\Apps\Foo" gives "Foo"; it names the per-user
      /// deployment folder and must appear in the registry InstallDir value.
      /// </summary>
      static string productname;
      static string productdir;
      /// <summary>
      /// Set only inside GetInstallDir, so when a directory argument is given it stays null and
      /// DeleteTask does nothing.
      /// </summary>
      static string productcode;
      /// <summary>
      /// Kills only processes whose executable is exactly basedir\name.exe, comparing full paths
      /// case-insensitively, so processes with the same name from other folders survive. Processes
      /// are collected in the order of modulenames and killed in that order, which is how the tray
      /// app dies before CoreModule.
      /// </summary>
      static void CleanupModule(string[] modulenames, string basedir)
      {
         try
         {
            if (modulenames == null || modulenames.Length == 0)
               return;

               var processes = new List<Process>();

               foreach (var modulename in modulenames)
               {
                  string modulefullpath = System.IO.Path.Combine(basedir, string.Format("{0}.exe", modulename));

                  // GetProcessesByName takes the name without ".exe", so the bare module name is
                  // passed while the full path is only used for the filter.
                  processes.AddRange(Process.GetProcessesByName(modulename).Where(
                                        process => new FileInfo(process.MainModule.FileName).FullName.Equals(new FileInfo(modulefullpath).FullName, StringComparison.OrdinalIgnoreCase)));
               }

               foreach (var process in processes)
               {
                  // A process can exit between collection and this check; WaitForExit makes the
                  // next module wait until the file handles are released.
                  if (!process.HasExited)
                  {
                     process.Kill();
                     process.WaitForExit();
                  }  
               }
         }
         catch (Exception ex)
         {
            // Any exception ends the whole batch; the entry lists every requested name joined by
            // commas.
            EventLog.WriteEntry(eventSource, string.Format("Error deleting module : {0} \n {1}", string.Join(",", modulenames),ex.ToString()), EventLogEntryType.Error, 0);
         }
      }

      /// <summary>
      /// Each subfolder of &lt;LocalAppData&gt;\&lt;vendor folder&gt;\&lt;productname&gt;\modules
      /// is treated as one module whose executable sits directly inside it.
      /// </summary>
      static void CleanupUserProfile()
      {
         try
         {
            if (string.IsNullOrEmpty(productname))
               return;

            string applicationdata = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "athenahealth, Inc");
            string deploymentdirectory = Path.Combine(applicationdata, productname);

            string modulecache = Path.Combine(deploymentdirectory, "modules");
            if (!Directory.Exists(modulecache))
               return;

            // GetFileNameWithoutExtension on a folder drops everything from the last dot, e.g.
            // "Foo.Bar" yields "Foo".
            var modulecachedir = Directory.GetDirectories(modulecache).Select(moduledir =>
               {
                  // If the module is CoreModule then MitevexTrayApp must be killed before killing coremodule
                  // so adding extra modulenames just for coremodule
                  // We will sort these values based on 'order' key to make sure process is killed based on order
                  string modulename = Path.GetFileNameWithoutExtension(moduledir);
                  // CoreModule gets order 0 and also carries MITEVEX.TrayApp ahead of it in its list,
                  // so the tray app dies first, then CoreModule, then the other modules.
                  return string.Compare(modulename, "CoreModule", ignoreCase: true) == 0
                      ? new { ModuleDir = moduledir, ModuleNames = new[] { "MITEVEX.TrayApp", modulename }, order = 0 }
                      : new { ModuleDir = moduledir, ModuleNames = new[] { modulename }, order = 1 };
               });

            // OrderBy is stable, so modules other than CoreModule keep the order GetDirectories
            // returned.
            foreach (var module in modulecachedir.OrderBy(x=>x.order))
            {
               CleanupModule(module.ModuleNames, module.ModuleDir);
            }
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error cleaning user profile data:\n"+ex.ToString(), EventLogEntryType.Error, 0);
         }
      }

      static void RemoveCertificates()
      {
         // This method has no catch of its own. A failure here ends the certificate block in Main,
         // after CleanupUserProfile has run.
         if (!string.IsNullOrEmpty(productdir))
         {
            // Target is productdir\WindowsService\openssl\cert.
            string openssldirectory = Path.Combine(new[] { productdir, "WindowsService", "openssl", "cert" });

            if (Directory.Exists(openssldirectory))
            {
               // Recursive delete throws if a file is still locked, and that exception reaches
               // Main's certificate catch.
               Directory.Delete(openssldirectory, recursive: true);
            }
         }

      }

      static void ClearTemporaryFiles()
      {
         try
         {
            string tempfilepath = TempLogFilePath;
            if (File.Exists(tempfilepath))
            {
               File.Delete(tempfilepath);
            }
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error removing ClearTemporaryFiles:\n"+ex.ToString(), EventLogEntryType.Error, 0);
         }
      }

      static void DeleteInstallDirectory()
      {
         try
         {
            if (!string.IsNullOrEmpty(productdir))
            {
               // Removes the whole tree; a missing directory throws and is only logged.
               Directory.Delete(productdir, recursive: true);
            }
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error removing Installdirectory:\n"+ex.ToString(), EventLogEntryType.Error, 0);
         }

      }

      static void RemoveRegistryKey()
      {
         try
         {
            if (string.IsNullOrEmpty(productname))
               return;

            const string KEY_NAME = @"SOFTWARE\ObmelorHealth\obmelorNetDeviceManager\InstallerState";

            bool isproductkey = false;
            using (var regkey = Registry.LocalMachine.OpenSubKey(KEY_NAME))
            {
               // The key is deleted only when its InstallDir value contains productname as a
               // substring, e.g. "C:\Apps\Foo\" matches productname "Foo".
               isproductkey = regkey != null &&
                  regkey.GetValue("InstallDir") != null &&
                  regkey.GetValue("InstallDir").ToString().Contains(productname);
            }

            if (isproductkey)
            {
               Registry.LocalMachine.DeleteSubKey(KEY_NAME, throwOnMissingSubKey: false);
            }
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error removing Registries:\n" + ex.ToString(), EventLogEntryType.Error, 0);
         }

      }

      /// <summary>
      /// Reads install_dir.txt beside this executable and returns the parent of the path it holds:
      /// "C:\Apps\Foo\" gives "C:\Apps\Foo", but "C:\Apps\Foo" gives "C:\Apps". productcode.txt is
      /// read only when install_dir.txt exists.
      /// </summary>
      static string GetInstallDir()
      {
         try
         {
            string exepath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string dirpath = Path.Combine(exepath, "install_dir.txt");
            if (File.Exists(dirpath))
            {
               string productfile = Path.Combine(exepath, "productcode.txt");
               if (File.Exists(productfile))
               {
                  productcode = File.ReadAllText(productfile).Replace("\r\n", "");
               }


               string filepath = File.ReadAllText(dirpath);
               // Only CRLF pairs are stripped; other whitespace stays in the path.
               filepath = filepath.Replace("\r\n", "");

               return Path.GetDirectoryName(filepath);
            }
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error Getting Install directory:\n"+ex.ToString(), EventLogEntryType.Error, 0);
         }
         // Null when the file is absent or reading failed, so every directory-based step skips
         // itself.
         return null;
      }

      /// <summary>
      /// Runs the command through cmd /c with no window, blocks until it finishes and returns its
      /// exit code.
      /// </summary>
      private static int ExecuteCommand(string command)
      {
         var processInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
         {
            CreateNoWindow = true,
            UseShellExecute = false
         };

         var process = Process.Start(processInfo);
         process.WaitForExit();
         return process.ExitCode;
      }

      static void DeleteTask()
      {
         try
         {
            if (string.IsNullOrEmpty(productcode))
               return;

            // Only word characters, braces and hyphens may reach the cmd.exe command line, e.g.
            // "{AB-12}" gives task "MITEVEX_{AB-12}". Anything else is logged and skipped.
            if (!Regex.IsMatch(productcode.Trim(), @"^[\w{}\-]+$"))
            {
               EventLog.WriteEntry(eventSource, "Error deleting task :\nInvalid product code", EventLogEntryType.Error, 0);
               return;
            }

            string taskname = string.Format("MITEVEX_{0}", productcode.Trim());
            // /F deletes without a confirmation prompt, and the quotes keep the task name one
            // argument.
            string command = string.Format("SCHTASKS /DELETE /F /TN \"{0}\"", taskname);

            ExecuteCommand(command);
         }
         catch (Exception ex)
         {
            EventLog.WriteEntry(eventSource, "Error deleting task :\n"+ex.ToString(), EventLogEntryType.Error, 0);
         }
      }

      /// <summary>
      /// The first argument is never read, but without at least one argument nothing runs.
      /// </summary>
      static void Main(string[] args)
      {
         if (args.Length == 0)
            return;

         var arguments = new List<string>(args);
         // An argument after the first that is not a flag overrides the install directory;
         // otherwise it is read from install_dir.txt beside this executable. The first argument
         // only has to be present, and the flags may appear anywhere.
         productdir = args.Skip(1).FirstOrDefault(arg => !arg.StartsWith("--")) ?? GetInstallDir();
         // Falls back to null when no directory is known, which disables the profile and registry
         // steps.
         productname = !string.IsNullOrEmpty(productdir) ? Path.GetFileName(productdir) : null;

         if (!EventLog.SourceExists(eventSource))
         {
            EventLog.CreateEventSource(eventSource, "Application");
         }

         // "--all" runs both blocks, while "--certificate" alone only stops module processes and
         // removes the certificate folder.
         bool removeall = arguments.Contains("--all");

         if (removeall || arguments.Contains("--certificate"))
         {
            try
            {
               // The module processes are stopped first, so they no longer hold the files.
               CleanupUserProfile();
               RemoveCertificates();
            }
            catch (Exception ex)
            {
               EventLog.WriteEntry(eventSource, "Error removing certificates:\n" + ex.ToString(), EventLogEntryType.Error);
            }
         }
         // DeleteTask, DeleteInstallDirectory, RemoveRegistryKey and ClearTemporaryFiles each log
         // their own failures, so an error in one does not skip the steps after it.
         if (removeall)
         {
            try
            {
               DeleteTask();
               DeleteInstallDirectory();
               RemoveRegistryKey();
               ClearTemporaryFiles();
            }
            catch (Exception ex)
            {
               EventLog.WriteEntry(eventSource, "Error cleaning up data:\n"+ex.ToString(), EventLogEntryType.Error);
            }

         }
      }
   }
}
