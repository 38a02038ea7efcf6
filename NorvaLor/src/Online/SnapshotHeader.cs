using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// The numbers a sender states about his snapshots: schema, bone count, the
    /// hash of the bone names and the tick, with who he is and what he wears.
    /// </summary>
    public sealed class SnapshotHeader
    {
        public int schema = 1;
        /// <summary>
        /// Defaults to this build's bone count, so a header made here states what this side sends.
        /// </summary>
        public int boneCount = RiderSnapshot.BoneCount;
        public uint namesHash = SnapshotCodec.SchemaNamesHash;
        public float tickSeconds = 0.02f;
        public string rider = "";
        public string wearing = "";
    }
}
