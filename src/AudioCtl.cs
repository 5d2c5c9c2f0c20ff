/*
 * Reads the default playback device's master volume and mute state and this process's own audio
 * session, and with raise set first unmutes both and lifts them to a floor. Ensure wraps Read so
 * that any Core Audio failure returns a fresh AudioStatus with only a Note naming the exception
 * type, which drops anything Read had already filled in.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace ObraNor
{
    // Leest (en zet zo nodig hoger) het Windows-volume en het eigen volume van de app, via Core Audio.
    static class AudioCtl
    {
        public static AudioStatus Ensure(bool raise)
        {
            var a = new AudioStatus();
            try { Read(a, raise); }
            catch (Exception ex) { a = new AudioStatus { Note = "Core Audio: " + ex.GetType().Name }; }
            return a;
        }

        // Losgetrokken in eigen aanroep: een ontbrekend Core Audio faalt dan binnen de try.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Read(AudioStatus a, bool raise)
        {
            using (var en = new MMDeviceEnumerator())
            using (var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                var vol = dev.AudioEndpointVolume;
                if (raise)
                {
                    if (vol.Mute) vol.Mute = false;
                    // The floor is 0.15, so a master level of 0.08 becomes 0.15 and is reported as
                    // 15. Higher levels are left alone.
                    if (vol.MasterVolumeLevelScalar < 0.15f) vol.MasterVolumeLevelScalar = 0.15f;
                }
                a.DeviceOk = true;
                // These values are read after any raise, so the status shows the levels as this
                // call left them.
                a.MasterMuted = vol.Mute;
                a.MasterPct = Pct(vol.MasterVolumeLevelScalar);
                int pid = Process.GetCurrentProcess().Id;
                var sessions = dev.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    var s = sessions[i];
                    // Only the first session owned by this process is used, because the break
                    // below ends the search. SessionFound stays false when no session matches.
                    if (s.GetProcessID != pid) continue;
                    var sv = s.SimpleAudioVolume;
                    if (raise)
                    {
                        if (sv.Mute) sv.Mute = false;
                        if (sv.Volume < 0.5f) sv.Volume = 0.5f;
                    }
                    a.SessionFound = true;
                    a.SessionActive = s.State == AudioSessionState.AudioSessionStateActive;
                    a.SessionPct = Pct(sv.Volume);
                    a.SessionMuted = sv.Mute;
                    break;
                }
            }
        }

        /// <summary>
        /// Math.Round rounds halves to even, so 0.125 gives 12, not 13.
        /// </summary>
        static int Pct(float scalar) { return (int)Math.Round(scalar * 100); }
    }
}
