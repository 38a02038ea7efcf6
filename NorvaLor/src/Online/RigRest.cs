using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// The local transforms of a rider's visual, taken once, so a copy of it can
    /// be put back at rest.
    /// </summary>
    public sealed class RigRest
    {
        readonly Vector3[] pos;
        readonly Quaternion[] rot;
        readonly Vector3[] scale;

        public int Count => pos.Length;

        public RigRest(Transform visualRoot)
        {
            // Depth-first with the root at index 0. ApplyTo relies on the copy listing in the same
            // order, so index i names the same transform in both.
            Transform[] all = visualRoot.GetComponentsInChildren<Transform>(true);
            pos = new Vector3[all.Length];
            rot = new Quaternion[all.Length];
            scale = new Vector3[all.Length];
            for (int i = 0; i < all.Length; i++)
            {
                pos[i] = all[i].localPosition;
                rot[i] = all[i].localRotation;
                scale[i] = all[i].localScale;
            }
        }

        /// <summary>Write the rest onto a copy of the same hierarchy; the copy's root keeps its place.</summary>
        public void ApplyTo(Transform copyRoot)
        {
            Transform[] all = copyRoot.GetComponentsInChildren<Transform>(true);
            // On a count mismatch nothing at all is written, rather than writing onto the wrong
            // transforms.
            if (all.Length != pos.Length)
            {
                Debug.LogWarning("[Online] the copy's hierarchy differs from the rest taken (" + all.Length + " vs " + pos.Length + ")");
                return;
            }
            // Starts at 1 so the root, index 0, keeps its place.
            for (int i = 1; i < all.Length; i++)
            {
                all[i].SetLocalPositionAndRotation(pos[i], rot[i]);
                all[i].localScale = scale[i];
            }
        }
    }
}
