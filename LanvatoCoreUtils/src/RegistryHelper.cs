using System;
using Microsoft.Win32;

namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Reads values under one key of HKEY_LOCAL_MACHINE, set once by InitRegistryKey.
    /// </summary>
    public class RegistryHelper
    {
        private static string m_subKey;

        public static void InitRegistryKey(string subKey)
        {
            m_subKey = subKey;
        }

        /// <summary>
        /// Null when the key or the value is missing or cannot be read.
        /// </summary>
        public static string GetValue(string name)
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(m_subKey))
                {
                    return key?.GetValue(name)?.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Default.Error(e, "RegistryHelper GetValue " + m_subKey + " " + name);
                return null;
            }
        }
    }
}
