/*
 * Declares a lookup of a product's installed location, with its installed state returned through
 * an out parameter.
 */
namespace Core.Interfaces
{
    public interface IRegistryService
    {
        string GetInstalledLocation(string registrypath, string productname, out bool isinstalled);
    }
}
