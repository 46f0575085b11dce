/*
 * Stores string values under HKEY_CURRENT_USER subkeys through Microsoft.Win32.Registry, opening
 * and disposing the key on every call.
 */
using System;
using BatchLayoutGeneratorPro.Abstractions;
using Microsoft.Win32;

namespace BatchLayoutGeneratorPro.Hosting
{
    public sealed class HkcuRegistryStore : IRegistryStore
    {
        public string ReadValue(string subKeyPath, string valueName)
        {
            // Null when the subkey or value is missing, or when the value is not a string.
            using (var key = Registry.CurrentUser.OpenSubKey(subKeyPath))
                return key?.GetValue(valueName) as string;
        }

        public void WriteValue(string subKeyPath, string valueName, string value)
        {
            // CreateSubKey opens the subkey for writing, or creates it with any missing parents.
            using (var key = Registry.CurrentUser.CreateSubKey(subKeyPath))
                key.SetValue(valueName, value, RegistryValueKind.String);
        }

        public void DeleteValue(string subKeyPath, string valueName)
        {
            // A missing subkey or value is ignored, so deleting twice does nothing.
            using (var key = Registry.CurrentUser.OpenSubKey(subKeyPath, writable: true))
                key?.DeleteValue(valueName, throwOnMissingValue: false);
        }
    }
}
