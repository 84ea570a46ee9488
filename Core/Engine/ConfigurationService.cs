using System;
using System.Collections.Generic;
using Core.Interfaces;

namespace Core.Engine
{
    /// <summary>
    /// Simple Configuration Service
    /// Stores the configuration if not already present using key, given value
    /// </summary>
    /// <typeparam name="T">Configuration Type</typeparam>
    public class ConfigurationService<T> : IConfiguration<T>
    {
        private readonly Dictionary<string, T> configurations = new Dictionary<string, T>();
        private readonly object objLocker = new object();

        /// <summary>
        /// Add configuration value under key if it is not already added
        /// </summary>
        /// <param name="key">key</param>
        /// <param name="value">Configuration value</param>
        public void AddKey(string key, T value)
        {
            // The dictionary is only read or changed under the lock.
            lock (objLocker)
            {
                // The first value stored for a key wins. A later AddKey with the same key is
                // ignored without error and does not update the value.
                if (!configurations.ContainsKey(key))
                {
                    configurations.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Fetch the value for the configuration key
        /// </summary>
        /// <param name="key">key for which configuration is required</param>
        /// <returns>Configuration value, it will return default value if not found</returns>
        public T Fetch(string key)
        {
            lock (objLocker)
            {
                if (configurations.ContainsKey(key))
                {
                    return configurations[key];
                }
                else
                {
                    // A missing key returns default(T), which cannot be told apart from a stored
                    // default value.
                    return default(T);
                }
            }
        }
    }
}
