using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// One input seen from the snow: the point on the snow under the board (ground), the
    /// surface normal (n), the board's forward and right in the surface (f, r), the travel
    /// direction (t) and the speed along the surface, the velocity across and along the board
    /// (vr, vf), which end trails (endSign along f, back as a direction) and the two ray gaps
    /// the ground was found from.
    /// </summary>
    public struct SnowFrame
    {
        public Vector3 ground, n, f, r, t, back;
        public float speed, vr, vf, endSign;
        /// <summary>The lower of the nose and tail gaps, and how far apart they are (m; infinite when no ray found snow).</summary>
        public float gapLow, gapSpread;

        public static SnowFrame From(in RideFeedbackInput inp, bool useGap, float gapSpreadMax)
        {
            var s = new SnowFrame();
            s.n = inp.surfaceNormal.sqrMagnitude > 1e-6f ? inp.surfaceNormal.normalized : Vector3.up;
            Vector3 h = inp.heading - Vector3.Dot(inp.heading, s.n) * s.n;
            s.f = h.sqrMagnitude > 1e-8f ? h.normalized : Vector3.Cross(Vector3.right, s.n).normalized;
            s.r = Vector3.Cross(s.n, s.f);
            Vector3 v = inp.velocity - Vector3.Dot(inp.velocity, s.n) * s.n;
            s.speed = v.magnitude;
            s.t = s.speed > 1e-3f ? v / s.speed : s.f;
            s.vr = Vector3.Dot(inp.velocity, s.r);
            s.vf = Vector3.Dot(inp.velocity, s.f);
            // The trailing end: the tail when riding forward, the nose when riding switch.
            s.endSign = s.vf >= 0f ? -1f : 1f;
            s.back = s.f * s.endSign;

            float nose = inp.signals.gapNose, tail = inp.signals.gapTail;
            bool hn = !float.IsNaN(nose) && !float.IsInfinity(nose), ht = !float.IsNaN(tail) && !float.IsInfinity(tail);
            s.gapLow = hn && ht ? Mathf.Min(nose, tail) : hn ? nose : ht ? tail : float.PositiveInfinity;
            s.gapSpread = hn && ht ? Mathf.Abs(nose - tail) : 0f;
            Vector3 origin = inp.gapOriginValid ? inp.gapOrigin : inp.position;
            s.ground = inp.position;
            if (useGap && (hn || ht))
            {
                // A plane under the board: the mean gap; the end of a kicker or a step: the lower one.
                float gap = hn && ht && s.gapSpread <= gapSpreadMax ? 0.5f * (nose + tail) : s.gapLow;
                s.ground = origin - Vector3.up * gap;
            }
            return s;
        }

        /// <summary>The board floats over the snow (still 'grounded' for a moment after a lip), or half of it is over an edge.</summary>
        public bool Hovering(float hoverGap, float gapSpreadMax) => gapLow > hoverGap || gapSpread > gapSpreadMax;
    }
}
