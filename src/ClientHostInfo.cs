using System;
using Microsoft.Win32;

namespace DALRITRO.Common
{
    public static class ClientHostInfo
    {
        /// <summary>
        /// Get the product name of the operating system, e.g. "Microsoft Windows XP".
        /// </summary>
        /// <returns>Windows' product name, else the operating system's version string</returns>
        public static string GetOSName()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key != null && key.GetValue("ProductName") != null)
                    return key.GetValue("ProductName").ToString();
            }
            return Environment.OSVersion.VersionString;
        }
    }
}
