/*
 * Builds ESC/POS receipt bytes for an order and sends them to a thermal printer through the
 * Windows spooler, or writes them to a file. Bon.Build writes printer commands and cp858-encoded
 * text into the buffer of the inner class W. Wrap and W.Two fit text to the paper width from
 * Width: 32 characters on 58 mm paper and 48 otherwise. RawPrinter.Send takes those bytes, checks
 * the printer status unless asked not to, and writes them as a RAW spooler job. Anything the user
 * must see fails as a PrintException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ObraNor
{
    // ESC/POS-kassabon wordt hier opgebouwd (Nederlands cp858 / €).
    static class Bon
    {
        /// <summary>
        /// Dutch culture gives amounts a decimal comma and gives the order time Dutch month
        /// abbreviations.
        /// </summary>
        static readonly CultureInfo NL = new CultureInfo("nl-NL");
        // codepage 858 (cp850 met €-teken). Onvertegenwoordigbare tekens komen als '?' i.p.v. een exception.
        static readonly Encoding Cp858 = Encoding.GetEncoding(858, new System.Text.EncoderReplacementFallback("?"),
                                                              System.Text.DecoderFallback.ReplacementFallback);

        /// <summary>
        /// Collects one receipt in a memory stream; every text write goes through Clean and Cp858,
        /// so the printer gets exactly one byte per character.
        /// </summary>
        class W
        {
            /// <summary>
            /// Characters per line. Rule and Two pad and wrap to this count, whatever size the
            /// printer is set to.
            /// </summary>
            public readonly int Width;
            public readonly MemoryStream Ms = new MemoryStream();
            public W(int width) { Width = width; }
            public void Raw(params byte[] b) { Ms.Write(b, 0, b.Length); }
            /// <summary>
            /// Clean first turns line breaks into spaces, so a Text call never starts a new line by
            /// itself; only Line and Raw(0x0A) do that.
            /// </summary>
            public void Text(string t) { byte[] b = Cp858.GetBytes(Clean(t)); Ms.Write(b, 0, b.Length); }
            public void Line(string t) { Text(t); Raw(0x0A); }
            public void Rule() { Line(new string('-', Width)); }
            /// <summary>
            /// ESC E n: bold on with 1, off with 0. Bold stays on in the printer until it is
            /// switched off, so callers always pair true with false.
            /// </summary>
            public void Bold(bool on) { Raw(0x1B, 0x45, (byte)(on ? 1 : 0)); }
            public void Align(int a) { Raw(0x1B, 0x61, (byte)a); }   // 0 links, 1 midden
            public void Size(int s) { Raw(0x1D, 0x21, (byte)s); }    // 0 normaal, 1 hoog, 17 groot
            /// <summary>
            /// Prints a left text and a right-aligned amount on one line. Only the left text wraps,
            /// into the room left beside the amount, and further lines are indented by two spaces.
            /// </summary>
            public void Two(string l, string r)
            {
                r = Clean(r);
                // Example at width 32 with "€ 17,00" (7 characters): the left text gets max(8,
                // 32-7-1) = 24 columns, so "2x Margherita pizza" (19) fits on one line.
                List<string> ls = Wrap(l, Math.Max(8, Width - r.Length - 1));
                for (int i = 0; i < ls.Count; i++)
                {
                    // The padding for that example is 32-19-7 = 6 spaces, which puts the amount
                    // against the right edge. The Max(1, …) keeps at least one space when the
                    // texts fill the line.
                    if (i == 0) Line(ls[i] + new string(' ', Math.Max(1, Width - ls[i].Length - r.Length)) + r);
                    else Line("  " + ls[i]);
                }
            }
        }

        /// <summary>
        /// Any width other than 58 mm, such as 80, gets 48 characters.
        /// </summary>
        public static int Width(int paperMm) { return paperMm == 58 ? 32 : 48; }

        /// <summary>
        /// Amounts are whole cents. Dividing by 100m keeps the result exact; 1450 becomes "€ 14,50"
        /// and 0 becomes "€ 0,00".
        /// </summary>
        public static string Eur(long cent) { return "€ " + (cent / 100m).ToString("0.00", NL); }

        // naar tekens die cp858 kent; typografische uitzonderingen gewoon recht
        public static string Clean(string s)
        {
            // A null string prints as nothing, so callers can pass optional order fields as they
            // are.
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A surrogate pair (for example an emoji) becomes a single '?', not two. A lone
                // surrogate goes to the default branch and is left to the encoder fallback.
                if (Char.IsHighSurrogate(c) && i + 1 < s.Length && Char.IsLowSurrogate(s[i + 1])) { sb.Append('?'); i++; continue; }
                switch (c)
                {
                    case '–': case '—': sb.Append('-'); break;
                    case '‘': case '’': case '‚': sb.Append('\''); break;
                    case '“': case '”': case '„': sb.Append('"'); break;
                    case '…': sb.Append("..."); break;
                    case '\u00A0': sb.Append(' '); break;
                    case '\t': case '\n': case '\r': sb.Append(' '); break; // witruimte-uitzonderingen als spatie
                    default: sb.Append(c); break;                            // cp858 vangt het overige op
                }
            }
            return sb.ToString();
        }

        // woorden netjes op breedte wikkelen
        static List<string> Wrap(string text, int width)
        {
            List<string> lines = new List<string>();
            // After Clean and Trim, empty or all-space text still yields one empty line, so
            // callers always print at least one line.
            text = Clean(text).Trim();
            if (text.Length == 0) { lines.Add(""); return lines; }
            foreach (string par in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                string cur = "";
                foreach (string word in par.Split(' '))
                {
                    string rest = word;
                    // A word longer than the width is cut into pieces of exactly that width, each
                    // on its own line. The line built so far is flushed first so the order stays
                    // the same.
                    while (rest.Length > width)
                    {
                        if (cur.Length > 0) { lines.Add(cur); cur = ""; }
                        lines.Add(rest.Substring(0, width));
                        rest = rest.Substring(width);
                    }
                    // Words are joined with one space as long as the result fits. Example at width
                    // 10: "aaa bbb" fits (7), and adding "cccc" would make 12, so "aaa bbb" is
                    // emitted and "cccc" starts the next line.
                    if (cur.Length == 0) cur = rest;
                    else if (cur.Length + 1 + rest.Length <= width) cur = cur + " " + rest;
                    else { lines.Add(cur); cur = rest; }
                }
                if (cur.Length > 0) lines.Add(cur);
            }
            return lines;
        }

        // de bon zelf
        public static byte[] Build(Order o, int paperMm)
        {
            // Layout from the top: business name, order number and mode, times, customer, remark,
            // order lines, costs and total, then the cut. The bytes go back to the caller, who
            // prints them with RawPrinter.Send.
            W w = new W(Width(paperMm));
            // ESC @ resets the printer, so bold, size and alignment from an earlier job do not
            // carry over. ESC t then selects the code page that matches the Cp858 text bytes.
            w.Raw(0x1B, 0x40);             // printer initialiseren
            w.Raw(0x1B, 0x74, 19);         // codetabel cp858 ("Euro"-teken)
            w.Align(1);
            if (!string.IsNullOrEmpty(o.ZaakNaam))
            {
                w.Bold(true);              // naam van de zaak bovenaan, zodat je ziet welke het is
                foreach (string l in Wrap(o.ZaakNaam, w.Width)) w.Line(l);
                w.Bold(false);
            }
            // GS ! 17 sets double width and double height, so the order number stands out. Each
            // size and bold change is reset right away, so the following lines print normally.
            w.Size(17); w.Bold(true); w.Line("#" + o.Id); w.Bold(false); w.Size(0);
            // Any mode other than "bezorgen" prints as pickup.
            w.Size(1); w.Bold(true); w.Line(o.Modus == "bezorgen" ? "BEZORGEN" : "AFHALEN"); w.Bold(false); w.Size(0);
            if (o.Test) { w.Bold(true); w.Line("*** TESTBESTELLING ***"); w.Bold(false); }
            w.Align(0);
            w.Rule();
            // BetaaldOp and KlaarOm are epoch milliseconds, and 0 or less means not set; Local
            // turns them into local time before formatting.
            if (o.BetaaldOp > 0) w.Line("Besteld: " + Local(o.BetaaldOp).ToString("d MMM HH:mm", NL));
            w.Line("Gewenst: " + (string.IsNullOrEmpty(o.Tijd) ? "Zo snel mogelijk" : o.Tijd));
            if (o.KlaarOm > 0) { w.Bold(true); w.Line("Klaar om: " + Local(o.KlaarOm).ToString("HH:mm", NL)); w.Bold(false); }
            w.Rule();
            w.Bold(true); w.Line(o.KlantNaam); w.Bold(false);
            if (!string.IsNullOrEmpty(o.KlantTel)) w.Line(o.KlantTel);
            // The address is only printed for delivery orders, even when one is filled in.
            if (o.Modus == "bezorgen" && !string.IsNullOrEmpty(o.Adres))
                foreach (string l in Wrap(o.Adres, w.Width)) w.Line(l);
            if (!string.IsNullOrEmpty(o.Opmerking))
            {
                w.Rule(); w.Bold(true);
                foreach (string l in Wrap("Opmerking: " + o.Opmerking, w.Width)) w.Line(l);
                w.Bold(false);
            }
            w.Rule();
            foreach (OrderLine r in o.Regels)
            {
                w.Bold(true); w.Two(r.Aantal + "x " + r.Naam, Eur(r.Totaal)); w.Bold(false);
                // Options and the line note are indented three spaces and wrapped at width minus
                // 3, so they stay inside the paper width under their item.
                if (r.Opties.Count > 0) foreach (string l in Wrap(string.Join(", ", r.Opties.ToArray()), w.Width - 3)) w.Line("   " + l);
                if (!string.IsNullOrEmpty(r.Opm)) foreach (string l in Wrap("\"" + r.Opm + "\"", w.Width - 3)) w.Line("   " + l);
            }
            w.Rule();
            if (o.Bezorgkosten > 0) w.Two("Bezorgkosten", Eur(o.Bezorgkosten));
            if (o.Servicekosten > 0) w.Two("Servicekosten", Eur(o.Servicekosten));
            w.Bold(true);
            // An order with a code prints the total as free, € 0,00, and ignores o.Totaal.
            // Otherwise the online total is printed in bold.
            if (!string.IsNullOrEmpty(o.Code)) w.Two("Gratis (code)", Eur(0));
            else w.Two("Online betaald", Eur(o.Totaal));
            w.Bold(false);
            // Three line feeds come before GS V 66 0 (cut after feeding 0 extra), so the last text
            // line is fed up before the paper is cut.
            w.Raw(0x0A, 0x0A, 0x0A);
            w.Raw(0x1D, 0x56, 0x42, 0);    // knippen
            return w.Ms.ToArray();
        }

        /// <summary>
        /// A fixed sample order with a typical layout, used for a test print. The accents and euro
        /// sign in the remark test the code page; Totaal 3150 is the sum of the two lines, 1700 +
        /// 1450.
        /// </summary>
        public static byte[] BuildTest(string printer, int paperMm)
        {
            Order o = new Order();
            o.Id = 0; o.ZaakNaam = "TESTBON Jalsator"; o.Modus = "afhalen"; o.Status = "geaccepteerd";
            o.KlantNaam = "Testklant"; o.KlantTel = "06 12345678"; o.Tijd = "Zo snel mogelijk";
            // The times are stored as epoch milliseconds via ToEpoch, in the same form as real
            // orders, so Build formats them through Local just the same.
            o.BetaaldOp = ToEpoch(DateTime.Now); o.KlaarOm = ToEpoch(DateTime.Now.AddMinutes(30));
            o.Test = true;
            o.Opmerking = "Dit is een proefafdruk met accenten: café, crème brûlée, ça va, über, naïef. Euro: € 12,50";
            o.Regels.Add(new OrderLine { Aantal = 2, Naam = "Margherita pizza", Totaal = 1700 });
            OrderLine r2 = new OrderLine { Aantal = 1, Naam = "Shoarma schotel met extra saus en een lange naam", Totaal = 1450, Opm = "zonder ui" };
            r2.Opties.Add("grote portie"); r2.Opties.Add("pittig");
            o.Regels.Add(r2);
            o.Totaal = 3150;
            return Build(o, paperMm);
        }

        /// <summary>
        /// Epoch milliseconds (UTC) to local time; 0 gives midnight 1 January 1970 UTC, shown in
        /// the machine's own time zone.
        /// </summary>
        public static DateTime Local(long epochMs)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(epochMs).ToLocalTime();
        }
        /// <summary>
        /// The inverse of Local: the value is first turned into UTC, and the fraction of a
        /// millisecond is cut off by the cast to long.
        /// </summary>
        public static long ToEpoch(DateTime local)
        {
            return (long)(local.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }
    }

    // raw ESC/POS via de Windows-spooler (naar de thermisch printer)
    static class RawPrinter
    {
        // winspool.drv-interop
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct DOC_INFO_1 { [MarshalAs(UnmanagedType.LPWStr)] public string pDocName; [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile; [MarshalAs(UnmanagedType.LPWStr)] public string pDataType; }

        /// <summary>
        /// Wide-character winspool entry points. SetLastError lets Send and Win32Text read the
        /// Windows error code after a failed call.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string name, out IntPtr h, IntPtr defaults);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int StartDocPrinter(IntPtr h, int level, ref DOC_INFO_1 di);
        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        static extern bool WritePrinter(IntPtr h, byte[] buf, int len, out int written);
        [DllImport("winspool.drv", EntryPoint = "EnumPrintersW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool EnumPrinters(int flags, string name, int level, IntPtr buf, int size, out int needed, out int returned);
        [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetPrinter(IntPtr h, int level, IntPtr buf, int size, out int needed);

        /// <summary>
        /// A printer name with this prefix sends the receipt to numbered .bin files instead of a
        /// spooler queue.
        /// </summary>
        public const string FilePrefix = "FILE:";

        // alle printers van dit apparaat
        public static List<string> List()
        {
            List<string> names = new List<string>();
            try
            {
                int needed, count;
                // The first call with an empty buffer only asks for the size needed; flags 2|4
                // list local printers and connected network printers at info level 4.
                EnumPrinters(2 | 4, null, 4, IntPtr.Zero, 0, out needed, out count);
                // No needed size (no printers, or the call failed) gives an empty list.
                if (needed <= 0) return names;
                IntPtr buf = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!EnumPrinters(2 | 4, null, 4, buf, needed, out needed, out count)) return names;
                    int size = Marshal.SizeOf(typeof(PRINTER_INFO_4));
                    for (int i = 0; i < count; i++)
                    {
                        // The level-4 records sit next to each other in the buffer, so record i
                        // starts at i times the struct size. The name strings point elsewhere in
                        // the same buffer, which is only freed after the copy.
                        PRINTER_INFO_4 p = (PRINTER_INFO_4)Marshal.PtrToStructure(new IntPtr(buf.ToInt64() + (long)i * size), typeof(PRINTER_INFO_4));
                        if (!string.IsNullOrEmpty(p.pPrinterName)) names.Add(p.pPrinterName);
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the caller gets the names collected so far,
                // possibly none.
                Log.W("Printerlijst ophalen mislukt: " + e.GetType().Name);
            }
            names.Sort(StringComparer.CurrentCultureIgnoreCase);
            return names;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_4 { [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName; [MarshalAs(UnmanagedType.LPWStr)] public string pServerName; public int Attributes; }

        /// <summary>
        /// The most common spooler errors (invalid printer name, access denied, RPC failures) get a
        /// Dutch text for the user; other codes use the Windows system message.
        /// </summary>
        static string Win32Text(int code)
        {
            switch (code)
            {
                case 1801: return "de printer bestaat niet (meer) in Windows";
                case 5: return "geen toegang tot de printer";
                case 1722: case 1727: return "de printerservice (spooler) reageert niet";
                default: return new System.ComponentModel.Win32Exception(code).Message;
            }
        }

        // printer-status (printer.Status): Windows weigert het printen soms stilzwijgend als de
        // printer offline, zonder papier of met open klep is — dan is er later niets te melden.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct PRINTER_INFO_2
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string pServerName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrinterName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pShareName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPortName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDriverName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pComment;
            [MarshalAs(UnmanagedType.LPWStr)] public string pLocation;
            public IntPtr pDevMode;
            [MarshalAs(UnmanagedType.LPWStr)] public string pSepFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pPrintProcessor;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDatatype;
            [MarshalAs(UnmanagedType.LPWStr)] public string pParameters;
            public IntPtr pSecurityDescriptor;
            public int Attributes;
            public int Priority;
            public int DefaultPriority;
            public int StartTime;
            public int UntilTime;
            public int Status;
            public int cJobs;
            public int AveragePPM;
        }
        // PRINTER_INFO_2.Attributes / Status (winspool.h)
        const int PRINTER_ATTRIBUTE_WORK_OFFLINE = 0x00000400;
        const int PRINTER_STATUS_PAPER_JAM = 0x00000008;
        const int PRINTER_STATUS_PAPER_OUT = 0x00000010;
        const int PRINTER_STATUS_OFFLINE = 0x00000080;
        const int PRINTER_STATUS_NOT_AVAILABLE = 0x00001000;
        const int PRINTER_STATUS_DOOR_OPEN = 0x00400000;

        /// <summary>
        /// Reads level-2 printer info with the same two-call size pattern as List. It returns the
        /// first problem found, checking offline or not available before paper, jam and lid. It
        /// returns null when the status cannot be read, so a failed query never blocks printing.
        /// </summary>
        static string StatusProblem(IntPtr h)
        {
            int needed;
            GetPrinter(h, 2, IntPtr.Zero, 0, out needed);
            if (needed <= 0) return null;
            IntPtr buf = Marshal.AllocHGlobal(needed);
            try
            {
                if (!GetPrinter(h, 2, buf, needed, out needed)) return null;
                PRINTER_INFO_2 p = (PRINTER_INFO_2)Marshal.PtrToStructure(buf, typeof(PRINTER_INFO_2));
                int s = p.Status;
                if ((p.Attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) != 0 || (s & PRINTER_STATUS_OFFLINE) != 0 || (s & PRINTER_STATUS_NOT_AVAILABLE) != 0)
                    return "de printer staat offline of is niet aangesloten (controleer kabel en stroom)";
                if ((s & PRINTER_STATUS_PAPER_OUT) != 0) return "het papier is op";
                if ((s & PRINTER_STATUS_PAPER_JAM) != 0) return "papier vastgelopen";
                if ((s & PRINTER_STATUS_DOOR_OPEN) != 0) return "de klep van de printer staat open";
                return null;
            }
            catch { return null; }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Order: open the printer, optionally check its status, start a RAW document and page,
        /// write all bytes, then close page, document and printer. The nested finally blocks end
        /// the document and close the handle even after a failed write.
        /// </summary>
        public static void Send(string printer, byte[] data, string docName, bool ignoreStatus)
        {
            if (string.IsNullOrEmpty(printer)) throw new PrintException("er is nog geen printer gekozen (Instellingen > Printer)");
            // File mode: base ".1.bin", ".2.bin" and so on. The first number not yet in use is
            // taken, so earlier test output is never overwritten.
            if (printer.StartsWith(FilePrefix))
            {
                string basis = printer.Substring(FilePrefix.Length);
                int i = 1;
                while (File.Exists(basis + "." + i + ".bin")) i++;
                File.WriteAllBytes(basis + "." + i + ".bin", data);
                return;
            }
            IntPtr h;
            if (!OpenPrinter(printer, out h, IntPtr.Zero))
                throw new PrintException("printer '" + printer + "': " + Win32Text(Marshal.GetLastWin32Error()));
            try
            {
                if (!ignoreStatus)
                {
                    string problem = StatusProblem(h);
                    if (problem != null) throw new PrintException("printer '" + printer + "': " + problem);
                }
                // The RAW data type makes the spooler pass the ESC/POS bytes to the printer
                // unchanged, with no driver rendering.
                DOC_INFO_1 di = new DOC_INFO_1 { pDocName = docName, pOutputFile = null, pDataType = "RAW" };
                if (StartDocPrinter(h, 1, ref di) == 0)
                    throw new PrintException("printer '" + printer + "': " + Win32Text(Marshal.GetLastWin32Error()));
                try
                {
                    if (!StartPagePrinter(h)) throw new PrintException("printer '" + printer + "': " + Win32Text(Marshal.GetLastWin32Error()));
                    int written;
                    bool ok = WritePrinter(h, data, data.Length, out written);
                    // The error code is read right after WritePrinter, because EndPagePrinter can
                    // overwrite it.
                    int err = Marshal.GetLastWin32Error();
                    EndPagePrinter(h);
                    // A short write also counts as failure, even when WritePrinter reports
                    // success.
                    if (!ok || written != data.Length)
                        throw new PrintException("printer '" + printer + "': versturen mislukt (" + Win32Text(err) + ")");
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }
    }

    // Een bon kon niet naar de printer; de tekst is voor de gebruiker.
    class PrintException : Exception
    {
        public PrintException(string message) : base(message) { }
    }
}
