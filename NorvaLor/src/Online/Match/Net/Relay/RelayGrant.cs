namespace NorvaLor.Online.Match.Net.Relay
{
    /// <summary>
    /// What an allocation hands its owner: the opaque data the allocation's
    /// players attach with, its region, the code the second player types, and
    /// the allocation's id.
    /// </summary>
    public sealed class RelayGrant
    {
        /// <summary>Passed through to the players' own services and never read here.</summary>
        public object ServerData;

        /// <summary>
        /// Strings default to empty rather than null, so a grant not yet filled can be read without
        /// null checks.
        /// </summary>
        public string Region = "";

        /// <summary>The code the second player types to join.</summary>
        public string JoinCode = "";

        public string AllocationId = "";
    }
}
