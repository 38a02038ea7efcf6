/*
 * Reads body measurements from a bound rider skeleton's world pose into a RigBodySample, for
 * logging and table recording. Sample gets bone positions through RigSkeleton.SideBone and the
 * stance. It derives knee bends with RigMath.Flexion, shoulder and hip line angles with LineAngle
 * (built on YawBetween), and nose and tail heights with TipLift. Describe and Csv then format one
 * sample as a single text line. Csv follows CsvHeader's column order, and both convert nose and
 * tail lifts from metres to centimetres.
 */
using System.Globalization;
using UnityEngine;
using NorvaLor.Rig.Form;

namespace NorvaLor.Rig
{
    /// <summary>一帧骨骼解剖量。单位度或米；nose/tail 输出时换算为 cm。</summary>
    public struct RigBodySample
    {
        public float kneeFront;      // °
        public float kneeRear;       // °
        public float trunkLean;      // °
        public float shoulderToBoard;// °
        public float shoulderToHips; // °
        public float noseLift;       // m
        public float tailLift;       // m
        public float handFrontUp;    // m
        public float handRearUp;     // m
        public float handSpan;       // m
        public float hipsUp;         // m
        public float hipsAlong;      // m
        public float shoulderToTravel; // ° 肩线对前进方向，-90..90
    }

    /// <summary>
    /// 从骨骼当前世界姿态读出的解剖量，供日志与录表。
    /// </summary>
    public static class RigBodyMeasure
    {
        /// <summary>
        /// Column order must stay in step with the argument order in Csv; the nose and tail columns
        /// are in centimetres.
        /// </summary>
        public const string CsvHeader = "kneeF,kneeR,trunk,sh2board,sh2hips,noseCm,tailCm,handF,handR,span,hipsUp,hipsAlong,sh2travel";

        /// <summary>水平面上两向量的有符号夹角，-180..180。</summary>
        public static float YawBetween(Vector3 a, Vector3 b)
        {
            a.y = 0; b.y = 0;
            // Once flattened, a vector that was near zero or near vertical has no heading, so the
            // angle is reported as 0 rather than an arbitrary sign.
            if (a.sqrMagnitude < 1e-8f || b.sqrMagnitude < 1e-8f) return 0.0f;
            return Vector3.SignedAngle(a, b, Vector3.up);
        }

        /// <summary>线走向的歪斜：只看水平投影，-90..90。
        /// A,B 与 B,A 同一条线；±180 的含糊归 0。</summary>
        public static float LineAngle(Vector3 a, Vector3 b)
        {
            float y = YawBetween(a, b);
            // Folds a heading difference into a line difference: 135 becomes -45 and -90 becomes
            // 90, so the result lies in (-90, 90].
            if (y > 90.0f) y -= 180.0f;
            else if (y <= -90.0f) y += 180.0f;
            return y;
        }

        /// <summary>两端相对较低一端的抬起高度。</summary>
        public static void TipLift(Vector3 nose, Vector3 tail, out float noseLift, out float tailLift)
        {
            TipLift(nose, tail, Vector3.up, out noseLift, out tailLift);
        }

        /// <summary>同上，但高度沿给定的上向量度量。</summary>
        public static void TipLift(Vector3 nose, Vector3 tail, Vector3 up,
            out float noseLift, out float tailLift)
        {
            // Normalizing up keeps the dot products true heights; a zero or non-finite up falls
            // back to world up.
            up = RigMath.SafeNormalize(up, Vector3.up);
            float n = Vector3.Dot(nose, up);
            float t = Vector3.Dot(tail, up);
            // Both lifts are measured from the lower end, so that end always reads 0; with heights
            // 0.3 and 0.1 along up, noseLift is 0.2 and tailLift 0.
            float min = Mathf.Min(n, t);
            noseLift = n - min;
            tailLift = t - min;
        }

        /// <summary>从当前姿态采样；rig 未绑骨时返回 false。</summary>
        public static bool Sample(RiderRig rig, out RigBodySample s)
        {
            s = default;
            RigSkeleton sk = rig != null ? rig.Skeleton : null;
            // On false, s stays all zeros.
            if (sk == null || !sk.IsBound) return false;
            Transform[] b = sk.bones;
            Stance stance = rig.stance;

            for (int side = 0; side < 2; side++)
            {
                // Side 0 fills kneeFront and side 1 fills kneeRear; which bone side each uses
                // comes from StanceMap.IsLeft for the current stance.
                bool left = side == 0 ? StanceMap.IsLeft(stance, true) : StanceMap.IsLeft(stance, false);
                Vector3 hip = b[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)].position;
                Vector3 knee = b[RigSkeleton.SideBone(RigSkeleton.LowerLeg, left)].position;
                Vector3 ankle = b[RigSkeleton.SideBone(RigSkeleton.Foot, left)].position;
                // Flexion is 0 for a straight leg and grows with the bend, e.g. 90 when thigh and
                // shin meet at a right angle.
                float f = RigMath.Flexion(hip, knee, ankle);
                if (side == 0) s.kneeFront = f; else s.kneeRear = f;
            }

            Vector3 hips = b[1].position;   // Hips
            Vector3 chest = b[5].position;  // Chest
            // Angle of the hips-to-chest line from world up: 0 upright, 90 horizontal.
            s.trunkLean = Vector3.Angle(chest - hips, Vector3.up);

            bool f0 = StanceMap.IsLeft(stance, true);
            Vector3 vf = b[RigSkeleton.SideBone(RigSkeleton.UpperArm, f0)].position;
            Vector3 vr = b[RigSkeleton.SideBone(RigSkeleton.UpperArm, !f0)].position;
            Vector3 hf = b[RigSkeleton.SideBone(RigSkeleton.UpperLeg, f0)].position;
            Vector3 hr = b[RigSkeleton.SideBone(RigSkeleton.UpperLeg, !f0)].position;
            Vector3 handF = b[RigSkeleton.SideBone(RigSkeleton.Hand, f0)].position;
            Vector3 handR = b[RigSkeleton.SideBone(RigSkeleton.Hand, !f0)].position;
            // Hand heights are world-Y offsets from the same-side SideBone(UpperArm) position, not
            // offsets along trunkUp.
            s.handFrontUp = handF.y - vf.y;
            s.handRearUp = handR.y - vr.y;
            s.handSpan = Vector3.Distance(handF, handR);
            // Both lines are compared only in the horizontal plane; 0 means the hip line and
            // shoulder line run the same way, whichever end is which.
            s.shoulderToHips = LineAngle(hf - hr, vf - vr);
            // 躯干上向：形态状态有效时取其 fUp，否则用世界 up。
            Vector3 trunkUp = Vector3.up;
            FormContext charState = rig.FormState;
            // The 0.5 squared-length test treats a near-zero vector as unset, while a unit vector
            // passes.
            if (charState != null && charState.fUp.sqrMagnitude > 0.5f) trunkUp = charState.fUp;
            // Without a usable forward, shoulderToTravel stays 0.
            if (charState != null && charState.fForward.sqrMagnitude > 0.5f)
                s.shoulderToTravel = LineAngle(charState.fForward, vf - vr);
            // Without a board root, shoulderToBoard, hipsUp, hipsAlong and both lifts keep their
            // zero defaults.
            if (rig.BoardRoot != null)
            {
                float by = LineAngle(rig.BoardRoot.forward, vf - vr);
                s.shoulderToBoard = by;
                s.hipsUp = hips.y - rig.BoardRoot.position.y;
                // Projecting board forward off trunkUp gives the along-board axis in the trunk's
                // plane; if board forward is parallel to trunkUp, the projection collapses and raw
                // forward is used.
                Vector3 t0 = Vector3.ProjectOnPlane(rig.BoardRoot.forward, trunkUp);
                Vector3 tn = RigMath.SafeNormalize(t0, rig.BoardRoot.forward);
                // Signed hips offset along that axis, positive toward the board's forward end.
                s.hipsAlong = Vector3.Dot(hips - rig.BoardRoot.position, tn);
                // 板两端：有抓板挂点时取挂点，否则沿板前向 ±0.76m。
                BoardRig brd = rig.board;
                Vector3 noseP = rig.BoardRoot.position + rig.BoardRoot.forward * 0.76f;
                Vector3 tailP = rig.BoardRoot.position - rig.BoardRoot.forward * 0.76f;
                if (brd != null)
                {
                    // Each locator replaces its default end independently, so a missing locator
                    // leaves the ±0.76 m fallback for that end only.
                    if (brd.TryGetLocator("Loc_Grab_Nose", out Vector3 nL, out Quaternion _))
                        noseP = nL;
                    if (brd.TryGetLocator("Loc_Grab_Tail", out Vector3 tL, out Quaternion _))
                        tailP = tL;
                }
                // Lifts are measured along trunkUp, not world up.
                TipLift(noseP, tailP, trunkUp, out s.noseLift, out s.tailLift);
            }

            return true;
        }

        /// <summary>一行（含所有读数）。</summary>
        public static string Describe(in RigBodySample s)
        {
            // Angles are rounded to whole degrees, lifts to 0.1 cm and metre values to 0.01 m;
            // sh2travel appears right after sh2hips in the text, though it is argument 12.
            return string.Format(CultureInfo.InvariantCulture,
                "kneeF={0:0} kneeR={1:0} trunk={2:0} sh2board={3:0} sh2hips={4:0} sh2travel={12:0} nose={5:0.0}cm tail={6:0.0}cm handF={7:0.00} handR={8:0.00} span={9:0.00} hipsUp={10:0.00} hipsAlong={11:0.00}",
                s.kneeFront, s.kneeRear, s.trunkLean, s.shoulderToBoard, s.shoulderToHips,
                s.noseLift * 100f, s.tailLift * 100f, s.handFrontUp, s.handRearUp,
                s.handSpan, s.hipsUp, s.hipsAlong, s.shoulderToTravel);
        }

        /// <summary>与 CsvHeader 相同顺序，纯数字，供录表。</summary>
        public static string Csv(in RigBodySample s)
        {
            // InvariantCulture keeps the decimal separator a period, so it cannot collide with the
            // comma column separator.
            return string.Format(CultureInfo.InvariantCulture,
                "{0:0.0},{1:0.0},{2:0.0},{3:0.0},{4:0.0},{5:0.0},{6:0.0},{7:0.000},{8:0.000},{9:0.000},{10:0.000},{11:0.000},{12:0.0}",
                s.kneeFront, s.kneeRear, s.trunkLean, s.shoulderToBoard, s.shoulderToHips,
                s.noseLift * 100f, s.tailLift * 100f, s.handFrontUp, s.handRearUp,
                s.handSpan, s.hipsUp, s.hipsAlong, s.shoulderToTravel);
        }
    }
}
