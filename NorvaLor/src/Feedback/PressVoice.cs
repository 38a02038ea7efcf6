/*
 * Produces the tail-press voice one sample at a time. Pink noise runs through two 150 Hz
 * high-passes with Q 0.541 and 1.307, the Butterworth fourth-order pair, and through two tuned
 * low-passes. It is then shaped by a clump grain, normalized and scaled by a drifting level.
 * Creaks are added on top as trains of impulses through two slightly detuned band-passes under a
 * half-sine envelope. Block must run once per block before that block's Ticks: it sets the active
 * flag and the level and flushes every filter. The constructor measures the creak filters' impulse
 * peak.
 */
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The slow pressure under the tail: pink noise band-limited between 150 Hz and the tuned
    /// low-pass, with slow clumps, and creaks at random intervals. Ticks on the audio thread.
    /// </summary>
    public sealed class PressVoice
    {
        AudioRng rng;
        PinkNoise pink;
        Svf lp1, lp2;
        Svf hp1, hp2;
        Svf creakA, creakB;
        Grain clumps;
        NoiseNorm norm;
        bool active;
        Drift drift;

        float fs;
        float level;

        int creakWait;
        int creakLeft;
        int creakLen;
        int pulseLeft, pulsePeriod;
        float creakScale;
        float scaleAt600;

        readonly RideAudioTuning t;

        const float CreakQ = 8f;

        public PressVoice(RideAudioTuning tuning, float sampleRate, float blockRate, uint seed)
        {
            t = tuning;
            fs = sampleRate;
            rng = new AudioRng(seed);
            clumps.Init(10.0f, 25.0f, 60.0f, 3.0f, fs);
            norm.Init(0.4f, fs, 0.01f);
            drift.Init(0.2f, 0.7f, blockRate, ref rng);
            lp1.Set(t.pressLowpassHz, 0.707f, fs);
            lp2.Set(t.pressLowpassHz, 0.707f, fs);
            hp1.Set(150.0f, 0.541f, fs);
            hp2.Set(150.0f, 1.307f, fs);
            // The first creak wait is drawn between the tuned min and max in seconds, then
            // converted to samples.
            creakWait = (int)(rng.Range(t.pressCreakMin, t.pressCreakMax) * fs);

            // Measure an isolated creak's peak at 600 Hz; creaks at other centres scale from it.
            creakA.Set(600f, CreakQ, fs);
            creakB.Set(600f, CreakQ, fs);
            float peak = 0f;
            // Feeds a unit impulse through both band-passes for 50 ms of samples (2400 at 48 kHz)
            // and keeps the largest magnitude. The Clear calls then remove the ringing left by the
            // test.
            for (int i = 0; i < (int)(0.05f * fs); i++)
            {
                float x = creakB.BandPass(creakA.BandPass(i == 0 ? 1f : 0f));
                peak = Mathf.Max(peak, Mathf.Abs(x));
            }
            // The guard avoids dividing by a near-zero peak, falling back to a scale of 1.
            scaleAt600 = peak > 1e-9f ? 1f / peak : 1f;
            creakA.Clear();
            creakB.Clear();
        }

        public void Block(bool on)
        {
            active = on;
            // The level drifts around 1 by 0.1 times the drift step.
            level = 1.0f + 0.1f * drift.Step(ref rng);
            norm.Update();
            lp1.Flush();
            lp2.Flush();
            hp1.Flush();
            hp2.Flush();
            creakA.Flush();
            creakB.Flush();
            clumps.Flush();
        }

        /// <summary>One sample. Call on the audio thread only.</summary>
        public float Tick()
        {
            float x = pink.Step(rng.Noise());
            x = hp2.HighPass(hp1.HighPass(lp2.LowPass(lp1.LowPass(x))));
            float body = 0.85f + 0.4f * clumps.Step(ref rng, 20f / fs);
            float bed = norm.Step(x * body) * level;

            float creak = 0f;
            if (creakLeft > 0)
            {
                float imp = 0f;
                // Setting pulseLeft to 1 at creak start makes the first impulse fire on the next
                // tick. Later periods are jittered by up to ±15%.
                if (--pulseLeft <= 0)
                {
                    imp = creakScale * rng.Range(0.6f, 1.0f);
                    pulseLeft = (int)(pulsePeriod * rng.Range(0.85f, 1.15f));
                }
                creakLeft--;
                // The envelope is sin(π·left/len): it rises from 0 to 1 halfway through the creak
                // and falls back to 0. For example, len 10000 with left 5000 gives 1.
                float env = Mathf.Sin(Mathf.PI * creakLeft / creakLen);
                creak = t.pressCreakLevel * env * creakB.BandPass(creakA.BandPass(imp));
            }
            else if (--creakWait <= 0)
            {
                creakWait = (int)(rng.Range(t.pressCreakMin, t.pressCreakMax) * fs);
                // A creak lasts 0.15 to 0.35 s and carries 35 to 70 pulses per second.
                creakLeft = creakLen = (int)(rng.Range(0.15f, 0.35f) * fs);
                pulsePeriod = (int)(fs / rng.Range(35f, 70f));
                pulseLeft = 1;
                float freq = rng.Range(450f, 800f);
                creakA.Set(freq, 8f, fs);
                creakB.Set(freq * 1.04f, 8f, fs);
                // The scale falls with frequency: an 800 Hz creak gets 600/800 = 0.75 of the 600
                // Hz scale.
                creakScale = scaleAt600 * 600f / freq;
                // A creak must not start on a menu or after a fall.
                if (!active) creakLeft = 0;
            }
            return bed + creak;
        }
    }
}
