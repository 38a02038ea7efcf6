namespace NorvaLor.Online.Match
{
    /// <summary>The two kinds of match; the wire and the LAN advert carry it as one byte (MatchModes.Valid).</summary>
    public enum MatchMode : byte
    {
        OneVsOne = 0,
        FreeForAll = 1,
        OneVOne = OneVsOne
    }
}
