/*
 * Supplies concrete implementations behind the factory interfaces: lookups from a dependency
 * container, process services built from start info, registry keys opened from console-style
 * paths, and web clients. SystemRegistryFactory turns each path into a hive and a subkey through
 * GetRoot, then opens that subkey read-only or creates it writable.
 */
using Core.Interfaces;
using Core.Services;
using Microsoft.Win32;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Core.Concrete
{
    [ExcludeFromCodeCoverage]
    public class Factory : IFactory
    {
        private readonly IContainer container;
        public Factory(IContainer container)
        {
            this.container = container;
        }
        /// <summary>
        /// Passes the name on to the container so that registrations of the same type can be told
        /// apart; the overload below resolves by type alone.
        /// </summary>
        public T Create<T>(string type)
        {
            return container.Resolve<T>(type);
        }

        public T Create<T>()
        {
            return container.Resolve<T>();
        }
    }

    [ExcludeFromCodeCoverage]
    public class ProcessFactory :IProcessFactory
    {
        public IProcessService Create(System.Diagnostics.ProcessStartInfo info)
        {
            return new ProcessService(info);
        }
    }

    /// <summary>
    /// Opens registry paths of the form "Computer\HKEY_LOCAL_MACHINE\SOFTWARE\..."; "\" and "/"
    /// both separate the parts.
    /// </summary>
    public class SystemRegistryFactory : IRegistryFactory
    {
        /// <summary>
        /// Opens the key read-only, or returns null when it does not exist.
        /// </summary>
        public IRegistryKey Create(string path)
        {
            string subkey;
            RegistryKey key = GetRoot(path, out subkey).OpenSubKey(subkey);
            // A missing key comes back from OpenSubKey as null and is returned as null rather than
            // wrapped.
            return key == null ? null : new SystemRegistry(key);
        }

        /// <summary>
        /// Opens the key writable, creating it when it does not exist.
        /// </summary>
        public IRegistryKey CreateSubKey(string path)
        {
            string subkey;
            return new SystemRegistry(GetRoot(path, out subkey).CreateSubKey(subkey));
        }

        private static RegistryKey GetRoot(string path, out string subkey)
        {
            // Example: "Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Foo" splits into four parts, and the
            // leading "Computer" is dropped whatever its case. That leaves the hive
            // "HKEY_LOCAL_MACHINE" and the subkey "SOFTWARE\Foo", rejoined with backslashes. A
            // path with no parts left makes parts[0] throw IndexOutOfRangeException.
            var parts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
                            .SkipWhile(part => part.Equals("Computer", StringComparison.OrdinalIgnoreCase))
                            .ToArray();
            subkey = string.Join("\\", parts.Skip(1));
            // Upper-casing makes the hive match case-insensitive; any other name, including short
            // forms such as HKLM, throws ArgumentException.
            switch (parts[0].ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                    return Registry.LocalMachine;
                case "HKEY_CURRENT_USER":
                    return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT":
                    return Registry.ClassesRoot;
                case "HKEY_USERS":
                    return Registry.Users;
                default:
                    throw new ArgumentException("Unknown registry hive in " + path);
            }
        }
    }

    public class SystemWebClientFactory : IWebClientFactory
    {
        public IWebClient Create()
        {
            return new SystemWebClient();
        }
    }
}
