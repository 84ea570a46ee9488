namespace Core.Services
{
    using System;

    using Core.Interfaces;

    /// <summary>
    /// Provides extension methods on top of Registrykey
    /// </summary>
    public static class RegistryKeyExtension
    {
        /// <summary>
        /// Maps the given registry subkey to the given type of instance values
        /// </summary>
        /// <typeparam name="T">
        /// type of an object
        /// </typeparam>
        /// <param name="registrykey">
        /// The registrykey.
        /// </param>
        /// <returns>
        /// The mapped instance of <typeparamref name="T"/>.
        /// </returns>
        public static T Map<T>(this IRegistryKey registrykey)
        {
            // A null key gives default(T), which is null for the classes mapped here.
            if (null == registrykey)
            {
                return default(T);
            }

            // T needs a public parameterless constructor. Properties without a matching value keep
            // their constructor defaults. Convert.ChangeType uses the current culture, and a value
            // it cannot convert throws out of Map.
            T instance = System.Activator.CreateInstance<T>();
            var properties = typeof(T).GetProperties();

            foreach (var propertyinfo in properties)
            {
                if (registrykey.GetValue(propertyinfo.Name) != null)
                {
                    propertyinfo.SetValue(
                        instance,
                        Convert.ChangeType(
                            registrykey.GetValue(propertyinfo.Name),
                            propertyinfo.PropertyType));
                }
            }

            return instance;
        }
    }
}
