namespace NorvaLor
{
    /// <summary>
    /// Stick repeat for menu navigation: one step at the press threshold,
    /// a repeat 0.4 after the first and every 0.14 while held, neutral
    /// below 0.35.
    /// </summary>
    public sealed class NavRepeat
    {
        public const float PressAt = 0.6f;
        public const float ReleaseAt = 0.35f;
        public const float FirstRepeat = 0.4f;
        public const float Repeat = 0.14f;

        int held;
        float nextAt;

        public int Step(float y, float now)
        {
            float l = y < 0 ? -y : y;
            // A y of exactly 0 maps to -1, but its size is below both thresholds, so it never
            // presses.
            int dir = y > 0 ? 1 : -1;
            if (held != 0)
            {
                if (l < ReleaseAt)
                {
                    held = 0;
                    return 0;
                }
                // A full push the other way re-presses at once, with a fresh 0.4 delay.
                if (dir != held && l >= PressAt)
                    return Press(dir, now);
                if (dir != held)
                {
                    // a flip that stays below the press threshold counts as neutral
                    held = 0;
                    return 0;
                }
                if (now >= nextAt)
                {
                    nextAt = now + Repeat;
                    // The step is opposite to the stick, so pushing y positive gives -1. A hold
                    // pressed at 0 steps again at 0.4, 0.54, 0.68 and so on.
                    return -held;
                }
                return 0;
            }
            // Written negated so that a NaN y also counts as neutral.
            if (!(l >= PressAt))
                return 0;
            return Press(dir, now);
        }

        int Press(int dir, float now)
        {
            held = dir;
            nextAt = now + FirstRepeat;
            return -dir;
        }

        public void Reset()
        {
            // Only held is cleared, so the next push is a fresh press and nextAt is rewritten
            // then.
            held = 0;
        }
    }
}
