/*
 * Synthesises the sounds in memory as 16-bit mono PCM at 22050 Hz and wraps them in WAV bytes for
 * SoundPlayer. The first playback builds all three players once through Init. PlayAlarmLoop
 * repeats the siren until Stop, and PlayWarning plays the single or triple warning pattern once.
 * In Stil mode the methods only log, and stilPlaying makes Stop log only after a logged start.
 * AudioStatus holds one volume reading, decides whether the alarm is audible and turns the reading
 * into log and user text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Text;

namespace ObraNor
{
    // Maakt de geluiden zelf aan: een doorlopende tweetoons-sirene als alarm en een
    // zachter waarschuwingspatroon. Met JALSATOR_STIL=1 wordt er niets afgespeeld,
    // alleen gelogd.
    static class Snd
    {
        const int Rate = 22050;
        static SoundPlayer alarm, warnOnce, warnBurst;
        static bool init;
        static bool stilPlaying;

        /// <summary>
        /// Appends secs*Rate samples of frequency f. Harsh mode adds the 3rd and 5th harmonics and
        /// boosts the result, giving a buzzy, square-like tone; the soft mode adds only a weak 2nd
        /// harmonic. The sum is clipped to ±1 before scaling.
        /// </summary>
        static void Tone(List<short> s, double f, double secs, double amp, bool harsh)
        {
            int n = (int)(secs * Rate);
            // The ramp is 22050 * 0.008 = 176.4 samples, about 8 ms.
            double ramp = Rate * 0.008; // korte fade in/uit tegen klikken
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double v = Math.Sin(2 * Math.PI * f * t);
                if (harsh)
                {
                    v = (v + 0.55 * Math.Sin(2 * Math.PI * f * 3 * t)
                           + 0.30 * Math.Sin(2 * Math.PI * f * 5 * t)) * 1.25;
                }
                else
                {
                    v = v + 0.25 * Math.Sin(2 * Math.PI * f * 2 * t); // zachtere waarschuwingstoon
                }
                if (v > 1) v = 1; if (v < -1) v = -1;
                // The envelope rises linearly over the first 176 samples, stays at 1 and falls
                // over the last 176. For example, a 0.16 s tone has 3528 samples, and sample 88 is
                // scaled by about 0.5.
                double env = Math.Min(1, Math.Min(i / ramp, (n - i) / ramp));
                // At amp 0.95 the peak is about 31128, safely inside the short range.
                s.Add((short)(v * amp * env * 32767));
            }
        }

        static void Quiet(List<short> s, double secs)
        {
            int n = (int)(secs * Rate);
            for (int i = 0; i < n; i++) s.Add(0);
        }

        // Zet de samples om naar een WAV-bestand (PCM 16-bit mono)
        static byte[] Wav(List<short> samples)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                // Each 16-bit sample takes 2 bytes.
                int dataLen = samples.Count * 2;
                // The RIFF size is 36 + data: 4 bytes for "WAVE", 24 for the fmt chunk and 8 for
                // the data chunk header.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen);
                w.Write(Encoding.ASCII.GetBytes("WAVE")); w.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk is 16 bytes long, with format 1 (PCM), one channel and the sample
                // rate. It is followed by a byte rate of 44100, a block align of 2 and 16 bits per
                // sample.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Rate);
                w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
                foreach (short v in samples) w.Write(v);
                w.Flush();
                return ms.ToArray();
            }
        }

        // Waarschuwingspatroon: drie dalende tonen, gevolgd door een pauze
        static void WarnPattern(List<short> s)
        {
            // One pattern lasts 0.30+0.05+0.30+0.05+0.55+0.60 = 1.85 s, so the triple burst is
            // 5.55 s.
            Tone(s, 520, 0.30, 0.8, false); Quiet(s, 0.05);
            Tone(s, 390, 0.30, 0.8, false); Quiet(s, 0.05);
            Tone(s, 290, 0.55, 0.8, false); Quiet(s, 0.60); // lagere afsluitende toon + pauze
        }

        static void Init()
        {
            if (init) return;

            // 1) Doorlopend alarmgeluid
            var al = new List<short>();
            // Four 1250/850 Hz pairs of 0.16 s each give 1.28 s of siren. After the 0.30 s pause,
            // each loop lasts about 1.58 s.
            for (int k = 0; k < 4; k++)
            {
                Tone(al, 1250, 0.16, 0.95, true);
                Tone(al, 850, 0.16, 0.95, true);
            }
            Quiet(al, 0.30);
            alarm = Make(Wav(al));

            // 2) Eenmalig waarschuwingsgeluid (zachter, andere toonhoogte)
            var w1 = new List<short>(); WarnPattern(w1);
            warnOnce = Make(Wav(w1));

            //    Driemaal waarschuwingspatroon met pauze
            var w3 = new List<short>();
            WarnPattern(w3); WarnPattern(w3); WarnPattern(w3);
            warnBurst = Make(Wav(w3));

            // init is set only after all three players exist, so a failure partway through makes
            // the next call rebuild them.
            init = true;
        }

        static SoundPlayer Make(byte[] wav)
        {
            var sp = new SoundPlayer(new MemoryStream(wav));
            // Load reads the WAV data now, so the first Play does not have to wait for it.
            sp.Load();
            return sp;
        }

        // Bij JALSATOR_STIL=1 niets afspelen (handmatige app-test), alleen loggen.
        public static bool PlayAlarmLoop()
        {
            // Stil mode reports success, so callers behave as if the sound had played.
            if (Cfg.Stil) { stilPlaying = true; Log.W("[stil] ALARMGELUID START (herhalend; stil-modus, er klinkt niets)"); return true; }
            try { Init(); alarm.PlayLooping(); return true; }
            catch (Exception ex) { Log.W("Alarmgeluid afspelen mislukt: " + ex.Message); return false; }
        }

        public static bool PlayWarning(bool burst)
        {
            if (Cfg.Stil) { Log.W("[stil] WAARSCHUWINGSGELUID (" + (burst ? "3 keer" : "1 keer") + "; afwijkend van het alarm; stil-modus, er klinkt niets)"); return true; }
            try
            {
                Init();
                if (burst) warnBurst.Play(); else warnOnce.Play();
                return true;
            }
            catch (Exception ex) { Log.W("Waarschuwingsgeluid afspelen mislukt: " + ex.Message); return false; }
        }

        public static void Stop()
        {
            if (Cfg.Stil)
            { if (stilPlaying) { stilPlaying = false; Log.W("[stil] ALARMGELUID STOP"); } return; }
            // Stop is guarded by init because alarm is null until Init has run.
            try { if (init) alarm.Stop(); } catch { }
        }
    }

    // Wat er te horen is: Windows-hoofdvolume en het eigen volume van de app
    class AudioStatus
    {
        public bool DeviceOk = false;
        public bool MasterMuted = false;
        public int MasterPct = 0;
        public bool SessionFound = false;
        public bool SessionActive = false;
        public int SessionPct = 0;
        public bool SessionMuted = false;
        public string Note = "";   // toelichting op een ontbrekend uitleesresultaat, voor het logboek

        /// <summary>
        /// The alarm counts as audible only with master at 15% or more and not muted, and with any
        /// found session unmuted at 50% or more. For example, master 40% with session 30% gives
        /// false, and master 15% with no session gives true.
        /// </summary>
        public bool Audible
        {
            get
            {
                // Zonder sessie bepaalt alleen het hoofdvolume.
                return DeviceOk && !MasterMuted && MasterPct >= 15
                    && (!SessionFound || (!SessionMuted && SessionPct >= 50));
            }
        }

        public override string ToString()
        {
            if (!DeviceOk) return "geen geluidsapparaat" + (Note.Length > 0 ? " (" + Note + ")" : "");
            // For example: "Windows-volume 40%; programma 30% actief".
            return "Windows-volume " + MasterPct + "%" + (MasterMuted ? " GEDEMPT" : "")
                 + "; programma " + (SessionFound
                     ? (SessionPct + "%" + (SessionMuted ? " GEDEMPT" : "") + (SessionActive ? " actief" : " nog niet actief"))
                     : "geen sessie")
                 + (Note.Length > 0 ? "; " + Note : "");
        }

        // Melding voor de gebruiker waarom het alarm niet te horen is; leeg als alles goed staat.
        public string UserText()
        {
            // The checks run in order and the first one that fails decides the message, so a muted
            // master hides any session problem.
            if (!DeviceOk) return "Geen geluidsapparaat gevonden: je hoort dit alarm niet.";
            if (MasterMuted) return "Het geluid van Windows staat UIT. Zet het geluid aan om het alarm te horen.";
            if (MasterPct < 15) return "Het geluid van Windows staat zacht. Zet het volume hoger.";
            if (SessionFound && (SessionMuted || SessionPct < 50)) return "Het volume van Jalsator staat laag in Windows. Zet het hoger.";
            return "";
        }
    }
}
