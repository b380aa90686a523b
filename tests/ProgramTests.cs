/*
 * Tests a program that searches the machine's Uninstall registry keys for an older install of the
 * agent, runs that entry's uninstall command and logs it to the Application event log. The static
 * constructor points Mono's registry and event log at a fresh temporary folder. Seed writes fake
 * entries whose uninstallers are shell scripts that leave a .ran file. Each test seeds keys, calls
 * Run and checks which scripts ran and the newest event entry, and Dispose clears both Uninstall
 * trees between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace UninstallPreviousHTM.Tests
{
    public class ProgramTests : IDisposable
    {
        const string Native = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        const string Wow = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        const string Agent = "Draviria Remote Ops Monitor Agent";

        /// <summary>
        /// A new GUID per run keeps these files apart from those of earlier runs.
        /// </summary>
        static readonly string root = Path.Combine(Path.GetTempPath(), "uninstall-tests-" + Guid.NewGuid().ToString("N"));

        static ProgramTests()
        {
            // These must be set before the first registry or event log access, and the static
            // constructor runs before any test instance exists.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(root, "eventlog"));
            Directory.CreateDirectory(Path.Combine(root, "Program Files"));
        }

        public void Dispose()
        {
            // Passing false means a missing key raises no error, so a test that seeds only one
            // view still cleans up.
            Registry.LocalMachine.DeleteSubKeyTree(Native, false);
            Registry.LocalMachine.DeleteSubKeyTree(Wow, false);
        }

        // Registers an entry whose uninstaller, quoted, is a script that writes its arguments to <name>.ran.
        static string Seed(string key, string name, string displayName, string version, string arguments = "")
        {
            string script = Path.Combine(root, "Program Files", name + ".sh");
            // echo joins the arguments with single spaces and adds a newline, so " /S /norestart"
            // is recorded as "/S /norestart" plus a newline.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + Path.Combine(root, name + ".ran") + "'\n");
            // The execute bit lets the quoted script path run directly.
            Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(key + "\\" + name))
            {
                if (displayName != null)
                    entry.SetValue("DisplayName", displayName);
                entry.SetValue("DisplayVersion", version);
                entry.SetValue("UninstallString", "\"" + script + "\"" + arguments);
            }
            return script;
        }

        static bool Ran(string name)
        {
            return File.Exists(Path.Combine(root, name + ".ran"));
        }

        // Runs the program through its entry point and returns the newest event entry.
        static EventLogEntry Run()
        {
            Assembly.Load("UninstallPreviousHTM").EntryPoint.Invoke(null, new object[] { new string[0] });
            EventLogEntryCollection entries = new EventLog("Application").Entries;
            // The last index holds the most recently written entry.
            return entries[entries.Count - 1];
        }

        [Fact]
        public void NativeViewOldAgentIsUninstalled()
        {
            string old = Seed(Native, "native-old", Agent, "8.6.2.0", " /S /norestart");
            Seed(Native, "native-current", Agent, "8.7.0.0");
            Seed(Native, "other", "Other Product", "1.0.0.0");
            Seed(Native, "noname", null, "1.0");
            Seed(Wow, "wow-old", "Hi-Track Monitor", "8.0.0.0");

            EventLogEntry entry = Run();

            Assert.Equal("/S /norestart\n", File.ReadAllText(Path.Combine(root, "native-old.ran")));
            // The current version, the other product, the entry without DisplayName and the WOW
            // entry must all stay untouched.
            Assert.False(Ran("native-current") || Ran("other") || Ran("noname") || Ran("wow-old"));
            Assert.Equal(Agent + " Installer", entry.Source);
            Assert.Equal(EventLogEntryType.Information, entry.EntryType);
            // The log shows the script path without its quotes, followed by the arguments.
            Assert.EndsWith(": " + old + " /S /norestart", entry.Message);
        }

        [Fact]
        public void Wow6432NodeIsSearchedWhenNativeViewHasNothingOlder()
        {
            Seed(Native, "native-newer", Agent, "9.1.0.0");
            string old = Seed(Wow, "wow-beta", "Hi-Track Monitor", "8.6 beta");

            EventLogEntry entry = Run();

            Assert.True(Ran("wow-beta"));
            Assert.False(Ran("native-newer"));
            Assert.EndsWith(": " + old, entry.Message);
        }

        [Fact]
        public void NothingOlderRunsNothingAndDoesNotPause()
        {
            Seed(Native, "current", Agent, "8.7.0.0");
            Seed(Native, "unnamed", null, "1.0");
            Stopwatch watch = Stopwatch.StartNew();

            EventLogEntry entry = Run();

            // This bound shows that the program returned without waiting when nothing older was
            // found.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60));
            Assert.False(Ran("current") || Ran("unnamed"));
            // With no match the logged command is empty.
            Assert.EndsWith(": ", entry.Message);
        }
    }
}
