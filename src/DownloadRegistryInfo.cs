/*
 * Finds the base folder for downloads by reading one registry value from four places: the
 * machine-wide and per-user hives, each in its 64-bit and 32-bit registry views. The first entry
 * the loop meets that holds a string is returned, and a value of another type is logged and passed
 * over. When none of the four places holds a string, a fixed folder under the user's local
 * application data is used.
 */
using Microsoft.Win32;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;

namespace CodeWithMeDownloader
{
    public class DownloadRegistryInfo
    {
        public const string REG_KEY = @"SOFTWARE\JetBrains\JetBrainsClient";
        public const string REG_VALUE_NAME = "downloadDestination";

        public static string GetBaseDownloadFolder()
        {
            // All four lookups run here, before any of them is checked; a missing key makes
            // OpenSubKey return null, and the ?. turns that into a null value instead of an
            // exception.
            var rawValues = new Dictionary<string, object?>()
            {
                { @$"HKLM_64\{REG_KEY}\{REG_VALUE_NAME}", RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(REG_KEY)?.GetValue(REG_VALUE_NAME, null)},
                { @$"HKLM_32\{REG_KEY}\{REG_VALUE_NAME}", RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(REG_KEY)?.GetValue(REG_VALUE_NAME, null)},
                { @$"HKCU_64\{REG_KEY}\{REG_VALUE_NAME}", RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(REG_KEY)?.GetValue(REG_VALUE_NAME, null)},
                { @$"HKCU_32\{REG_KEY}\{REG_VALUE_NAME}", RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32).OpenSubKey(REG_KEY)?.GetValue(REG_VALUE_NAME, null)},
            };

            foreach (var rawValue in rawValues)
            {
                Log.Information("Processing registry value :" + rawValue.Key);
                // The as-cast gives null both for an absent value and for a non-string one such as
                // a DWORD, so the next branch separates the two cases for the log.
                var value = rawValue.Value as string;
                if (value != null)
                {
                    Log.Information($"Using downloadDestination: '{value}', from: '{rawValue.Key}'");
                    return value;
                }
                else if (rawValue.Value != null)
                {
                    Log.Warning($"Value of '{rawValue.Key}' is not a string, but '{rawValue.Value.GetType()}'");
                }

                // This is also logged after the type warning, because that branch falls through to
                // the next entry.
                Log.Information("No value found for key: '" + rawValue.Key + "'");
            }

            string defaultFolder = DefaultBaseDownloadFolder();
            Log.Information($"Registry value for downloadDestination is not found. Using default one '{defaultFolder}'");
            return defaultFolder;
        }

        /// <summary>
        /// Also public, so it can be called directly as well as serving as the fallback above.
        /// </summary>
        public static string DefaultBaseDownloadFolder()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JetBrains", "JetBrainsClientDist");
        }
    }
}
