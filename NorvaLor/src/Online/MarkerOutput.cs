namespace NorvaLor.Online
{
    /// <summary>What the friend marker shows for one frame (FriendMarker.Step).</summary>
    public struct MarkerOutput
    {
        public bool visible;
        /// <summary>True on the frame the sign appears.</summary>
        public bool appeared;
        public MarkerArrow arrow;
        public string words;
        /// <summary>Why the sign went this frame, or empty.</summary>
        public string wentBecause;
        public int metres;
    }
}
