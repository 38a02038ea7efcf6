namespace NorvaLor.Online.Party
{
    /// <summary>One listed party: its join code, its riders and its free seats.</summary>
    public struct LobbyListing
    {
        public string Join;
        public int Free;
        public int Riders;
    }
}
