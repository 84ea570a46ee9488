/*
 * A disposable web client that downloads bytes or a file and uploads bytes to an address.
 */
using System;

namespace Core.Interfaces
{
    public interface IWebClient : IDisposable
    {
        byte[] DownloadData(string address);

        byte[] UploadData(string address, byte[] data);

        void DownloadFile(string address, string fileName);
    }
}
