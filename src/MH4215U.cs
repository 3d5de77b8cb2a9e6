/*
 * Removes an installed product when its uninstall registry entry is found. Main checks for the
 * entry, stops the configuration process, starts an uninstall through WMI, polls until the entry
 * disappears, then writes a string flag under a CLSID key. The shared static _isInstalled flag
 * drives each step, and RemoveMH4215 relies on DetectMH4215 having run first. If the entry is
 * absent, the program only beeps.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace CU4215U

{

    internal class Program
    {
        private const string BASE_KEY = "SOFTWARE\\Wow6432Node\\Classes\\CLSID\\{28348216-4658-427C-AD63-EBADD20F1ED2}";
        private const string FULL_KEY = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Classes\\CLSID\\{28348216-4658-427C-AD63-EBADD20F1ED2}";

        private static bool _isInstalled = false;
        private static string _szDisplayName = "TELTATRA Mobile Hub";
        private static string _szRuntimeProcessName = "TELTATRA Mobile Hub";
        private static string _szConfigProcessName = "ConfigureMobileHub";

        /// <summary>
        /// Main ignores what SetLocalSystem returns, so a failed registry write ends silently.
        /// </summary>
        private static void Main(string[] args)
        {
            DetectMH4215();

            if (_isInstalled)
            {
                KillProcess(_szConfigProcessName);
                RemoveMH4215();
                SetLocalSystem("FALSE");
            }

            else
            {
                // Signals that nothing was removed: a 1000 Hz tone for 500 ms.
                Console.Beep(1000, 500);
            }
        }

        /// <summary>
        /// Creates the key if it is missing, then writes Value as a string named LocalSystem. An
        /// exception from SetValue yields false, but exceptions from CreateSubKey are not caught
        /// here.
        /// </summary>
        public static bool SetLocalSystem(string Value)
        {
            if (Registry.LocalMachine.CreateSubKey(BASE_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree) != null &&
                Registry.LocalMachine.OpenSubKey(BASE_KEY) != null)
                try
                {
                    Registry.SetValue(FULL_KEY, "LocalSystem", Value, RegistryValueKind.String);
                    return true;
                }

                catch (Exception)
                {
                    return false;
                }

            return false;
        }

        private static void DetectMH4215()
        {
            // GetValue returns null when the key is missing and the empty default when the value
            // is missing. Either result fails the exact string match, so _isInstalled becomes
            // false.
            _isInstalled = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{63503A8F-8324-48C9-A830-E1F1A41A7EE3}",
                    @"DisplayName", "") as string == @"TELTATRA Mobile Hub";
            if (_isInstalled)
                _szDisplayName = @"TELTATRA Mobile Hub";
            else
                _szDisplayName = "";
        }

        public static void KillProcess(string name)
        {
            foreach (Process oProcess in Process.GetProcessesByName(name))
            {
                oProcess.Kill();
                // Waiting here ensures each process has exited before the uninstall starts.
                oProcess.WaitForExit();
            }
        }

        public static void RemoveMH4215()
        {
            if (_isInstalled)
            {
                InvokeUninstallProgram(_szDisplayName);

                // Polls up to 24 times, re-reading the registry and then sleeping 1.1 s each time,
                // so about 26 s at most. Setting i to 24 ends the loop once the entry is gone.
                for (var i = 0; _isInstalled && i < 24; i++)
                {
                    DetectMH4215();
                    Thread.Sleep(1100);
                    if (!_isInstalled)
                        i = 24;
                }
            }
        }

        private static void InvokeUninstallProgram(string programName)
        {
            // Escapes backslashes and single quotes so the name stays inside the quoted WQL
            // literal. A null name becomes an empty string.
            var escapedName = (programName ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
            var searcher = new ManagementObjectSearcher(
                string.Format("SELECT * FROM Win32_Product WHERE Name = '{0}'", escapedName));

            foreach (ManagementObject managementObject in searcher.Get())
                try
                {
                    if (managementObject["Name"].ToString() == programName)
                    {
                        // A true result stops the loop. Otherwise the throw is caught below, and
                        // the method returns without reporting the failure.
                        if ((bool)managementObject.InvokeMethod("Uninstall", null))
                            break;
                        throw new Exception("Unable to uninstall a targeted component of TELTATRA");
                    }
                }
                catch
                {
                    return;
                }
        }
    }
}
