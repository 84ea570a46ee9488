/*
 * Declares lookups of installed products and reading, writing and syncing of the MsiStatus kept
 * for the machine and for the user.
 */
using Core.Models;

namespace Core.Interfaces
{
    public interface IInstallationInfoService
    {
        string GetMsiDownloadLocation { get; }

        /// <summary>
        /// Both parameters are optional, defaulting to an empty name and a non-exact match.
        /// </summary>
        InstallationInfo GetInstallationInfo(string productName = "", bool exactMatch = false);

        MsiStatus GetUserAutoUpdateStatus();

        MsiStatus GetSystemAutoUpdateStatus();

        void SetSystemAutoUpdateStatus(MsiStatus msistatus);

        void SetUserAutoUpdateStatus(MsiStatus msistatus);

        MsiStatus SyncAutoUpdateStatus();
    }
}
