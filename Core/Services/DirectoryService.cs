namespace Core.Services
{
    using System;
    using System.IO;
    using System.Linq;

    using Core.Interfaces;

    using Logging;

    /// <summary>
    /// Provide all file/directory operations
    /// </summary>
    public class DirectoryService : IDirectoryService
    {
        /// <summary>
        /// The _logger.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// use file patter in case delete file not able to delete
        /// </summary>
        private const string ConstDeleteFilePattern = "_Delete(";
        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryService"/> class.
        /// </summary>
        /// <param name="logger">
        /// The logger used to log application messages.
        /// </param>
        public DirectoryService(ILogger logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryService"/> class. 
        /// </summary>
        public DirectoryService()
            : this(LoggerManager.GetLogger("DirectoryService"))
        {
        }

        /// <summary>
        /// The copy from sourceDirectory to targetDirectory. It'll also copies all the sub-directories
        /// </summary>
        /// <param name="sourceDirectory">
        /// sourceDirectory path to copy from
        /// </param>
        /// <param name="targetDirectory">
        /// targetDirectory path to copy into.
        /// </param>
        /// <param name="renameusefile">
        /// Copy will fail as source may have in use file while installing. Just rename in use file before going for copy.
        /// </param>
        public void Copy(string sourceDirectory, string targetDirectory, bool renameusefile = false)
        {
            // When renameusefile is set, the target is cleared first. It is deleted outright if
            // none of its files are locked. Otherwise only the locked files are renamed, so the
            // copy can write fresh files under their original names while unlocked files are
            // simply overwritten.
            this._logger.Log(LogLevel.Trace, "Entered Method");
            if (renameusefile)
            {
                this.RenameUseFiles(targetDirectory);
            }

            // DirectoryInfo only holds the path, so a missing source fails inside CopyAll, where
            // the error is logged and rethrown.
            DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(sourceDirectory);
            DirectoryInfo targetDirectoryInfo = new DirectoryInfo(targetDirectory);

            this.CopyAll(sourceDirectoryInfo, targetDirectoryInfo);
            this._logger.Log(LogLevel.Trace, "Exited Method");
        }

        /// <summary>
        /// The copy all files and directory from source to target
        /// </summary>
        /// <param name="source">
        /// The source directory info
        /// </param>
        /// <param name="target">
        /// The target directory info
        /// </param>
        public void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Recursive copy that overwrites target files. Any failure is logged and rethrown, so
            // a partial copy reaches the caller of Copy.
            try
            {
                this._logger.Log(LogLevel.Trace, "Entered Method");
                if (!Directory.Exists(target.FullName))
                {
                    Directory.CreateDirectory(target.FullName);
                }

                foreach (var fileInfo in source.GetFiles())
                {
                    fileInfo.CopyTo(Path.Combine(target.FullName, fileInfo.Name), true);
                }

                foreach (DirectoryInfo sourceDirectory in source.GetDirectories())
                {
                    // CreateSubdirectory returns the existing directory when it is already there,
                    // so repeated copies into the same tree work.
                    DirectoryInfo targetDirectory = target.CreateSubdirectory(sourceDirectory.Name);
                    this.CopyAll(sourceDirectory, targetDirectory);
                }

                this._logger.Log(LogLevel.Trace, "Exited Method");
            }
            catch (Exception ex)
            {
                this._logger.LogException("Error occured at CopyAll()", ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes a directory with the specified file path. 
        /// </summary>
        /// <param name="dirpath"> 
        /// The dirpath.
        /// </param>
        public void DeleteDirectory(string dirpath)
        {
            // Null, empty or missing paths are ignored. Otherwise the whole tree is removed, and a
            // locked file inside makes Directory.Delete throw to the caller.
            if (!string.IsNullOrEmpty(dirpath) && Directory.Exists(dirpath))
            {
                Directory.Delete(dirpath, true);
            }
        }

        /// <summary>
        /// The create directory.
        /// </summary>
        /// <param name="dirpath">
        /// The dirpath.
        /// </param>
        public void CreateDirectory(string dirpath)
        {
            // Null, empty or existing paths are ignored.
            if (!string.IsNullOrEmpty(dirpath) && !Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }
        }

        /// <summary>
        /// Returns a array of files with the matching search criteria
        /// </summary>
        /// <param name="path">
        /// The path.
        /// </param>
        /// <param name="searchpattern">
        /// The search pattern
        /// </param>
        /// <returns>
        /// Files with matching criteria in string[] type
        /// </returns>
        public string[] GetFiles(string path, string searchpattern)
        {
            return Directory.GetFiles(path, searchpattern);
        }

        /// <summary>
        /// Deletes the files containing the pattern that are not locked.
        /// </summary>
        /// <param name="dirpath">
        /// The dirpath.
        /// </param>
        /// <param name="pattern">
        /// The pattern.
        /// </param>
        public void DeleteFiles(string dirpath, string pattern)
        {
            // The pattern matches any part of a file name at any depth, e.g. "_Delete(" becomes
            // "*_Delete(*". Files that cannot be opened are skipped, so renamed files still in use
            // stay until a later call.
            string[] files =
                Directory.GetFiles(dirpath, string.Format("*{0}*", pattern), SearchOption.AllDirectories)
                         .Where(file => !this.IsFileLocked(file))
                         .ToArray();
            foreach (var file in files)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The is file exists.
        /// </summary>
        /// <param name="filepath">
        /// The filepath.
        /// </param>
        /// <returns>
        ///  true if file exists else false 
        /// </returns>
        public bool IsFileExists(string filepath)
        {
            return !string.IsNullOrEmpty(filepath) && File.Exists(filepath);
        }

        /// <summary>
        /// Delete the file
        /// </summary>
        /// <param name="filepath">
        /// The relative or absolute path for the file that we want to delete.
        /// </param>
        public void DeleteFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                File.Delete(filepath);
            }
        }

        /// <summary>
        /// Rename Inuse Files when update the files
        /// </summary>
        /// <param name="targetDirectory">
        /// targetDirectory path to copy into.
        /// </param>
        private void RenameUseFiles(string targetDirectory)
        {
            // A missing target gives an empty list, which leads to the early return below.
            string[] inUseFiles = Directory.Exists(targetDirectory) ?
                                      Directory.GetFiles(targetDirectory, "*", SearchOption.AllDirectories)
                                               .Where(filepath => this.IsFileLocked(filepath))
                                               .ToArray()
                                      : new string[0];

            // With no locked files the whole target is removed, so the copy starts from an empty
            // folder.
            if (inUseFiles.Length == 0)
            {
                if (Directory.Exists(targetDirectory))
                {
                    Directory.Delete(targetDirectory, true);
                }

                return;
            }

            var fileList = from file in inUseFiles select this.GetUsedFileInfo(file);
            string newfile;
            
            // Highest counters are renamed first, so when "a.dll_Delete(1)" and "a.dll" are both
            // locked, the first moves to "a.dll_Delete(2)" before the second takes
            // "a.dll_Delete(1)".
            foreach (var usedFileInfo in fileList.OrderByDescending(x=>x.Id))
            {
                if (usedFileInfo.Id > 0)
                {
                    // A file that already carries the marker gets its counter bumped, e.g.
                    // "a.dll_Delete(2)" becomes "a.dll_Delete(3)".
                    newfile = usedFileInfo.FilePath.Replace(
                        string.Format("{0}{1})", ConstDeleteFilePattern, usedFileInfo.Id),
                        string.Format("{0}{1})", ConstDeleteFilePattern, (usedFileInfo.Id + 1)));
                }
                else
                {
                    // The first rename appends the marker with counter 1, e.g. "a.dll" becomes
                    // "a.dll_Delete(1)". That no longer ends in the original extension, and
                    // DeleteFiles with the marker pattern can find it later.
                    newfile = string.Format("{0}{1}1)", usedFileInfo.FilePath, ConstDeleteFilePattern);
                }

                // A marker file of that name left from an earlier run is no longer locked, as
                // locked ones were renamed first, so it is deleted to make way.
                File.Delete(newfile);
                File.Move(usedFileInfo.FilePath, newfile);
                this._logger.Log(LogLevel.Warning, string.Format("Rename in use Files: {0} is renamed to {1} as it is in use", Path.GetFileName(usedFileInfo.FilePath),Path.GetFileName(newfile)));
            }
        }

        /// <summary>
        /// Get file info to handle rename of inuse files duing update.
        /// </summary>
        /// <param name="inusefile">
        /// The file that is in used.
        /// </param>
        /// <returns>
        /// file info details.
        /// </returns>
        private UsedFileInfo GetUsedFileInfo(string inusefile)
        {
            // Reads the counter from the first "_Delete(" in the path. Id stays 0 when there is no
            // marker, no closing parenthesis, nothing between them, or text that is not an int.
            // For example "x_Delete(7)" gives 7 and "x_Delete(a)" gives 0.
            int id = 0;

            if (string.IsNullOrEmpty(inusefile))
            {
                return new UsedFileInfo
                           {
                               FilePath = inusefile,
                               Id = id
                           };
            }

            if (inusefile.IndexOf(ConstDeleteFilePattern, 0) >= 0 && inusefile.IndexOf(")", inusefile.IndexOf(ConstDeleteFilePattern, 0)) >= 0)
            {
                var startindex = inusefile.IndexOf(ConstDeleteFilePattern, 0) + ConstDeleteFilePattern.Length;
                var endindex = inusefile.IndexOf(')', startindex);

                if (endindex > startindex)
                {
                    int.TryParse(inusefile.Substring(startindex,endindex - startindex), out id);
                }
            }

            return new UsedFileInfo
                       {
                           FilePath = inusefile,
                           Id = id
                       };
        }

        /// <summary>
        /// The is file locked.
        /// </summary>
        /// <param name="filePath">
        /// The file path.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        private bool IsFileLocked(string filePath)
        {
            // File.Open with only a mode asks for read-write access with no sharing. It therefore
            // fails while any other handle is open, and also for read-only files, missing
            // permission or a vanished file, all of which count as locked here.
            try
            {
                using (File.Open(filePath, FileMode.Open))
                {
                }
            }
            catch (Exception)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The copy file.
        /// </summary>
        /// <param name="sourcefilepath">
        /// The sourcefilepath.
        /// </param>
        /// <param name="destfilepath">
        /// The destfilepath.
        /// </param>
        /// <param name="overwrite">
        /// The overwrite.
        /// </param>
        public void CopyFile(string sourcefilepath, string destfilepath, bool overwrite)
        {
            // A missing source is silently ignored. An existing destination makes File.Copy throw
            // unless overwrite is true.
            if (File.Exists(sourcefilepath))
            {
                 File.Copy(sourcefilepath, destfilepath,overwrite);
            }
        }

        /// <summary>
        /// Maintains the info about used files
        /// </summary>
        private class UsedFileInfo
        {
            /// <summary>
            /// Gets or sets FilePath.
            /// </summary>
            public string FilePath { get; set; }

            /// <summary>
            /// Gets or sets Id.
            /// </summary>
            public int Id { get; set; }
        }
    }
}
