using System;

namespace Core.Models
{
    /// <summary>
    /// The installer state kept in the registry for the machine and for the user.
    /// </summary>
    public class MsiStatus
    {
        public DateTime InstallDate { get; set; }

        public string InstallDir { get; set; }

        public string InstallStatus { get; set; }

        public string InstallVersion { get; set; }

        public string InstallMessage { get; set; }

        public bool IsAutoupdate { get; set; }

        public int RetryCount { get; set; }

        /// <summary>
        /// True when other holds the same values for everything a sync copies; InstallDate is not
        /// copied, so it is not compared.
        /// </summary>
        public bool IsSynced(MsiStatus other)
        {
            return other != null
                && InstallDir == other.InstallDir
                && InstallStatus == other.InstallStatus
                && InstallVersion == other.InstallVersion
                && InstallMessage == other.InstallMessage
                && IsAutoupdate == other.IsAutoupdate
                && RetryCount == other.RetryCount;
        }
    }
}
