using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The distant-street bed: brown noise low-passed at 120 Hz and high-passed at 40 Hz,
    /// with a slow breath on its level. Ticks on the audio thread.
    /// </summary>
    public sealed class StreetVoice
    {
        AudioRng rng;
        float brown;

        Svf lp;
        Svf hp;

        NoiseNorm nRumble;
        Drift breathe;

        float fs;

        float aRumble;

        public StreetVoice(float sampleRate, float blockRate, uint seed)
        {
            fs = sampleRate;
            rng = new AudioRng(seed);
            nRumble.Init(0.6f, fs, 0.01f);
            breathe.Init(1.5f, 4f, blockRate, ref rng);
            lp.Set(120f, 0.707f, fs);
            hp.Set(40f, 0.707f, fs);
        }

        public void Block()
        {
            // aRumble changes only once per block.
            aRumble = 0.8f * (1f + 0.15f * breathe.Step(ref rng));
            nRumble.Update();
            lp.Flush();
            hp.Flush();
            // Denormals in an idle recursive filter spin the core. Brown goes inaudibly
            // small within seconds of silence, but 0.997 x subnormal is not zero.
            if (brown > -1e-20f && brown < 1e-20f) brown = 0f;
        }

        /// <summary>One stereo frame onto <paramref name="l"/> and <paramref name="r"/>.</summary>
        public void Tick(out float l, out float r)
        {
            // Leaky integrator. The 0.997 pole puts the corner near fs × 0.003 / 2π, about 23 Hz
            // at 48 kHz, and the steady gain is 0.05 / 0.003, about 16.7.
            brown = 0.997f * brown + 0.05f * rng.Noise();
            float rumble = lp.LowPass(brown);

            rumble = hp.HighPass(rumble);

            // Mono: both channels carry the same sample.
            l = r = aRumble * nRumble.Step(rumble);
        }
    }
}
