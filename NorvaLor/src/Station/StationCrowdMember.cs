using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>One of the standing riders opposite: the body, the head that nods to the beat, how far
    /// back it stands (the nod grows with it) and how many beats its nod lags.</summary>
    [System.Serializable]
    public struct StationCrowdMember
    {
        public string name;
        public Transform body, head;
        public float depth, lag;
    }
}
