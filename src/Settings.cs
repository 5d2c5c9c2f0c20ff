/*
 * Holds the app settings as fields with defaults and maps them to Dutch keys in instellingen.json
 * through J. Load starts from defaults and overrides only the keys present, clamping paper width
 * and default minutes. UitlegGezien is forced true when the file is missing but a browser profile
 * exists, when the file is unreadable or lacks the key, and when reading throws. Only a truly
 * fresh install or an explicit false shows the explainer automatically. Save writes through a
 * temporary file and marks the instance as Initialized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ObraNor
{
    // Instellingen van de app, bewaard in instellingen.json
    class Settings
    {
        /// <summary>
        /// Empty means no printer chosen yet.
        /// </summary>
        public string Printer = "";
        public int PaperMm = 80;
        public bool AutoPrint = true;
        public bool AutoAccept = false;
        public long AutoAcceptSince = 0;
        public int DefaultMinutes = 30;
        public bool AutoStart = true;
        public bool KeepAwake = true;
        public bool RaiseVolume = true;
        public bool Sound = true;
        public bool IgnorePrinterStatus = false;
        public bool UitlegGezien = false;    // instelling uit de app zelf (bewaard in instellingen.json), niet uit de pagina
        /// <summary>
        /// Initialized is not stored in the file. It becomes true when Load parses a file or when
        /// Save succeeds.
        /// </summary>
        public bool Initialized = false;     // stond er een instellingen.json

        /// <summary>
        /// Copies every field, including Initialized, so the target ends up indistinguishable from
        /// the source.
        /// </summary>
        public void CopyFrom(Settings o)
        {
            Printer = o.Printer; PaperMm = o.PaperMm; AutoPrint = o.AutoPrint;
            AutoAccept = o.AutoAccept; AutoAcceptSince = o.AutoAcceptSince;
            DefaultMinutes = o.DefaultMinutes; AutoStart = o.AutoStart;
            KeepAwake = o.KeepAwake; RaiseVolume = o.RaiseVolume; Sound = o.Sound;
            IgnorePrinterStatus = o.IgnorePrinterStatus;
            UitlegGezien = o.UitlegGezien; Initialized = o.Initialized;
        }

        public static string PathFile
        {
            get { return Path.Combine(Cfg.DataDir, "instellingen.json"); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(PathFile))
                {
                    // Bestaat het browserprofiel al, dan was de app al eens geopend
                    // en telt de uitleg-video als gezien.
                    if (Directory.Exists(Cfg.WebDataDir))
                    { s.UitlegGezien = true; Log.W("Bestaand browserprofiel gevonden zonder instellingenbestand: uitleg-video wordt niet automatisch getoond."); }
                    // A fresh install returns the defaults with Initialized still false.
                    return s;
                }
                var txt = File.ReadAllText(PathFile, Encoding.UTF8);
                var d = J.Parse(txt);
                // Also reached when the file holds valid JSON that is not an object, because Parse
                // returns null for that too.
                if (d == null)
                { s.UitlegGezien = true; Log.W("instellingen.json is niet leesbaar: standaardwaarden gebruikt."); return s; }
                s.Initialized = true;
                // Ontbreekt 'uitleg_gezien' (bestaande installatie), dan telt de uitleg als gezien.
                if (d.ContainsKey("uitleg_gezien")) s.UitlegGezien = J.Bool(d["uitleg_gezien"]);
                else { s.UitlegGezien = true; Log.W("Bestaande installatie (instellingen zonder 'uitleg_gezien'): uitleg-video wordt niet automatisch getoond."); }
                if (d.ContainsKey("printer")) s.Printer = Convert.ToString(d["printer"]) ?? "";
                // Any value other than 58 becomes 80: 57 gives 80, and the string "58" gives 58
                // through J.Long.
                if (d.ContainsKey("papier_mm")) { int m = (int)J.Long(d["papier_mm"]); s.PaperMm = m == 58 ? 58 : 80; }
                if (d.ContainsKey("bon_automatisch_afdrukken")) s.AutoPrint = J.Bool(d["bon_automatisch_afdrukken"]);
                if (d.ContainsKey("automatisch_accepteren")) s.AutoAccept = J.Bool(d["automatisch_accepteren"]);
                if (d.ContainsKey("automatisch_accepteren_sinds")) s.AutoAcceptSince = J.Long(d["automatisch_accepteren_sinds"]);
                // Values outside 5 to 240 fall back to 30. For example, 300 gives 30, and
                // unparseable text becomes 0 and then 30.
                if (d.ContainsKey("standaard_minuten")) { int m = (int)J.Long(d["standaard_minuten"]); s.DefaultMinutes = (m >= 5 && m <= 240) ? m : 30; }
                if (d.ContainsKey("automatisch_starten")) s.AutoStart = J.Bool(d["automatisch_starten"]);
                if (d.ContainsKey("slaapstand_voorkomen")) s.KeepAwake = J.Bool(d["slaapstand_voorkomen"]);
                if (d.ContainsKey("windows_volume_ophogen")) s.RaiseVolume = J.Bool(d["windows_volume_ophogen"]);
                if (d.ContainsKey("geluid")) s.Sound = J.Bool(d["geluid"]);
                if (d.ContainsKey("printerstatus_negeren")) s.IgnorePrinterStatus = J.Bool(d["printerstatus_negeren"]);
            }
            catch (Exception ex)
            { s.UitlegGezien = true; Log.W("Instellingen lezen mislukt (" + ex.GetType().Name + "): standaardwaarden gebruikt."); }
            return s;
        }

        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(Cfg.DataDir);
                var d = new Dictionary<string, object>();
                d["printer"] = Printer;
                d["papier_mm"] = PaperMm;
                d["bon_automatisch_afdrukken"] = AutoPrint;
                d["automatisch_accepteren"] = AutoAccept;
                d["automatisch_accepteren_sinds"] = AutoAcceptSince;
                d["standaard_minuten"] = DefaultMinutes;
                d["automatisch_starten"] = AutoStart;
                d["slaapstand_voorkomen"] = KeepAwake;
                d["windows_volume_ophogen"] = RaiseVolume;
                d["geluid"] = Sound;
                d["printerstatus_negeren"] = IgnorePrinterStatus;
                d["uitleg_gezien"] = UitlegGezien;
                // The JSON goes to a .tmp file first, so a failed write leaves the existing
                // settings file untouched.
                string path = PathFile, tmp = path + ".tmp";
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(tmp, J.Ser(d), new UTF8Encoding(false));
                // File.Move does not overwrite, so the old file is removed before the temporary
                // file takes its name.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                Initialized = true;
                return true;
            }
            catch (Exception ex)
            { Log.W("Instellingen bewaren mislukt: " + ex.GetType().Name); return false; }
        }
    }
}
