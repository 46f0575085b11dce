/*
 * Declares reading, writing and deleting named string values under a subkey path;
 * HkcuRegistryStore implements it on HKEY_CURRENT_USER.
 */
namespace BatchLayoutGeneratorPro.Abstractions
{
    /// <summary>Tiny HKCU string-value store.</summary>
    public interface IRegistryStore
    {
        string ReadValue(string subKeyPath, string valueName);
        void WriteValue(string subKeyPath, string valueName, string value);
        void DeleteValue(string subKeyPath, string valueName);
    }
}
