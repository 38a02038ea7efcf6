using UnityEngine;

namespace NorvaLor.People
{
    /// <summary>
    /// Drives a person's body from a `PersonMotion` clip.
    ///
    /// The only inputs while the game runs are the clock and the body's own phase; each bone's
    /// clip rotation is corrected by `fit` before it is written.
    ///
    /// Running late makes this body's own sway the last thing a hand or a head answers to. The
    /// hips translation is applied onto the stored rest, so the trunk stays at its measured height.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public sealed class PersonIdle : MonoBehaviour
    {
        public PersonMotion motion;
        public Transform[] bones = System.Array.Empty<Transform>();
        /// <summary>
        /// Must be at least as long as the shorter of bones and motion.bones, since Apply indexes
        /// it with the same i.
        /// </summary>
        public Quaternion[] fit = System.Array.Empty<Quaternion>();
        public Transform hips;
        public Vector3 hipsRest;
        public float hipsScale = 1;
        public float pace = 1;
        public float offset; // per-body phase, so nobody breathes with everybody else

        /// <summary>
        /// Poses the body at its own phase at once, before the first LateUpdate.
        /// </summary>
        void OnEnable() => Apply(offset);

        void LateUpdate() => Apply(offset + Time.time * pace);

        public void Apply(float time)
        {
            // With fewer than two frames there is nothing to blend, and the pose is left as it is.
            if (motion == null || motion.frames < 2)
                return;
            int a, b;
            float k;
            PersonMotion.Frames(time, motion.fps, motion.frames, out a, out b, out k);
            int n = Mathf.Min(bones.Length, motion.bones.Length);
            for (int i = 0; i < n; i++)
            {
                var bone = bones[i];
                if (bone == null)
                    continue;
                bone.localRotation = fit[i] * motion.Rotation(i, a, b, k);
            }
            if (hips != null)
                hips.localPosition = hipsRest + motion.Hips(a, b, k) * hipsScale;
        }
    }
}
