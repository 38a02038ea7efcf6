using System;

namespace NorvaLor.Feedback
{
    /// <summary>Decibel and finiteness helpers shared by the sound model, the engine and the meters.</summary>
    public static class AudioMath
    {
        /// <summary>Linear gain of a dB value: 0 dB is 1, -6 dB about 0.5.</summary>
        public static float DbToGain(float db) => (float)Math.Pow(10.0, db / 20.0);

        /// <summary>dB of a linear gain, floored at -200 dB so silence stays finite.</summary>
        public static float GainToDb(float gain) => gain > 1e-10f ? 20f * (float)Math.Log10(gain) : -200f;

        /// <summary>x, or the fallback when x is NaN or infinite.</summary>
        public static float Finite(float x, float fallback) => float.IsNaN(x) || float.IsInfinity(x) ? fallback : x;
    }
}
