namespace NorvaLor.Online
{
    /// <summary>What the watch camera shows for one tick (WatchCam.Step).</summary>
    public struct WatchCamOutput
    {
        public WatchSubject from;
        public WatchSubject to;
        /// <summary>Whose figure is on screen now.</summary>
        public WatchSubject shown;
        public bool crossing;
        public bool snappedHome;
        /// <summary>True while the camera is off my own rider.</summary>
        public bool driven;
        public string said;
        /// <summary>How far through the crossing, 0 to 1 (1 when settled).</summary>
        public float t;
        /// <summary>How black the dip is, 0 to 1.</summary>
        public float black;
    }
}
