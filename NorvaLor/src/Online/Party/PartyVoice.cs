using System;

namespace NorvaLor.Online.Party
{
    /// <summary>Who is talking in the party, for the talk light. Null outside
    /// a voice chat; an unset or failing source means nobody is talking.</summary>
    public static class PartyVoice
    {
        public static Func<byte, bool> Talking;

        public static bool IsTalking(byte place)
        {
            // Read once so the null check and the call use the same delegate; a throwing source
            // counts as nobody talking.
            var fn = Talking;
            if (fn == null) return false;
            try { return fn(place); }
            catch (Exception) { return false; }
        }
    }
}
