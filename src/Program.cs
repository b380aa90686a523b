/*
 * Searches the machine's uninstall registry entries for either of two product display names whose
 * version is older than currentVersion, then runs that entry's uninstall command line.
 * UninstallOldHTMVersions scans the native Uninstall key first and the Wow6432Node key only if
 * nothing matched, with IsOlderVersion deciding which entries count. After the uninstaller exits,
 * it waits three more minutes.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;

namespace UninstallPreviousHTM
{
    class Program
    {

        /// <summary>
        /// Threshold for IsOlderVersion: only entries whose DisplayVersion sorts below this are
        /// uninstalled.
        /// </summary>
        const string currentVersion = "8.7.0.0";

        static void Main(string[] args)
        {
            // Exit code stays 0 unless starting the uninstaller throws.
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
                        // Entries without a DisplayName return null here and are skipped.
                        object displayName = subKey.GetValue("DisplayName");

                        if (displayName != null)
                        {
                            // Names are trimmed, then matched exactly and case-sensitively.
                            if (displayName.ToString().Trim() == "Draviria Remote Ops Monitor Agent" || displayName.ToString().Trim() == "Hi-Track Monitor")
                            {
                                if (IsOlderVersion(subKey.GetValue("DisplayVersion").ToString().Trim()))
                                {
                                    // The whole command line: a file name, quoted when it has
                                    // spaces, and any arguments after it.
                                    uninstallPath = subKey.GetValue("UninstallString").ToString();
                                    // Stops at the first older match; a matching entry that is
                                    // current or newer lets the scan continue.
                                    break;
                                }
                            }
                        }

                    }
                }

            }

            // The second key is searched only when the first produced no uninstall string.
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
                                            uninstallPath = subKey.GetValue("UninstallString").ToString();
                                            break;
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }

            // Written even when nothing was found, in which case the message ends with an empty
            // path.
            EventLog.WriteEntry("Draviria Remote Ops Monitor Agent Installer", "Started process to uninstall old Draviria Remote Ops Monitor Agent: " + uninstallPath.Replace("\"", ""), EventLogEntryType.Information);

            if (uninstallPath != string.Empty)
            {
                try
                {
                    // The file name ends at its closing quote, or unquoted at the first space;
                    // the rest of the command line is passed as its arguments.
                    int end = uninstallPath.StartsWith("\"") ? uninstallPath.IndexOf('"', 1) + 1 : uninstallPath.IndexOf(' ');
                    // IndexOf gives -1 for an unquoted string with no space, and 0 for a quoted
                    // one with no closing quote, so both treat the whole string as the file name.
                    // For `"a b.exe" /S`, the closing quote is at 8, so end is 9, the file is a
                    // b.exe and the argument is /S.
                    if (end <= 0)
                        end = uninstallPath.Length;
                    using (Process p = Process.Start(uninstallPath.Substring(0, end).Replace("\"", ""), uninstallPath.Substring(end).Trim()))
                    {
                        // Blocks until the uninstaller process itself exits.
                        p.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Could not start the uninstaller: " + e.Message);
                    // A nonzero exit code reports the failed launch, and return skips the pause.
                    Environment.ExitCode = 1;
                    return;
                }

                Console.WriteLine("Pausing for 180 seconds to ensure uninstall occurred properly...");
                // 180000 ms is 180 seconds, matching the message above.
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
