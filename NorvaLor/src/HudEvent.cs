namespace NorvaLor
{
    /// <summary>One entry of StreetHudModel's event log, stamped with its run and time.</summary>
    public struct HudEvent
    {
        public HudEventKind kind;
        public int runId;
        public float at;
        public int points;
        public string label;
    }
}
