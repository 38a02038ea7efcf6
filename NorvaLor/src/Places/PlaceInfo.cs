using UnityEngine;

namespace NorvaLor.Places
{
    /// <summary>
    /// Per-place settings: text, spawn, finish, clip, par time, names to hide, lane table.
    /// </summary>
    public sealed class PlaceInfo : MonoBehaviour
    {
        public string id;
        public string title;
        public string line;
        public Transform spawn;
        public float finishZ;
        public float farClip;
        public float parSeconds = 40f;
        public string[] hide = new string[0];
        public float[] laneZ = new float[0];
        public float[] laneX = new float[0];

        /// <summary>
        /// Returns false without laneX; otherwise the last laneX whose laneZ ≤ z, else laneX[0]:
        /// laneZ {0,50}, laneX {1,3} give 3 at z=60.
        /// </summary>
        public bool LaneAt(float z, out float x)
        {
            x = 0;
            if (laneX == null || laneX.Length == 0) return false;
            x = laneX[0];
            for (var i = 0; i < laneZ.Length && i < laneX.Length; i++)
                if (z >= laneZ[i]) x = laneX[i];
            return true;
        }
    }
}
