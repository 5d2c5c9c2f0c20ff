/*
 * Keeps a per-user Windows Run registry entry that points at the running executable, so the
 * program starts when the user logs in. IsOn reads the entry, and Set writes or removes it.
 * Refresh rewrites it only when an entry already exists but holds a different path. Set and
 * Refresh leave the registry alone when test mode and a custom origin are both active.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ObraNor
{
    static class AutoRun
    {
        const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string ValueName = "ObraNor";

        /// <summary>
        /// Returns false when the key or value is missing and also when reading throws, so an
        /// unreadable registry reads as "off".
        /// </summary>
        public static bool IsOn()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath))
                    return k != null && k.GetValue(ValueName) != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The path is wrapped in quotes so a folder with spaces stays one command token.
        /// </summary>
        public static string Command()
        {
            return "\"" + Application.ExecutablePath + "\"";
        }

        public static void Set(bool on)
        {
            // In testmodus met een eigen uitgifteplaats wordt het register niet aangepast.
            if (Cfg.TestMode && Cfg.CustomBase)
            { Log.W("[test] automatisch starten wordt in testmodus niet in het register gezet (" + (on ? "aan" : "uit") + ")."); return; }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath))
                {
                    // Switching off deletes only a value that exists; a missing value is simply
                    // left missing.
                    if (on) k.SetValue(ValueName, Command());
                    else if (k.GetValue(ValueName) != null) k.DeleteValue(ValueName, false);
                }
            }
            catch (Exception ex) { Log.W("Automatisch starten instellen mislukt: " + ex.GetType().Name); }
        }

        // Werkt het pad bij als de app op een nieuwe locatie staat.
        public static void Refresh()
        {
            if (Cfg.TestMode && Cfg.CustomBase) return;
            try
            {
                // Opened writable because SetValue may follow. A missing key means autostart was
                // never set, so nothing is created here.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath, true))
                {
                    if (k == null) return;
                    object v = k.GetValue(ValueName);
                    // The comparison ignores case, so a path differing only in letter case is not
                    // rewritten.
                    if (v != null && !string.Equals(Convert.ToString(v), Command(), StringComparison.OrdinalIgnoreCase))
                        k.SetValue(ValueName, Command());
                }
            }
            catch { }
        }
    }
}
