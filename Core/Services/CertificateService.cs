namespace Core.Services
{
    using Core.Interfaces;

    using MITEVEX.Utility;

    /// <summary>
    /// Checks the signer of a module file before it is loaded.
    /// </summary>
    public class CertificateService : ICertificateService
    {
        public bool VerifyAthenaCertificate(string filepath)
        {
            return MitevexCertUtils.VerifyObmelorCertificate(filepath);
        }
    }
}
