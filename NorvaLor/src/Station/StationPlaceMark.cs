using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>A marked place on the platform, for the checks' map: its id, centre and size in
    /// world metres, and whether something stands in it.</summary>
    [System.Serializable]
    public struct StationPlaceMark
    {
        public string id;
        public Vector3 centre, size;
        public bool filled;
    }
}
