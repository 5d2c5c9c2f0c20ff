/*
 * Hook must run before any code that touches WebView2 types, so the AssemblyResolve event can
 * serve those managed assemblies from embedded resources. PrepareNative separately extracts the
 * native loader matching the process into a version-named folder beside Cfg.WebDataDir and returns
 * that folder, which WebProbe.RuntimeVersion takes as loaderDir.
 */
using System;
using System.IO;
using System.Reflection;

namespace ObraNor
{
    // Laadt de WebView2-DLL's uit de resources van dit .exe en pakt de
    // bijpassende WebView2Loader uit naar een eigen map.
    internal static class WebLoader
    {
        // Versie van de ingebouwde WebView2.
        public const string SdkVersion = "1.0.2903.40";
        /// <summary>
        /// Makes Hook idempotent, so Resolve is attached only once.
        /// </summary>
        private static bool hooked;

        public static void Hook()
        {
            if (hooked) return;
            hooked = true;
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                // Other assemblies get null, which leaves normal resolution to the runtime.
                if (!name.StartsWith("Microsoft.Web.WebView2.", StringComparison.Ordinal)) return null;
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
                {
                    if (s == null) return null;
                    byte[] b = new byte[s.Length];
                    int n = 0;
                    // Stream.Read may return fewer bytes than requested, so reading loops until
                    // the buffer is full or the stream ends.
                    while (n < b.Length)
                    {
                        int r = s.Read(b, n, b.Length - n);
                        if (r <= 0) break;
                        n += r;
                    }
                    return Assembly.Load(b);
                }
            }
            catch { return null; }
        }

        // Pakt WebView2Loader.dll voor deze architectuur uit en geeft de map
        // terug, of null als dat niet lukt.
        public static string PrepareNative()
        {
            string pa = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            // A 32-bit process always uses x86; a 64-bit process picks arm64 only when
            // PROCESSOR_ARCHITECTURE reports ARM64, and x64 otherwise.
            string bit = IntPtr.Size == 4 ? "x86" : (pa == "ARM64" ? "arm64" : "x64");

            string dir = Path.Combine(Path.GetDirectoryName(Cfg.WebDataDir), "webview2-" + SdkVersion);
            Directory.CreateDirectory(dir);
            string dst = Path.Combine(dir, "WebView2Loader.dll");
            using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebView2Loader." + bit + ".dll"))
            {
                if (src == null) { Log.W("WebView2: loader voor " + bit + " zit niet in het programma."); return null; }
                FileInfo fi = new FileInfo(dst);
                // Rewritten only when the file is missing or has a different length; an existing
                // file of equal length is kept.
                if (!fi.Exists || fi.Length != src.Length)
                {
                    try
                    {
                        // Written to a .tmp file first, so an interrupted copy never leaves a
                        // partial DLL under the final name.
                        string tmp = dst + ".tmp";
                        using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write)) src.CopyTo(f);
                        if (File.Exists(dst)) File.Delete(dst);
                        File.Move(tmp, dst);
                    }
                    catch (Exception ex)
                    {
                        // If extraction fails but an earlier copy remains, that copy is used and
                        // the folder is still returned.
                        if (!File.Exists(dst)) { Log.W("WebView2: loader uitpakken mislukt (" + ex.GetType().Name + ")."); return null; }
                    }
                }
            }
            return dir;
        }
    }
}
