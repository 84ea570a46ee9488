/*
 * Copies directory trees, deletes files and folders, and looks up an installed program's folder in
 * the Windows uninstall registry. Copy can first clear the target. If no file under the target is
 * locked, the whole target is removed; otherwise each locked file is renamed aside with a numbered
 * _Delete( suffix. CopyAll then writes the source tree over the target. IsFileLocked decides which
 * files count as in use, both for that step and for DeleteFiles. RenameUseFiles writes the suffix
 * and GetUsedFileInfo reads it back, so a file renamed on one run can be renamed again with a
 * higher number on the next.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Logging;
using Microsoft.Win32;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class DirectoryUtils
    {
        private static readonly ILogger log = LoggerManager.GetLogger("Utility");
        /// <summary>
        /// Marker placed before a number and a closing parenthesis, as in a.dll_Delete(1);
        /// GetUsedFileInfo parses the number between this marker and the next ')'.
        /// </summary>
        private const string ConstDeleteFilePattern = "_Delete(";

        /// <summary>
        /// With renameusefile the target is prepared before copying: it is deleted outright when
        /// nothing in it is locked, otherwise only its locked files are renamed and unlocked ones
        /// stay until CopyAll overwrites any with the same name.
        /// </summary>
        public static void Copy(string sourceDirectory, string targetDirectory, bool renameusefile = false)
        {
            log.Log(LogLevel.Trace, "Entered Method");
            if (renameusefile) RenameUseFiles(targetDirectory);

            var diSource = new DirectoryInfo(sourceDirectory);
            var diTarget = new DirectoryInfo(targetDirectory);

            // CopyAll recreates the target folder if RenameUseFiles deleted it.
            CopyAll(diSource, diTarget);

            log.Log(LogLevel.Trace, "Exited Method");
        }

        /// <summary>
        /// Copy errors are logged and rethrown, so a partial copy reaches the caller; existing
        /// files are overwritten.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                // Needed for the top-level call; for subfolders CreateSubdirectory below has
                // already made the folder, returning the existing one if present.
                if (!Directory.Exists(target.FullName))
                {
                    Directory.CreateDirectory(target.FullName);
                }

                // Only this level's files are copied here; each subfolder is handled by the
                // recursive call, so the walk is depth-first.
                foreach (FileInfo fi in source.GetFiles())
                {
                    fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
                }

                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyAll(diSourceSubDir, nextTargetSubDir);
                }

                log.Log(LogLevel.Trace, "Exited Method");
            }
            catch (Exception ex)
            {
                log.LogException("Error occured at CopyAll()", ex);
                throw;
            }
        }

        public static void DeleteFiles(string dirpath, string pattern)
        {
            // The pattern is wrapped in wildcards and matched in every subfolder, locked files are
            // skipped without error, and the list is complete before any delete. Example: pattern
            // _Delete( finds a.dll_Delete(1) at any depth. A null or empty pattern becomes ** and
            // matches every unlocked file.
            foreach (var file in Directory.GetFiles(dirpath, string.Format("*{0}*", pattern), SearchOption.AllDirectories).Where(file => !IsFileLocked(file)).ToArray())
            {
                File.Delete(file);
            }
        }

        public static void DeleteDirectory(string dirpath)
        {
            try
            {
                // A null, empty or absent path is a no-op. A failed recursive delete is only
                // logged as a warning, so the caller gets no signal and part of the tree may
                // remain.
                if (!string.IsNullOrEmpty(dirpath))
                    if (Directory.Exists(dirpath))
                    {
                        Directory.Delete(dirpath, true);
                    }
            }
            catch (Exception ex)
            {
                log.Log(LogLevel.Warning, "Couldnot delete folder " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the InstallLocation of the first uninstall entry whose DisplayName equals
        /// productname, ignoring case. isinstalled can be true while the result is null, when that
        /// entry has no InstallLocation string. An empty name, no match or a logged registry error
        /// gives null and false.
        /// </summary>
        public static string GetInstalledLocation(string productname, out bool isinstalled)
        {
            isinstalled = false;
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                if (string.IsNullOrEmpty(productname))
                    return null;

                string keyLookupString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                // In a 32-bit process on 64-bit Windows this opens the 32-bit registry view, so
                // entries only in the 64-bit view are not seen.
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(keyLookupString))
                {
                    if (root != null)
                    {
                        foreach (string subKeyName in root.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = root.OpenSubKey(subKeyName))
                            {
                                // A missing or non-string DisplayName becomes null and the entry
                                // is skipped.
                                var displayName = subKey.GetValue("DisplayName") as string;
                                if (!string.IsNullOrEmpty(displayName) && displayName.Equals(productname, StringComparison.OrdinalIgnoreCase))
                                {
                                    isinstalled = true;
                                    log.Log(LogLevel.Trace, string.Format("displayname = {0},subkey = {1}", displayName, subKey.GetValue("InstallLocation") as string ?? string.Empty));
                                    return subKey.GetValue("InstallLocation") as string;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex.Message, ex);
            }
            finally
            {
                log.Log(LogLevel.Trace, "Exited Method");
            }

            return null;
        }

        /// <summary>
        /// Example: a locked a.dll becomes a.dll_Delete(1). If a.dll_Delete(1) is also still
        /// locked, it first becomes a.dll_Delete(2), because files are handled in descending Id
        /// order and the higher name is vacated before a lower one moves into it.
        /// </summary>
        private static void RenameUseFiles(string targetDirectory)
        {
            var inusefiles = Directory.Exists(targetDirectory) ?
                Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories).Where(filepath => IsFileLocked(filepath)).ToArray() : new string[] { };

            // When nothing is locked, the whole target, unlocked files included, is removed. A
            // missing target is left as it is.
            if (inusefiles.Length == 0 && Directory.Exists(targetDirectory))
            {
                Directory.Delete(targetDirectory, true);
                return;
            }

            foreach (var usedfileinfo in inusefiles.Select(GetUsedFileInfo).OrderByDescending(x => x.Id))
            {
                string updatedfileName;
                if (usedfileinfo.Id > 0)
                {
                    // Replace swaps every occurrence of the full marker text in the path, e.g.
                    // _Delete(2) becomes _Delete(3).
                    updatedfileName = usedfileinfo.FilePath.Replace(string.Format("{0}{1})", ConstDeleteFilePattern, usedfileinfo.Id), string.Format("{0}{1})", ConstDeleteFilePattern, (usedfileinfo.Id + 1)));
                }
                else
                {
                    // Id 0 covers plain names and names whose number did not parse; the suffix
                    // goes after the extension.
                    updatedfileName = string.Format("{0}{1}1)", usedfileinfo.FilePath, ConstDeleteFilePattern);
                }

                // A marker file of that name left from an earlier run is no longer locked, as
                // locked ones were renamed first, so it is deleted to make way.
                File.Delete(updatedfileName);
                File.Move(usedfileinfo.FilePath, updatedfileName);
                log.Log(LogLevel.Info, string.Format("Rename in use Files: {0} is renamed to {1} as it is in use", Path.GetFileName(usedfileinfo.FilePath), Path.GetFileName(updatedfileName)));
            }
        }

        /// <summary>
        /// Pairs a locked path with the number parsed from its marker, or 0 when there is none.
        /// </summary>
        private class UsedFileInfo
        {
            public string FilePath { get; set; }

            public int Id { get; set; }
        }

        private static UsedFileInfo GetUsedFileInfo(string inusefile)
        {
            int id = 0;

            if (string.IsNullOrEmpty(inusefile))
            {
                return new UsedFileInfo { FilePath = inusefile, Id = id };
            }

            // Both the marker and a later ')' must occur. Only the first marker in the whole path
            // is examined, folder names included.
            if (inusefile.IndexOf(ConstDeleteFilePattern, 0) >= 0 && inusefile.IndexOf(")", inusefile.IndexOf(ConstDeleteFilePattern, 0)) >= 0)
            {
                int startIndex = inusefile.IndexOf(ConstDeleteFilePattern, 0) + ConstDeleteFilePattern.Length;
                int endindex = inusefile.IndexOf(')', startIndex);
                if (endindex > startIndex)
                {
                    // TryParse leaves id at 0 when the text between the marker and ')' is not a
                    // whole number, e.g. _Delete(x).
                    int.TryParse(inusefile.Substring(startIndex, endindex - startIndex), out id);
                }
            }

            return new UsedFileInfo { FilePath = inusefile, Id = id };
        }

        /// <summary>
        /// Opens the file for exclusive read/write access and closes it at once. Any failure,
        /// including access denied or a missing file, is reported as locked.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            try
            {
                using (File.Open(filePath, FileMode.Open)) { }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }
    }
}
