/*
 * Creates IWebClient instances, each of which the caller disposes.
 */
namespace Core.Interfaces
{
    public interface IWebClientFactory
    {
        IWebClient Create();
    }
}
