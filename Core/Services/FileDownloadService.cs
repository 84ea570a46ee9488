namespace Core.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;

    using Core.Interfaces;

    using Logging;

    /// <summary>
    /// The file download service.
    /// </summary>
    public class FileDownloadService : IFileDownLoadService
    {
        /// <summary>
        /// The _webclient.
        /// </summary>
        private readonly IWebClientFactory _webclientfactory;

        /// <summary>
        /// The logger.
        /// </summary>
        private readonly ILogger logger;
        
        /// <summary>
        /// Adds TLS 1.1 and 1.2 to whatever protocols are already enabled, once per AppDomain. The
        /// setting is process-wide, so it affects every ServicePointManager connection, not only
        /// downloads made here.
        /// </summary>
        static FileDownloadService()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownloadService"/> class.
        /// </summary>
        /// <param name="webclientfactory">
        /// The webclient factory.
        /// </param>
        public FileDownloadService(IWebClientFactory webclientfactory)
            : this(webclientfactory, LoggerManager.GetLogger("FileDownloadService"))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDownloadService"/> class.
        /// </summary>
        /// <param name="webclientfactory">
        /// The webclientfactory.
        /// </param>
        /// <param name="logger">
        /// The logger.
        /// </param>
        public FileDownloadService(IWebClientFactory webclientfactory, ILogger logger)
        {
            this._webclientfactory = webclientfactory;
            this.logger = logger;
        }

        /// <summary>
        /// Download file to the system process, starts the process
        /// </summary>
        /// <param name="uri">
        /// Uri/link of the file that needs to be downloaded.
        /// </param>
        /// <returns>
        /// Memory stream for thedownloaded data
        /// </returns>
        public MemoryStream DownloadFileToStream(string uri)
        {
            // The whole response is buffered in memory. Unlike DownloadFile, errors propagate to
            // the caller. The returned stream starts at position 0 and belongs to the caller.
            using (IWebClient webclient = this._webclientfactory.Create())
            {
                var filedata = webclient.DownloadData(uri);
                return new MemoryStream(filedata);
            }
        }

        /// <summary>
        /// Download file from <see cref="url"/> and store it in <see cref="downloadfilepath"/>
        /// </summary>
        /// <param name="url">
        /// The url.
        /// </param>
        /// <param name="downloadfilepath">
        /// The downloadfilepath.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool DownloadFile(string url, string downloadfilepath)
        {
            // Any failure is logged and reported as false instead of thrown. The client is
            // disposed on both paths.
            using (IWebClient webclient = this._webclientfactory.Create())
            {
                try
                {
                    webclient.DownloadFile(url, downloadfilepath);
                    return true;
                }
                catch (Exception ex)
                {
                    this.logger.LogException(ex);
                    return false;
                }
            }
        }
    }
}
