using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor
{
    /// <summary>In a batch run every native input device is disabled: those present at startup,
    /// and any that is later added, reconnected or enabled.</summary>
    public static class BatchInputGuard
    {
        /// <summary>
        /// Counts devices disabled by Silence since the last load. Stays 0 outside a batch run.
        /// </summary>
        public static int Silenced { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Init()
        {
            // Reset before the batch check, so a normal run always reports 0.
            Silenced = 0;
            if (!Application.isBatchMode) return;
            // the devices already built are taken off as well and only the late ones need the hook
            foreach (var d in InputSystem.devices) Silence(d);
            // Hooked only after the startup loop. A later Added or Enabled event then catches
            // devices the loop never saw.
            InputSystem.onDeviceChange += OnChange;
            Debug.Log("[Input] batch run: the Mac's own input devices are not heard (" + Silenced + " silenced at the start)");
        }

        static void OnChange(InputDevice d, InputDeviceChange change)
        {
            if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected
                || change == InputDeviceChange.Enabled) Silence(d);
        }

        static void Silence(InputDevice d)
        {
            // A device already disabled is skipped. If Added and Enabled both arrive for one
            // device, it is disabled and counted once.
            if (d == null || !d.native || !d.enabled) return;
            InputSystem.DisableDevice(d);
            ++Silenced;
        }
    }
}
