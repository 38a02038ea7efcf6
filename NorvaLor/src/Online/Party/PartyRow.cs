namespace NorvaLor.Online.Party
{
    /// <summary>One rider on the party screen (PartyRows.Of); the front screen reads the same fields into FrontPartyState.Rider.</summary>
    public struct PartyRow
    {
        public string Name;
        /// <summary>The rider's keeper id, or empty.</summary>
        public string PlayerId;
        public bool Ready;
        public bool Leader;
        public bool Me;
        public bool Talking;
        public byte Place;
    }
}
