/*
 * Makes round ids from a fresh random GUID, reading its sixteen bytes as two 64-bit halves, and
 * draws again while the id reports IsNone.
 */
using System;
using NorvaLor.Online.Match;

namespace NorvaLor.Online
{
    /// <summary>A random 128 bits per round.</summary>
    public sealed class GuidRoundIds : IRoundIdSource
    {
        public RoundId NextRoundId()
        {
            for (;;)
            {
                byte[] g = Guid.NewGuid().ToByteArray();
                var id = new RoundId(BitConverter.ToUInt64(g, 0), BitConverter.ToUInt64(g, 8));
                if (!id.IsNone) return id;
            }
        }
    }
}
