using System;
using System.Runtime.InteropServices;

namespace ObraNor
{
    // Houdt de pc uit de slaapstand zolang de app draait (instelling) en het scherm aan zolang de
    // bel klinkt. De stand geldt per thread: alleen vanaf de UI-thread aanroepen.
    class Awake
    {
        const uint ES_CONTINUOUS = 0x80000000;
        const uint ES_SYSTEM_REQUIRED = 0x00000001;
        const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

        bool keep, display;

        public void Enable() { if (keep) return; keep = true; Apply("Slaapstand voorkomen: aan."); }
        public void Disable() { if (!keep) return; keep = false; Apply("Slaapstand voorkomen: uit."); }

        public void HoldDisplay(bool on)
        {
            if (display == on) return;
            display = on;
            Apply(on ? "Scherm blijft aan zolang de bel klinkt." : "Scherm mag weer uit.");
        }

        // Na het wakker worden dezelfde stand opnieuw doorgeven.
        public void Reassert() { Apply(null); }

        void Apply(string msg)
        {
            try
            {
                uint f = ES_CONTINUOUS;
                if (keep || display) f |= ES_SYSTEM_REQUIRED;
                if (display) f |= ES_DISPLAY_REQUIRED;
                if (SetThreadExecutionState(f) == 0) Log.W("Slaapstand instellen mislukt.");
                else if (msg != null) Log.W(msg);
            }
            catch (Exception ex) { Log.W("Slaapstand instellen mislukt: " + ex.GetType().Name); }
        }
    }
}
