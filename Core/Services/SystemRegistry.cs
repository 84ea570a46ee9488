namespace Core.Services
{
    using Core.Interfaces;

    using Microsoft.Win32;

    /// <summary>
    /// RegistryKey wrapper to ease the testability.
    /// </summary>
    public class SystemRegistry : IRegistryKey
    {
        /// <summary>
        /// The registry key.
        /// </summary>
        private readonly RegistryKey _registrykey;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemRegistry"/> class.
        /// </summary>
        /// <param name="registrykey">
        /// The registry key.
        /// </param>
        public SystemRegistry(RegistryKey registrykey)
        {
            // The wrapped key may be null; a member call then throws NullReferenceException.
            // OpenSubKey below gives null for a missing subkey instead of wrapping it.
            this._registrykey = registrykey;
        }

        /// <summary>
        /// Gets the names of all subkeys
        /// </summary>
        /// <returns>
        /// The names of the subkeys
        /// </returns>
        public string[] GetSubKeyNames()
        {
            return this._registrykey.GetSubKeyNames();
        }

        /// <summary>
        /// The create sub key.
        /// </summary>
        /// <param name="subkey">
        /// The subkey.
        /// </param>
        /// <returns>
        /// The <see cref="SystemRegistry"/>.
        /// </returns>
        public IRegistryKey CreateSubKey(string subkey)
        {
            // RegistryKey.CreateSubKey opens an existing subkey or creates it, with write access.
            return new SystemRegistry(this._registrykey.CreateSubKey(subkey));
        }

        /// <summary>
        /// Delete a subkey
        /// </summary>
        /// <param name="subkey">
        /// The subkey.
        /// </param>
        public void DeleteSubKey(string subkey)
        {
            // Throws when the subkey does not exist or still has child subkeys.
            this._registrykey.DeleteSubKey(subkey);
        }

        /// <summary>
        /// Delete a value
        /// </summary>
        /// <param name="name">
        /// The value name.
        /// </param>
        public void DeleteValue(string name)
        {
            // Throws ArgumentException when no value has that name.
            this._registrykey.DeleteValue(name);
        }

        /// <summary>
        /// The get value.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The <see cref="object"/>.
        /// </returns>
        public object GetValue(string name)
        {
            // Returns null for a missing value. REG_EXPAND_SZ values come back with environment
            // variables expanded.
            return this._registrykey.GetValue(name);
        }

        /// <summary>
        /// The get value names.
        /// </summary>
        /// <returns>
        /// The <see cref="string[]"/>.
        /// </returns>
        public string[] GetValueNames()
        {
            return this._registrykey.GetValueNames();
        }

        /// <summary>
        /// The open sub key.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <returns>
        /// The <see cref="IRegistryKey"/> wrapping the opened subkey.
        /// </returns>
        public IRegistryKey OpenSubKey(string name)
        {
            // The subkey is opened read-only, so SetValue or CreateSubKey through the result
            // throws UnauthorizedAccessException. A missing subkey gives null.
            RegistryKey subkey = this._registrykey.OpenSubKey(name);
            return subkey == null ? null : new SystemRegistry(subkey);
        }

        /// <summary>
        /// The set value.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="value">
        /// The value.
        /// </param>
        public void SetValue(string name, object value)
        {
            this._registrykey.SetValue(name, value);
        }

        /// <summary>
        /// Dispose the iregistry key
        /// </summary>
        public void Dispose()
        {
            // The wrapper owns the key, and disposing it closes the native handle.
            this._registrykey.Dispose();
        }
    }
}
