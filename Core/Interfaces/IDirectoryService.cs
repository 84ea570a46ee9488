/*
 * Declares file and directory operations behind one interface: copying directory trees, creating
 * and deleting folders, listing and deleting files by pattern, and checking and copying single
 * files.
 */
using System.IO;

namespace Core.Interfaces
{
    public interface IDirectoryService
    {
        void Copy(string sourceDirectory, string targetDirectory, bool renameusefile = false);

        void CopyAll(DirectoryInfo source, DirectoryInfo target);

        void DeleteDirectory(string dirpath);

        void CreateDirectory(string dirpath);

        string[] GetFiles(string path, string searchpattern);

        void DeleteFiles(string dirpath, string pattern);

        bool IsFileExists(string filepath);

        void DeleteFile(string filepath);

        void CopyFile(string sourcefilepath, string destfilepath, bool overwrite);
    }
}
