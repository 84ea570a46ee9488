namespace Core.Services
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    using Core.Interfaces;

    using Microsoft.Win32;

    /// <summary>
    /// Provides All the Registry Service
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class RegistryService : IRegistryService
    {
        /// <summary>
        /// Registry Factory
        /// </summary>
        private readonly IRegistryFactory _registryfactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="RegistryService"/> class.
        /// </summary>
        /// <param name="registryfactory">
        /// The registryfactory.
        /// </param>
        public RegistryService(IRegistryFactory registryfactory)
        {
            this._registryfactory = registryfactory;
        }

        /// <summary>
        /// Get the path where the specified prdocut is installed
        /// </summary>
        /// <param name="registrypath">
        /// The registrypath where the uninstlled product present as sub-key.
        /// </param>
        /// <param name="productname">
        /// The productname. it'll match the display name to determine
        /// whether the product is installed or not.
        /// </param>
        /// <param name="isinstalled">
        /// Determines whether the product is installed or not.
        /// true if the product is installed else false
        /// </param>
        /// <returns>
        /// Return the installed location if exists
        /// </returns>
        public string GetInstalledLocation(string registrypath, string productname, out bool isinstalled)
        {
            // isinstalled is true only for an exact, case-insensitive DisplayName match. A match
            // without an InstallLocation value returns null with isinstalled true, so callers must
            // check the flag rather than the return value.
            isinstalled = false;
            if (string.IsNullOrEmpty(productname) || string.IsNullOrEmpty(registrypath))
            {
                return null;
            }

            // Null or empty arguments, or a path the factory cannot open, return null.
            using (IRegistryKey root = this._registryfactory.Create(registrypath))
            {
                if (root != null)
                {
                    string[] skeys = root.GetSubKeyNames();

                    foreach (string skey in skeys)
                    {
                        using (IRegistryKey subkey = root.OpenSubKey(skey))
                        {
                            // Subkeys without a string DisplayName are skipped, and the first
                            // match wins.
                            string displayname = subkey.GetValue("DisplayName") as string;

                            if (!string.IsNullOrEmpty(displayname) && displayname.Equals(productname, StringComparison.OrdinalIgnoreCase))
                            {
                                isinstalled = true;
                                return subkey.GetValue("InstallLocation") as string;
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}
