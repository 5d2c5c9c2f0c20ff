/*
 * Runs the built program as a separate mono process whose environment points it at a private
 * temporary folder, then sees it only through its log file and steers it only by dropping command
 * files. The constructor prepares the folders, settings file, mixer file and environment. Start
 * launches the process and blocks until the startup line appears in the log. Tests then loop on
 * Cmd followed by WaitLog, with Until doing the polling. Dispose asks the program to quit, kills
 * it if it will not, and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObraNor.Tests
{
    // The built Jalsator.exe as a process under Mono on the test's X display, in test mode with
    // its own data folder, stand-in printer folder and mixer file; driven through testcmd.txt.
    sealed class AppRun : IDisposable
    {
        /// <summary>
        /// Written to mixer.txt by default. Passing null as mixer leaves no mixer file at all.
        /// </summary>
        public const string FullMixer = "master=100\nmaster-muted=no\nsession=yes\nsession-active=yes\nsession-level=100\nsession-muted=no\n";
        public readonly string Dir, Data, Printers, Mixer;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();
        Process proc;

        public AppRun(string settingsJson = null, string mixer = FullMixer, PortalRun portal = null)
        {
            Dir = CoreTests.TempDir("app");
            Data = Path.Combine(Dir, "data");
            Printers = Path.Combine(Dir, "printers");
            Mixer = Path.Combine(Dir, "mixer.txt");
            Directory.CreateDirectory(Data);
            // The empty Bonprinter folder under WINSPOOL_DIR is the printer that tests name in
            // their settings; print jobs land in it as files.
            Directory.CreateDirectory(Path.Combine(Printers, "Bonprinter"));
            if (settingsJson != null) File.WriteAllText(Path.Combine(Data, "instellingen.json"), settingsJson);
            if (mixer != null) File.WriteAllText(Mixer, mixer);
            // Only these variables reach the process, and only when Start copies them, so tests
            // must change Env before calling Start.
            Env["JALSATOR_DATA"] = Data;
            Env["JALSATOR_TESTMODE"] = "1";
            Env["JALSATOR_STIL"] = "1";
            Env["JALSATOR_POLL_SECONDS"] = "1";
            Env["JALSATOR_OFFLINE_AFTER_SECONDS"] = "5";
            Env["JALSATOR_SILENCE_SECONDS"] = "3";
            Env["JALSATOR_BASE"] = portal != null ? portal.Url : "http://127.0.0.1:9";
            Env["WINSPOOL_DIR"] = Printers;
            Env["MIXER_FILE"] = Mixer;
        }

        public AppRun Start(string args = "")
        {
            // The exe path is quoted so that spaces in it survive, while args is passed through as
            // written. UseShellExecute must be false for EnvironmentVariables to apply.
            var psi = new ProcessStartInfo("mono", "\"" + CoreTests.Exe + "\" " + args) { UseShellExecute = false, WorkingDirectory = Dir };
            foreach (var kv in Env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            proc = Process.Start(psi);
            // The log keeps growing across runs, so on a second Start the startup line from the
            // first run already matches and this returns at once.
            if (!WaitLog("gestart. Portaal:")) throw new Exception("Jalsator did not start:\n" + Log);
            return this;
        }

        public bool Running { get { return proc != null && !proc.HasExited; } }

        public string Log
        {
            get
            {
                string path = Path.Combine(Data, "logboek.txt");
                if (!File.Exists(path)) return "";
                // Sharing ReadWrite and Delete lets the log be read while the program is still
                // writing it or moving it aside.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs)) return r.ReadToEnd();
            }
        }

        // Waits until the log holds the text (a regular expression) at least count times.
        public bool WaitLog(string pattern, int count = 1, int seconds = 30)
        {
            return Until(() => Regex.Matches(Log, pattern).Count >= count, seconds);
        }

        public static bool Until(Func<bool> ok, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end) { if (ok()) return true; Thread.Sleep(200); }
            // One last check after the deadline, so a condition that became true during the final
            // sleep still counts.
            return ok();
        }

        // The program reads testcmd.txt each second and deletes it.
        public void Cmd(params string[] lines)
        {
            string path = Path.Combine(Data, "testcmd.txt");
            Until(() => !File.Exists(path), 10);
            // The file is written under a .tmp name and then moved into place, so the program
            // never reads a half-written command.
            File.WriteAllLines(path + ".tmp", lines);
            File.Move(path + ".tmp", path);
        }

        public bool Exit(int seconds = 20)
        {
            if (!Running) return true;
            Cmd("afsluiten");
            // Returns false if the process has not ended within the given seconds; Dispose then
            // kills it.
            return proc.WaitForExit(seconds * 1000);
        }

        public void Dispose()
        {
            // Errors are swallowed so that cleanup of the folder still runs when the process is
            // already gone.
            try { if (!Exit()) proc.Kill(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
