using System;
using UnityEngine;

namespace NorvaLor.Rig.Form
{
    /// <summary>the edge-angle channel (input.edgeAngle) turned into riding:
    /// the inclination sets the lean target, the edge is smoothed into the
    /// board roll, the board's visual roll is capped by the measured boot
    /// overhang, and the body is shifted until the solved pose leans as
    /// targeted.</summary>
    [UnityEngine.Scripting.PreserveAttribute]
    public sealed class E1LeanEdge : FormExtension
    {
        // geometry of the board's cross-section: waist half-width, sidecut
        // radius and the axial range the overhang is read on
        private const float WaistHalfWidth = 0.1263f;
        /// <summary>
        /// the rim follows a circular sidecut, so the half-width grows with |z|: 0.1263 at z = 0
        /// and about 0.149 at z = 0.6.
        /// </summary>
        private const float SidecutRadius = 7.8f;
        private const float MaxZ = 0.6f;

        // plausible range of a measured overhang (degrees)
        private const float ValidMinDeg = 15f;
        /// <summary>
        /// a measured overhang outside 15–80° is discarded as implausible.
        /// </summary>
        private const float ValidMaxDeg = 80f;

        private CritFloat edgeS;
        private float[] kneeScratch;
        private float[] shankScratch;
        // the Ride_Neutral pose, the reference for the rider's own toe shift
        private RiderPose neutral;

        public override string Id { get { return "E1"; } }
        public override FormStage Stages
        {
            get
            {
                return FormStage.BeforeSignals | FormStage.AfterSignals
                     | FormStage.AfterBodySmoothing | FormStage.BeforePelvis;
            }
        }
        public override int Order { get { return -100; } }

        /// <summary>the boots' measured overhang; NaN when the measure could
        /// not be read.</summary>
        public float MeasuredBootOutDeg { get { return measuredDeg; } }

        /// <summary>the overhang in use: a positive override wins, then the
        /// measured value, then the tuning's fallback.</summary>
        public float BootOutDeg(RigTuning t)
        {
            // override values of 1 or less count as unset.
            if (t != null && t.e1BootOutOverride > 1f) return t.e1BootOutOverride;
            if (!float.IsNaN(measuredDeg)) return measuredDeg;
            return t != null ? t.e1BootOutFallback : 48f;
        }

        /// <summary>the visual roll cap: the overhang minus the safety margin,
        /// floored at 10 degrees.</summary>
        public float EdgeVisualMax(RigTuning t)
        {
            // e.g. an overhang of 48 with a margin of 2 caps the roll at 46; an override of 5
            // still gives 10.
            return Mathf.Max(10f, BootOutDeg(t) - (t != null ? t.bootOutMargin : 2f));
        }

        public override void Bind(FormContext ctx)
        {
            kneeScratch = new float[2];
            // these are allocated only at bind; MatchLean does nothing until they exist.
            shankScratch = new float[2];
            neutral = ctx.FindPose("Ride_Neutral");
            measuredDeg = float.NaN;
            // any exception while measuring leaves NaN, so BootOutDeg uses the override or the
            // fallback.
            try { measuredDeg = MeasureBootOut(ctx); }
            catch (Exception) { measuredDeg = float.NaN; }
        }

        public override void Reset(FormContext ctx)
        {
            edgeS.Snap(0f);
        }

        public override void Run(FormStage stage, FormContext ctx)
        {
            RigTuning t = ctx.tuning;
            if (t == null) return;
            switch (stage)
            {
                case FormStage.BeforeSignals:
                    SetInclinationTarget(ctx, t);
                    break;
                case FormStage.AfterSignals:
                    StepEdge(ctx, t);
                    break;
                case FormStage.AfterBodySmoothing:
                    CapRoll(ctx, t);
                    break;
                case FormStage.BeforePelvis:
                    MatchLean(ctx, t);
                    break;
            }
        }

        private static bool OnSnow(RigState s)
        {
            return s == RigState.Riding || s == RigState.Buttering;
        }

        private void SetInclinationTarget(FormContext ctx, RigTuning t)
        {
            if (ctx.input.hasRideSignals)
                ctx.carveLeanMax = Mathf.Max(t.e1InclineMax, 0.001f);
            if (!ctx.input.hasRideSignals || !OnSnow(ctx.input.state)) return;
            float inc = ctx.input.inclination;
            if (!RigMath.IsFinite(inc)) return;
            float max = Mathf.Max(t.e1InclineMax, 0.001f);
            // e.g. gain 1.2, inclination 30 and a max of 40 give a target of 36.
            ctx.phiTarget = Mathf.Clamp(t.e1InclineGain * inc, -max, max);
        }

        private void StepEdge(FormContext ctx, RigTuning t)
        {
            // without ride signals the spring snaps to the current edge, so signals coming back do
            // not start from a stale value.
            if (!ctx.input.hasRideSignals) { edgeS.Snap(ctx.edge); return; }
            float raw = 0f;
            if (OnSnow(ctx.input.state) && RigMath.IsFinite(ctx.input.edgeAngle))
                raw = ctx.input.edgeAngle;
            // the edge follows the inclination's own response when set
            float er = float.IsNaN(ctx.phiResponse) ? t.inclineResponse : ctx.phiResponse;
            ctx.edge = edgeS.Step(raw, er, ctx.dt, ctx.snap, ctx.hold);
        }

        // with ride signals the pose's own board roll is taken out of the
        // sent roll; the result is capped at the visual maximum, both by the
        // riding weight
        private void CapRoll(FormContext ctx, RigTuning t)
        {
            float riding = Mathf.Clamp01(ctx.stateWeight[0] + ctx.stateWeight[3]);
            if (!(riding > 0.0001f)) return;
            float compRoll = ctx.pose.boardRoll * ctx.toeSign;
            float sentRoll = compRoll + ctx.edge + ctx.boardRollAdd;
            float rolls = sentRoll;
            if (ctx.input.hasRideSignals)
                rolls -= riding * compRoll;
            float limit = EdgeVisualMax(t);
            float capped = Mathf.Clamp(rolls, -limit, limit);
            rolls += (capped - rolls) * riding;
            // only the difference is added. E.g. riding 1, compRoll 5, edge 50 and a limit of 46:
            // sent 55, rolls 50 → capped 46, boardRollAdd += -9.
            ctx.boardRollAdd += rolls - sentRoll;
        }

        /// <summary>lean-match: shift the body across the board until the
        /// solved pose's hips lean at the target angle over the ankles, or the
        /// step cap is reached.</summary>
        private void MatchLean(FormContext ctx, RigTuning t)
        {
            // only with ride signals; without them there is no lean to match
            if (!ctx.input.hasRideSignals || kneeScratch == null || !(t.e1LeanMatch > 0f)) return;
            float k = Mathf.Clamp01(ctx.stateWeight[0] + ctx.stateWeight[3]) * Mathf.Clamp01(t.e1LeanMatch);
            if (!(k > 0.0001f) || ctx.skeleton == null) return;
            float L = Mathf.Max(ctx.skeleton.legLength, 0.1f);
            Vector3 up = ctx.fUp, right = ctx.fRight;
            Vector3 ankleMid = 0.5f * (ctx.ankleTarget[0] + ctx.ankleTarget[1]);
            // the heel-side shift the rider holds beyond the neutral pose
            float limit = t.e1HeelShiftKeep > 0f
                ? Mathf.Min(0f, ctx.pose.pelvisShiftToe
                    - (neutral != null ? neutral.pelvisShiftToe : 0f)) : 0f;
            MatchSteps(ctx, k, L, up, right, ankleMid);
            // part of that shift is kept on top of the match
            if (limit < 0f)
                ctx.pose.pelvisShiftToe += Mathf.Clamp01(t.e1HeelShiftKeep) * k * limit;
        }

        /// <summary>two steps: predict the legs, measure the hips' lean over
        /// the ankles in the up/right plane and shift the pelvis towards the
        /// target lean.</summary>
        private void MatchSteps(FormContext ctx, float k, float L,
                                Vector3 up, Vector3 right, Vector3 ankleMid)
        {
            for (int i = 0; i < 2; i++)
            {
                // a failed prediction ends the match, keeping the shift applied so far.
                if (!ctx.PredictLegs(kneeScratch, shankScratch)) return;
                Vector3 h = ctx.predictedHipsMid - ankleMid;
                float side = Vector3.Dot(h, right), ht = Vector3.Dot(h, up);
                float planar = Mathf.Sqrt(side * side + ht * ht);
                // hips within 5 cm of the ankles give no stable angle.
                if (!(planar > 0.05f)) return;
                // the error is phi minus the measured lean, wrapped to -180..180.
                float leanDeg = Mathf.DeltaAngle(Mathf.Atan2(side, ht) * Mathf.Rad2Deg, ctx.phi);
                if (Mathf.Abs(leanDeg) < 0.05f) return; // converged
                // e.g. an error of 10°, planar 0.9, L 0.9, toeSign 1 and k 1 give about 0.17,
                // under the 0.2 cap.
                float step = Mathf.Clamp(leanDeg * (Mathf.PI / 180f) * planar / L
                    * ctx.toeSign * k, -0.2f, 0.2f);
                if (!RigMath.IsFinite(step)) return;
                ctx.pose.pelvisShiftToe += step;
            }
        }

        // ------------------------------------------------------------------ measured overhang

        /// <summary>the angle (degrees) from the board's edge at axial distance
        /// z up to point p; NaN outside the read range or when p does not
        /// overhang the edge.</summary>
        public static float OverhangAngleDeg(Vector3 p)
        {
            // beyond ±MaxZ the sidecut formula is not used, so nothing is read there.
            if (Mathf.Abs(p.z) > MaxZ) return float.NaN;
            float zc = Mathf.Abs(p.z);
            float rim = SidecutRadius + WaistHalfWidth - Mathf.Sqrt(SidecutRadius * SidecutRadius - zc * zc);
            float lateral = Mathf.Abs(p.x) - rim;
            // points inside the rim or not above the board plane give NaN.
            if (!(lateral > 1e-3f) || !(p.y > 1e-3f)) return float.NaN;
            // measured up from the board plane, so the smallest angle is the first part to touch
            // the snow as the board rolls.
            return Mathf.Atan2(p.y, lateral) * Mathf.Rad2Deg;
        }

        /// <summary>the overhang measured at bind; NaN when it could not be
        /// read.</summary>
        private float measuredDeg = float.NaN;

        /// <summary>mounts both boots at their binding locators' rest pose and
        /// reads the foot/toe vertices of the skinned meshes in board axes,
        /// returning the smallest overhang angle. NaN on a missing component,
        /// an unreadable mesh or a result outside the valid range.</summary>
        private static float MeasureBootOut(FormContext ctx)
        {
            RigSkeleton sk = ctx.skeleton;
            BoardRig r = ctx.board;
            if (sk == null || r == null || sk.characterRoot == null) return float.NaN;
            SkinnedMeshRenderer[] skins = sk.characterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (skins == null || skins.Length == 0) return float.NaN;
            Vector3[] F = new Vector3[2];
            Quaternion[] U = new Quaternion[2];
            for (int gi = 0; gi < 2; gi++)
            {
                bool front = gi == 0;
                int si = RigSkeleton.SideIndex(StanceMap.IsLeft(ctx.stance, front));
                Vector3 p; Quaternion rR;
                if (!r.TryGetLocatorRest(front ? "Loc_Binding_Front" : "Loc_Binding_Rear", out p, out rR)) return float.NaN;
                // mount the boot at the locator's rest pose
                Vector3 wP; Quaternion wR;
                StanceMap.BindingFrame(ctx.stance, p, rR, Vector3.zero, Quaternion.identity, out wP, out wR);
                // F is the mounted ankle point, ankleHeight up the binding's frame.
                F[si] = wP + wR * Vector3.up * sk.ankleHeight;
                U[si] = PoseMath.RestToPosed(wR, sk.footFrame[si]);
            }
            float worst = float.NaN;
            for (int m = 0; m < skins.Length; m++)
            {
                Mesh mesh = skins[m].sharedMesh;
                if (mesh == null || !mesh.isReadable) continue;
                // the mesh's own bones and bindposes
                Transform[] bones = skins[m].bones; Matrix4x4[] binds = mesh.bindposes;
                if (bones == null || binds == null || bones.Length != binds.Length) continue;
                Vector3[] v = mesh.vertices;
                BoneWeight[] wts = mesh.boneWeights;
                if (v == null || wts == null || wts.Length != v.Length) continue;
                // flat maps a mesh bone to its skeleton foot/toe bone, side maps it to its
                // binding; -1 marks any other bone.
                int[] flat = new int[bones.Length], side = new int[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    flat[i] = -1; side[i] = -1;
                    for (int gi = 0; gi < 2; gi++)
                    {
                        bool front = gi == 0;
                        int bF = RigSkeleton.SideBone(RigSkeleton.Foot, front);
                        int bT = RigSkeleton.SideBone(RigSkeleton.Toes, front);
                        if ((UnityEngine.Object)bones[i] == (UnityEngine.Object)sk.bones[bF]) { flat[i] = bF; side[i] = gi; }
                        else if ((UnityEngine.Object)bones[i] == (UnityEngine.Object)sk.bones[bT]) { flat[i] = bT; side[i] = gi; }
                    }
                }
                for (int vi = 0; vi < v.Length; vi++)
                {
                    BoneWeight bw = wts[vi];
                    int bi = bw.boneIndex0; float bwt = bw.weight0;
                    // each vertex is assigned to its single strongest influence.
                    if (bw.weight1 > bwt) { bwt = bw.weight1; bi = bw.boneIndex1; }
                    if (bw.weight2 > bwt) { bwt = bw.weight2; bi = bw.boneIndex2; }
                    if (bw.weight3 > bwt) { bwt = bw.weight3; bi = bw.boneIndex3; }
                    // only vertices dominated by the foot/toe bones count
                    if (bwt < 0.5f || bi < 0 || bi >= bones.Length || flat[bi] < 0) continue;
                    int gi = side[bi];
                    // bind space to bone space, then placed at the rest pose and taken relative to
                    // the foot bone. The result is rotated into the mounted boot frame.
                    Vector3 sb = binds[bi].MultiplyPoint3x4(v[vi]);
                    Vector3 post = sk.restPos[flat[bi]] + sk.restRot[flat[bi]] * sb;
                    Vector3 hi = sk.restPos[RigSkeleton.SideBone(RigSkeleton.Foot, gi == 0)];
                    float a = OverhangAngleDeg(F[gi] + U[gi] * (post - hi));
                    // the smallest angle over all meshes and both boots wins.
                    if (!float.IsNaN(a) && (float.IsNaN(worst) || a < worst)) worst = a;
                }
            }
            if (float.IsNaN(worst) || worst < ValidMinDeg || worst > ValidMaxDeg) return float.NaN;
            return worst;
        }
    }
}
