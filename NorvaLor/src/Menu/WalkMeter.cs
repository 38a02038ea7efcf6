using System.Globalization;
using NorvaLor.Station.Walk;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// Counts the walking camera's frames and the runs of frames in which the rider is hidden: out of
    /// the lens or behind a solid or a crowd rider. A cut starts the count of a run afresh.
    /// </summary>
    public sealed class WalkMeter
    {
        public int Frames { get; private set; }
        /// <summary>Hidden frames in a row, up to this one.</summary>
        public int HiddenRun { get; private set; }
        public int HiddenRunLongest { get; private set; }

        public void Reset()
        {
            Frames = 0;
            HiddenRun = 0;
            HiddenRunLongest = 0;
        }

        public void Frame(WalkScene scene, Vector3 eye, Quaternion rot, float vFov, float aspect, Vector3 ground,
            float yaw, bool cut, int changes, float lastChangeAt, string where)
        {
            Frames++;
            if (cut) HiddenRun = 0;
            Vector3 chest = ground + Vector3.up * WalkScene.ChestHeight;
            bool seen = InLens(eye, rot, vFov, aspect, chest)
                && (scene == null || scene.Sees(eye, chest, scene.all, scene.all.Length));
            if (seen) { HiddenRun = 0; return; }
            HiddenRun++;
            if (HiddenRun > HiddenRunLongest) HiddenRunLongest = HiddenRun;
            if (HiddenRun == 1)
                Debug.Log("[Walk] the rider hidden from the camera at " + where + " (heading "
                    + yaw.ToString("0", CultureInfo.InvariantCulture) + ", " + changes + " camera changes, the last at "
                    + lastChangeAt.ToString("0.0", CultureInfo.InvariantCulture) + " s)");
        }

        static bool InLens(Vector3 eye, Quaternion rot, float vFov, float aspect, Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rot) * (p - eye);
            if (local.z <= 0.01f) return false;
            float tv = Mathf.Tan(vFov * 0.5f * Mathf.Deg2Rad);
            return Mathf.Abs(local.y / local.z) <= tv && Mathf.Abs(local.x / local.z) <= tv * aspect;
        }
    }
}
