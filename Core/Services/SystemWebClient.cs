namespace Core.Services
{
    using System.Net;

    using Core.Interfaces;

    /// <summary>
    /// System.Net.WebClient wrapper to test it properly
    /// </summary>
    public class SystemWebClient : WebClient, IWebClient
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemWebClient"/> class.
        /// </summary>
        public SystemWebClient()
        {
        }

        /// <summary>
        /// Download the resource at <see cref="IWebClient.address"/>.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <returns>
        /// The downloaded resource as a array of bytes
        /// </returns>
        byte[] IWebClient.DownloadData(string address)
        {
            // These are explicit interface members, so code holding an IWebClient reaches them.
            // Each one only forwards to the inherited WebClient method, which stays callable
            // directly on the class.
            return base.DownloadData(address);
        }

        /// <summary>
        /// Uploads a data buffer to a resource identified by a URI, using the POST method
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// The <see cref="byte[]"/>.
        /// </returns>
        byte[] IWebClient.UploadData(string address, byte[] data)
        {
            // For HTTP addresses WebClient.UploadData sends the buffer with POST and returns the
            // response body.
            return base.UploadData(address, data);
        }

        /// <summary>
        /// Downloads the resource to a file identified by a URI
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        void IWebClient.DownloadFile(string address, string fileName)
        {
            // WebClient.DownloadFile writes the response to fileName and throws on failure.
            // FileDownloadService turns that failure into false.
            base.DownloadFile(address, fileName);
        }
    }
}
