using System.IO;
using Core.Services;
using MITEVEX.Utility;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Certificates made with the OpenSSL stand-in at out/WindowsService/openssl.
    /// </summary>
    public class CertificateTests
    {
        private static readonly string CertDir = Path.Combine(TestPaths.Root, "WindowsService", "openssl", "cert");

        [Fact]
        public void RetrieveMakesAServerCertificateSignedByTheRootWithItsKey()
        {
            MitevexCertUtils.RemoveCertDir();

            var certificate = MitevexCertUtils.RetrieveX509Certificate2();

            Assert.NotNull(certificate);
            Assert.Contains("CN=127.0.0.1", certificate.Subject);
            Assert.Contains("CN=MITEVEX3.1 Root CA", certificate.Issuer);
            Assert.True(certificate.HasPrivateKey);
            Assert.True(MitevexCertUtils.HasCertificates());

            MitevexCertUtils.RemoveCertDir();
            Assert.False(Directory.Exists(CertDir));
            Assert.False(MitevexCertUtils.HasCertificates());
        }

        [Fact]
        public void AnUnsignedFileIsRefusedAsTheProductsOwn()
        {
            string unsigned = typeof(CertificateTests).Assembly.Location;

            Assert.False(MitevexCertUtils.VerifyObmelorCertificate(unsigned));
            Assert.False(new CertificateService().VerifyAthenaCertificate(unsigned));
        }
    }
}
