/*
 * Declares downloads from an address into a memory stream, or into a file with a bool result.
 */
using System.IO;

namespace Core.Interfaces
{
    public interface IFileDownLoadService
    {
        MemoryStream DownloadFileToStream(string uri);

        bool DownloadFile(string url, string downloadfilepath);
    }
}
