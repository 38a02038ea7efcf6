/*
 * Produces the rail grind one sample at a time. White noise, roughened by a chatter grain, drives
 * four band-passes at the tuned resonances times the block's pitch, weighted 1, 0.8, 0.6 and 0.45.
 * Separate noise feeds a low band. Each part is normalized and mixed by an equal-power split.
 * Block must run before that block's Ticks to set the resonators.
 */
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The grind tone: four resonators scaled by the grind pitch, driven by chattering noise,
    /// mixed with a low band. Ticks on the audio thread.
    /// </summary>
    public sealed class RailVoice
    {
        AudioRng rng;
        Svf r1, r2, r3, r4;
        Svf low;
        Grain chatter;

        NoiseNorm nRes, nLow;
        float fs;
        float aRes, aLow;
        readonly RideAudioTuning t;

        public RailVoice(RideAudioTuning tuning, float sampleRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);
            chatter.Init(1.0f, 3.0f, 8.0f, 0.25f, fs);
            nRes.Init(0.4f, fs, 0.01f);
            nLow.Init(0.4f, fs, 0.01f);
            // The low band's centre is set only here, so later changes to railLowHz do not reach
            // this voice.
            low.Set(t.railLowHz, 1.4f, fs);
        }

        public void Block(float pitch)
        {
            r1.Set(t.railRes1Hz * pitch, t.railQ, fs);
            r2.Set(t.railRes2Hz * pitch, t.railQ, fs);
            r3.Set(t.railRes3Hz * pitch, t.railQ, fs);
            r4.Set(t.railRes4Hz * pitch, t.railQ, fs);
            // The share is clamped to 0..1, and the two gains square-sum to 1. A share of 0.25
            // gives about 0.866 for the resonators and 0.5 for the low band.
            float share = Mathf.Clamp01(t.railLowShare);
            aRes = Mathf.Sqrt(1f - share);
            aLow = Mathf.Sqrt(share);
            nRes.Update();
            nLow.Update();
            r1.Flush();
            r2.Flush();
            r3.Flush();
            r4.Flush();
            low.Flush();
            chatter.Flush();
        }

        /// <summary>One sample. Call on the audio thread only.</summary>
        public float Tick()
        {
            float grit = chatter.Step(ref rng, 400f / fs);
            float drive = rng.Noise() * (0.5f + grit);
            // The same drive sample feeds all four resonators in a single tick.
            float res = r1.BandPass(drive) + 0.8f * r2.BandPass(drive) + 0.6f * r3.BandPass(drive) + 0.45f * r4.BandPass(drive);
            float rumble = low.BandPass(rng.Noise() * (0.6f + 0.8f * grit));
            return aRes * nRes.Step(res) + aLow * nLow.Step(rumble);
        }
    }
}
