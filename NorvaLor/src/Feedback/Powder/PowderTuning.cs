using System;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// The drag, settle, wind, grow and maxParticles fields are read when the cloud builds its
    /// system; changing them later leaves the system as built.
    /// </summary>
    [Serializable]
    public sealed class PowderTuning
    {
        // how much is thrown by each event
        public float carveRate = 5f;          // at the threshold: a careful carve is a fine sprinkle...
        public float carveEdge = 12f;         // ...the threshold; ramp to a throw at this much more
        public float carveMaxRate = 160f;
        public float carveSize = 0.27f, carveLife = 2.8f, carveAlpha = 0.5f;
        public float slideRate = 28f;         // sustained slide
        public float brakeRate = 110f;        // riding the brakes
        public float slideMaxRate = 230f;
        public float slideSize = 0.36f, slideLife = 3.2f, slideAlpha = 0.36f;
        public float landCount = 30f;         // a fixed count per landing...
        public float landPerSpeed = 9f;       // ...plus a little per unit of impact speed
        public float landMax = 130f;
        public float landSize = 0.4f, landLife = 3.4f, landAlpha = 0.42f;
        public float butterRate = 70f;        // spin on the snow
        public float butterSize = 0.22f, butterLife = 2.4f, butterAlpha = 0.5f;

        public float drag = 2.8f;             // settling: 1/s — velocity halves in ~0.25s
        /// <summary>
        /// In m/s² at the project's default gravity; PowderCloud divides it by 9.81 to get a
        /// gravity modifier.
        /// </summary>
        public float settle = 0.35f;          // net downward accel
        public float windX = 0.55f;           // a drift, not a jet
        public float windY = 0.04f;
        public float windZ = 0.25f;
        public float wake = 0.42f;            // a sprinkle rides at this fraction of the body’s velocity
        public float grow = 2.7f;             // size multiplier over a lifetime
        public float vary = 0.5f;             // random throw/size spread
        public float minSpeed = 2.5f;         // below this the rider is standing

        // the haze: extra, larger and fainter puffs alongside the thrown ones
        public float hazeShare = 0.16f;       // haze per thrown particle
        public float hazeSize = 2.6f;         // its size, as a multiple of the thrown particle's
        public float hazeAlpha = 0.28f;
        public float hazeLife = 1.35f;
        public float lift = 0.6f;             // haze rides this much higher
        /// <summary>
        /// At or below zero the cloud stops emitting; from 1 to 15 the system still holds 16.
        /// </summary>
        public int maxParticles = 1800;
    }
}
