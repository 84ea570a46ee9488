/*
 * Declares a certificate check on a file path that returns whether the check passes.
 */
namespace Core.Interfaces
{
    public interface ICertificateService
    {
        bool VerifyAthenaCertificate(string filepath);
    }
}
