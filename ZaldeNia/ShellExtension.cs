using DotNetUtils;
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using DRCommon;

namespace ZaldeNia
{
#if AGENT_ONLY
#else
    public struct RegistryShellResult
    {
        public bool ValidKeys { get; set; }
        public bool ValidOrder { get; set; }
    }

    public static class ShellExtension
    {
        private static bool DoRegistryCheck(RegistryHive registryHive, string regPath, string expectedValue)
        {
            var keyValue = RegistryUtils.Read3264ValueAsString(registryHive, regPath);
            if (string.IsNullOrWhiteSpace(keyValue) || !StringUtils.CmpNoCase(expectedValue, keyValue))
            {
                LogHelper.Error($"{registryHive}\\{regPath} registry has invalid value {keyValue} -> should have {expectedValue}");
                return false;
            }
            LogHelper.Info($"{registryHive}\\{regPath} OK.");
            return true;
        }

        private static bool CheckRegistryAndExtensionExistence(RegistryHive registryHive, string regPath)
        {
            var extFileName = RegistryUtils.Read3264ValueAsString(registryHive, regPath);
            bool fileExists = false;
            if (!string.IsNullOrWhiteSpace(extFileName))
            {
                fileExists = File.Exists(extFileName);
            }
            if (fileExists)
            {
                LogHelper.Info($"Extension file name {extFileName} exists.");
            }
            else
            {
                LogHelper.Error($"Error finding extension. Not registered or not exists. file={extFileName} at {registryHive}\\{regPath}");
            }
            return fileExists;
        }

        public static RegistryShellResult LogShellExtensionStatus()
        {
            var fAllKeysOk = true;
            if (!DoRegistryCheck(RegistryHive.LocalMachine, @"SOFTWARE\Classes\*\shellex\ContextMenuHandlers\TalveZoShlExt", "{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}")) fAllKeysOk = false;

            if (!DoRegistryCheck(RegistryHive.ClassesRoot, @"CLSID\{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}", "TalveZoShlExt Class")) fAllKeysOk = false;
            if (!DoRegistryCheck(RegistryHive.ClassesRoot, @"CLSID\{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}", "TalveZoOverlay Class")) fAllKeysOk = false;

            if (!CheckRegistryAndExtensionExistence(RegistryHive.ClassesRoot, @"CLSID\{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}\InprocServer32")) fAllKeysOk = false;
            if (!CheckRegistryAndExtensionExistence(RegistryHive.LocalMachine, @"SOFTWARE\Classes\CLSID\{373B85FC-29C5-4E42-981A-FDDD5C79A0D2}\InprocServer32")) fAllKeysOk = false;
            if (!CheckRegistryAndExtensionExistence(RegistryHive.ClassesRoot, @"CLSID\{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}\InprocServer32")) fAllKeysOk = false;
            if (!CheckRegistryAndExtensionExistence(RegistryHive.LocalMachine, @"SOFTWARE\Classes\CLSID\{7C37F91B-0787-4A7F-AB67-AB6F08772D7C}\InprocServer32")) fAllKeysOk = false;

            string overlayRegPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
            List<string> keys = RegistryUtils.Enum3264Keys(RegistryHive.LocalMachine, overlayRegPath);
            bool fOrderOk = false;
            if (keys == null)
            {
                fAllKeysOk = false;
                LogHelper.Error($"Error opening {RegistryHive.LocalMachine}\\{overlayRegPath}");
            }
            else
            {
                var idx = keys.FindIndex(b => b.IndexOf("TalveZoOverlayIcon", StringComparison.InvariantCultureIgnoreCase) > -1);
                fOrderOk = idx > -1 && idx < 10;
                LogHelper.Info($"Shelloverlay idx={idx}: {string.Join("|", keys)}");
            }

            if (!fAllKeysOk)
            {
                LogHelper.Error("Some shell extension tests has failed.");
            }
            else
            {
                LogHelper.Info("Shell extension tests OK.");
            }

            return new RegistryShellResult
            {
                ValidKeys = fAllKeysOk,
                ValidOrder = fOrderOk
            };
        }
    }
#endif
}
