/*
 * Starts the tray application as a single instance per Windows session, or, when called with
 * --zelftest, runs a self-test with no network, printer or window. Main first sets up TLS and
 * crash logging. It then uses a named mutex to decide which process owns the instance, and a named
 * auto-reset event through which a second launch asks the running instance to show itself. The
 * crash handler can relaunch the program with --herstart, and that flag lets the new process wait
 * for the dying one to give up the mutex. SelfTest checks order parsing, receipt bytes, the order
 * engine, the settings file and raw printing in turn, and tallies the results into a text report
 * and an exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ObraNor
{
    static class Program
    {
        /// <summary>
        /// Kept in a static field so the named mutex stays referenced, and therefore owned, while
        /// the message loop runs. It is released only after Application.Run returns.
        /// </summary>
        static Mutex mutex;

        [STAThread]
        static int Main(string[] args)
        {
            // Set first, so that it applies to every later request made through the classic .NET
            // networking stack.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Called before the self-test branch, so it also takes effect when only the self-test
            // runs.
            WebLoader.Hook();
            // Registered before the self-test branch, so an unhandled exception on any thread, in
            // the tray app or in a self-test run, reaches OnCrash.
            AppDomain.CurrentDomain.UnhandledException += OnCrash;
            int st = Array.IndexOf(args, "--zelftest");
            // The self-test returns before the mutex is created, so it can run while a normal
            // instance is active. The argument after --zelftest, if present, is the report file,
            // and the self-test result becomes the process exit code.
            if (st >= 0) { return SelfTest.Run(st + 1 < args.Length ? args[st + 1] : null); }
            // OnCrash passes --herstart when it relaunches the program. --verborgen is handed on
            // to TrayApp unchanged.
            bool restarted = Array.IndexOf(args, "--herstart") >= 0;
            bool startHidden = Array.IndexOf(args, "--verborgen") >= 0;

            bool ownsInstance;
            string suf = (Cfg.CustomBase || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("JALSATOR_DATA"))) ? ".Test" : "";
            // The name gets a ".Test" suffix when a custom base or JALSATOR_DATA is in use, so a
            // test copy never blocks or signals the regular instance. The "Local\" prefix limits
            // the name to the current Windows session.
            mutex = new Mutex(true, @"Local\Jalsator.Windows" + suf, out ownsInstance);
            // Named with the same suffix as the mutex, so a second launch of a test copy only
            // wakes a running test copy. Auto-reset means each Set releases a single wait in the
            // listening thread.
            var toon = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Jalsator.Windows.Toon" + suf);
            if (!ownsInstance)
            {
                // A relaunched process can still find the mutex held by the crashed process, which
                // starts it before calling Environment.Exit. Waiting up to 15 seconds gives that
                // process time to end.
                if (restarted)
                {
                    // If the previous owner ended without releasing, WaitOne throws
                    // AbandonedMutexException, but the calling thread then owns the mutex, so this
                    // counts as ownership.
                    try { ownsInstance = mutex.WaitOne(15000); }
                    catch (AbandonedMutexException) { ownsInstance = true; }
                }
                if (!ownsInstance)
                {
                    // Another instance is running: signal it to show itself and exit with 0. A
                    // failing Set is ignored because this process has nothing left to do.
                    try { toon.Set(); } catch { }
                    return 0;
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Een onverwachte fout in het venster of een knop mag het programma niet stilletjes stoppen.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // With CatchException set above, exceptions on the UI thread arrive here instead of
            // ending the program; they are only logged and the message loop goes on. Exceptions on
            // other threads still go to OnCrash.
            Application.ThreadException += (s, e) => Log.W("Fout in het programma (doorgegaan): " +
                e.Exception.GetType().Name + ": " + e.Exception.Message);

            var app = new TrayApp(startHidden);
            // This thread waits on the show event and hands each signal to the UI thread through
            // PostUI, because window code must run there. IsBackground lets the process end when
            // the message loop ends, even though this loop never exits.
            var toonThread = new Thread(() => { while (true) { toon.WaitOne(); app.PostUI(app.ShowAlreadyRunning); } }) { IsBackground = true };
            toonThread.Start();
            // Blocks until the tray application ends its message loop.
            Application.Run(app);
            // ReleaseMutex throws when the calling thread does not own the mutex, so any failure
            // is ignored; the process is ending anyway.
            try { mutex.ReleaseMutex(); } catch { }
            // Keeps the mutex and the show event reachable up to this point, so neither named
            // object can be collected and closed while the application runs.
            GC.KeepAlive(mutex);
            GC.KeepAlive(toon);
            return 0;
        }

        /// <summary>
        /// Last-chance handler for unhandled exceptions on any thread. It logs the exception type
        /// and message, may relaunch the program, and always ends the process with exit code 1.
        /// </summary>
        static void OnCrash(object s, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            Log.W("ONVERWACHTE FOUT, programma stopt: " + (ex != null ? ex.GetType().Name + ": " + ex.Message : "onbekend"));
            try
            {
                // Alleen opnieuw opstarten als het programma al even draaide, om geen oneindige lus te krijgen.
                var leefTijd = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
                // Example: a crash 10 seconds after start only logs and exits, so a program that
                // fails during startup cannot relaunch itself endlessly. A crash after 31 seconds
                // starts a new process with --herstart, which then waits in Main for this one to
                // give up the mutex.
                if (leefTijd > 30)
                {
                    Log.W("Jalsator start zichzelf opnieuw.");
                    // UseShellExecute is off, so the executable is started directly with the flag.
                    // Any failure here, including reading the start time, is swallowed so that
                    // Environment.Exit still runs.
                    Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--herstart") { UseShellExecute = false });
                }
            }
            catch { }
            // The mutex is not released explicitly. When the process ends it becomes abandoned,
            // and a relaunched process takes it over through the AbandonedMutexException branch in
            // Main.
            Environment.Exit(1);
        }
    }

    // Controleert zonder netwerk, zonder printer en zonder beeldscherm de werking van het programma:
    //   Jalsator.exe --zelftest [uitvoerbestand]
    // Schrijft ook voorbeeldbonnen (.bin en .txt) in de map van het uitvoerbestand, om mee te vergelijken.
    // Afsluitcode: 0 = alles goed, 1 = fout.
    static class SelfTest
    {
        // Bestelling zoals die van het portaal komt, compleet en realistisch.
        const string SampleJson = @"{""bestellingen"":[{""id"":4821,""status"":""betaald"",""modus"":""afhalen"",""totaal"":2350,""bezorgkosten"":0,""servicekosten"":0,""code"":null,"
+ @"""betaald_op"":1764000000000,""bijgewerkt"":1764000000000,""klaar_om"":null,""minuten"":null,""tijd"":""Zo snel mogelijk"","
+ @"""opmerking"":""Graag zonder ui \u2013 dank u wel \u201Ctop\u201D"",""adres"":null,""test"":0,"
+ @"""klant"":{""naam"":""Jos\u00E9 M\u00FCller"",""tel"":""06-12345678""},"
+ @"""regels"":[{""aantal"":2,""naam"":""Cr\u00E8me br\u00FBl\u00E9e"",""totaal"":1100,""opties"":[{""naam"":""extra suiker""}],""opm"":null},"
+ @"{""aantal"":1,""naam"":""Caf\u00E9 au lait \uD83D\uDE42"",""totaal"":1250}]}],""nu"":1764000100000}";

        /// <summary>
        /// The counters and the report text are static and never reset, so a second Run in the same
        /// process would add to the earlier totals and report.
        /// </summary>
        static int pass, fail;
        static StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Records one result: it increments the matching counter and appends a line starting GOED
        /// or FOUT, padded to seven characters so that Info lines, indented by seven spaces, line
        /// up under it.
        /// </summary>
        static void Check(bool ok, string name) { if (ok) pass++; else fail++; sb.AppendLine((ok ? "GOED   " : "FOUT   ") + name); }
        static void Info(string s) { sb.AppendLine("       " + s); }

        /// <summary>
        /// Points the data directory at a fresh temporary folder, runs five test groups in a fixed
        /// order, writes the report, and returns 0 only when no check failed.
        /// </summary>
        public static int Run(string outFile)
        {
            // Eigen gegevensmap voor deze test: raakt nooit echte instellingen, logs of de afgedrukt.txt.
            string d = Path.Combine(Path.GetTempPath(), "jalsator-zelftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // An existing JALSATOR_DATA is left as is, so the caller can choose the test directory;
            // in that case the generated folder stays unused, and deleting it later fails
            // silently.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("JALSATOR_DATA")))
                Environment.SetEnvironmentVariable("JALSATOR_DATA", d);
            // Cfg.DataDir is read only after JALSATOR_DATA has been set above. The folder is
            // created because later tests write files into it.
            Directory.CreateDirectory(Cfg.DataDir);
            // Example: with outFile "out\report.txt" the sample receipts are written to the full
            // path of "out"; without an output file they go into the data directory.
            string outDir = string.IsNullOrEmpty(outFile) ? Cfg.DataDir : Path.GetDirectoryName(Path.GetFullPath(outFile));
            Directory.CreateDirectory(outDir);
            // ParseTests returns the parsed sample order that BonTests prints, so these two must
            // stay in this order. An exception in any group skips all later groups and counts as a
            // single failure, with the full exception text in the report.
            try
            {
                var o = ParseTests();
                BonTests(o, outDir);
                EngineTests();
                SettingsTests();
                PrinterTests();
            }
            catch (Exception ex) { fail++; sb.AppendLine("FOUT   onverwachte uitzondering: " + ex); }
            sb.AppendLine();
            sb.AppendLine("Resultaat: " + pass + " goed, " + fail + " fout.");
            string result = sb.ToString();
            // Without an output file the report is discarded and only the exit code shows the
            // outcome. The file is written as UTF-8 with a byte order mark.
            if (!string.IsNullOrEmpty(outFile)) File.WriteAllText(outFile, result, new UTF8Encoding(true));
            try { Directory.Delete(d, true); } catch { }
            return fail == 0 ? 0 : 1;
        }

        // ---------- bestellingen lezen ----------
        static Order ParseTests()
        {
            var root = J.Parse(SampleJson);
            Check(root != null, "voorbeeld-JSON van het portaal wordt gelezen");
            var arr = J.List(J.Get(root, "bestellingen"));
            // Takes the first order object. Slug and business name are passed in separately, as
            // the order JSON contains neither.
            var o = Order.Parse(arr[0] as Dictionary<string, object>, "kebab-demo", "Kebab Demo");
            Check(o != null && o.Id == 4821 && o.Status == "betaald" && o.Totaal == 2350, "bestelling: nummer, status, totaal");
            // Millisecond timestamps must come back as long values, and JSON null for klaar_om and
            // minuten must become 0 rather than cause an error.
            Check(o.BetaaldOp == 1764000000000 && o.KlaarOm == 0 && o.Minuten == 0, "tijden als lang getal; klaar_om en minuten null = 0");
            Check(o.KlantNaam == "José Müller" && o.Regels.Count == 2 && o.Regels[0].Opties.Count == 1
                && o.Regels[0].Opties[0] == "extra suiker", "klant, regels en opties");
            Check(o.Test == false, "test = 0 betekent geen testbestelling");
            // The server time sits next to the order list at the top level, not inside an order.
            Check(J.Long(J.Get(root, "nu")) == 1764000100000, "servertijd 'nu' wordt gelezen");
            return o;
        }

        // ---------- bonnen als rauwe bytes ontleden ----------
        // Geeft iedere regel (incl. lege) met de breedte in tekens, op basis van de gebruikte grootte.
        static List<KeyValuePair<string, int>> Lines(byte[] b)
        {
            var res = new List<KeyValuePair<string, int>>();
            // Bytes are decoded with code page 858, the table the receipt selects with ESC t 19,
            // so accented characters come back as readable text.
            Encoding cp = Encoding.GetEncoding(858);
            // size is the width factor of the current character size. It stays in effect across
            // lines until the next GS ! command.
            var cur = new List<byte>(); int size = 1;
            for (int i = 0; i < b.Length; i++)
            {
                // ESC @ is treated as two bytes and every other ESC command as three (command plus
                // one argument). i is moved past the extra bytes, and the loop step skips the
                // first one.
                if (b[i] == 0x1B && i + 1 < b.Length) { if (b[i + 1] == 0x40) i++; else i += 2; continue; }
                if (b[i] == 0x1D && i + 1 < b.Length)
                {
                    // GS ! carries one size byte; any bit set in its high nibble makes lines count
                    // at double width. Example: size byte 0x11 makes a 20-byte line count as 40
                    // characters, and 0x00 returns to single width.
                    if (b[i + 1] == 0x21) { size = (b[i + 2] & 0xF0) != 0 ? 2 : 1; i += 2; continue; }
                    // GS V and its two argument bytes, the paper cut, are dropped entirely.
                    if (b[i + 1] == 0x56) { i += 3; continue; }
                }
                // A line feed closes the current line and records its byte count times the width
                // factor; empty lines are kept. Bytes after the last line feed are never added to
                // the result.
                if (b[i] == 0x0A) { res.Add(new KeyValuePair<string, int>(cp.GetString(cur.ToArray()), cur.Count * size)); cur.Clear(); continue; }
                cur.Add(b[i]);
            }
            return res;
        }

        /// <summary>
        /// Builds the sample receipt for both paper widths and saves raw and decoded copies for
        /// manual comparison. It then checks control bytes, text content, character encoding and
        /// line widths, and after that a delivery receipt and the printer test receipt.
        /// </summary>
        static void BonTests(Order o, string outDir)
        {
            o.ZaakNaam = "Kebab Demo"; o.Slug = "kebab-demo";
            byte[] b80 = Bon.Build(o, 80), b58 = Bon.Build(o, 58);
            File.WriteAllBytes(Path.Combine(outDir, "bon-voorbeeld-80mm.bin"), b80);
            File.WriteAllBytes(Path.Combine(outDir, "bon-voorbeeld-58mm.bin"), b58);
            // The receipt starts with a reset and a code page selection in its first five bytes
            // and ends with a four-byte cut, so both ends are checked at fixed positions.
            Check(b80.Length > 100 && b80[0] == 0x1B && b80[1] == 0x40, "bon begint met ESC @ (printer resetten)");
            Check(b80[2] == 0x1B && b80[3] == 0x74 && b80[4] == 19, "tekenset CP858 gekozen (ESC t 19)");
            Check(b80[b80.Length - 4] == 0x1D && b80[b80.Length - 3] == 0x56 && b80[b80.Length - 2] == 66 && b80[b80.Length - 1] == 0,
                "bon eindigt met afsnijden (GS V 66 0)");

            var t80 = new StringBuilder(); foreach (var ln in Lines(b80)) t80.AppendLine(ln.Key);
            string s80 = t80.ToString();
            File.WriteAllText(Path.Combine(outDir, "bon-voorbeeld-80mm.txt"), s80, new UTF8Encoding(true));
            var t58 = new StringBuilder(); foreach (var ln in Lines(b58)) t58.AppendLine(ln.Key);
            File.WriteAllText(Path.Combine(outDir, "bon-voorbeeld-58mm.txt"), t58.ToString(), new UTF8Encoding(true));

            Check(s80.Contains("Kebab Demo") && s80.Contains("#4821") && s80.Contains("AFHALEN"), "bon bevat zaaknaam, bestelnummer en afhalen/bezorgen");
            Check(s80.Contains("Zo snel mogelijk") && s80.Contains("Besteld:"), "bon bevat tijd");
            // The en dash and curly quotes in the sample remark must appear replaced by a plain
            // hyphen and straight quotes.
            Check(s80.Contains("2x Crème brûlée") && s80.Contains("extra suiker") && s80.Contains("Graag zonder ui - dank u wel \"top\""),
                "regels met aantal, opties en opmerking (krullende aanhalingstekens en gedachtestreepje vervangen)");
            // Amounts are in cents: totaal 2350 prints as € 23,50, with a comma as decimal
            // separator.
            Check(s80.Contains("Online betaald") && s80.Contains("€ 23,50"), "totaal met euroteken");
            Check(s80.Contains("José Müller") && s80.Contains("06-12345678"), "klantnaam en telefoon");
            // The expected byte values for the euro sign and the accented letters are those named
            // in each check. Finding them shows the text went through code page 858 and not
            // through UTF-8.
            Check(Contains(b80, new byte[] { 0xD5 }), "euroteken is byte 0xD5 (CP858)");
            Check(Contains(b80, new byte[] { 0x8A }) && Contains(b80, new byte[] { 0x96 }) && Contains(b80, new byte[] { 0x82 }),
                "accenten e-grave 0x8A, u-circumflex 0x96, e-acute 0x82");
            Check(Contains(b80, new byte[] { 0x81 }), "u-umlaut (Müller) is byte 0x81");
            // In UTF-8 the en dash and curly quotes of the sample would start with byte 0xE2, so
            // the absence of that byte shows no UTF-8 text slipped into the byte stream.
            Check(!Contains(b80, new byte[] { 0xE2 }), "geen UTF-8-bytes in de bon (geen kapotte tekens)");
            // The emoji is a surrogate pair in the JSON, yet it must print as a single question
            // mark.
            Check(s80.Contains("Café au lait ?"), "onbekend teken (emoji) wordt een '?' en breekt niets");

            // Widths come from Lines, so a double-size line counts twice its byte length. 48 and
            // 32 are the column limits checked for 80 mm and 58 mm paper.
            int max80 = 0, max58 = 0;
            foreach (var ln in Lines(b80)) max80 = Math.Max(max80, ln.Value);
            foreach (var ln in Lines(b58)) max58 = Math.Max(max58, ln.Value);
            Check(max80 <= 48, "geen regel breder dan 48 tekens bij 80 mm (langste: " + max80 + ")");
            Check(max58 <= 32, "geen regel breder dan 32 tekens bij 58 mm (langste: " + max58 + ")");

            // Bezorgbon met kosten, code, adres, testmarkering en een lange productnaam.
            var o2 = Order.Parse(J.Parse("{\"id\":7,\"status\":\"betaald\",\"modus\":\"bezorgen\",\"totaal\":0,"
                + "\"bezorgkosten\":250,\"servicekosten\":49,\"code\":\"GRATIS1\",\"betaald_op\":1764000000000,"
                + "\"klaar_om\":1764001800000,\"adres\":\"Hoofdstraat 12, 1234 AB Utrecht\",\"test\":true,"
                + "\"klant\":{\"naam\":\"Test\",\"tel\":\"0612\"},"
                + "\"regels\":[{\"aantal\":12,\"naam\":\"Een gerecht met een bijzonder lange naam dat over meerdere regels moet lopen\",\"totaal\":123456}]}"),
                "kebab-demo", "Kebab Demo");
            // This order covers branches the first sample does not reach: delivery with an
            // address, delivery and service costs, a zero total with a discount code, a test flag
            // given as true instead of 0, a ready time, and a product name too long for one line.
            var b2 = Bon.Build(o2, 80);
            var t2 = new StringBuilder(); int maxW = 0;
            foreach (var ln in Lines(b2)) { t2.AppendLine(ln.Key); maxW = Math.Max(maxW, ln.Value); }
            string s2 = t2.ToString();
            File.WriteAllText(Path.Combine(outDir, "bon-bezorgen-test.txt"), s2, new UTF8Encoding(true));
            Check(s2.Contains("BEZORGEN") && s2.Contains("Hoofdstraat 12") && s2.Contains("Bezorgkosten")
                && s2.Contains("Servicekosten") && s2.Contains("Gratis (code)") && s2.Contains("TESTBESTELLING")
                && s2.Contains("Klaar om:"), "bezorgbon: adres, kosten, gratis met code, testmarkering, klaar om");
            Check(maxW <= 48, "ook een lange regelnaam blijft binnen 48 tekens (langste: " + maxW + ")");

            // Testbon bouwen mag niet breken en bevat het euroteken.
            var bt = Bon.BuildTest("x", 80);
            // BuildTest receives a string argument and the paper width; only its length and the
            // euro byte are checked.
            Check(bt.Length > 100 && Contains(bt, new byte[] { 0xD5 }), "testbon bouwt en bevat het euroteken");
        }

        /// <summary>
        /// Plain sliding search for a byte sequence. An empty needle matches at position 0, and a
        /// needle longer than the haystack never matches.
        /// </summary>
        static bool Contains(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                bool ok = true;
                for (int j = 0; j < needle.Length; j++) if (hay[i + j] != needle[j]) { ok = false; break; }
                if (ok) return true;
            }
            return false;
        }

        // ---------- bestellingsmotor ----------
        static Order Mk(long id, string status, long betaald, long bijgewerkt)
        {
            // Minimal pickup order with a fixed total; the tests vary only the id, the status and
            // the two millisecond timestamps.
            return new Order { Id = id, Slug = "demo", ZaakNaam = "Demo", Status = status, Modus = "afhalen",
                Totaal = 1000, BetaaldOp = betaald, Bijgewerkt = bijgewerkt, KlantNaam = "K" };
        }

        /// <summary>
        /// Drives OrderEngine with fixed server times in milliseconds and separate local DateTime
        /// values. Each scenario uses a fresh engine and its own printed-store file, so earlier
        /// scenarios cannot influence it.
        /// </summary>
        static void EngineTests()
        {
            string dir = Path.Combine(Cfg.DataDir, "engine");
            Directory.CreateDirectory(dir);
            string af = Path.Combine(dir, "afgedrukt.txt");
            // now is the server time passed to Evaluate and the base for order timestamps. t0 is
            // the local clock value used for the retry and print delays.
            long now = 1764000000000;
            var t0 = new DateTime(2026, 11, 24, 12, 0, 0);

            // Standaard: automatisch accepteren uit, automatisch afdrukken aan.
            var set = new Settings();
            Check(set.AutoAccept == false, "automatisch accepteren staat standaard UIT");
            Check(set.AutoPrint == true, "bon automatisch afdrukken staat standaard AAN");

            var pst = new PrintedStore(af);
            var eng = new OrderEngine(set, pst);
            // Nieuwe, niet geaccepteerde bestelling met auto-accept uit: alleen melden, niets accepteren.
            var o1 = new List<Order> { Mk(1, "betaald", now - 30000, now - 30000) };
            // Evaluate reports how many orders are waiting, which are new since the previous call,
            // and which to accept. With AutoAccept off, the list of orders to accept stays empty.
            var r = eng.Evaluate(o1, now, t0);
            Check(r.Waiting == 1 && r.NewOrders.Count == 1 && r.ToAccept.Count == 0, "nieuwe bestelling wordt gemeld, niet geaccepteerd (auto-accept uit)");
            // Dezelfde bestelling blijft op de lijst: niet opnieuw 'nieuw'.
            r = eng.Evaluate(o1, now, t0.AddSeconds(6));
            Check(r.Waiting == 1 && r.NewOrders.Count == 0, "dezelfde bestelling is de tweede keer niet nieuw");

            // Auto-accept aan: bestellingen op de lijst accepteren.
            set = new Settings { AutoAccept = true }; pst = new PrintedStore(Path.Combine(dir, "b.txt"));
            eng = new OrderEngine(set, pst);
            r = eng.Evaluate(o1, now, t0);
            Check(r.ToAccept.Count == 1, "auto-accept: bestelling komt op de lijst om te accepteren");
            // AcceptStarted takes no time argument, so the checks below switch from t0 to the real
            // clock to measure the wait after an attempt.
            eng.AcceptStarted(r.ToAccept[0]);
            // Niet meteen opnieuw proberen: 10 s wachttijd tussen twee pogingen.
            r = eng.Evaluate(o1, now, DateTime.Now);
            Check(r.ToAccept.Count == 0, "auto-accept: niet meteen nog eens proberen (wachttijd tussen pogingen)");
            // Eleven seconds is just past the ten-second gap between attempts.
            r = eng.Evaluate(o1, now, DateTime.Now.AddSeconds(11));
            Check(r.ToAccept.Count == 1, "auto-accept: na 10 s een tweede poging als het eerste niet lukte");
            // Two more starts bring the total to three attempts. After that no retry is offered,
            // even five minutes later.
            eng.AcceptStarted(r.ToAccept[0]);
            eng.AcceptStarted(r.ToAccept[0]);
            r = eng.Evaluate(o1, now, DateTime.Now.AddMinutes(5));
            Check(r.ToAccept.Count == 0, "auto-accept: na 3 mislukte pogingen geeft de app het op (handmatig)");

            // Succesvol geaccepteerd: nooit nog eens accepteren, ook niet als de lijst het oude beeld houdt.
            eng = new OrderEngine(set, new PrintedStore(Path.Combine(dir, "b2.txt")));
            r = eng.Evaluate(o1, now, t0);
            eng.AcceptStarted(r.ToAccept[0]);
            // After AcceptSucceeded the order is not offered again, even though the list passed to
            // Evaluate still shows it as betaald.
            eng.AcceptSucceeded(r.ToAccept[0]);
            r = eng.Evaluate(o1, now, DateTime.Now.AddMinutes(1)); // lijst is nog niet ververst
            Check(r.ToAccept.Count == 0, "auto-accept: na gelukt nooit dubbel accepteren (ook als de lijst nog 'betaald' toont)");

            // Bestelling die al lang (90 min) wacht: alleen melden, NIET automatisch accepteren.
            eng = new OrderEngine(set, new PrintedStore(Path.Combine(dir, "c.txt")));
            // Paid 90 minutes before the server time: counted as waiting, but too old to accept
            // automatically.
            var oOud = new List<Order> { Mk(2, "betaald", now - 90 * 60000, now - 90 * 60000) };
            r = eng.Evaluate(oOud, now, t0);
            Check(r.Waiting == 1 && r.ToAccept.Count == 0, "auto-accept: bestelling die al 90 min wacht wordt NIET automatisch geaccepteerd (alleen bel)");

            // ----- Bon automatisch afdrukken -----
            // Geaccepteerde bestelling, net geaccepteerd (minder dan 30 minuten oud): in de rij.
            set = new Settings();
            var af2 = Path.Combine(dir, "d.txt");
            pst = new PrintedStore(af2);
            var eng2 = new OrderEngine(set, pst);
            // Status geaccepteerd, paid two minutes and updated 20 seconds before the server time,
            // which is inside the 30-minute print window.
            var o2 = new List<Order> { Mk(3, "geaccepteerd", now - 120000, now - 20000) };
            eng2.Evaluate(o2, now, t0);
            // TakePrintDue hands out the orders to print at the given time. The caller then
            // reports the outcome with PrintFailed or PrintDone.
            var due = eng2.TakePrintDue(t0);
            Check(due.Count == 1 && due[0].Id == 3, "geaccepteerde bestelling komt in de afdrukrij");
            // Example: a failure at t0 holds the order back at t0 plus 5 s and releases it at t0
            // plus 16 s, past the 15-second retry delay.
            eng2.PrintFailed(due[0], t0); // printer faalt even
            Check(eng2.TakePrintDue(t0.AddSeconds(5)).Count == 0, "na een printerfout: pas na 15 s opnieuw proberen");
            var due2 = eng2.TakePrintDue(t0.AddSeconds(16));
            Check(due2.Count == 1, "na 15 s wordt opnieuw geprobeerd (bon is niet kwijt)");
            eng2.PrintDone(due2[0]);
            eng2.Evaluate(o2, now + 60000, t0.AddSeconds(30)); // lijst nog niet ververst: nog steeds geaccepteerd
            Check(eng2.TakePrintDue(t0.AddMinutes(1)).Count == 0, "na gelukt afdrukken komt dezelfde bestelling niet nog eens");
            // Ook een nieuwe app (nieuwe PrintedStore uit hetzelfde bestand) drukt hem niet opnieuw af.
            var eng3 = new OrderEngine(set, new PrintedStore(af2));
            eng3.Evaluate(o2, now + 120000, t0.AddMinutes(2));
            Check(eng3.TakePrintDue(t0.AddMinutes(2)).Count == 0, "ook na een herstart van de app (afgedrukt.txt) niet dubbel afdrukken");
            // Each record holds the slug, a colon, the order id and a bar as separator.
            Check(File.ReadAllText(af2).Contains("demo:3|"), "afgedrukt.txt bevat zaak:nummer");

            // Oude geaccepteerde bestelling (meer dan 30 minuten) wordt niet afgedrukt.
            eng = new OrderEngine(new Settings(), new PrintedStore(Path.Combine(dir, "e.txt")));
            // Three orders that must not print: one accepted an hour ago, one already klaar, and
            // one still betaald with auto-accept off.
            var oNonSpam = new List<Order> { Mk(4, "geaccepteerd", now - 60 * 60000, now - 60 * 60000),
                Mk(5, "klaar", now - 10 * 60000, now - 10000), Mk(6, "betaald", now - 1000, now - 1000) };
            eng.Evaluate(oNonSpam, now, t0);
            Check(eng.TakePrintDue(t0).Count == 0, "geen bon voor een uur oude acceptatie, voor 'klaar' of voor een nog niet geaccepteerde bestelling");

            // Automatisch afdrukken uit: niets in de rij.
            set = new Settings();
            set.AutoPrint = false;
            eng = new OrderEngine(set, new PrintedStore(Path.Combine(dir, "f.txt")));
            eng.Evaluate(o2, now, t0);
            Check(eng.TakePrintDue(t0).Count == 0, "met 'bon automatisch afdrukken' uit wordt er niets afgedrukt");

            // Volgorde in één app: eerst accepteren, dan de bon → de bon gaat pas na 'geaccepteerd' in de rij.
            set = new Settings { AutoAccept = true };
            eng = new OrderEngine(set, new PrintedStore(Path.Combine(dir, "g.txt")));
            var bg = Mk(8, "betaald", now - 5000, now - 5000);
            r = eng.Evaluate(new List<Order> { bg }, now, t0);
            Check(r.ToAccept.Count == 1 && eng.TakePrintDue(t0).Count == 0, "volgorde: eerst accepteren; er is nog geen bon voordat de status 'geaccepteerd' is");
            var bg2 = Mk(8, "geaccepteerd", now - 5000, now + 2000);
            eng.Evaluate(new List<Order> { bg2 }, now + 3000, t0.AddSeconds(3));
            Check(eng.TakePrintDue(t0.AddSeconds(3)).Count == 1, "daarna (status geaccepteerd) komt de bon in de rij");
        }

        // ---------- instellingenbestand ----------
        static void SettingsTests()
        {
            // Deleting the file first makes Load fall back to defaults. Initialized stays false
            // when no file was read.
            string file = Settings.PathFile;
            if (File.Exists(file)) File.Delete(file);
            var def = Settings.Load();
            Check(!def.AutoAccept && def.AutoPrint && def.PaperMm == 80 && def.Printer == "" && def.DefaultMinutes == 30 && !def.Initialized,
                "standaardinstellingen zonder bestand");

            var s = new Settings();
            // Quotes, an accented letter and a backslash in the printer name test escaping in the
            // written JSON.
            s.Printer = "Bonprinter \"POS-80\" é\\test";
            s.PaperMm = 58; s.AutoPrint = false; s.AutoAccept = true; s.AutoAcceptSince = 123456789012;
            s.DefaultMinutes = 25; s.AutoStart = false; s.KeepAwake = false;
            s.Sound = false; s.RaiseVolume = false;
            // Save reports success as a bool. A settings object loaded from a file has Initialized
            // set to true.
            Check(s.Save() && File.Exists(file), "instellingen.json wordt geschreven");
            var back = Settings.Load();
            Check(back.Printer == s.Printer && back.PaperMm == 58 && !back.AutoPrint && back.AutoAccept
                && back.AutoAcceptSince == 123456789012 && back.DefaultMinutes == 25 && !back.AutoStart
                && !back.KeepAwake && !back.Sound && !back.RaiseVolume && back.Initialized,
                "alle instellingen komen onveranderd terug (ook aanhalingstekens, accenten en backslash in de printernaam)");
            string txt = File.ReadAllText(file);
            // The written text is lowercased and searched for the words for password and token.
            Check(!txt.ToLowerInvariant().Contains("wachtwoord") && !txt.ToLowerInvariant().Contains("password")
                && !txt.ToLowerInvariant().Contains("token"), "geen wachtwoorden of sleutels in instellingen.json");

            // Kapot bestand: veilige standaardwaarden (geen per ongeluk auto-accepteren), niet crashen.
            File.WriteAllText(file, "{ dit is kapot");
            var broken = Settings.Load();
            Check(broken.AutoAccept == false && broken.AutoPrint == true, "kapot bestand: terug naar veilige standaardwaarden (automatisch accepteren UIT)");

            // Onzinwaarden worden hersteld naar standaard.
            File.WriteAllText(file, "{\"papier_mm\":99,\"standaard_minuten\":1,\"bon_automatisch_afdrukken\":true}");
            var weird = Settings.Load();
            Check(weird.PaperMm == 80 && weird.DefaultMinutes == 30 && !weird.AutoAccept,
                "onzinwaarden worden hersteld; ontbrekende velden krijgen de standaard");

            // Uitlegvlag: bestaande installaties krijgen geen automatische video, een verse installatie wel.
            Check(weird.UitlegGezien,
                "1.0.2: instellingenbestand zonder 'uitleg_gezien' (oude versie) geldt als bestaande installatie: geen automatische video");
            if (File.Exists(file)) File.Delete(file);
            // UitlegGezien starts false only when there is neither a settings file nor a browser
            // data directory.
            Check(!Settings.Load().UitlegGezien,
                "1.0.2: zonder instellingenbestand en zonder browserprofiel (verse installatie): uitleg nog niet gezien");
            // A new Settings object writes uitleg_gezien as false explicitly, so the next Load
            // does not take the file for an older one.
            var uitlegVers = new Settings();
            uitlegVers.Save();
            Check(File.ReadAllText(file).Contains("\"uitleg_gezien\":false") && !Settings.Load().UitlegGezien,
                "1.0.2: verse installatie bewaart uitleg_gezien=false en leest het terug");
            uitlegVers.UitlegGezien = true;
            uitlegVers.Save();
            Check(File.ReadAllText(file).Contains("\"uitleg_gezien\":true") && Settings.Load().UitlegGezien,
                "1.0.2: uitleg_gezien=true wordt bewaard en teruggelezen");
            var kopieert = new Settings();
            // CopyFrom must carry UitlegGezien along; otherwise saving a copy from the settings
            // window would reset it.
            kopieert.CopyFrom(uitlegVers);
            Check(kopieert.UitlegGezien,
                "1.0.2: uitleg_gezien blijft behouden als het instellingenvenster een kopie opslaat (CopyFrom)");
            File.WriteAllText(file, "{ dit is kapot");
            Check(Settings.Load().UitlegGezien,
                "1.0.2: kapot instellingenbestand = bestaande installatie: geen automatische video");
            if (File.Exists(file)) File.Delete(file);
            // An existing Cfg.WebDataDir without a settings file also counts as an existing
            // installation. The folder and the settings file are removed afterwards.
            Directory.CreateDirectory(Cfg.WebDataDir);
            Check(Settings.Load().UitlegGezien,
                "1.0.2: bestaand browserprofiel zonder instellingenbestand: geen automatische video");
            try { Directory.Delete(Cfg.WebDataDir, true); } catch { }
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Sends receipts to a file target and to invalid printer names, and lists the installed
        /// Windows printers, so it needs no physical printer.
        /// </summary>
        static void PrinterTests()
        {
            // RAW naar een bestand in plaats van naar een printer.
            string file = Path.Combine(Cfg.DataDir, "printuit");
            var b1 = Bon.BuildTest("x", 80);
            // A FILE: target writes each job to its own numbered file: the first to .1.bin, the
            // second to .2.bin.
            RawPrinter.Send("FILE:" + file, b1, "test", false);
            RawPrinter.Send("FILE:" + file, b1, "test", false);
            // Twee bonnen naar één doel = twee bestanden, genummerd in volgorde.
            bool ok = File.Exists(file + ".1.bin") && File.Exists(file + ".2.bin")
                && Convert.ToBase64String(File.ReadAllBytes(file + ".1.bin")) == Convert.ToBase64String(b1);
            // The Base64 strings are compared as a simple test for byte-for-byte equality.
            Check(ok, "RAW-uitvoer naar een bestand: bytes komen ongewijzigd aan (twee bonnen = twee bestanden)");

            // Onbekende printer: duidelijke Nederlandse melding, geen crash.
            string err = null;
            // An unknown printer name must surface as a PrintException with a Dutch message. Any
            // other exception type would escape to the catch in Run and skip the remaining checks.
            try { RawPrinter.Send("Jalsator-bestaat-niet-12345", b1, "test", false); }
            catch (PrintException pe) { err = pe.Message; }
            Check(err != null && err.Contains("bestaat niet"), "onbekende printer: nette Nederlandse foutmelding (" + err + ")");
            err = null;
            // An empty name means no printer has been chosen yet, and it gets its own message.
            try { RawPrinter.Send("", b1, "test", false); }
            catch (PrintException pe) { err = pe.Message; }
            Check(err != null && err.Contains("nog geen printer"), "geen printer gekozen: nette foutmelding (" + err + ")");

            // Deze test draait zonder printer; onderstaande meldt welke printers er wel zijn.
            var namen = RawPrinter.List();
            // Printer names are only reported as information, because the result depends on the
            // machine.
            Info("Windows-printers op deze pc (via EnumPrinters): " + (namen.Count == 0 ? "geen" : string.Join("; ", namen.ToArray())));
            Check(namen != null, "printerlijst opvragen (winspool.drv) werkt zonder fout");
        }
    }
}
