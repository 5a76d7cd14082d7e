using System;
using Microsoft.Win32;

namespace Tvt.Util
{
    /// <summary>
    /// Thin wrappers over the machine registry that report failures with a return code.
    /// </summary>
    public static class RegistryUtilities
    {
        /// <summary>
        /// The hive a sub key path is relative to.
        /// </summary>
        public enum REGUTIL_KEYS
        {
            /// <summary>HKEY_LOCAL_MACHINE.</summary>
            HKEY_LOCAL_MACHINE,
            /// <summary>HKEY_LOCAL_MACHINE as well (the name other components use).</summary>
            HKEY_LOCAL_MACHINE_KEY
        }

        /// <summary>Return code of a successful write or delete.</summary>
        public const int SUCCESS = 0;

        /// <summary>Return code of a failed write or delete.</summary>
        public const int FAILURE = 1;

        /// <summary>
        /// Reads a value as a string: <paramref name="defaultValue"/> when the key or value is
        /// missing or cannot be read.
        /// </summary>
        public static string ReadSZ(REGUTIL_KEYS root, string subKey, string valueName, string defaultValue = "")
        {
            try
            {
                using (RegistryKey key = GetRoot(root).OpenSubKey(subKey, false))
                {
                    object value = key == null ? null : key.GetValue(valueName);
                    return value == null ? defaultValue : value.ToString();
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Writes a string value, creating the key when it is missing. Returns 0 on success, 1 on failure.
        /// </summary>
        public static int WriteRegistryValue(REGUTIL_KEYS root, string subKey, string valueName, string value)
        {
            try
            {
                using (RegistryKey key = GetRoot(root).CreateSubKey(subKey))
                {
                    key.SetValue(valueName, value, RegistryValueKind.String);
                }
                return SUCCESS;
            }
            catch (Exception)
            {
                return FAILURE;
            }
        }

        /// <summary>
        /// Deletes a value. <paramref name="throwOnMissing"/> false lets a missing value count as
        /// deleted. Returns 0 on success, 1 on failure (missing key, no access).
        /// </summary>
        public static int DeleteRegName(REGUTIL_KEYS root, string subKey, string valueName, bool throwOnMissing)
        {
            try
            {
                using (RegistryKey key = GetRoot(root).OpenSubKey(subKey, true))
                {
                    if (key == null)
                    {
                        return FAILURE;
                    }
                    key.DeleteValue(valueName, throwOnMissing);
                }
                return SUCCESS;
            }
            catch (Exception)
            {
                return FAILURE;
            }
        }

        private static RegistryKey GetRoot(REGUTIL_KEYS root)
        {
            switch (root)
            {
                case REGUTIL_KEYS.HKEY_LOCAL_MACHINE:
                case REGUTIL_KEYS.HKEY_LOCAL_MACHINE_KEY:
                    return Registry.LocalMachine;
                default:
                    throw new ArgumentOutOfRangeException("root");
            }
        }
    }
}
