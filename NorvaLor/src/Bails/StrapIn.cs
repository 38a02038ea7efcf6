using System;
using System.Globalization;
using System.Reflection;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// <summary>
    /// The strap-in at the start of each run: standing still, the rider bows, the hand on the rear
    /// binding's side reaches down to it, holds and comes back up. Cut short as soon as the board
    /// moves. Also the arm swing and the tune reader the other layers of this folder share.
    /// </summary>
    [DefaultExecutionOrder(95), DisallowMultipleComponent]
    public sealed class StrapIn : MonoBehaviour
    {
        public static bool Enabled = true;
        /// <summary>"field=value,..." applied to each strap-in as it is attached.</summary>
        public static string Tune;
        public static bool Debug;

        public RiderRig rig;
        public RiderController rider;

        // seconds down to the binding, at it, and back up; degrees the chest bows; speed that cuts it.
        public float reach = 0.5f, hold = 0.6f, rise = 0.45f, bow = 35f, stillSpeed = 0.5f;

        float clock = -1f;

        public static StrapIn Attach(RiderRig rig, RiderController rider)
        {
            StrapIn s = rig.gameObject.AddComponent<StrapIn>();
            s.rig = rig;
            s.rider = rider;
            s.enabled = Enabled;
            if (!string.IsNullOrEmpty(Tune)) ApplyTune(s, Tune);
            rider.ResetPerformed += s.Begin;
            s.Begin();
            return s;
        }

        void OnDestroy() { if (rider != null) rider.ResetPerformed -= Begin; }

        void Begin() { clock = 0f; }

        /// <summary>Sets the target's public float fields from "name=value" pairs split by commas.
        /// A name it doesn't have or a value that doesn't parse is said and skipped.</summary>
        public static void ApplyTune(object target, string tune)
        {
            foreach (string pair in tune.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split('=');
                FieldInfo f = kv.Length == 2 ? target.GetType().GetField(kv[0].Trim(), BindingFlags.Public | BindingFlags.Instance) : null;
                if (f != null && f.FieldType == typeof(float) &&
                    float.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    f.SetValue(target, v);
                else UnityEngine.Debug.LogWarning("[StrapIn] tune " + pair + " not applied to " + target.GetType().Name);
            }
        }

        /// <summary>Swings the upper arm, then the forearm, so the hand reaches to (as near as the
        /// arm's lengths allow), the elbow bending toward elbowTo. The hand keeps its rotation.</summary>
        public static void Swing(Transform upper, Transform lower, Transform hand, Vector3 to, Vector3 elbowTo,
            float upperLength, float lowerLength)
        {
            Quaternion handRot = hand.rotation;
            RigMath.SolveTwoBone(upper.position, to, elbowTo, upperLength, lowerLength, 0.999f,
                out Vector3 mid, out Vector3 end, out Vector3 _, out float _);
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, mid - upper.position) * upper.rotation;
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, end - lower.position) * lower.rotation;
            hand.rotation = handRot;
        }

        void LateUpdate()
        {
            if (clock < 0f || rig == null || rider == null || !rig.IsBound) return;
            if (rider.State == RideState.Bailed || rider.Speed > stillSpeed) { Done("cut"); return; }
            clock += Time.deltaTime;
            float w = clock < reach ? Smooth(clock / reach)
                : clock < reach + hold ? 1f : 1f - Smooth((clock - reach - hold) / Mathf.Max(rise, 0.001f));
            if (clock >= reach + hold + rise) { Done("strapped in"); return; }
            if (rig.board == null || !rig.board.TryGetLocator("Loc_Binding_Rear", out Vector3 binding, out Quaternion _)) return;

            RigSkeleton skel = rig.Skeleton;
            Transform[] b = skel.bones;
            // The hand nearer the rear binding reaches for it.
            bool left = (b[RigSkeleton.SideBone(RigSkeleton.Hand, true)].position - binding).sqrMagnitude
                      < (b[RigSkeleton.SideBone(RigSkeleton.Hand, false)].position - binding).sqrMagnitude;
            int s = RigSkeleton.SideIndex(left);
            int hand = RigSkeleton.SideBone(RigSkeleton.Hand, left);
            Vector3 fwd = rider.transform.forward;
            b[RigSkeleton.Chest].rotation = Quaternion.AngleAxis(bow * w, rider.transform.right) * b[RigSkeleton.Chest].rotation;
            Vector3 to = Vector3.Lerp(b[hand].position, binding + Vector3.up * 0.05f, w);
            Swing(b[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)], b[RigSkeleton.SideBone(RigSkeleton.LowerArm, left)], b[hand],
                to, -fwd - Vector3.up * 0.5f, skel.upperArm[s], skel.lowerArm[s]);
        }

        void Done(string how)
        {
            if (Debug) UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture, "[StrapIn] {0} after {1:0.00} s", how, clock));
            clock = -1f;
        }

        static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
    }
}
