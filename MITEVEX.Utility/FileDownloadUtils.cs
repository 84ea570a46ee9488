/*
 * Downloads a URI's whole response body into memory and returns it as a stream. The static
 * constructor first adds TLS 1.1 and 1.2 to the protocols allowed for the whole process.
 */
using Logging;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class FileDownloadUtils
    {
        private static readonly ILogger log = LoggerManager.GetLogger("Utility");

        static FileDownloadUtils()
        {
            // The OR keeps protocols already enabled and applies to every later connection in the
            // process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public static MemoryStream DownloadFileToStream(string uri)
        {
            log.Log(LogLevel.Trace, "Entered Method");

            using (var client = new WebClient())
            {
                var data = client.DownloadData(uri);
                log.Log(LogLevel.Trace, "Exited Method");
                return new MemoryStream(data);
            }
        }
    }
}
