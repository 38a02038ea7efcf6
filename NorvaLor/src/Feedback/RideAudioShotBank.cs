namespace NorvaLor.Feedback
{
    using UnityEngine;

    /// <summary>
    /// The synthesised bank of one-shots, built once when the run loads so the hot path never
    /// synthesises. Most shots hold a few variations drawn from the same recipe with fresh random
    /// values, so a repeated contact does not sound identical each time.
    /// </summary>
    public sealed class RideAudioShotBank
    {
        public const int ShotCount = 17;

        /// <summary>
        /// Indexed by shot, then variation, then sample; a shot's slot stays null until Set or
        /// SetRecorded fills it.
        /// </summary>
        readonly float[][][] buffers = new float[ShotCount][][];

        readonly int fs;

        AudioRng rng;

        public int SampleRate => fs;

        public RideAudioShotBank(int sampleRate, uint seed = 0x0051_A7E5u)
        {
            fs = sampleRate;
            rng = new AudioRng(seed);

            // Every shot draws from the one rng in this order, so moving or inserting a Set call
            // changes the random values of every shot built after it, even with the same seed.
            for (var v = 0; v < 3; v++) Set(RideAudioShot.Pop, v, 3, Pop(v));
            for (var v = 0; v < 3; v++) Set(RideAudioShot.Lip, v, 3, Lip());

            for (var v = 0; v < 4; v++) Set(RideAudioShot.LandLight, v, 4, Landing(0, v));
            for (var v = 0; v < 4; v++) Set(RideAudioShot.LandSolid, v, 4, Landing(1, v));
            for (var v = 0; v < 4; v++) Set(RideAudioShot.LandHeavy, v, 4, Landing(2, v));
            for (var v = 0; v < 3; v++) Set(RideAudioShot.LandScrape, v, 3, LandScrape());

            for (var v = 0; v < 3; v++) Set(RideAudioShot.Bail, v, 3, Bail());
            for (var v = 0; v < 3; v++) Set(RideAudioShot.RailOn, v, 3, RailOn());
            for (var v = 0; v < 3; v++) Set(RideAudioShot.RailOff, v, 3, RailOff());
            for (var v = 0; v < 3; v++) Set(RideAudioShot.Grab, v, 3, Grab());
            for (var v = 0; v < 3; v++) Set(RideAudioShot.Push, v, 3, Push());
            // Scored gets two variations, one per pitch.
            for (var v = 0; v < 2; v++) Set(RideAudioShot.Scored, v, 2, Notes(v == 0 ? 1760f : 1975f, 0f, 0f, 0.025f, 0.08f));
            Set(RideAudioShot.Banked, 0, 2, Notes(659.3f, 987.8f, 0f, 0.09f, 0.4f));
            Set(RideAudioShot.Banked, 1, 2, Notes(587.3f, 880f, 0f, 0.09f, 0.4f));
            Set(RideAudioShot.Lost, 0, 2, Low(110f));
            Set(RideAudioShot.Lost, 1, 2, Low(98f));
            Set(RideAudioShot.Finished, 0, 1, Notes(523.3f, 659.3f, 784f, 0.12f, 0.9f));
            for (var v = 0; v < 3; v++) Set(RideAudioShot.Bonk, v, 3, Knock(v));
        }

        /// <summary>The number of variations in a shot; 0 means the shot has no buffers.</summary>
        public int Variations(RideAudioShot s) =>
            (int)s >= ShotCount || buffers[(int)s] == null ? 0 : buffers[(int)s].Length;

        /// <summary>The samples for one variation of a shot.</summary>
        public float[] Get(RideAudioShot s, int variation) => buffers[(int)s][variation];

        /// <summary>
        /// Replaces a shot with recorded variations, resampling each one linearly from the source rate
        /// to the bank's and adding two trailing zero samples. A null or empty set keeps the
        /// synthesised shot.
        /// </summary>
        public void SetRecorded(RideAudioShot s, float[][] variations, int sourceRate)
        {
            // A null or empty set returns before anything changes, leaving the current buffers in
            // place.
            if (variations == null || variations.Length == 0) return;
            var shot = new float[variations.Length][];
            var step = (double)sourceRate / fs;
            for (var v = 0; v < variations.Length; v++)
            {
                var b = variations[v];
                // Output length covers the source span at the new rate: 44.1 kHz into 48 kHz gives
                // step 0.91875, and a 100-sample clip gives 99 / 0.91875 = 107.75, so 108 samples.
                var n = (int)((b.Length - 1) / step) + 1;
                var o = new float[n + 2];
                for (var i = 0; i < n; i++)
                {
                    var src = i * step;
                    var k = (int)src;
                    var f = (float)(src - k);
                    // Linear interpolation between neighbours; once k + 1 runs off the end the
                    // last source sample is held.
                    o[i] = k + 1 < b.Length ? b[k] + (b[k + 1] - b[k]) * f : b[b.Length - 1];
                }
                shot[v] = o;
            }
            // Recorded clips bypass Set, so they are neither tail-faded nor normalised and keep
            // their own level.
            buffers[(int)s] = shot;
        }

        // ───────────────────────────────────────────────────────────────── bank association

        void Set(RideAudioShot s, int v, int count, float[] b)
        {
            // The first call for a shot sizes its slot array from count and later counts are
            // ignored, so every index below that first count must be filled or Get returns null
            // for it.
            if (buffers[(int)s] == null) buffers[(int)s] = new float[count][];
            Normalise(b);
            buffers[(int)s][v] = b;
        }

        /// <summary>
        /// Two extra trailing samples; every synthesiser below stops at b.Length - 2, so they stay
        /// out of the shaped span.
        /// </summary>
        float[] New(float seconds) => new float[Mathf.CeilToInt(seconds * fs) + 2];

        /// <summary>
        /// The pop: a short low thump with two high noise snaps over it; the variation index shifts
        /// the pitch of the thump and the first snap.
        /// </summary>
        float[] Pop(int v)
        {
            var b = New(0.16f);
            // Variations 0, 1, 2 scale pitch by 0.92, 1.00 and 1.08.
            var scale = 1f + 0.08f * (v - 1);
            Thump(b, 0f, 90f * scale, 60f * scale, 0.03f, 0.028f, 1f, 2f, 0.15f);
            NoiseBurst(b, 0.001f, 0.04f, 0.4f, 0.007f, 2000f * scale, 5000f * scale, 3f);
            NoiseBurst(b, rng.Range(0.004f, 0.009f), 0.02f, 0.3f, 0.004f, 2500f, 6000f, 1.1f);
            return b;
        }

        /// <summary>The trick lip: a band of noise sweeping down from about 3 kHz.</summary>
        float[] Lip()
        {
            var b = New(0.14f);
            SweptNoise(b, 0f, 0.13f, rng.Range(2800f, 3400f), rng.Range(700f, 1000f), 1.3f,
                0.018f, 0.05f, 1f);
            return b;
        }

        /// <summary>
        /// A landing, per impulse size (0 light, 1 solid, 2 heavy): a thump gliding from a higher
        /// pitch down to a body knock, a short noise burst for the contact, and a bed of grains while
        /// it settles. A heavy landing adds a second, quieter thump and a few more grains.
        /// </summary>
        float[] Landing(int size, int v)
        {
            var b = New(size == 1 ? 0.42f : size == 0 ? 0.3f : 0.6f);
            // Variations 0-3 scale pitch by 0.91, 0.97, 1.03 and 1.09, each jittered by up to
            // 0.02.
            var scale = 1f + 0.06f * (v - 1.5f) + rng.Range(-0.02f, 0.02f);

            var knock = size == 1 ? 52f : size == 0 ? 58f : 46f;
            var knockTime = size == 1 ? 0.065f : size == 0 ? 0.045f : 0.09f;
            // Glide time grows with size: 0.045, 0.055 and 0.065 s.
            Thump(b, 0f, 110f * scale, knock * scale, 0.045f + 0.01f * size, knockTime, 1f, 3f, 0.18f);
            NoiseBurst(b, 0.0005f, 0.03f, 0.6f, 0.006f, 250f, 2600f, 0.35f + 0.1f * size);
            // The settle: a light landing is a sparser, shorter patter; a heavy one a thicker,
            // longer ring.
            var settleDecay = size == 1 ? 0.2f : size == 0 ? 0.13f : 0.3f;
            var settleTones = size == 1 ? 60 : size == 0 ? 28 : 110;
            Grains(b, 0.004f, settleDecay, settleTones, 0.003f, 0.016f, 500f, 4000f, 0.8f + 0.12f * size,
                settleDecay * 0.35f);
            if (size == 2)
            {
                Thump(b, rng.Range(0.07f, 0.1f), 85f * scale, 45f * scale, 0.04f, 0.05f, 0.35f, 4f, 0.1f);
                Grains(b, 0.12f, 0.2f, 25, 0.004f, 0.02f, 400f, 2500f, 0.18f, 0.08f);
            }
            return b;
        }

        /// <summary>A scraping landing: friction grains over a long, high band of noise.</summary>
        float[] LandScrape()
        {
            var b = New(0.4f);
            Grains(b, 0.01f, 0.32f, 140, 0.0015f, 0.008f, 2000f, 8000f, 0.5f, 0.15f);
            NoiseBurst(b, 0.005f, 0.35f, 25f, 0.1f, 2000f, 9000f, 0.4f);
            return b;
        }

        /// <summary>
        /// A bail: two or three randomly spaced thumps, each with its own noise burst and grains, the
        /// later ones quieter, then a long bed of grains and a chopped noise roll under the tumble.
        /// </summary>
        float[] Bail()
        {
            var b = New(1.2f);
            var hits = 2 + rng.Range(2);
            var at = 0f;
            for (var h = 0; h < hits; h++)
            {
                var gain = h == 0 ? 1f : rng.Range(0.55f, 0.85f);
                Thump(b, at, rng.Range(75f, 90f), rng.Range(42f, 50f), 0.04f, rng.Range(0.05f, 0.08f),
                    gain, 4f, 0.2f);
                NoiseBurst(b, at + 0.001f, 0.08f, 2f, 0.02f, 150f, 900f, 0.45f * gain);
                Grains(b, at + 0.003f, 0.12f, 25, 0.003f, 0.015f, 500f, 3500f, 0.3f * gain, 0.05f);
                // Hits are spaced 0.16-0.32 s apart, so even a third hit starts by 0.64 s, well
                // inside the 1.2 s buffer.
                at += rng.Range(0.16f, 0.32f);
            }
            Grains(b, 0.05f, 0.95f, 160, 0.004f, 0.025f, 300f, 3000f, 0.3f, 0.45f);
            Chopped(b, 0.05f, 0.8f, 900f, rng.Range(17f, 23f), 0.12f);
            return b;
        }

        /// <summary>A bonk against a wall: a firm high knock with two ringing partials, a click and a few grains.</summary>
        float[] Knock(int v)
        {
            var b = New(0.32f);
            // Variations 0, 1, 2 scale pitch by about 0.93, 1.00 and 1.07 before jitter.
            var scale = 1f + 0.07f * (v - 1) + rng.Range(-0.02f, 0.02f);
            Thump(b, 0f, 190f * scale, 125f * scale, 0.02f, 0.028f, 1f, 1.5f, 0.1f);
            Partial(b, 0f, 620f * scale, 0.04f, 0.42f);
            Partial(b, 0f, 1430f * scale, 0.025f, 0.28f);
            NoiseBurst(b, 0f, 0.012f, 0.3f, 0.003f, 1500f, 7000f, 0.5f);
            Grains(b, 0.006f, 0.15f, 30, 0.002f, 0.012f, 800f, 5000f, 0.35f, 0.05f);
            return b;
        }

        /// <summary>Touching a rail: a stack of ringing partials over a noise strike and a small thump.</summary>
        float[] RailOn()
        {
            var b = New(1.1f);
            var tune = rng.Range(0.97f, 1.03f);
            Partial(b, 0f, 520f * tune, 0.25f, 0.3f);
            Partial(b, 0f, 1100f * tune, 0.45f, 0.35f);
            Partial(b, 0f, 1730f * tune, 0.2f, 0.18f);
            Partial(b, 0f, 2700f * tune, 0.35f, 0.25f);
            Partial(b, 0f, 4300f * tune, 0.25f, 0.15f);
            Partial(b, 0f, 6900f * tune, 0.15f, 0.09f);
            NoiseBurst(b, 0f, 0.03f, 0.2f, 0.005f, 1000f, 9000f, 0.6f);
            // With second at 0 the thump is a pure sine.
            Thump(b, 0f, 190f, 150f, 0.02f, 0.035f, 0.5f, 1f, 0f);
            return b;
        }

        /// <summary>Lifting clear of a rail: only the high partials ring, over a short high click.</summary>
        float[] RailOff()
        {
            var b = New(0.8f);
            var tune = rng.Range(0.97f, 1.03f);
            Partial(b, 0f, 2700f * tune, 0.3f, 0.2f);
            Partial(b, 0f, 4300f * tune, 0.35f, 0.15f);
            Partial(b, 0f, 6900f * tune, 0.2f, 0.1f);
            Partial(b, 0f, 9200f * tune, 0.12f, 0.06f);
            NoiseBurst(b, 0f, 0.015f, 0.2f, 0.003f, 3000f, 10000f, 0.3f);
            return b;
        }

        /// <summary>A grab: a short low band of noise with a small thump.</summary>
        float[] Grab()
        {
            var b = New(0.06f);
            NoiseBurst(b, 0f, 0.045f, 1f, 0.009f, 150f, rng.Range(1300f, 1800f), 1f);
            Thump(b, 0f, rng.Range(190f, 230f), 150f, 0.01f, 0.012f, 0.5f, 1f, 0f);
            return b;
        }

        /// <summary>A push: a downward noise sweep with grains spread over it.</summary>
        float[] Push()
        {
            var b = New(0.26f);
            var length = rng.Range(0.18f, 0.22f);
            SweptNoise(b, 0f, length, rng.Range(1400f, 1800f), rng.Range(900f, 1200f), 0.8f,
                length * 0.4f, length * 0.3f, 0.45f);
            GrainsSwell(b, 0f, length, 80, 0.002f, 0.012f, 400f, 3000f, 0.55f);
            return b;
        }

        float[] Notes(float a, float b2, float c, float step, float len)
        {
            // Buffer is the tune length plus 50 ms; a frequency of zero skips that note.
            var d = New(len + 0.05f);
            // Decay follows the note length: Scored (0.08 s) gets 0.022 s, the longer tunes 0.09
            // s.
            var decay = len < 0.15f ? 0.022f : 0.09f;
            if (a > 0f) Tone(d, 0f, a, decay, 1f);
            // With no third note the second note closes the tune and rings 2.2 times longer.
            if (b2 > 0f) Tone(d, step, b2, c > 0f ? decay : decay * 2.2f, 0.9f);
            // Third note starts at twice step and rings 2.8 times longer; Finished's 0.252 s decay
            // is cut at the buffer end by the fade.
            if (c > 0f) Tone(d, 2f * step, c, decay * 2.8f, 0.9f);
            return d;
        }

        /// <summary>A low tone that sags slightly in pitch, with its second and third harmonics, decaying over half a second.</summary>
        float[] Low(float hz)
        {
            var n = New(0.5f);
            var phase = 0f;
            // d stops short of the two guard samples.
            for (int d = n.Length - 2, i = 0; i < d; i++)
            {
                var t = i / (float)fs;
                // Pitch sags 3% over the first 0.4 s and then holds: 110 Hz settles near 106.7 Hz.
                var f = hz * (1f - 0.03f * Mathf.Clamp01(t / 0.4f));
                // Phase is accumulated rather than computed as f * t, so the pitch glide stays
                // continuous.
                phase += 2f * Mathf.PI * f / fs;
                var env = Attack(t, 0.01f) * Mathf.Exp(-t / 0.15f);
                n[i] += env * (Mathf.Sin(phase) + 0.25f * Mathf.Sin(2f * phase) + 0.08f * Mathf.Sin(3f * phase));
            }
            return n;
        }

        /// <summary>
        /// Raised-cosine rise from 0 to 1; at half the attack time it is 0.5.
        /// </summary>
        static float Attack(float t, float seconds) =>
            t >= seconds ? 1f : 0.5f - 0.5f * Mathf.Cos(Mathf.PI * t / seconds);

        // ───────────────────────────────────────────────── the percussive atoms

        /// <summary>A strike: a sinusoid whose pitch glides f0 → f1, with a quick attack and exponential decay.</summary>
        void Thump(float[] b, float at, float f0, float f1, float glide, float decay, float amp,
            float attackMs, float second)
        {
            var start = (int)(at * fs);
            // The strike runs seven decay constants (e^-7 is about 0.0009 of the start) or to the
            // end of the usable span; a start past that end gives no samples.
            int n = Mathf.Min(b.Length - 2 - start, (int)(decay * 7f * fs));
            var p = 0f;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)fs;
                // At t equal to glide, pitch has covered 63% of the way from f0 to f1.
                var f = f1 + (f0 - f1) * Mathf.Exp(-t / glide);
                p += 2f * Mathf.PI * f / fs;
                var env = Attack(t, attackMs * 0.001f) * Mathf.Exp(-t / decay);
                b[start + i] += amp * env * (Mathf.Sin(p) + second * Mathf.Sin(2f * p));
            }
        }

        /// <summary>Noise through a fixed band (high-passed at lo, low-passed at hi), with a quick attack and exponential decay.</summary>
        void NoiseBurst(float[] b, float at, float len, float attackMs, float decay, float lo,
            float hi, float amp)
        {
            var start = (int)(at * fs);
            int n = Mathf.Min(b.Length - 2 - start, (int)(len * fs));
            // lp is tuned to lo and used for its high-pass output, hp to hi for its low-pass
            // output; together they pass lo to hi.
            Svf lp = default, hp = default;
            lp.Set(lo, 0.707f, fs);
            hp.Set(hi, 0.707f, fs);
            // Gain grows as the band narrows against Nyquist: 250-2600 Hz at 48 kHz is 0.098 of
            // it, so norm is about 5.1; the 0.002 floor caps norm near 36.
            var norm = 1.6f / Mathf.Sqrt(Mathf.Max(0.002f, (hi - lo) / (0.5f * fs)));
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)fs;
                var w = hp.LowPass(lp.HighPass(rng.Noise()));
                var env = Attack(t, attackMs * 0.001f) * Mathf.Exp(-t / decay) * Fade(i, n);
                b[start + i] += amp * norm * 0.25f * env * w;
            }
        }

        /// <summary>Noise through a band that glides f0 → f1 — the trick whoosh.</summary>
        void SweptNoise(float[] b, float at, float len, float f0, float f1, float q, float attack,
            float decay, float amp)
        {
            var start = (int)(at * fs);
            int n = Mathf.Min(b.Length - 2 - start, (int)(len * fs));
            Svf f = default;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)fs;
                // Retuned every 16 samples; the glide is exponential, so halfway through a 3000 to
                // 800 Hz sweep sits near 1549 Hz.
                if ((i & 15) == 0) f.Set(f0 * Mathf.Pow(f1 / f0, t / len), q, fs);
                // Holds at full level through the attack, then decays from the attack's end.
                var env = Attack(t, attack) * (t > attack ? Mathf.Exp(-(t - attack) / decay) : 1f) * Fade(i, n);
                b[start + i] += amp * env * f.BandPass(rng.Noise()) * 0.6f;
            }
        }

        /// <summary>
        /// Clinking grains whose onsets thin out exponentially with time constant thin, so the first
        /// grains come thickest; later grains are also quieter. Pitches are spread on a log scale
        /// between lo and hi.
        /// </summary>
        void Grains(float[] b, float at, float len, int count, float dMin, float dMax, float lo,
            float hi, float amp, float thin)
        {
            for (var g = 0; g < count; g++)
            {
                // Inverse of a truncated exponential, keeping onsets within len: with len 0.2 and
                // thin 0.07, half the grains start in the first 45 ms.
                var d = -thin * Mathf.Log(1f - rng.Next01() * (1f - Mathf.Exp(-len / thin)));
                // At the end of the span a grain is scaled by e^(-1/1.2), about 0.43.
                var size = amp * rng.Range(0.3f, 1f) * Mathf.Exp(-d / (len * 1.2f));
                Grain1(b, at + d, rng.Range(dMin, dMax),
                    lo * Mathf.Pow(hi / lo, rng.Next01()), rng.Range(1.5f, 3f), size);
            }
        }

        /// <summary>Grains gathered around the middle of the span, at random levels, pitches on a log scale between lo and hi.</summary>
        void GrainsSwell(float[] b, float at, float len, int count, float dMin, float dMax, float lo,
            float hi, float amp)
        {
            for (var g = 0; g < count; g++)
            {
                // The sum of two uniforms is triangular, so onsets peak at len / 2 and thin toward
                // both ends.
                var d = len * 0.5f * (rng.Next01() + rng.Next01());
                var size = amp * rng.Range(0.3f, 1f);
                Grain1(b, at + d, rng.Range(dMin, dMax),
                    lo * Mathf.Pow(hi / lo, rng.Next01()), rng.Range(1.2f, 2.5f), size);
            }
        }

        /// <summary>
        /// One grain: band-passed noise under a raised-cosine window, its gain normalised by the
        /// band's width so a narrow grain is not louder than a wide one.
        /// </summary>
        void Grain1(float[] b, float at, float dur, float hz, float q, float size)
        {
            var start = (int)(at * fs);
            // At least 8 samples; n is zero or less when the grain starts past the usable span,
            // and it is skipped.
            int n = Mathf.Min(b.Length - 2 - start, Mathf.Max(8, (int)(dur * fs)));
            if (n <= 0) return;
            Svf f = default;
            f.Set(hz, q, fs);
            // Bandwidth is hz / q, so a narrow grain gets more gain and does not drop out.
            var norm = 1.2f / Mathf.Sqrt(Mathf.Max(0.002f, hz / q / (0.5f * fs)));
            for (var i = 0; i < n; i++)
            {
                // Raised-cosine window over the grain, zero at its first sample.
                var env = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * i / n);
                b[start + i] += size * norm * 0.3f * env * f.BandPass(rng.Noise());
            }
        }

        /// <summary>A ringing sine partial at a random phase with exponential decay.</summary>
        void Partial(float[] b, float at, float hz, float decay, float amp)
        {
            var start = (int)(at * fs);
            int n = Mathf.Min(b.Length - 2 - start, (int)(decay * 7f * fs));
            // A random start phase makes stacked partials sum to a different waveform each
            // variation.
            var p0 = rng.Range(0f, 2f * Mathf.PI);
            var dp = 2f * Mathf.PI * hz / fs;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)fs;
                b[start + i] += amp * Attack(t, 0.001f) * Mathf.Exp(-t / decay) *
                                Mathf.Sin(p0 + dp * i) * Fade(i, n);
            }
        }

        /// <summary>Band-passed noise gated at rate, each gate at a random level, fading out linearly.</summary>
        void Chopped(float[] b, float at, float len, float hz, float rate, float amp)
        {
            var start = (int)(at * fs);
            int n = Mathf.Min(b.Length - 2 - start, (int)(len * fs));
            Svf f = default;
            f.Set(hz, 0.8f, fs);
            var ph = 0f;
            var level = 1f;
            for (var i = 0; i < n; i++)
            {
                // Each wrap of ph starts a new gate with a fresh level; the first gate plays at
                // full level.
                ph += rate / fs;
                if (ph >= 1f) { ph -= 1f; level = rng.Range(0.4f, 1f); }
                // Raising the half-sine to the fourth power narrows each gate into a short pulse,
                // rate pulses a second.
                var gate = Mathf.Sin(Mathf.PI * ph);
                var env = (1f - i / (float)n) * Attack(i / (float)fs, 0.02f);
                b[start + i] += amp * 3f * env * level * gate * gate * gate * gate * f.BandPass(rng.Noise());
            }
        }

        /// <summary>A note: a sine plus its 3rd harmonic at 0.11, with exponential decay and a faded end.</summary>
        void Tone(float[] b, float at, float hz, float decay, float amp)
        {
            var start = (int)(at * fs);
            int n = Mathf.Min(b.Length - 2 - start, (int)(decay * 7f * fs));
            var p = 2f * Mathf.PI * hz / fs;
            for (var i = 0; i < n; i++)
            {
                var t = i / (float)fs;
                var env = Attack(t, 0.005f) * Mathf.Exp(-t / decay) * Fade(i, n);
                b[start + i] += amp * env * (Mathf.Sin(p * i) + 0.11f * Mathf.Sin(3f * p * i));
            }
        }

        /// <summary>A 3 ms half-cosine taper over the end of a span so nothing cuts off abruptly.</summary>
        float Fade(int i, int n)
        {
            // At 48 kHz the taper is 144 samples; spans shorter than that are tapered over their
            // whole length.
            var taper = (int)(0.003f * fs);
            var tail = n - 1 - i;
            return tail < taper ? 0.5f - 0.5f * Mathf.Cos(Mathf.PI * tail / taper) : 1f;
        }

        /// <summary>
        /// Fades the end of a clip over up to 120 ms (at most a fifth of its length), scales it so its
        /// peak is exactly one, and zeroes the two trailing guard samples. A silent clip is left as is.
        /// </summary>
        void Normalise(float[] b)
        {
            var last = b.Length - 2;
            // A 0.06 s clip at 48 kHz has last 2880, so tail is 576 samples; a 1.2 s clip is
            // capped at 5760.
            var tail = Mathf.Min(last / 5, (int)(0.12f * fs));
            for (var i = 0; i < tail; i++)
                b[last - 1 - i] *= 0.5f - 0.5f * Mathf.Cos(Mathf.PI * i / tail);

            var peak = 0f;
            for (var i = 0; i < b.Length; i++)
            {
                var m = Mathf.Abs(b[i]);
                if (m > peak) peak = m;
            }
            // A silent clip is not scaled, so there is no division by a near-zero peak.
            if (peak <= 1e-9f) return;
            var gain = 1f / peak;
            for (var i = 0; i < b.Length; i++) b[i] *= gain;
            b[b.Length - 1] = b[b.Length - 2] = 0f;
        }
    }
}
