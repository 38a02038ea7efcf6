using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// <summary>Which loudness a distance on the hall gives the booth.
    /// Up to Near the level is left as it is; past it, every doubling of the
    /// distance takes PerDoubling decibels off, never lower than Floor.
    /// Nothing ever pushes it up.</summary>
    public static class BoothLevel
    {
        public const float Near = 1.5f;
        public const float PerDoubling = -6f;    // dB per doubling of the distance past Near.
        public const float Floor = -15f;         // 1 / 5.6.

        /// <summary>The cut, in decibels, to subtract from the listener's
        /// level at this distance.</summary>
        public static float OffsetDb(float metres)
        {
            // Written as !(>) so a NaN distance also gives 0 instead of reaching the log.
            if (!(metres > Near)) return 0f;
            // Worked numbers: 3 m gives -6 dB and 6 m gives -12 dB. The -15 floor is reached at
            // about 8.5 m (1.5 × 2^2.5).
            return Mathf.Max(Floor, PerDoubling * Mathf.Log(metres / Near, 2f));
        }
    }
}
