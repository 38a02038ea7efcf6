namespace NorvaLor.Rig
{
    /// <summary>
    /// Where the board touches. Cast by value from RideContactState, so the first five follow it;
    /// BlockNose and BlockTail are the rig's own butter contacts.
    /// </summary>
    public enum ContactState
    {
        Base,
        Airborne,
        Rail,
        NoseOnly,
        TailOnly,
        BlockNose,
        BlockTail,
    }
}
