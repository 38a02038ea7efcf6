using UnityEngine;

namespace NorvaLor.People
{
    /// <summary>
    /// A looping idle motion: per-frame bone rotations sampled at `fps`, with an optional hips
    /// translation per frame, blended between neighbouring frames on playback.
    ///
    /// Bodies differ in size, so `PersonIdle` scales the hips drift by its own `hipsScale`.
    /// </summary>
    public sealed class PersonMotion : MonoBehaviour
    {
        public int frames;
        public string[] bones = System.Array.Empty<string>();
        public float fps = 24;
        /// <summary>
        /// Frame-major: bone i of frame f sits at f * bones.Length + i, so frames * bones.Length
        /// entries.
        /// </summary>
        public Quaternion[] rotations = System.Array.Empty<Quaternion>();
        public Quaternion[] rest = System.Array.Empty<Quaternion>();
        /// <summary>
        /// Empty means no hips drift; otherwise one entry per frame.
        /// </summary>
        public Vector3[] hips = System.Array.Empty<Vector3>();

        public float Length => frames <= 1 ? 0 : (frames - 1) / Mathf.Max(1, fps);

        public static void Frames(float time, float fps, int frames, out int a, out int b, out float k)
        {
            a = b = 0;
            k = 0;
            // Fewer than two frames or a non-positive fps yields frame 0 with no blend.
            if (frames < 2 || fps <= 0)
                return;
            float span = (frames - 1) / fps;
            // C# % keeps the sign of time, hence the correction below. For 25 frames at 24 fps:
            // span 1 s; time -0.25 gives t 0.75, s 18, a 18, b 19, k 0.
            float t = time % span;
            if (t < 0)
                t += span;
            float s = t * fps;
            // The clamp keeps b in range if rounding puts s at frames - 1.
            a = Mathf.Clamp(Mathf.FloorToInt(s), 0, frames - 2);
            b = a + 1;
            k = Mathf.Clamp01(s - a);
        }

        public Quaternion Rotation(int bone, int a, int b, float k)
        {
            int n = bones.Length;
            return Quaternion.SlerpUnclamped(rotations[a * n + bone], rotations[b * n + bone], k);
        }

        public Vector3 Hips(int a, int b, float k)
        {
            if (hips.Length == 0)
                return Vector3.zero;
            return Vector3.LerpUnclamped(hips[a], hips[b], k);
        }
    }
}
