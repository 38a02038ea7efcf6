using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Cheap allocation-free random helpers for audio paths: a xorshift32 held in the
    /// caller's struct.
    ///
    /// 'Next01' is the top 24 bits over 2^24: every value is exactly representable
    /// (0 .. 0.9999999). 'Noise()' is uniform on ±sqrt(3) for a unit-power noise source.
    /// </summary>
    public struct AudioRng
    {
        /// <summary>
        /// The state must never be 0: xorshift maps 0 to 0, so the generator would return only
        /// zeros. An AudioRng made without this constructor starts at 0.
        /// </summary>
        uint s;

        public AudioRng(uint seed)
        {
            // Any nonzero seed works; 0 alone is swapped for a fixed nonzero constant.
            s = seed == 0 ? 0x9E3779B9u : seed;
        }

        /// <summary>xorshift32: period 2^32-1.</summary>
        public uint NextUInt()
        {
            uint x = s;

            // This shift triple and its order give the full 2^32-1 period over nonzero states.
            // Other shifts can give short cycles.
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            s = x;

            return x;
        }

        /// <summary>0..1, exact 24-bit resolution.</summary>
        public float Next01() => (NextUInt() >> 8) * (1f / (1u << 24));

        public float NextSigned() => Next01() * 2f - 1f;

        /// <summary>
        /// Reaches a but never b, because Next01 stays below 1.
        /// </summary>
        public float Range(float a, float b) => a + (b - a) * Next01();

        /// <summary>0 .. n - 1 (0 when n is 1 or less).</summary>
        public int Range(int n)
        {
            // Next01 stays below 1, so for n = 3 the result is 0, 1 or 2.
            return n > 1 ? (int)(Next01() * n) : 0;
        }

        /// <summary>Uniform noise of unit power (±sqrt(3)).</summary>
        public float Noise() => NextSigned() * 1.7320508f;
    }

    /// <summary>
    /// Two-pole trapezoidal state-variable filter: one step per sample gives the low, band
    /// and high outputs.
    /// </summary>
    public struct Svf
    {
        float ic1;
        float ic2;
        float a1;
        float a2;
        float a3;
        float k;

        float lp;
        float bp;
        float hpIn;

        /// <summary>
        /// The cutoff is clamped to 5 Hz .. 0.45*fs and Q to 0.3 .. 200.
        /// </summary>
        public void Set(float hz, float q, float fs)
        {
            // Keeping f below fs/2 keeps tan away from its pole. At 48 kHz the cutoff tops out at
            // 21.6 kHz, where g is about 6.3.
            float f = Mathf.Clamp(hz, 5f, 0.45f * fs);
            float g = Mathf.Tan(Mathf.PI * f / fs);

            // k is 1/Q. Q 0.707 gives k about 1.414, the Butterworth response.
            k = 1f / Mathf.Clamp(q, 0.3f, 200f);
            a1 = 1f / (1f + g * (g + k));
            a2 = g * a1;
            a3 = g * a2;
        }

        public void Step(float x)
        {
            // v0 and v1 must both come from the old ic1 and ic2, before either integrator is
            // updated below.
            float v3 = x - ic2;
            float v0 = a1 * ic1 + a2 * v3;
            float v1 = ic2 + a2 * ic1 + a3 * v3;

            ic1 = 2f * v0 - ic1;
            ic2 = 2f * v1 - ic2;

            lp = v1;
            bp = v0;
            hpIn = x;
        }

        public float Low => lp;
        public float Band => bp;

        /// <summary>k*bp: the bandpass scaled by 1/Q.</summary>
        public float BandNorm => k * bp;

        /// <summary>
        /// This is the SVF identity hp = x - k*bp - lp. If Set has never run, all coefficients are
        /// 0, Low and Band stay 0 and High passes x through.
        /// </summary>
        public float High => hpIn - k * bp - lp;

        public float LowPass(float x) { Step(x); return lp; }
        public float HighPass(float x) { Step(x); return hpIn - k * bp - lp; }
        public float BandPass(float x) { Step(x); return k * bp; }

        public void Flush()
        {
            // Snaps state decaying in silence to zero before it turns subnormal. Only the
            // integrators are touched; the outputs are left as they are.
            if (ic1 > -1e-20f && ic1 < 1e-20f) ic1 = 0f;
            if (ic2 > -1e-20f && ic2 < 1e-20f) ic2 = 0f;
        }

        /// <summary>
        /// The coefficients are kept, so Set need not run again after Clear.
        /// </summary>
        public void Clear() => ic1 = ic2 = lp = bp = hpIn = 0f;

        /// <summary>
        /// False once the filter's state has gone NaN or infinite.
        /// </summary>
        public bool Finite =>
            !float.IsNaN(ic1) && !float.IsNaN(ic2) && !float.IsInfinity(ic1) && !float.IsInfinity(ic2);
    }

    /// <summary>
    /// One-pole low-pass / smoother. The Hz corner is clamped to 0.01 Hz .. 0.45*fs.
    /// </summary>
    public struct OnePole
    {
        public float y;
        float a;

        public void SetHz(float hz, float fs)
        {
            // 10 Hz at 48 kHz gives a of about 0.0013. Before any Set call a is 0 and y never
            // moves.
            a = 1f - Mathf.Exp(-2f * Mathf.PI * Mathf.Clamp(hz, 0.01f, 0.45f * fs) / fs);
        }

        /// <summary>One-pole time-constant smoother.</summary>
        public void SetTau(float seconds, float fs)
        {
            // A time constant of 0 or less gives a = 1: the output jumps straight to the input. 10
            // ms at 48 kHz gives a of about 0.0021.
            a = seconds <= 0f ? 1f : 1f - Mathf.Exp(-1f / (seconds * fs));
        }

        public float Step(float x) { y += a * (x - y); return y; }

        /// <summary>Flushes a state this close to zero, of either sign, to zero.</summary>
        public void Flush()
        {
            if (y > -1e-20f && y < 1e-20f) y = 0f;
        }
    }

    /// <summary>
    /// Asymmetric smoother: separate rise and fall time constants (the cheap
    /// 'fast attack, slow release' that envelope followers reach for).
    /// </summary>
    public struct Smoother
    {
        public float value;
        float up;
        float down;

        public void Set(float riseSeconds, float fallSeconds, float fs)
        {
            up = riseSeconds <= 0f ? 1f : 1f - Mathf.Exp(-1f / (riseSeconds * fs));
            down = fallSeconds <= 0f ? 1f : 1f - Mathf.Exp(-1f / (fallSeconds * fs));
        }

        public float Step(float target)
        {
            float d = target - value;

            // The sign of the gap before the step picks rise or fall. Before Set, both rates are 0
            // and value only moves by the snap below.
            value += (d > 0f ? up : down) * d;
            // The exact target once within epsilon (a one-pole approach never reaches it).
            if (d > -1e-7f && d < 1e-7f) value = target;

            return value;
        }
    }

    /// <summary>Linear approach at a fixed per-sample rate, for 'drive, don't set'.</summary>
    public struct Ramp
    {
        public float value;

        /// <summary>
        /// perSample must be positive. At 0 value never moves, and the clamps stop a step from
        /// overshooting the target.
        /// </summary>
        public float Step(float target, float perSample)
        {
            if (value < target)
            {
                value += perSample;
                if (value > target) value = target;
            }
            else if (value > target)
            {
                value -= perSample;
                if (value < target) value = target;
            }

            return value;
        }
    }

    /// <summary>
    /// Slow random level in about -1..1: a new target at a random period, slewed through
    /// two one-pole integrators so it neither steps nor holds.
    /// </summary>
    public struct Drift
    {
        float target;
        float y1;
        float y2;
        float a;
        int left;
        int minSteps;
        int maxSteps;

        public void Init(float minPeriod, float maxPeriod, float stepRate, ref AudioRng rng)
        {
            // The floors keep maxSteps - minSteps at least 1. left then falls in minSteps ..
            // maxSteps-1; 2 s and 6 s at a step rate of 100 give 200..599 steps.
            minSteps = Mathf.Max(1, (int)(minPeriod * stepRate));
            maxSteps = Mathf.Max(minSteps + 1, (int)(maxPeriod * stepRate));

            // The slew's time constant follows the periods.
            float maxTau = 0.165f * (minPeriod + maxPeriod);

            // The floor of one step keeps a at or below 1 - e^-1, about 0.63.
            a = 1f - Mathf.Exp(-1f / (Mathf.Max(1f, maxTau * stepRate)));

            target = rng.NextSigned();
            // Both integrators start on the first target, so the output begins there instead of
            // sliding up from 0.
            y1 = y2 = target;
            left = minSteps + rng.Range(maxSteps - minSteps);
        }

        public float Step(ref AudioRng rng)
        {
            if (--left <= 0)
            {
                target = rng.NextSigned();
                left = minSteps + rng.Range(maxSteps - minSteps);
            }

            // Each integrator averages values in -1..1, so y2 never leaves that range.
            y1 += a * (target - y1);
            y2 += a * (y1 - y2);

            return y2;
        }

        public float Value => y2;
    }

    /// <summary>Three parallel grain slots (short, mid and long decay): on a random trial
    /// one slot's amplitude jumps by a random level, and each slot decays through a
    /// two-pole envelope (the difference of a decay and an attack exponential), normalized
    /// so its peak per unit level is 1.</summary>
    public struct Grain
    {
        float d0, d1, d2, a0, a1, a2, n0, n1, n2;
        float x0, y0, x1, y1, x2, y2;

        public void Init(float shortMs, float midMs, float longMs, float attackMs, float fs)
        {
            Slot(shortMs, attackMs, fs, out d0, out a0, out n0);
            Slot(midMs, attackMs, fs, out d1, out a1, out n1);
            Slot(longMs, attackMs, fs, out d2, out a2, out n2);
        }

        /// <summary>The envelope e^(-t/τd) - e^(-t/τa) peaks at t* = τd·τa/(τd - τa)·ln(τd/τa);
        /// the normalization is 1 over that peak.</summary>
        static void Slot(float decayMs, float attackMs, float fs, out float d, out float a, out float n)
        {
            // These floors keep aTau at most half of dTau. That keeps dTau - aTau and the log
            // below positive.
            float dTau = Mathf.Max(0.2f, decayMs) * 1e-3f;
            float aTau = Mathf.Max(0.05f, Mathf.Min(attackMs, decayMs * 0.5f)) * 1e-3f;

            d = Mathf.Exp(-1f / (dTau * fs));
            a = Mathf.Exp(-1f / (aTau * fs));

            // dTau 20 ms and aTau 2 ms put the peak at about 5.1 ms with height 0.70, so n is
            // about 1.43.
            float tStar = Mathf.Log(dTau / aTau) * dTau * aTau / (dTau - aTau);
            float hPeak = Mathf.Exp(-tStar / dTau) - Mathf.Exp(-tStar / aTau);
            n = hPeak > 1e-6f ? 1f / hPeak : 1f;
        }

        public float Step(ref AudioRng rng, float chance)
        {
            float r = rng.Next01();

            if (r < chance)
            {
                // Given r < chance, r / chance is uniform on 0..1, so one draw picks both the slot
                // and the level. With chance 0.01 and r 0.005, u is 1.5: slot 1 at level 0.675.
                float u = r / chance * 3f; // in [0,3): which slot, plus the slot's own randomization
                int i = (int)u;
                float level = 0.35f + 0.65f * (u - i);

                // x and y jump together, so the envelope starts at 0 and rises to its peak without
                // a click.
                if (i == 0) { x0 += level * n0; y0 += level * n0; }
                else if (i == 1) { x1 += level * n1; y1 += level * n1; }
                else { x2 += level * n2; y2 += level * n2; }
            }

            x0 *= d0; y0 *= a0;
            x1 *= d1; y1 *= a1;
            x2 *= d2; y2 *= a2;

            return (x0 - y0) + (x1 - y1) + (x2 - y2);
        }

        public void Flush()
        {
            // d is above a, so y has always decayed below x. Checking x alone is enough, and
            // levels are positive so x never goes negative.
            if (x0 < 1e-12f) x0 = y0 = 0f;
            if (x1 < 1e-12f) x1 = y1 = 0f;
            if (x2 < 1e-12f) x2 = y2 = 0f;
        }

        public void Clear() => x0 = y0 = x1 = y1 = x2 = y2 = 0f;
    }

    /// <summary>
    /// Running power estimate + inverse scale: the input scaled by 1/sqrt(power). The scale
    /// is refreshed by Update, once per block rather than per sample.
    /// </summary>
    public struct NoiseNorm
    {
        float power;
        float a;
        float inv;

        /// <summary>expectedPower seeds the running estimate (floored at 1e-8).</summary>
        public void Init(float seconds, float fs, float expectedPower)
        {
            // seconds must be above 0, or a becomes NaN or negative.
            a = 1f - Mathf.Exp(-1f / (seconds * fs));
            power = Mathf.Max(expectedPower, 1e-8f);
            inv = 1f / Mathf.Sqrt(power);
        }

        public float Step(float x)
        {
            power += a * (x * x - power);
            // This uses the scale from the last Update, so the gain lags the power estimate by up
            // to one block.
            return x * inv;
        }

        public void Update()
        {
            // Written as !(power > ...) so a NaN power is also reset: any comparison with NaN is
            // false.
            if (!(power > 1e-10f)) power = 1e-10f;

            inv = 1f / Mathf.Sqrt(power);
        }

        public float Power => power;
    }
}
