/*
 * Reads and writes string values under one subkey of HKEY_CURRENT_USER, opening the key on each
 * call.
 */
using Microsoft.Win32;

namespace AppManager
{
    /// <summary>
    /// The program's values in the current user's registry.
    /// </summary>
    public static class RegisterDb
    {
        private const string KeyPath = @"Software\OnlineSignerLocal";

        public static string GetValue(string key)
        {
            // Null comes back when the subkey or value is missing, or the value is not a string.
            using (var registryKey = Registry.CurrentUser.OpenSubKey(KeyPath))
                return registryKey?.GetValue(key) as string;
        }

        public static void SetKey(string key, string value)
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(KeyPath))
                registryKey.SetValue(key, value);
        }
    }
}
