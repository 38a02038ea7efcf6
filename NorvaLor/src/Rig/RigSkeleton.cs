using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// The avatar's skeleton as an indexed bone table, plus rest-pose measurements:
    /// limb lengths, hip/shoulder offsets in the root's frame, and the rest frame of each limb bone.
    /// </summary>
    public sealed class RigSkeleton
    {
        // Central joint indices.
        public const int Root = 0;
        /// <summary>
        /// Centre indices run 0..6 with no gap, so the side blocks start right after Head at
        /// SideBase = 7.
        /// </summary>
        public const int Hips = 1, Spine = 2, Chest = 3, UpperChest = 4, Neck = 5, Head = 6;

        // Per-side part indices.
        public const int Shoulder = 0, UpperArm = 1, LowerArm = 2, Hand = 3, UpperLeg = 4, LowerLeg = 5, Foot = 6, Toes = 7;

        // Bone table layout: the centre spine, then 8 side parts, then the fingers.
        const int SideBase = 7;                     // Left block, Right block = SideBase + 8
        const int SidePartCount = 8;
        /// <summary>
        /// 7 + 2 * 8 = 23: left parts fill 7..14, right parts 15..22.
        /// </summary>
        const int FingerBase = SideBase + 2 * SidePartCount;   // 23
        public const int FingerCount = 5;                      // Thumb .. Little
        public const int FingerJoints = 3;                     // Proximal, Intermediate, Distal
        /// <summary>
        /// 23 + 2 * 5 * 3 = 53. Every per-bone array below is sized by this, so changing a block
        /// size moves every later index.
        /// </summary>
        public const int BoneCount = FingerBase + 2 * FingerCount * FingerJoints;   // 53
        /// <summary>
        /// Equals FingerBase, so indices below it cover only the centre and side bones.
        /// </summary>
        public const int DrivenEnd = FingerBase;

        /// <summary>
        /// For example, the right LowerArm is 7 + 8 + 2 = 17.
        /// </summary>
        public static int SideBone(int part, bool left) { return SideBase + (left ? 0 : SidePartCount) + part; }
        /// <summary>
        /// joint is 1-based, so 1..3. Passing 0 lands on the previous finger's distal bone. For
        /// example, the right index proximal is 23 + 15 + 1 * 3 + 0 = 41.
        /// </summary>
        public static int FingerBone(int finger, int joint, bool left) { return FingerBase + (left ? 0 : FingerCount * FingerJoints) + finger * FingerJoints + (joint - 1); }
        /// <summary>
        /// Matches the per-side arrays below: 0 for left, 1 for right.
        /// </summary>
        public static int SideIndex(bool left) { return left ? 0 : 1; }

        static string[] BuildNames()
        {
            var n = new string[BoneCount];
            n[Root] = "Root"; n[Hips] = "Hips"; n[Spine] = "Spine"; n[Chest] = "Chest";
            n[UpperChest] = "UpperChest"; n[Neck] = "Neck"; n[Head] = "Head";
            // This order must match the Shoulder..Toes constants, because the array is indexed by
            // them.
            string[] part = { "Shoulder", "UpperArm", "LowerArm", "Hand", "UpperLeg", "LowerLeg", "Foot", "Toes" };
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                for (int p = 0; p < SidePartCount; p++) n[SideBone(p, left)] = RigNames.Side(part[p], left);
                for (int f = 0; f < FingerCount; f++)
                    for (int j = 1; j <= FingerJoints; j++) n[FingerBone(f, j, left)] = RigNames.Finger(RigNames.Fingers[f], j, left);
            }
            return n;
        }

        /// <summary>Name of bone i.</summary>
        public static readonly string[] BoneNames = BuildNames();

        /// <summary>
        /// Set only at the end of a successful Bind. Every failure path leaves it false.
        /// </summary>
        public bool IsBound { get; private set; }

        public Transform characterRoot;

        /// <summary>Per finger joint: proximal, intermediate, distal.</summary>
        public static readonly float[] CurlDegrees = { 70f, 80f, 60f };

        public readonly Transform[] bones = new Transform[BoneCount];
        public readonly Vector3[] restPos = new Vector3[BoneCount];
        public readonly Quaternion[] restRot = new Quaternion[BoneCount];
        public readonly Vector3[] restLocalPos = new Vector3[BoneCount];
        public readonly Quaternion[] restLocalRot = new Quaternion[BoneCount];

        // Per side: 0 = Left, 1 = Right.
        public readonly float[] upperLeg = new float[2], lowerLeg = new float[2], legLengths = new float[2];
        public readonly float[] upperArm = new float[2], lowerArm = new float[2], armLengths = new float[2];
        public readonly Vector3[] hipOffset = new Vector3[2];      // UpperLeg joint relative to the hips, in the root's frame
        public readonly Vector3[] shoulderOffset = new Vector3[2]; // UpperArm joint relative to the upper chest, in the root's frame
        public readonly Vector3[] palmOffset = new Vector3[2];     // palm centre, in the hand frame
        public readonly Quaternion[] upperLegFrame = new Quaternion[2], lowerLegFrame = new Quaternion[2], footFrame = new Quaternion[2];
        public readonly Quaternion[] upperArmFrame = new Quaternion[2], lowerArmFrame = new Quaternion[2], handFrame = new Quaternion[2];
        /// <summary>Per finger bone, its bend axis in the bone's rest frame.</summary>
        public readonly Vector3[] fingerAxisLocal = new Vector3[BoneCount];

        /// <summary>Leg length, averaged over the two sides.</summary>
        public float legLength;
        /// <summary>Arm length, averaged over the two sides.</summary>
        public float armLength;
        /// <summary>Average ankle height in the root's frame.</summary>
        public float ankleHeight;
        /// <summary>Midpoint of the two hip offsets.</summary>
        public Vector3 hipMidOffset;

        /// <summary>Captures the rest pose from the rig's current pose. Rebinding the same root restores the rest pose first.</summary>
        public bool Bind(Transform root, out string error)
        {
            error = "";
            if (root == null) { error = "characterRoot is not set"; IsBound = false; return false; }
            // Putting the rig back in its stored pose first means a rebind re-captures that pose
            // rather than whatever pose is currently applied.
            if (IsBound && root == characterRoot) RestoreRest();
            // Stays false if the lookup below fails. In that case bones holds the partial lookup
            // and the rest arrays keep their previous values.
            IsBound = false;
            characterRoot = root;

            // The first transform found with a given name wins.
            var byName = new Dictionary<string, Transform>(256);
            // Includes inactive children and the root itself. With duplicate names, the order
            // GetComponentsInChildren returns decides which transform wins.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(t.name)) byName.Add(t.name, t);

            StringBuilder missing = null;
            // Every bone is required, fingers included. All missing names are gathered into one
            // error rather than stopping at the first.
            for (int i = 0; i < BoneCount; i++)
            {
                byName.TryGetValue(BoneNames[i], out var t);
                bones[i] = t;
                if (t == null)
                {
                    if (missing == null) missing = new StringBuilder("Missing bones: ");
                    else missing.Append(", ");
                    missing.Append(BoneNames[i]);
                }
            }
            if (missing != null) { error = missing.ToString(); return false; }

            // Rest positions and rotations are measured in the root's frame.
            var invRoot = Quaternion.Inverse(root.rotation);
            var rootPos = root.position;
            for (int i = 0; i < BoneCount; i++)
            {
                var t = bones[i];
                restPos[i] = invRoot * (t.position - rootPos);
                restRot[i] = invRoot * t.rotation;
                // Local values are kept so that RestoreRest can put the hierarchy back exactly.
                restLocalPos[i] = t.localPosition;
                restLocalRot[i] = t.localRotation;
            }

            // Measure reads restPos and restRot, so it must run after they are filled.
            Measure();
            IsBound = true;
            return true;
        }

        public void RestoreRest()
        {
            for (int i = 0; i < BoneCount; i++)
                if (bones[i] != null) bones[i].SetLocalPositionAndRotation(restLocalPos[i], restLocalRot[i]);
        }

        /// <summary>
        /// Reads only restPos and restRot, so it can be rerun whenever those arrays change.
        /// </summary>
        public void Measure()
        {
            float legSum = 0f, armSum = 0f, anklesY = 0f;
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                var thigh = restPos[SideBone(UpperLeg, left)];
                var shin = restPos[SideBone(LowerLeg, left)];
                var foot = restPos[SideBone(Foot, left)];
                var toes = restPos[SideBone(Toes, left)];
                // On the mannequin: 0.95 - 0.52 = 0.43 for the upper leg, and about 0.42 for the
                // lower leg (0.42 drop plus 0.02 depth), so the leg is about 0.85.
                upperLeg[s] = (shin - thigh).magnitude;
                lowerLeg[s] = (foot - shin).magnitude;
                legLengths[s] = upperLeg[s] + lowerLeg[s];
                legSum += legLengths[s];
                anklesY += foot.y;
                // On the mannequin this is (±0.09, -0.05, 0).
                hipOffset[s] = thigh - restPos[Hips];
                // Starts from straight down with forward as up, then swings onto the actual thigh
                // direction.
                upperLegFrame[s] = StraightenedFrame(Vector3.down, shin - thigh, Vector3.forward);
                lowerLegFrame[s] = CarryAcross(shin - thigh, foot - shin, upperLegFrame[s]);
                var footDir = toes - foot;
                // Flattening keeps pitch out of the foot frame, so it depends only on heading.
                footDir.y = 0f;
                footFrame[s] = RigMath.SafeLookRotation(footDir, Vector3.up);

                var arm = restPos[SideBone(UpperArm, left)];
                var forearm = restPos[SideBone(LowerArm, left)];
                var hand = restPos[SideBone(Hand, left)];
                upperArm[s] = (forearm - arm).magnitude;
                lowerArm[s] = (hand - forearm).magnitude;
                armLengths[s] = upperArm[s] + lowerArm[s];
                armSum += armLengths[s];
                shoulderOffset[s] = arm - restPos[UpperChest];
                // The left side lies toward -X, so the straight arm points along -X there.
                Vector3 outward = new Vector3(left ? -1f : 1f, 0f, 0f);
                upperArmFrame[s] = StraightenedFrame(outward, forearm - arm, Vector3.back);
                lowerArmFrame[s] = CarryAcross(forearm - arm, hand - forearm, upperArmFrame[s]);

                // Finger 2 is the middle finger. The direction from the wrist to its base knuckle
                // is the hand frame's forward.
                var fingerBase = restPos[FingerBone(2, 1, left)];
                var index = restPos[FingerBone(1, 1, left)];
                var little = restPos[FingerBone(4, 1, left)];
                // The normal to the plane through the wrist, index knuckle and little knuckle. Up
                // is used if the two directions are parallel.
                var widthAxis = RigMath.SafeNormalize(Vector3.Cross(index - hand, little - hand), Vector3.up);
                // The cross-product sign depends on handedness: force it onto the wrist's side.
                float sideY = hand.x < 0f ? -1f : 1f;
                // For example, a left-hand axis of (-1, 0, 0) gives a dot of 1 with (-1, 0.5, 0)
                // and is kept.
                if (Vector3.Dot(widthAxis, new Vector3(sideY, 0.5f, 0f)) < 0f) widthAxis = -widthAxis;
                handFrame[s] = RigMath.SafeLookRotation(fingerBase - hand, widthAxis);
                // Half the wrist-to-middle-knuckle vector, stored in the hand frame so that it
                // follows the hand's rotation.
                palmOffset[s] = Quaternion.Inverse(handFrame[s]) * ((fingerBase - hand) * 0.5f);

                var back = -(handFrame[s] * Vector3.up);
                var out_ = handFrame[s] * Vector3.right;
                for (int f = 0; f < FingerCount; f++)
                    for (int j = 1; j <= FingerJoints; j++)
                    {
                        int bone = FingerBone(f, j, left);
                        var pos = restPos[bone];
                        // The distal joint has no child, so it reuses the direction from its
                        // parent joint.
                        var dir = j < FingerJoints ? restPos[FingerBone(f, j + 1, left)] - pos : pos - restPos[FingerBone(f, j - 1, left)];
                        // Falls back to the hand's right axis when the finger runs parallel to the
                        // back of the hand.
                        var worldAxis = RigMath.SafeNormalize(Vector3.Cross(dir, back), out_);
                        fingerAxisLocal[bone] = Quaternion.Inverse(restRot[bone]) * worldAxis;
                    }
            }

            // Averaging over both sides halves the sum. For example, two 0.85 legs give 0.85.
            legLength = legSum * 0.5f;
            armLength = armSum * 0.5f;
            ankleHeight = anklesY * 0.5f;
            hipMidOffset = (hipOffset[0] + hipOffset[1]) * 0.5f;
        }

        /// <summary>
        /// The frame looking along <paramref name="straight"/> with <paramref name="hint"/> as up,
        /// swung onto <paramref name="dir"/> when that direction is not degenerate.
        /// </summary>
        public static Quaternion StraightenedFrame(Vector3 straight, Vector3 dir, Vector3 hint)
        {
            var f = RigMath.SafeLookRotation(straight, hint);
            // Written as !(x > eps) so that a NaN length also takes the unswung frame. The
            // threshold of 1e-12 on the squared length is 1e-6 on the length.
            return !(dir.sqrMagnitude > 1e-12f) ? f : RigMath.Normalized(Quaternion.FromToRotation(straight, dir) * f);
        }

        /// <summary>
        /// The next bone's frame: the parent's frame swung from the parent's direction onto the child's.
        /// Returns the parent's frame when either direction is degenerate.
        /// </summary>
        public static Quaternion CarryAcross(Vector3 parentDir, Vector3 childDir, Quaternion parentFrame)
        {
            // The same NaN-aware test as StraightenedFrame, applied to both directions.
            return !(parentDir.sqrMagnitude > 1e-12f) || !(childDir.sqrMagnitude > 1e-12f) ? parentFrame : RigMath.Normalized(Quaternion.FromToRotation(parentDir, childDir) * parentFrame);
        }

        /// <summary>
        /// Fills the rest positions of a default mannequin, in the root's frame with Z forward.
        /// The left side lies toward -X.
        /// </summary>
        public static void FillMannequinRest(Vector3[] pos)
        {
            pos[Root] = Vector3.zero;
            pos[Hips] = new Vector3(0, 1.00f, 0);
            pos[Spine] = new Vector3(0, 1.06f, 0);
            pos[Chest] = new Vector3(0, 1.20f, 0);
            pos[UpperChest] = new Vector3(0, 1.33f, 0);
            pos[Neck] = new Vector3(0, 1.50f, 0);
            pos[Head] = new Vector3(0, 1.58f, 0.01f);
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                float sgn = left ? -1f : 1f;
                pos[SideBone(Shoulder, left)] = new Vector3(0.03f * sgn, 1.45f, 0);
                pos[SideBone(UpperArm, left)] = new Vector3(0.19f * sgn, 1.44f, 0);
                pos[SideBone(LowerArm, left)] = new Vector3(0.47f * sgn, 1.44f, 0);
                pos[SideBone(Hand, left)] = new Vector3(0.72f * sgn, 1.44f, 0);
                pos[SideBone(UpperLeg, left)] = new Vector3(0.09f * sgn, 0.95f, 0);
                pos[SideBone(LowerLeg, left)] = new Vector3(0.09f * sgn, 0.52f, 0);
                pos[SideBone(Foot, left)] = new Vector3(0.09f * sgn, 0.10f, -0.02f);
                pos[SideBone(Toes, left)] = new Vector3(0.09f * sgn, 0.03f, 0.12f);

                // Thumb, index, middle, ring, little along the knuckle row.
                float[] across = { 0.045f, 0.03f, 0.01f, -0.01f, -0.03f };
                float[] ahead = { 0.03f, 0.09f, 0.09f, 0.085f, 0.08f };
                // gap[j - 1] is the step from joint j to the next joint.
                float[] gap = { 0.04f, 0.025f, 0.02f };
                for (int f = 0; f < FingerCount; f++)
                {
                    var at = pos[SideBone(Hand, left)] + new Vector3(ahead[f] * sgn, -0.005f, across[f]);
                    // The thumb runs along a unit vector angled forward, since 0.6² + 0.8² = 1.
                    // The other fingers run straight out along X.
                    var along = f == 0 ? new Vector3(0.6f * sgn, 0f, 0.8f) : new Vector3(sgn, 0f, 0f);
                    for (int j = 1; j <= FingerJoints; j++)
                    {
                        pos[FingerBone(f, j, left)] = at;
                        at += along * gap[j - 1];
                    }
                }
            }
        }
    }
}
