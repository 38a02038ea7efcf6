using UnityEngine;
using UnityEngine.Scripting;

namespace NorvaLor.Rig.Form
{
    /// <summary>
    /// E16 shoulder reach: when a hand goal lies past shoulderReachStart of the arm's length, the
    /// shoulder turns toward it (up to shoulderElevateMax degrees, reaching at most shoulderReachMax
    /// metres further), eased by shoulderResponse.
    /// </summary>
    [Preserve]
    public sealed class E16ShoulderReach : FormExtension
    {
        public override string Id { get { return "E16"; } }
        public override FormStage Stages { get { return FormStage.ArmGoals; } }

        private readonly Vector3[] current = new Vector3[2];

        public override void Reset(FormContext ctx) { current[0] = current[1] = Vector3.zero; }

        /// <summary>
        /// The rotation (axis times degrees) that turns the shoulder joint about its bone origin so
        /// the arm's root moves toward the goal. Zero while the goal lies within reachStart of the
        /// arm length; full (the angle that gains reachMax metres, capped at elevateMaxDeg) once
        /// the goal lies reachMax past the arm length.
        /// </summary>
        public static Vector3 TargetRotationVector(Vector3 shoulderRoot, Vector3 shoulder, Vector3 goal,
            float armLength, float reachStart, float reachMax, float elevateMaxDeg)
        {
            Vector3 arm = shoulder - shoulderRoot;
            Vector3 toGoal = goal - shoulderRoot;
            float dist = (goal - shoulder).magnitude;
            float from = reachStart * armLength, to = armLength + Mathf.Max(reachMax, 1e-4f);
            float w = RigMath.Smoothstep(from, Mathf.Max(to, from + 1e-4f), dist);
            if (!(w > 0f) || arm.sqrMagnitude < 1e-8f || toGoal.sqrMagnitude < 1e-8f) return Vector3.zero;
            Vector3 axis = Vector3.Cross(arm, toGoal);
            if (axis.sqrMagnitude < 1e-10f) return Vector3.zero;
            float full = Mathf.Min(Vector3.Angle(arm, toGoal), elevateMaxDeg,
                Mathf.Asin(Mathf.Clamp01(reachMax / arm.magnitude)) * Mathf.Rad2Deg);
            return axis.normalized * (w * full);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            RigSkeleton sk = ctx.skeleton;
            if (sk == null) return;
            float k = ctx.snap ? 1f : 1f - Mathf.Exp(-ctx.dt / Mathf.Max(1e-3f, t.shoulderResponse));
            for (int si = 0; si < 2; si++)
            {
                bool left = StanceMap.IsLeft(ctx.stance, si == 0);
                Transform bone = sk.bones[RigSkeleton.SideBone(RigSkeleton.Shoulder, left)];
                if (bone == null) continue;
                Vector3 target = TargetRotationVector(bone.position, ctx.shoulder[si], ctx.armGoal[si],
                    Mathf.Max(sk.armLengths[RigSkeleton.SideIndex(left)], 0.1f),
                    t.shoulderReachStart, t.shoulderReachMax, t.shoulderElevateMax);
                current[si] = Vector3.Lerp(current[si], target, k);
                float deg = current[si].magnitude;
                if (deg > 1e-4f) ctx.shoulderDelta[si] = Quaternion.AngleAxis(deg, current[si] / deg) * ctx.shoulderDelta[si];
            }
        }
    }
}
