using Microsoft.Win32;

namespace GalleVel.Extensions.Installer
{
    internal enum RegHive
    {
        HKEY_CLASSES_ROOT,
        HKEY_CURRENT_USER,
        HKEY_LOCAL_MACHINE,
        HKEY_USERS,
        HKEY_CURRENT_CONFIG
    }

    /// <summary>
    /// Reads the 64-bit view of the registry from a 32-bit process, where the plain
    /// Registry keys would show the WOW6432Node view instead.
    /// </summary>
    internal static class RegistryWOW64From32
    {
        /// <summary>
        /// Gets the value names of a key in the 64-bit view, or null when the key is missing.
        /// </summary>
        public static string[] GetRegKey64ValueNames(RegHive hive, string keyPath)
        {
            using (RegistryKey key = OpenKey64(hive, keyPath))
            {
                return key == null ? null : key.GetValueNames();
            }
        }

        /// <summary>
        /// Gets a value of a key in the 64-bit view as a string, or null when it is missing.
        /// </summary>
        public static string GetRegKey64Value(RegHive hive, string keyPath, string valueName)
        {
            using (RegistryKey key = OpenKey64(hive, keyPath))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? null : value.ToString();
            }
        }

        private static RegistryKey OpenKey64(RegHive hive, string keyPath)
        {
            RegistryHive registryHive;
            switch (hive)
            {
                case RegHive.HKEY_CLASSES_ROOT: registryHive = RegistryHive.ClassesRoot; break;
                case RegHive.HKEY_CURRENT_USER: registryHive = RegistryHive.CurrentUser; break;
                case RegHive.HKEY_USERS: registryHive = RegistryHive.Users; break;
                case RegHive.HKEY_CURRENT_CONFIG: registryHive = RegistryHive.CurrentConfig; break;
                default: registryHive = RegistryHive.LocalMachine; break;
            }
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, RegistryView.Registry64))
            {
                return baseKey.OpenSubKey(keyPath);
            }
        }
    }
}
