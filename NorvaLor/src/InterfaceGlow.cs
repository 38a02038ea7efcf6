/*
 * Keeps four ARGB glow colours and a clamped glow amount as process-wide static state, with
 * defaults that Reset restores and text forms for display.
 */
using System.Globalization;

namespace NorvaLor
{
    /// <summary>
    /// Glow colours for the interface as ARGB, plus a glow amount kept
    /// between 0 and 1.
    /// </summary>
    public static class InterfaceGlow
    {
        public const uint DefaultGlow1 = 0xFFFF2D95;
        public const uint DefaultGlow2 = 0xFFFF6A00;
        public const uint DefaultGlow3 = 0xFFFFE500;
        public const uint DefaultGlow4 = 0xFF19D3FF;
        public const float DefaultAmount = 0f;

        /// <summary>
        /// The colour fields are public and are written without checks, so any uint is kept as
        /// given, including one with a zero alpha byte.
        /// </summary>
        public static uint Glow1 = DefaultGlow1;
        public static uint Glow2 = DefaultGlow2;
        public static uint Glow3 = DefaultGlow3;
        public static uint Glow4 = DefaultGlow4;

        static float amount = DefaultAmount;

        // NaN reads as 0; anything outside 0..1 is clamped.
        public static float Amount
        {
            get => amount;
            set => amount = float.IsNaN(value) ? 0f : value < 0f ? 0f : value > 1f ? 1f : value;
        }

        /// <summary>
        /// Indices 0, 1 and 2 map to the first three colours, and every other value, negative or
        /// above 2, yields Glow4.
        /// </summary>
        public static uint Glow(int i)
        {
            switch (i)
            {
                case 0: return Glow1;
                case 1: return Glow2;
                case 2: return Glow3;
                default: return Glow4;
            }
        }

        /// <summary>
        /// Writes the backing field directly, so the amount returns to DefaultAmount without
        /// passing through the setter's clamp.
        /// </summary>
        public static void Reset()
        {
            Glow1 = DefaultGlow1;
            Glow2 = DefaultGlow2;
            Glow3 = DefaultGlow3;
            Glow4 = DefaultGlow4;
            amount = DefaultAmount;
        }

        // Uppercase hex without the alpha pair for opaque colours, with it otherwise.
        public static string Hex(uint argb) =>
            argb >> 24 == 0xFF
                ? (argb & 0xFFFFFFu).ToString("X6", CultureInfo.InvariantCulture)
                : argb.ToString("X8", CultureInfo.InvariantCulture);

        /// <summary>
        /// For example, an opaque 0xFF123456 prints as 123456, and an Amount of 0.5 prints as 0.5,
        /// with at most three decimals.
        /// </summary>
        public static string Describe() =>
            Hex(Glow1) + " " + Hex(Glow2) + " " + Hex(Glow3) + " " + Hex(Glow4)
            + " at " + Amount.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
