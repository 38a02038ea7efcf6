/*
 * Once every 60 frames it finds the PowderCloud if none is held and starts tracking riders it
 * hasn't seen yet, with a staggered first breath time. Each frame it puffs for every tracked,
 * living rider whose time has passed and stores a new time in that rider's tuple. The shared
 * counter n drives the spacing of breaths across all riders.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Feedback.Powder
{
    /// A cold puff off each rider's mouth at an irregular but bounded cadence, carried
    /// along with the rider's own motion.
    public sealed class NightBreath : MonoBehaviour
    {
        readonly List<(RiderController, Transform head, float next)> riders =
            new List<(RiderController, Transform, float)>();
        PowderCloud cloud;
        int scan, n;
        void LateUpdate()
        {
            if (Time.frameCount >= scan)
            {
                scan = Time.frameCount + 60;
                if (cloud == null) cloud = FindAnyObjectByType<PowderCloud>();
                foreach (var r in FindObjectsByType<RiderController>(FindObjectsInactive.Exclude))
                    // The head bone where the avatar is humanoid, else a point above the rider.
                    if (!riders.Exists(x => x.Item1 == r))
                    {
                        var anim = r.GetComponentInChildren<Animator>();
                        var head = anim != null && anim.isHuman
                            ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
                        // The first breath comes 1.0s after discovery plus 0.7s per rider already
                        // tracked; the third rider found (Count 2) first breathes 2.4s later.
                        riders.Add((r, head, Time.time + 1.0f + 0.7f * riders.Count));
                    }
            }
            if (cloud == null) return;
            for (int k = 0; k < riders.Count; k++)
            {
                var (r, head, next) = riders[k];
                if (r == null || Time.time < next) continue;
                var mouth = head != null
                    ? head.position + head.forward * 0.12f - head.up * 0.06f
                    : r.transform.position + Vector3.up * 1.5f + r.transform.forward * 0.15f;
                var facing = head != null ? head.forward : r.transform.forward;
                // The puff carries 85% of the rider's Rigidbody velocity, plus a push along the
                // facing and a slight lift; without a Rigidbody only the push and lift remain.
                cloud.Puff(mouth, (r.GetComponent<Rigidbody>()?.linearVelocity ?? Vector3.zero) * 0.85f
                                  + facing * 0.5f + Vector3.up * 0.1f,
                    0.14f, 1.7f, 0.22f);
                // The next breath is 2.4s plus up to 1.2s; frac(n × 0.618) spreads gaps evenly
                // without a pattern, for example n = 1 gives 0.618 and a 3.14s gap.
                riders[k] = (r, head, Time.time + 2.4f + 1.2f * Mathf.Repeat(n++ * 0.618f, 1.0f));
            }
        }
    }
}
