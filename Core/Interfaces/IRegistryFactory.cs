/*
 * Declares opening or creating a registry key by path, returned as an IRegistryKey.
 */
namespace Core.Interfaces
{
    public interface IRegistryFactory
    {
        IRegistryKey Create(string path);

        IRegistryKey CreateSubKey(string path);
    }
}
