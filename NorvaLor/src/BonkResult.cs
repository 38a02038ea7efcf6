using UnityEngine;

namespace NorvaLor
{
    /// <summary>One bonk off an object: the run's bonk count, the object's id and kind, where, and in which air.</summary>
    public struct BonkResult
    {
        public int index;
        public int objectId;
        public string kind;
        public Vector3 point;
        public int segmentId;
    }
}
