using System;
using System.Collections.Generic;

namespace Core.Engine
{
    /// <summary>
    /// Simple ServiceLocator which implements Singleton
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Register instance by creating old object for the given service
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="instance">Service object</param>
        public static void RegisterInstance<T>(T instance)
        {
            // The dictionary is only read or changed under the lock.
            lock (objlocker)
            {
                // The first registration for a type wins, and later ones are ignored. The key is
                // the static T, so an instance registered as a concrete type is not found under
                // its interfaces.
                if (!instances.ContainsKey(typeof(T)))
                {
                    instances.Add(typeof(T), instance);
                }
            }
        }

        /// <summary>
        /// Gets previously stored instance. Returns default if instance is not available.
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <returns>Instance of the class which was registered</returns>
        public static T GetInstance<T>()
        {
            lock (objlocker)
            {
                if (instances.ContainsKey(typeof(T)))
                {
                    return (T)instances[(typeof(T))];
                }
            }
            // An unregistered type returns default(T), null for reference types.
            return default(T);
        }

        /// <summary>
        /// Process-wide and shared by all callers for the lifetime of the process.
        /// </summary>
        private static Dictionary<Type, object> instances = new Dictionary<Type, object>();
        private static object objlocker = new object();
    }
}
