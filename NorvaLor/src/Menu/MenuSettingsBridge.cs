using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Menu
{
    // The shipping-side IMenuSettings: the one place the menu's Settings screen
    // reaches into the rest of the ride.
    //
    // HUD size and the simplified HUD mode go through HudSettingsHook. Sound,
    // music and volume live in SoundSettings and are mirrored into
    // RideAudioOutput.tuning when an enabled one exists.
    //
    // Volume 10 maps to masterDb 0, each step below it is 3 dB lower.
    public sealed class MenuSettingsBridge : IMenuSettings
    {
        public const float DbPerStep = 3f;
        public const float DbAtTen = 0f;

        // ----- HUD (HudSettingsHook) ----------------------------------
        public bool HasHud => HudSettingsHook.Present;

        public float HudSize
        {
            // With no HUD, reads give 120, the same as MenuSave's default, and writes are dropped.
            get => HasHud ? HudSettingsHook.GetSize() : 120f;
            set
            {
                if (HasHud)
                    HudSettingsHook.SetSize(value);
            }
        }

        public bool OldHud
        {
            get => HasHud && HudSettingsHook.GetOld();
            set
            {
                if (HasHud)
                    HudSettingsHook.SetOld(value);
            }
        }

        // ----- Sound + Volume (SoundSettings + RideAudioOutput.tuning) -
        private static RideAudioOutput Audio
        {
            get
            {
                var audio = RideAudioOutput.Instance;
                // This is null unless the instance exists, is enabled and has tuning, so callers
                // may touch tuning after one null check.
                return audio != null && audio.enabled && audio.tuning != null ? audio : null;
            }
        }

        public MenuSettingsBridge()
        {
            // Mirror RideAudioOutput's values into SoundSettings once on
            // construction, so the rows show what the mixer actually uses.
            var audio = Audio;
            if (audio != null)
            {
                // The mixer's values overwrite SoundSettings here. MusicOn is not mirrored.
                SoundSettings.On = audio.tuning.soundOn;
                SoundSettings.Volume = VolumeOf(audio.tuning.masterDb);
            }
        }

        /// <summary>
        /// This is always true because SoundSettings holds the values even with no live audio.
        /// </summary>
        public bool HasSound => true;

        public bool SoundOn
        {
            get => SoundSettings.On;
            set
            {
                SoundSettings.On = value;
                var audio = Audio;
                if (audio != null)
                    audio.tuning.soundOn = value;
            }
        }

        // The background tune's own switch (SoundSettings.MusicOn).
        public bool MusicOn
        {
            get => SoundSettings.MusicOn;
            // Unlike SoundOn, this is not pushed into the tuning.
            set => SoundSettings.MusicOn = value;
        }

        public int Volume
        {
            get => SoundSettings.Volume;
            set
            {
                // The stored value is clamped, and DbOf clamps too, so 14 gives 0 dB and -2 gives
                // -30 dB.
                SoundSettings.Volume = Mathf.Clamp(value, 0, 10);
                var audio = Audio;
                if (audio == null)
                    return;
                // Without an Engine, only the tuning changes.
                audio.tuning.masterDb = DbOf(value);
                // Push the live change straight into the live mixer.
                if (audio.Engine != null)
                    audio.Engine.SetMasterDb(audio.tuning.masterDb);
            }
        }

        // Bridge between volume steps and dB. Volume 10 sits at masterDb 0,
        // each step below it 3 dB lower.
        public static int VolumeOf(float db) => Mathf.Clamp(Mathf.RoundToInt((db - DbAtTen) / DbPerStep) + 10, 0, 10);
        /// <summary>
        /// For example, VolumeOf(-9) is -3 steps plus 10, which is 7, and DbOf(7) is -(10-7)*3 =
        /// -9. Decibels round to the nearest step and clamp to 0..10, so -40 dB reads as 0 and +4
        /// dB as 10.
        /// </summary>
        public static float DbOf(int volume) => -(10 - Mathf.Clamp(volume, 0, 10)) * DbPerStep;
    }
}
