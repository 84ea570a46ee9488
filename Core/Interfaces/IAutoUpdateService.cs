/*
 * Declares one operation that auto-updates a core module from its directory, given a temporary
 * folder.
 */
namespace Core.Interfaces
{
    public interface IAutoUpdateService
    {
        void AutoUpdateCoreModule(string moduledir, string tempfolder);
    }
}
