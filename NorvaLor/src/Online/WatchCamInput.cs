using NorvaLor.Online.Match;

namespace NorvaLor.Online
{
    /// <summary>What WatchCam.Step reads for one tick.</summary>
    public struct WatchCamInput
    {
        public FlowState state;
        public MyEnd mine;
        /// <summary>Nothing heard from him for a while.</summary>
        public bool quiet;
        public bool otherPresent;
        public bool otherDone;
        public bool copyShown;
    }
}
