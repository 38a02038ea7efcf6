using System.Globalization;

namespace NorvaLor.Contracts
{
    /// <summary>Fixed-width hex, because a digest is not an integer.</summary>
    public static class HexFormat
    {
        /// <summary>
        /// Always 16 lower-case digits with leading zeros: 255 gives "00000000000000ff".
        /// </summary>
        public static string Hex16(ulong v) => v.ToString("x16", CultureInfo.InvariantCulture);
    }
}
