using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Fills the contact fields of one RideFeedbackInput from a RiderRig (section 4.10).
    ///
    /// Two fills, for two consumers: FillNow gives the contact where it IS. FillLagged gives
    /// where it WAS, displaced by the root's movement since the previous fill.
    /// </summary>
    public sealed class BoardContactFeed
    {
        readonly RiderRig rig;
        Vector3 lastRoot;
        bool haveLast;

        /// <summary>The feed is of no use without a rig; null when the scene has none.</summary>
        public static BoardContactFeed Find()
        {
            var rig = Object.FindAnyObjectByType<RiderRig>();
            return rig != null ? new BoardContactFeed(rig) : null;
        }

        public BoardContactFeed(RiderRig rig) { this.rig = rig; }

        /// <summary>
        /// Live only while the rig exists, is active and enabled, and is bound.
        /// </summary>
        bool Live => rig != null && rig.isActiveAndEnabled && rig.IsBound;

        /// <summary>The contact where it is, the rig's fields as read.</summary>
        public void FillNow(ref RideFeedbackInput inp)
        {
            if (!Live) return;
            float w = rig.ButterContactWeight;
            // A weight of zero or less leaves the input's contact fields as they were.
            if (w <= 0f) return;
            inp.contactWeight = Mathf.Clamp01(w);
            inp.contactPoint = rig.ButterContactPoint;
            inp.contactAlong = rig.ButterContactAlong;
        }

        /// <summary>
        /// The contact where it WAS, moved by the root's displacement since the last call;
        /// nothing is filled on the first call, after a reset, or while the rig is not live.
        /// </summary>
        public void FillLagged(ref RideFeedbackInput inp)
        {
            // Losing the rig forgets the last root, so the first fill after it comes back is
            // skipped.
            if (!Live) { haveLast = false; return; }
            float w = rig.ButterContactWeight;
            // On a Reset frame nothing is filled, but the root is still recorded, so the next
            // displacement starts after the teleport.
            if (haveLast && w > 0f && !inp.Has(RideFeedbackEvents.Reset))
            {
                inp.contactWeight = Mathf.Clamp01(w);
                // If the root moved (0, 0, 0.5) since the last call, the point is moved by the
                // same (0, 0, 0.5).
                inp.contactPoint = rig.ButterContactPoint + (inp.position - lastRoot);
                inp.contactAlong = rig.ButterContactAlong;
            }
            lastRoot = inp.position;
            haveLast = true;
        }
    }
}
