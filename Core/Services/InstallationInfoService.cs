namespace Core.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    using Core.Interfaces;
    using Core.Models;

    /// <summary>
    /// Manages installation information of the elnelixDevicemanager client
    /// </summary>
    public class InstallationInfoService : IInstallationInfoService
    {
        /// <summary>
        /// Uninstall registry key holding the installed products
        /// </summary>
        private const string InstallLocationRegistryKey = @"Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        
        /// <summary>
        /// Installer state key
        /// </summary>
        private const string InstallerStateKey = "InstallerState";

        /// <summary>
        /// Msi download folder
        /// </summary>
        private const string MsiDownloadFolder = "Installer";

        /// <summary>
        /// RegistryFactory instance
        /// </summary>
        private readonly IRegistryFactory registryFactory;

        /// <summary>
        /// Registry key to check for Installed location
        /// </summary>
        private string DisplayNameKey = "DisplayName";

        /// <summary>
        /// Registry Path OF HKEY_LOCAL_MACHINE
        /// </summary>
        private string[] MachineRegistryPrefix = { "Computer", "HKEY_LOCAL_MACHINE", "SOFTWARE" };

        /// <summary>
        /// Registry Path OF HKEY_CURRENT_USER
        /// </summary>
        private string[] UserRegistryPrefix = { "Computer", "HKEY_CURRENT_USER", "SOFTWARE" };

        /// <summary>
        /// Registry suffix key
        /// </summary>
        private readonly string[] InstallerStateSuffix = { "DraveRia", "elneLixDeviceManager", "InstallerState" };

        /// <summary>
        /// Initializes a new instance of the <see cref="InstallationInfoService"/> class.
        /// </summary>
        /// <param name="registryfactory">
        /// IRegistryFactory instance
        /// </param>
        public InstallationInfoService(IRegistryFactory registryfactory)
        {
            this.registryFactory = registryfactory;
        }

        /// <summary>
        /// Gets Msi download folder location
        /// </summary>
        public string GetMsiDownloadLocation
        {
            get
            {
                // Recomputed on every read from the app data path, so it follows any change in
                // that path.
                return this.GetMsiDownloadPath();
            }
        }

        /// <summary>
        /// Get the installaion information of the giventype <see cref="productName"/>
        /// </summary>
        /// <param name="productName">
        /// prduct name to get details for example: elneLixDeviceManager
        /// This name will be used to compared the DisplayName key 
        /// </param>
        /// <param name="exactMatch">
        /// Exactly match the display name on the registry
        /// </param>
        /// <returns>
        /// Returns <see cref="InstallationInfo"/>
        /// </returns>
        public InstallationInfo GetInstallationInfo(string productName = "", bool exactMatch = false)
        {
            InstallationInfo installationInfo = null;
            try
            {
                // A null or empty name falls back to "elneLix Device Manager". Matching ignores
                // case and is by prefix unless exactMatch is set, so the default also matches
                // display names that only start with it.
                productName = string.IsNullOrEmpty(productName) ? "elneLix Device Manager" : productName;
                // The path keeps the "Computer\HKEY_LOCAL_MACHINE\..." form and is handed to the
                // factory unchanged. A null key means nothing is found.
                using (IRegistryKey installationkey = this.registryFactory.Create(InstallLocationRegistryKey))
                {
                    if (installationkey != null)
                    {
                        string[] skeys = installationkey.GetSubKeyNames();
                        foreach (string skey in skeys)
                        {
                            using (IRegistryKey subkey = installationkey.OpenSubKey(skey))
                            {
                                string displayname = subkey.GetValue(this.DisplayNameKey) as string;

                                if (!string.IsNullOrEmpty(displayname) && (exactMatch ? displayname.Equals(productName, StringComparison.OrdinalIgnoreCase) : displayname.StartsWith(productName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    // The first matching subkey wins, in the order the registry
                                    // enumerates them. Its values are mapped by property name.
                                    return subkey.Map<InstallationInfo>();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including one from a subkey that cannot be read, ends the whole
                // search with null rather than moving on to the next subkey.
                installationInfo = null;
            }

            return installationInfo;
        }

        /// <summary>
        /// Gets Userspace Autoupdate status.
        /// </summary>
        /// <returns>
        /// returns <see cref="MsiStatus"/>
        /// </returns>
        public MsiStatus GetUserAutoUpdateStatus()
        {
            return this.GetMsiStatus(this.UserRegistryPrefix);
        }

        /// <summary>
        /// Gets System Autoupdate status.
        /// </summary>
        /// <returns>
        /// returns <see cref="MsiStatus"/>
        /// </returns>
        public MsiStatus GetSystemAutoUpdateStatus()
        {
            return this.GetMsiStatus(this.MachineRegistryPrefix);
        }

        /// <summary>
        /// Sets System Autoupdate status.
        /// </summary>
        /// <param name="msistatus">
        /// instance
        /// </param>
        public void SetSystemAutoUpdateStatus(MsiStatus msistatus)
        {
            this.SetMsiStatus(msistatus, this.MachineRegistryPrefix);
        }

        /// <summary>
        /// Sets User space Autoupdate status.
        /// </summary>
        /// <param name="msistatus">
        /// instance
        /// </param>
        public void SetUserAutoUpdateStatus(MsiStatus msistatus)
        {
            this.SetMsiStatus(msistatus, this.UserRegistryPrefix);
        }

        /// <summary>
        /// Sync user space update registry with system space.
        /// </summary>
        /// <returns>
        /// The <see cref="MsiStatus"/>.
        /// </returns>
        public MsiStatus SyncAutoUpdateStatus()
        {
            // Copies the HKLM state to HKCU when the two differ. It returns null when there is no
            // machine state or IsSynced reports them equal, and otherwise returns the machine
            // status that was copied.
            MsiStatus systemstatus = this.GetSystemAutoUpdateStatus();
            MsiStatus userstatus = this.GetUserAutoUpdateStatus();

            //nothing to sync if there is no installation.
            if (systemstatus == null || systemstatus.IsSynced(userstatus))
            {
                return null;
            }

            // The user key may not exist yet, e.g. on the first run for this user.
            if (userstatus == null)
            {
                userstatus = new MsiStatus();
            }

            // InstallDate records when the sync happened, not the machine install date.
            userstatus.InstallDate = DateTime.Now;
            userstatus.InstallDir = systemstatus.InstallDir;
            userstatus.InstallStatus = systemstatus.InstallStatus;
            userstatus.InstallVersion = systemstatus.InstallVersion;
            userstatus.IsAutoupdate = systemstatus.IsAutoupdate;
            userstatus.RetryCount = systemstatus.RetryCount;
            userstatus.InstallMessage = systemstatus.InstallMessage;

            this.SetUserAutoUpdateStatus(userstatus);

            return systemstatus;
        }

        /// <summary>
        /// The set msi <see cref="status"/>.
        /// </summary>
        /// <param name="msistatus">
        /// The Msi status.
        /// </param>
        /// <param name="registryPrefix">
        /// The registry prefix.
        /// </param>
        private void SetMsiStatus(MsiStatus msistatus, string[] registryPrefix)
        {
            // CreateSubKey opens the key or creates it. Only non-null properties are written, so
            // setting a property to null does not remove an older value already in the registry.
            string registryPath = this.GetRegistryPath(registryPrefix);
            using (IRegistryKey installerstate = this.registryFactory.CreateSubKey(registryPath))
            {
                if (installerstate == null)
                {
                    return;
                }

                var properties = msistatus.GetType().GetProperties();

                foreach (var propertyinfo in properties)
                {
                    object val = propertyinfo.GetValue(msistatus);
                    if (val != null)
                    {
                        // With SystemRegistry this reaches RegistryKey.SetValue, which stores ints
                        // as DWORD and strings as REG_SZ. Other types such as DateTime are stored
                        // as their ToString text, which Map later converts back.
                        installerstate.SetValue(propertyinfo.Name, val);
                    }
                }
            }
        }

        /// <summary>
        /// Gets Msi status from registry path defined inside it <see cref="registryPrefix"/>.
        /// </summary>
        /// <param name="registryPrefix">
        /// The registry prefix.
        /// </param>
        /// <returns>
        /// The <see cref="MsiStatus"/>.
        /// </returns>
        private MsiStatus GetMsiStatus(string[] registryPrefix)
        {
            // Returns null when the key is missing. Otherwise only the values present are filled
            // in.
            string registryPath = this.GetRegistryPath(registryPrefix);
            MsiStatus msiStatus = null;
            using (IRegistryKey key = this.registryFactory.Create(registryPath))
            {
                if (key != null)
                {
                    msiStatus = key.Map<MsiStatus>();
                }
            }

            return msiStatus;
        }

        /// <summary>
        /// The get registry path.
        /// </summary>
        /// <param name="registryPrefix">
        /// The registry prefix.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string GetRegistryPath(string[] registryPrefix)
        {
            // For example, the machine prefix gives
            // "Computer\HKEY_LOCAL_MACHINE\SOFTWARE\DraveRia\elneLixDeviceManager\InstallerState".
            string[] paths= registryPrefix.Concat(this.InstallerStateSuffix).ToArray();
            return Path.Combine(paths);
        }

        /// <summary>
        /// Gets MSI download path.
        /// </summary>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private string GetMsiDownloadPath()
        {
            string path = MITEVEXProductConstants.GetAppDataPath();
            // Gives the "Installer" subfolder under the app data path. The folder is not created
            // here.
            return Path.Combine(new[] { path, MsiDownloadFolder });
        }
    }
}
