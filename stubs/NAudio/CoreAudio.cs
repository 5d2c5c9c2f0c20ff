// Stand-in for the Windows sound mixer as NAudio.Wasapi shows it, for builds that are not on
// Windows: only the members that Jalsator's AudioCtl calls. The mixer is a small text file named
// by MIXER_FILE, with lines key=value:
//   master=100             master level in percent
//   master-muted=no
//   session=yes            whether this program has an audio session
//   session-active=yes
//   session-level=100      the program's own level in percent
//   session-muted=no
// It is read at each call and each change is written back. Without the file there is no playback
// device, and GetDefaultAudioEndpoint fails as NAudio does then (COMException, element not found).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState { AudioSessionStateInactive = 0, AudioSessionStateActive = 1, AudioSessionStateExpired = 2 }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }
    public enum Role { Console, Multimedia, Communications }

    static class Mixer
    {
        static string FilePath { get { return Environment.GetEnvironmentVariable("MIXER_FILE"); } }

        public static bool Exists { get { return !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath); } }

        static Dictionary<string, string> Read()
        {
            var d = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int p = line.IndexOf('=');
                if (p > 0) d[line.Substring(0, p).Trim()] = line.Substring(p + 1).Trim();
            }
            return d;
        }

        static string Get(string key) { string v; return Read().TryGetValue(key, out v) ? v : ""; }

        static void Set(string key, string value)
        {
            var d = Read();
            d[key] = value;
            var lines = new List<string>();
            foreach (var kv in d) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(FilePath, lines.ToArray());
        }

        public static bool Flag(string key) { return Get(key) == "yes"; }
        public static void Flag(string key, bool on) { Set(key, on ? "yes" : "no"); }

        public static float Level(string key)
        {
            int pct;
            // A missing or non-numeric value reads as 0 and percents are clamped to 0..100. Levels
            // are stored as whole percents, so setting 0.333 reads back as 0.33, while the Windows
            // mixer keeps the finer value.
            return int.TryParse(Get(key), out pct) ? Math.Max(0, Math.Min(100, pct)) / 100f : 0f;
        }

        public static void Level(string key, float scalar)
        {
            if (scalar < 0 || scalar > 1) throw new ArgumentOutOfRangeException("value");
            Set(key, ((int)Math.Round(scalar * 100)).ToString(CultureInfo.InvariantCulture));
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow != DataFlow.Render || !Mixer.Exists)
                throw new COMException("Element not found. (Exception from HRESULT: 0x80070490)", unchecked((int)0x80070490));
            return new MMDevice();
        }

        /// <summary>
        /// Dispose releases nothing here, whereas NAudio's enumerator releases its COM object.
        /// </summary>
        public void Dispose() { }
    }

    public class MMDevice : IDisposable
    {
        public AudioEndpointVolume AudioEndpointVolume { get { return new AudioEndpointVolume(); } }
        public AudioSessionManager AudioSessionManager { get { return new AudioSessionManager(); } }
        public void Dispose() { }
    }

    public class AudioEndpointVolume
    {
        public bool Mute { get { return Mixer.Flag("master-muted"); } set { Mixer.Flag("master-muted", value); } }
        public float MasterVolumeLevelScalar { get { return Mixer.Level("master"); } set { Mixer.Level("master", value); } }
    }

    public class AudioSessionManager
    {
        public SessionCollection Sessions { get { return new SessionCollection(Mixer.Flag("session")); } }
    }

    public class SessionCollection
    {
        readonly bool own;
        internal SessionCollection(bool own) { this.own = own; }
        /// <summary>
        /// The stub holds at most one session, always this process's. The Windows session list
        /// holds the sessions of every program playing on the device.
        /// </summary>
        public int Count { get { return own ? 1 : 0; } }
        public AudioSessionControl this[int index]
        {
            get { if (!own || index != 0) throw new ArgumentOutOfRangeException("index"); return new AudioSessionControl(); }
        }
    }

    public class AudioSessionControl
    {
        public uint GetProcessID { get { return (uint)Process.GetCurrentProcess().Id; } }
        public AudioSessionState State
        {
            get { return Mixer.Flag("session-active") ? AudioSessionState.AudioSessionStateActive : AudioSessionState.AudioSessionStateInactive; }
        }
        public SimpleAudioVolume SimpleAudioVolume { get { return new SimpleAudioVolume(); } }
    }

    public class SimpleAudioVolume
    {
        public float Volume { get { return Mixer.Level("session-level"); } set { Mixer.Level("session-level", value); } }
        public bool Mute { get { return Mixer.Flag("session-muted"); } set { Mixer.Flag("session-muted", value); } }
    }
}
