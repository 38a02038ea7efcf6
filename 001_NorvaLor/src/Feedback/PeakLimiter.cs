using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Stereo lookahead peak limiter: both channels share one gain, the peak is read on the
    /// samples and at a point between each sample and the one before it (midpoint 0.5 = halfway),
    /// the gain ramps down over the lookahead so it is in place when the peak leaves the delay,
    /// holds while the peak passes, then recovers with the release time constant. No allocation
    /// after construction.
    /// </summary>
    public sealed class PeakLimiter
    {
        /// <summary>The lookahead, and the delay the limiter adds.</summary>
        public const float LookaheadMs = 5f;

        readonly float ceiling;
        readonly float release;
        readonly float midpoint;
        readonly float[] ringL, ringR;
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
        }

        public void Process(ref float l, ref float r)
        {
            float ml = prevL + midpoint * (l - prevL), mr = prevR + midpoint * (r - prevR);
            prevL = l; prevR = r;
            float m = Math.Max(Math.Max(Math.Abs(l), Math.Abs(r)), Math.Max(Math.Abs(ml), Math.Abs(mr)));
            float need = m > ceiling ? ceiling / m : 1f;
            if (need < target) { target = need; holdLeft = Latency; step = (env - target) / Latency; }
            else if (holdLeft > 0) holdLeft--;
            else { if (need < env) step = (env - need) / Latency; target = need; }
            if (env > target) env = Math.Max(target, env - step);
            else env += (target - env) * release;

            float dl = ringL[at], dr = ringR[at];
            ringL[at] = l; ringR[at] = r;
            if (++at == Latency) at = 0;
            l = dl * env;
            r = dr * env;
        }

        public void Reset()
        {
            Array.Clear(ringL, 0, ringL.Length);
            Array.Clear(ringR, 0, ringR.Length);
            at = 0; prevL = prevR = 0f;
            env = target = 1f; step = 0f; holdLeft = 0;
        }
    }
}
