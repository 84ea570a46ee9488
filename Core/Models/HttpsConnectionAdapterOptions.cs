/*
 * Settings for an HTTPS connection: whether a client certificate is required, the server's
 * certificate, and the allowed SSL/TLS protocols.
 */
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Core.Models
{
    public class HttpsConnectionAdapterOptions
    {
        public bool ClientCertificateRequired { get; set; }

        public X509Certificate2 ServerCertificate { get; set; }

        public SslProtocols SslProtocols { get; set; }
    }
}
