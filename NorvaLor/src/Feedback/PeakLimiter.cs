using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Stereo lookahead peak limiter: both channels share one gain, the peak is read on the
    /// samples and at a point between each sample and the one before it (midpoint 0.5 = halfway),
    /// the gain ramps down over the lookahead so it is in place when the peak leaves the delay,
    /// holds while the peak passes, then recovers with the release time constant toward the lowest
    /// gain the samples still in the delay need. No allocation after construction.
    /// </summary>
    public sealed class PeakLimiter
    {
        /// <summary>The lookahead, and the delay the limiter adds.</summary>
        public const float LookaheadMs = 5f;

        readonly float ceiling;
        readonly float release;
        readonly float midpoint;
        readonly float[] ringL, ringR, ringNeed;
        int at;
        float prevL, prevR;
        float env = 1f, target = 1f, step;
        int holdLeft;

        public int Latency { get; }

        public PeakLimiter(float thresholdDb, float releaseMs, int rate, float midpoint)
        {
            ceiling = AudioMath.DbToGain(thresholdDb);
            release = 1f - (float)Math.Exp(-1.0 / (Math.Max(1f, releaseMs) * 0.001 * Math.Max(1, rate)));
            this.midpoint = midpoint;
            Latency = Math.Max(1, (int)Math.Round(LookaheadMs * 0.001 * rate));
            ringL = new float[Latency];
            ringR = new float[Latency];
            ringNeed = new float[Latency];
            Array.Fill(ringNeed, 1f);
        }

        public void Process(ref float l, ref float r)
        {
            float ml = prevL + midpoint * (l - prevL), mr = prevR + midpoint * (r - prevR);
            prevL = l; prevR = r;
            float m = Math.Max(Math.Max(Math.Abs(l), Math.Abs(r)), Math.Max(Math.Abs(ml), Math.Abs(mr)));
            float need = m > ceiling ? ceiling / m : 1f;
            float dl = ringL[at], dr = ringR[at];
            ringL[at] = l; ringR[at] = r; ringNeed[at] = need;
            if (++at == Latency) at = 0;
            // A later, deeper peak never slows the ramp an earlier one in the delay still needs.
            if (need < target) { target = need; holdLeft = Latency; step = Math.Max(step, (env - target) / Latency); }
            else if (holdLeft > 0) holdLeft--;
            else
            {
                // Past the hold: aim at the lowest need still in the delay, held until that sample leaves.
                target = 1f;
                for (int k = 0; k < Latency; k++)
                {
                    float n = ringNeed[(at + k) % Latency];
                    if (n <= target) { target = n; holdLeft = k + 1; }
                }
            }
            if (env > target) env = Math.Max(target, env - step);
            else { env += (target - env) * release; step = 0f; }
            l = dl * env;
            r = dr * env;
        }

        public void Reset()
        {
            Array.Clear(ringL, 0, ringL.Length);
            Array.Clear(ringR, 0, ringR.Length);
            Array.Fill(ringNeed, 1f);
            at = 0; prevL = prevR = 0f;
            env = target = 1f; step = 0f; holdLeft = 0;
        }
    }
}
