using System;
using System.IO;

namespace ObraNor
{
    static class Cfg
    {
        public const string Version = "1.0.2";
        public const string UitlegUrl = "https://app-download.example/uitleg";
        public const string DefaultOrigin = "https://orders.example";

        // De uitgifteplaats, te veranderen via JALSATOR_BASE.
        public static readonly string Origin;
        public static readonly bool CustomBase;

        public static readonly int PollSeconds;        // bel-controle
        public static readonly int AlarmPollSeconds;   // alarm-controle; altijd snel (<= 3 s)
        public static readonly int OfflineAfterSeconds; // na hoeveel stilte de app "offline" meldt
        public static readonly int SilenceSeconds;     // hoelang het alarm max. blijft; kort voor tests
        public static readonly string DataDir;
        public static readonly string WebDataDir;      // browserprofiel (logins)
        public static readonly bool TestMode;
        public static readonly bool Stil;              // JALSATOR_STIL=1: logt het alarm, zonder het af te spelen (handmatige app-test)

        // Opent de uitleg automatisch; een fout wordt alleen gelogd.
        public static void OpenUitlegAuto()
        {
            try { Uitleg.Open(true); }
            catch (Exception ex) { Log.W("Uitleg automatisch openen mislukt: " + ex.GetType().Name); }
        }

        // Opent de uitleg op verzoek (menu/rechtsklik); een fout wordt gelogd.
        public static void OpenUitleg()
        {
            try { Uitleg.Open(false); }
            catch (Exception ex) { Log.W("Uitleg openen mislukt: " + ex.GetType().Name); }
        }

        static Cfg()
        {
            string b = Environment.GetEnvironmentVariable("JALSATOR_BASE");
            // Only an absolute http(s) value replaces the default. A trailing slash is trimmed so
            // PortalUrl never gets "//portaal". Empty or relative values fall back to
            // DefaultOrigin.
            if (!string.IsNullOrEmpty(b) && (b.StartsWith("http://") || b.StartsWith("https://")))
                Origin = b.TrimEnd('/');
            else
                Origin = DefaultOrigin;
            // Geldt alleen met expliciet een volledig http(s)-adres dat afwijkt van de standaard.
            CustomBase = Origin != DefaultOrigin;

            // A value must parse as an integer and reach its minimum, otherwise the default
            // applies. For example, JALSATOR_POLL_SECONDS=0 or "abc" gives 6.
            PollSeconds = EnvInt("JALSATOR_POLL_SECONDS", 6, 1);
            // The alarm check is never slower than 3 s: a poll of 6 gives 3, and a poll of 2 gives
            // 2.
            AlarmPollSeconds = Math.Min(PollSeconds, 3);
            OfflineAfterSeconds = EnvInt("JALSATOR_OFFLINE_AFTER_SECONDS", 120, 5);
            SilenceSeconds = EnvInt("JALSATOR_SILENCE_SECONDS", 120, 3);
            // Only the exact string "1" turns these on; "true" or "yes" leave them off.
            TestMode = Environment.GetEnvironmentVariable("JALSATOR_TESTMODE") == "1";
            Stil = Environment.GetEnvironmentVariable("JALSATOR_STIL") == "1";

            // With JALSATOR_DATA set, the browser profile goes inside that folder. Otherwise
            // settings use roaming AppData and the profile uses local AppData.
            string d = Environment.GetEnvironmentVariable("JALSATOR_DATA");
            if (!string.IsNullOrEmpty(d))
            {
                DataDir = d;
                WebDataDir = Path.Combine(d, "WebView2Data");
            }
            else
            {
                DataDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData), "ObraNor");
                WebDataDir = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "ObraNor", "WebView2Data");
            }
        }

        public static string PortalUrl { get { return Origin + "/portaal"; } }

        /// <summary>
        /// The minimum is inclusive. A missing, non-integer or too-small value returns def.
        /// </summary>
        static int EnvInt(string name, int def, int min)
        {
            int v;
            string s = Environment.GetEnvironmentVariable(name);
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out v) && v >= min)
                return v;
            return def;
        }
    }
}
