/*
 * A disposable registry key that reads, sets and deletes values and lists, opens, creates and
 * deletes subkeys.
 */
using System;

namespace Core.Interfaces
{
    public interface IRegistryKey : IDisposable
    {
        string[] GetSubKeyNames();

        IRegistryKey CreateSubKey(string subkey);

        void DeleteSubKey(string subkey);

        void DeleteValue(string name);

        object GetValue(string name);

        string[] GetValueNames();

        IRegistryKey OpenSubKey(string name);

        void SetValue(string name, object value);
    }
}
