using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace UninstallPreviousHTM
{
    class Program
    {

        /// <summary>
        /// Entries whose DisplayVersion is below this value are treated as old and uninstalled.
        /// </summary>
        const string currentVersion = "8.7.0.0";

        static void Main(string[] args)
        {
            UninstallOldHTMVersions();


        }

        private static void UninstallOldHTMVersions()
        {
            string uninstallPath = string.Empty;
            string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(key))
            {
                foreach (string subKeyName in parentKey.GetSubKeyNames())
                {
                    using (RegistryKey subKey = parentKey.OpenSubKey(subKeyName))
                    {
                        object displayName = subKey.GetValue("DisplayName");

                        if (displayName != null)
                        {
                            if (displayName.ToString().Trim() == "Draviria Remote Ops Monitor Agent" || displayName .ToString().Trim() == "Hi-Track Monitor")
                            {
                                if (IsOlderVersion(subKey.GetValue("DisplayVersion").ToString().Trim()))
                                {
                                    // Quotes are stripped so a quoted path with spaces can be
                                    // passed to Process.Start as the file name; a command line
                                    // with arguments after the path would not start this way.
                                    uninstallPath = subKey.GetValue("UninstallString").ToString().Replace("\"", "");
                                    // Stops at the first older match; any further matching entries
                                    // in this hive are not removed.
                                    break;
                                }
                            }
                        }

                    }
                }

            }

            // The 32-bit view is searched only when the native view found nothing, so at most one
            // uninstaller runs.
            if (uninstallPath == string.Empty)
            {
                key = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                using (RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (parentKey != null)
                    {
                        foreach (string subKeyName in parentKey.GetSubKeyNames())
                        {
                            using (RegistryKey subKey = parentKey.OpenSubKey(subKeyName))
                            {
                                object displayName = subKey.GetValue("DisplayName");

                                if (displayName != null)
                                {
                                    if (displayName.ToString().Trim() == "Draviria Remote Ops Monitor Agent" || displayName.ToString().Trim() == "Hi-Track Monitor")
                                    {
                                        if (IsOlderVersion(subKey.GetValue("DisplayVersion").ToString().Trim()))
                                        {
                                            uninstallPath = subKey.GetValue("UninstallString").ToString().Replace("\"", "");
                                            break;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }

            // Logged even when nothing was found, in which case the message ends with an empty
            // path.
            System.Diagnostics.EventLog.WriteEntry("Draviria Remote Ops Monitor Agent Installer", "Started process to uninstall old Draviria Remote Ops Monitor Agent: " + uninstallPath, EventLogEntryType.Information);

            if (uninstallPath != string.Empty)
            {
                try
                {
                    using (Process p = Process.Start(uninstallPath))
                    {
                        p.WaitForExit();
                    }
                }
                catch
                {

                }

                Console.WriteLine("Pausing for 180 seconds to ensure uninstall occurred properly...");
                // WaitForExit returns when the launched process ends, which may be before removal
                // finishes, hence the fixed 180-second pause.
                Thread.Sleep(180000);
            }
        }

        private static bool IsOlderVersion(string version)
        {
            Version installed;
            if (Version.TryParse(version, out installed))
                return installed < new Version(currentVersion);
            return string.Compare(version, currentVersion) < 0;
        }

    }
}
