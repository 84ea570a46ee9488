/*
 * Checks the certificate helpers against the files under CertDir: making a server certificate from
 * nothing, stopping when a step fails, and refusing an assembly that has no signature. Each test
 * that makes files calls RemoveCertDir at the start and at the end. That way, files left by
 * another test cannot make a certificate appear.
 */
using System;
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
            // The bundled config is used whatever the environment says.
            Environment.SetEnvironmentVariable("OPENSSL_CONF", Path.Combine(CertDir, "none.cnf"));

            var certificate = MitevexCertUtils.RetrieveX509Certificate2();
            // The variable is cleared right after the call, so later tests in the same process do
            // not inherit it.
            Environment.SetEnvironmentVariable("OPENSSL_CONF", null);

            Assert.NotNull(certificate);
            Assert.Contains("CN=127.0.0.1", certificate.Subject);
            Assert.Contains("CN=MITEVEX3.1 Root CA", certificate.Issuer);
            Assert.True(certificate.HasPrivateKey);
            // HasCertificates is expected to be true while the files exist and false once the
            // directory is gone.
            Assert.True(MitevexCertUtils.HasCertificates());

            MitevexCertUtils.RemoveCertDir();
            Assert.False(Directory.Exists(CertDir));
            Assert.False(MitevexCertUtils.HasCertificates());
        }

        [Fact]
        public void AFailedStepStopsTheRest()
        {
            MitevexCertUtils.RemoveCertDir();
            string extensions = Path.Combine(TestPaths.Root, "WindowsService", "openssl", "v3.ext");
            // Moving v3.ext aside makes the signing step fail. The finally block moves it back
            // even if an assertion throws, so other tests still find it.
            File.Move(extensions, extensions + ".away");
            try
            {
                // Without v3.ext the server certificate cannot be signed.
                Assert.Null(MitevexCertUtils.RetrieveX509Certificate2());
                // The test expects no root certificate file after the failure, not merely a null
                // result.
                Assert.False(File.Exists(Path.Combine(CertDir, "MITEVEXRootCA.crt")));
            }
            finally
            {
                File.Move(extensions + ".away", extensions);
            }

            MitevexCertUtils.RemoveCertDir();
            Assert.False(Directory.Exists(CertDir));
        }

        [Fact]
        public void AnUnsignedFileIsRefusedAsTheProductsOwn()
        {
            // The test's own assembly serves as the unsigned file for both the utility check and
            // CertificateService.
            string unsigned = typeof(CertificateTests).Assembly.Location;

            Assert.False(MitevexCertUtils.VerifyObmelorCertificate(unsigned));
            Assert.False(new CertificateService().VerifyAthenaCertificate(unsigned));
        }
    }
}
