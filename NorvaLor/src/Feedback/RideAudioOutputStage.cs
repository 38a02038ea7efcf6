using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// What OnAudioFilterRead does with the engine's output before the
    /// driver takes it: the device-mute decision, the sound switch's
    /// per-frame gain ramp, and the driver-digital peak + rms the console
    /// reports. Extracted from RideAudioOutput so the MonoBehaviour stays
    /// the Unity seam; this type owns the switch and metering state.
    /// </summary>
    public sealed class RideAudioOutputStage
    {
        /// <summary>
        /// At 48000 Hz, 10 ms is 480 frames, so the gain moves by 1/480 per frame.
        /// </summary>
        public const float SwitchFadeMs = 10f;   // one direction: a hard cut would click

        /// <summary>True (an automatic run) renders silence into the driver; the metering still runs on what the driver gets.</summary>
        public bool Muted;

        /// <summary>The gain the next buffer multiplies by, ramping toward the switch's target over SwitchFadeMs.</summary>
        public float SwitchGain { get; private set; } = 1f;
        public int SampleRate = 48000;

        float peak;
        double sumSq;
        long count, nonZero;

        public void SetSwitchNow(bool on) => SwitchGain = on ? 1f : 0f;

        /// <summary>Driver-digital peak the driver was actually given, across Process calls.</summary>
        public float Peak => peak;

        /// <summary>RMS of the same samples.</summary>
        public double Rms => count > 0 ? Math.Sqrt(sumSq / count) : 0;
        public long NonZero => nonZero;
        /// <summary>Driver-digital samples the metering has measured.</summary>
        public long Samples => count;

        /// <summary>The callback's whole side effect on its own terms: mute, the switch gain, metering. Audio-thread; data channel-interleaved.</summary>
        public void Process(float[] data, int channels, bool soundOn)
        {
            if (data == null || channels < 1) return;
            // A mute clears the buffer without moving SwitchGain, so unmuting resumes at the gain
            // it had.
            if (Muted)
                Array.Clear(data, 0, data.Length);
            else
            {
                float target = soundOn ? 1f : 0f, g = SwitchGain;
                if (g != target)
                {
                    // The Max keeps the step at most 1 when a low rate gives fewer than one frame
                    // per fade.
                    float step = 1f / Math.Max(1f, SwitchFadeMs * 0.001f * SampleRate);
                    // Samples past the last whole frame, when the length is not a multiple of
                    // channels, are not scaled.
                    int frames = data.Length / channels;
                    for (int f = 0, i = 0; f < frames; f++)
                    {
                        // The gain steps once per frame and is clamped at the target, so every
                        // channel of a frame gets the same gain.
                        g = target > g ? Math.Min(target, g + step) : Math.Max(target, g - step);
                        for (int c = 0; c < channels; c++) data[i++] *= g;
                    }
                    SwitchGain = g;
                }
                else if (g == 0f)
                    Array.Clear(data, 0, data.Length);
            }
            // Metered after mute and ramp, so these figures are what the driver receives. Peak and
            // the totals are never reset.
            float pk = peak;
            double sq = 0;
            long nz = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float a = data[i] < 0 ? -data[i] : data[i];
                if (a > pk) pk = a;
                if (data[i] != 0) nz++;
                sq += data[i] * data[i];
            }
            peak = pk;
            sumSq += sq;
            nonZero += nz;
            count += data.Length;
        }
    }

    /// <summary>
    /// The focus-loss fade: unity while the app window is focused, ramping
    /// to zero over FadeMs when focus is lost and back up when it returns,
    /// so the change is not a sample-level drop.
    /// </summary>
    public sealed class RideAudioFocusFade
    {
        public const float FadeMs = 150f;    // one direction

        /// <summary>The gain the next buffer multiplies by, ramping toward unity (focused) or zero over FadeMs.</summary>
        public float Gain { get; private set; } = 1f;
        public int SampleRate = 48000;

        /// <summary>Audio-thread; data channel-interleaved. Clears the buffer while the gain is settled at zero.</summary>
        public void Process(float[] data, int channels, bool focused)
        {
            if (data == null || channels < 1) return;
            float target = focused ? 1f : 0f, g = Gain;
            // When the gain has settled at 1, the buffer is returned unchanged.
            if (g == target)
            {
                if (g == 0f) Array.Clear(data, 0, data.Length);
                return;
            }
            // At 48000 Hz, 150 ms is 7200 frames, a step of about 0.000139 per frame.
            float step = 1f / Math.Max(1f, FadeMs * 0.001f * SampleRate);
            int frames = data.Length / channels;
            for (int f = 0, i = 0; f < frames; f++)
            {
                g = target > g ? Math.Min(target, g + step) : Math.Max(target, g - step);
                for (int c = 0; c < channels; c++) data[i++] *= g;
            }
            Gain = g;
        }
    }
}
