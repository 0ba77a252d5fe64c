using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace DotNetUtils
{
    public static class SystemUtils
    {
        /// <summary>
        /// HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, or "" when absent.
        /// </summary>
        public static string MachineGuid()
        {
            return RegistryUtils.Read3264ValueAsString(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid") ?? "";
        }
    }

    public static class RegistryUtils
    {
        private static readonly RegistryView[] Views = { RegistryView.Registry64, RegistryView.Registry32 };

        /// <summary>
        /// A value of the key (its default value when no name is given) from the 64-bit view, else
        /// the 32-bit one; null when neither has it.
        /// </summary>
        public static string Read3264ValueAsString(RegistryHive hive, string regPath, string valueName = "")
        {
            foreach (var view in Views)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = root.OpenSubKey(regPath))
                    {
                        var value = key?.GetValue(valueName);
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Sub-key names of the key in both views, or null when neither view has the key.
        /// </summary>
        public static List<string> Enum3264Keys(RegistryHive hive, string regPath)
        {
            List<string> res = null;
            foreach (var view in Views)
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(hive, view))
                    using (var key = root.OpenSubKey(regPath))
                    {
                        if (key != null)
                        {
                            res = (res ?? new List<string>()).Union(key.GetSubKeyNames()).ToList();
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            return res;
        }
    }

    public static class NetUtils
    {
        /// <summary>
        /// True for a UNC path or a folder on a network drive (the drive with the longest root
        /// that holds the folder).
        /// </summary>
        public static bool IsNetworkFolder(DriveInfo[] drives, string dir)
        {
            if (dir.StartsWith(@"\\"))
            {
                return true;
            }
            var drive = drives
                .Where(d => dir.StartsWith(d.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            return drive != null && drive.DriveType == DriveType.Network;
        }
    }
}
