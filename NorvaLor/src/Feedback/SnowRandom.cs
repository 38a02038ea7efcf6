namespace NorvaLor.Feedback
{
    /// <summary>The snow models' seeded random numbers: a xorshift32 held in the model, so a replay throws the same snow.</summary>
    public struct SnowRandom
    {
        uint s;

        public SnowRandom(int seed)
        {
            s = seed == 0 ? 0x9E3779B9u : (uint)seed;
        }

        /// <summary>0..1, never 1.</summary>
        public float Value()
        {
            s ^= s << 13;
            s ^= s >> 17;
            s ^= s << 5;
            return (s >> 8) * (1f / (1u << 24));
        }

        public float Range(float a, float b) => a + (b - a) * Value();

        /// <summary>-1 or +1.</summary>
        public float Sign() => Value() < 0.5f ? -1f : 1f;
    }
}
