using System;
using System.Collections.Generic;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The board hold at the main menu: the rider stands with the board upright beside the body. It poses the
    /// game's own RiderRig:
    ///   1. the trunk and legs stay in their rest pose, lifted just enough to stand on the snow,
    ///   2. the board is leaned off vertical, set beside the hips and settled onto the snow,
    ///   3. the near arm hangs at the side, and the far arm is solved onto the board's edge with its palm on
    ///      the board and its fingers turned partway from the board's line toward the forearm's.
    /// </summary>
    public sealed class MenuHoldPose
    {
        /// The lean of the board off vertical, in degrees, about the facing's forward.
        public const float Lean = 8f;
        /// How far above the snow the lowest board points are set.
        public const float SnowGap = 0.001f;
        /// How far off the board the palm is held.
        public const float PalmGap = 0.004f;
        private readonly RiderRig rig;
        private readonly MenuHoldCheck.Ground ground;

        /// The board's points in its own frame.
        private Vector3[] verts;
        /// Measured once, from the skin that is actually drawn — see MeasureHand.
        private bool measured;

        /// The stance and facing the board was last placed for, kept so it is not placed again for the same ones.
        private bool placed;
        private Quaternion placedFacing;
        private Vector3 placedGround;
        private Vector3 boardPos;
        private Vector3 grip;
        private float bodyLift;

        public Vector3 BoardPosition => boardPos;
        /// The length of the loaded board along its own axis (tail at -z, nose at +z).
        public float BoardLength
        {
            get
            {
                // Zero until the board has been read by the first Place.
                if (verts == null || verts.Length == 0) return 0f;
                var lo = float.MaxValue; var hi = float.MinValue;
                foreach (var p in verts) { lo = Mathf.Min(lo, p.z); hi = Mathf.Max(hi, p.z); }
                return hi - lo;
            }
        }
        public Vector3 Grip => grip;
        public float BodyLift => bodyLift;
        public float PalmDepth => palmDepth;
        public float WristBend { get; private set; }
        public float Reach { get; private set; }
        /// How far to the side of the hips and how far forward the board's top is held.
        public float TopOut = 0.50f;
        public float TopForward = 0.08f;
        /// The height above the board's lowest point at which the hand grips its edge.
        public float GripHeight = 1.32f;

        /// How far in from the board's edge the grip sits; negative puts it outside the edge.
        public float Inset = -0.025f;

        /// The pole the holding arm's elbow bends toward, in the facing's frame: out, down and back.
        public Vector3 Pole = new Vector3(0.8f, -0.8f, -0.4f);

        /// Degrees the fingers are turned about the palm normal away from the line they are given.
        public float FingersTilt;
        /// Half the thickness of the palm, measured from the skin — the grip sits this far off the board.
        /// 0.02 is used until the skin has been measured.
        float palmDepth = 0.02f;
        /// The way out of the palm onto the board; set when the board is placed.
        private Vector3 palmNormal = Vector3.right;

        /// The board's rotation in the hold.
        public Quaternion BoardRotation { get; private set; } = Quaternion.identity;
        /// How far the fingers turn from the board's line toward the forearm's line.
        public float FingersFollow = 0.6f;

        public MenuHoldPose(RiderRig rig, MenuHoldCheck.Ground ground) { this.rig = rig; this.ground = ground; }

        /// A ground cast on the given layers: a ray from 2 m above the point straight down for 6 m, returning
        /// the height of the first collider it hits and whether it hit one.
        public static MenuHoldCheck.Ground GroundBelow(int mask)
        {
            return (Vector3 at, out float y) =>
            {
                // Hits surfaces from 2 m above the point to 4 m below it. Triggers are ignored.
                if (Physics.Raycast(new Vector3(at.x, at.y + 2f, at.z), Vector3.down, out RaycastHit hit, 6f, mask, QueryTriggerInteraction.Ignore))
                {
                    y = hit.point.y;
                    return true;
                }
                y = 0f;
                return false;
            };
        }

        /// Drop the placed state, so the next Apply places the board again.
        public void Reset() => placed = false;

        private static Vector3 Right(Quaternion f) => f * Vector3.right;
        private static Vector3 Forward(Quaternion f) => f * Vector3.forward;
        /// The board turned for its place in the hold: leaned by Lean about the facing's forward, with its
        /// own forward pointing up.
        public static Quaternion BoardRotationFor(Quaternion facing)
        {
            var fwd = Forward(facing);
            // The board's forward points up, leaned by Lean about the facing's forward, and its up
            // is turned toward the facing's forward.
            return Quaternion.LookRotation(Quaternion.AngleAxis(Lean, fwd) * Vector3.up, fwd);
        }

        /// Pose the skeleton standing at `standAt`, facing `facing`, holding the board.
        public void Apply(Vector3 standAt, Quaternion facing)
        {
            // An unbound rig is left as it is, posed by nothing here.
            if (rig == null || !rig.IsBound) return;
            var skel = rig.Skeleton;
            var bn = skel.bones;

            // Every solve below assumes the bones are back at their bind pose, so restore it first and then
            // build everything from that — the arms are not carried over from whatever pose was there last.
            skel.RestoreRest();
            Place(skel, standAt, facing);
            // Bone 1 takes its rest offset turned by the facing, raised by the lift.
            bn[1].SetPositionAndRotation(standAt + Vector3.up * bodyLift + facing * skel.restPos[1], facing * skel.restRot[1]);

            // The mitten the board is held in is measured from the skin the rider is drawn with, once — a
            // bind pose does not depend on where or how the rider stands.
            if (!measured) MeasureHand(skel, facing);

            // The board goes where Place put it, under the lean.
            if (rig.board != null) rig.board.Apply(boardPos, BoardRotation, 0f, 0f);
            else if (rig.BoardRoot != null) rig.BoardRoot.SetPositionAndRotation(boardPos, BoardRotation);
            // The near arm hangs at the side; the far arm holds the board.
            int w = RigSkeleton.SideIndex(true);
            var shoulder = bn[RigSkeleton.SideBone(1, true)].position;
            // The hanging hand is set off the shoulder in the facing's frame, so it hangs the same way
            // whichever way the rider faces.
            var restHand = shoulder + facing * new Vector3(-0.120f, -0.94f * skel.armLengths[w], 0.05f);
            // Twelve centimetres to -x, 0.94 of the arm length down and 5 cm forward. The hand
            // falls just short of the arm's full length, so the solve keeps a slight bend.
            Arm(skel, true, restHand, facing * new Vector3(-0.2f, 0f, -1f));

            int n = RigSkeleton.SideIndex(false);
            var forearm = bn[RigSkeleton.SideBone(2, false)];
            var handBone = bn[RigSkeleton.SideBone(3, false)];

            // The far hand's palm lies on the board at the grip; its fingers start along the board and, over
            // two passes, turn partway toward the line of the forearm.
            var fingers = BoardRotation * Vector3.forward;
            // The first pass lays the fingers along the board. The second takes the forearm line
            // from the first pass's solve, and only the second pass's pose is kept.
            for (int pass = 0; pass < 2; pass++)
            {
                var hand = HandFrame(fingers);
                // The palm is held PalmGap + palmDepth off the grip along palmNormal, 0.024 by
                // default. The palm offset, turned into the hand frame, is taken back out, so the
                // bone lands where that palm point should be.
                var target = grip + palmNormal * (PalmGap + palmDepth) - hand * skel.palmOffset[n];
                // The hand's rotation for that frame, taken from its rest rotation.
                var want = hand * Quaternion.Inverse(skel.handFrame[n]) * skel.restRot[RigSkeleton.SideBone(3, false)];
                HoldingArm(skel, false, target, facing * Pole, want);
                // The forearm's line and the board's line, both flattened onto the palm's plane.
                var fore = Vector3.ProjectOnPlane(handBone.position - forearm.position, palmNormal);
                var alongBoard = Vector3.ProjectOnPlane(BoardRotation * Vector3.forward, palmNormal).normalized;
                // If the forearm lies almost along the palm normal it has no line in the palm's
                // plane, and the fingers keep their previous direction. FingersFollow 0.6 turns
                // them 60% of the way.
                if (fore.sqrMagnitude > 1e-8f) fingers = Vector3.Slerp(alongBoard, fore.normalized, FingersFollow);
            }
        }

        /// The hand frame for fingers along `fingers`: the fingers flattened onto the palm's plane and turned
        /// by FingersTilt about the palm normal, with the palm normal as up.
        public Quaternion HandFrame(Vector3 fingers)
        {
            var n = palmNormal;
            return Quaternion.LookRotation(Vector3.ProjectOnPlane(Quaternion.AngleAxis(-FingersTilt, n) * fingers, n).normalized, n);
        }

        /// Lift the figure onto the snow, set the board beside the hips and onto the snow, and find the grip
        /// on its edge. Nothing is done again while the stance and the facing stay the same.
        void Place(RigSkeleton skel, Vector3 standAt, Quaternion facing)
        {
            // The same stance point and a facing within 0.01 degrees reuse the last lift, board
            // position and grip. Reset forces them to be worked out again.
            if (placed && placedGround == standAt && Quaternion.Angle(placedFacing, facing) < 0.01f) return;
            if (verts == null) ReadBoard();
            placed = true; placedGround = standAt; placedFacing = facing;
            var rot = BoardRotationFor(facing);
            BoardRotation = rot;

            // Lift the figure by the least it needs for its feet to stand on the snow instead of in it.
            bodyLift = 0f;
            // The lift only ever rises from zero, so a figure standing above the snow is not
            // pulled down to it.
            for (int side = 0; side < 2; side++)
            {
                bool left = side == 0;
                // Each foot is checked at its heel, ankle and toes, each across the width of the boot.
                Vector3 ankle = standAt + facing * skel.restPos[RigSkeleton.SideBone(6, left)];
                Vector3 toe = standAt + facing * skel.restPos[RigSkeleton.SideBone(7, left)] + Forward(facing) * 0.08f;
                Vector3 heel = ankle - Forward(facing) * 0.09f;
                // Nine samples per foot: heel, ankle and toe, each at the middle and 5.5 cm to
                // either side.
                foreach (Vector3 p in new[] { heel, ankle, toe })
                    for (int across = -1; across <= 1; across++)
                    {
                        Vector3 sample = p + Right(facing) * (0.055f * across);
                        if (ground != null && ground(sample, out float y)) bodyLift = Mathf.Max(bodyLift, y - standAt.y);
                    }
            }

            // The board's highest and lowest points once it is turned.
            Vector3 top = Vector3.zero, bottom = Vector3.zero;
            float topY = float.MinValue, bottomY = float.MaxValue;
            foreach (var v in verts)
            {
                var p = rot * v;
                if (p.y > topY) { topY = p.y; top = p; }
                if (p.y < bottomY) { bottomY = p.y; bottom = p; }
            }
            // The board's top goes out beside the hips and a little forward; its lowest point at the stance height.
            var topAt = standAt + facing * skel.restPos[1] + Right(facing) * TopOut + Forward(facing) * TopForward;
            // Shifts the turned board so its highest point lands on topAt in x and z, and its
            // lowest point sits at the stance height.
            var pos = new Vector3(topAt.x - top.x, standAt.y - bottom.y, topAt.z - top.z);

            // Settle the board onto the snow: the points near its bottom are cast down, and the board is moved
            // so the nearest of them sits SnowGap above the snow.
            float clearance = float.MaxValue;
            if (ground != null)
            {
                foreach (var v in verts)
                {
                    var p = rot * v;
                    // Only points within 4 cm of the lowest point are cast, so the board settles
                    // on its bottom end rather than on anything below its sides.
                    if (p.y > bottomY + 0.04f) continue;
                    var at = pos + p;
                    if (ground(at, out float y)) clearance = Mathf.Min(clearance, at.y - y);
                }
            }
            // A positive clearance moves the board down and a negative one lifts it. If no cast
            // hit, the board stays at the stance height.
            if (clearance != float.MaxValue) pos.y += SnowGap - clearance;
            boardPos = pos;

            // The grip: the board's +x edge at GripHeight above its lowest point, on the middle of that row.
            float edge = float.MinValue, lowY = float.MaxValue, sumZ = 0f;
            int count = 0;
            foreach (var v in verts)
            {
                // A row is the points whose turned height is within 1 cm of GripHeight above the
                // lowest point, taken from the +x half of the board in its own frame only.
                if (Mathf.Abs((rot * v).y - bottomY - GripHeight) > 0.01f || v.x < 0f) continue;
                edge = Mathf.Max(edge, v.x);
                lowY = Mathf.Min(lowY, v.y);
                sumZ += v.z;
                count++;
            }
            // With no points in that row, the plank outline's numbers are used. The default
            // GripHeight of 1.32 gives 1.32 - 0.775 = 0.545 along the board from its middle, on an
            // edge at 0.1475.
            if (count == 0)
            {
                edge = 0.1475f;
                lowY = 0f;
                sumZ = GripHeight - 0.775f;
                count = 1;
            }
            // Subtracting Inset moves the grip outward on +x. The default -0.025 puts it 2.5 cm
            // past the edge.
            grip = pos + rot * new Vector3(edge - Inset, lowY, sumZ / count);
            palmNormal = rot * Vector3.down;
        }

        /// Read the board's points in its own frame, from the skinned meshes under rig.BoardRoot that use a
        /// board material.
        void ReadBoard()
        {
            var list = new List<Vector3>();
            var root = rig.BoardRoot;
            if (root != null)
            {
                // The board is put through Apply at its root's own place, with the same zero
                // arguments used later, before its skin is baked.
                if (rig.board != null) rig.board.Apply(root.position, root.rotation, 0f, 0f);
                var m = new Mesh();
                foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r.sharedMesh == null) continue;
                    bool onBoard = false; foreach (var mat in r.sharedMaterials) if (mat != null && mat.name.StartsWith("Board_", StringComparison.Ordinal)) onBoard = true;
                    if (!onBoard) continue;
                    r.BakeMesh(m, true);
                    var meshVerts = m.vertices;
                    // BakeMesh with useScale already bakes the renderer's scale into the vertices,
                    // so this matrix carries position and rotation only.
                    var page = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                    for (int i = 0; i < meshVerts.Length; i++) list.Add(root.InverseTransformPoint(page.MultiplyPoint3x4(meshVerts[i])));
                }
                // Destroy is not allowed outside play mode, so the temporary mesh goes through
                // DestroyImmediate there.
                if (Application.isPlaying) UnityEngine.Object.Destroy(m); else UnityEngine.Object.DestroyImmediate(m);
            }
            if (list.Count == 0)
            {
                // A board with no skinned geometry still gets a plain plank outline to place: 1.55 long,
                // 0.295 wide at the middle and narrower at the ends.
                foreach (float z in new float[] { -0.775f, 0f, 0.775f })
                    foreach (float x in new float[] { -0.1475f, 0.1475f })
                        list.Add(new Vector3(z == 0f ? x : x * 0.3f, 0f, z));
            }
            verts = list.ToArray();
        }

        /// Measure the palm's depth below the far hand's frame from the mitten skin at bind pose.
        void MeasureHand(RigSkeleton skel, Quaternion facing)
        {
            // Set before anything is found, so a failed measurement is not tried again.
            measured = true;
            // The far hand — hand, frame and palm offset, measured in that hand's own frame.
            var h = skel.bones[RigSkeleton.SideBone(3, false)];
            int w = RigSkeleton.SideIndex(false);
            var invLook = Quaternion.Inverse(facing * skel.handFrame[w]);
            var anchor = skel.palmOffset[w];
            float depth = float.MaxValue;
            var m = new Mesh();
            foreach (var r in skel.characterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Only mitten renderers count, and those named _LOD1 are left out.
                if (r.sharedMesh == null || !r.name.StartsWith("Rider_Mittens", StringComparison.Ordinal)
                    || r.name.EndsWith("_LOD1", StringComparison.Ordinal)) continue;
                r.BakeMesh(m, true);
                var meshVerts = m.vertices;
                var page = Matrix4x4.TRS(r.transform.position, r.transform.rotation, Vector3.one);
                for (int i = 0; i < meshVerts.Length; i++)
                {
                    var l = invLook * (page.MultiplyPoint3x4(meshVerts[i]) - h.position);
                    // Only mitten points inside a window 2 cm across and 2.5 cm along around the
                    // palm anchor, and up to 6 cm below the hand frame, count toward the depth.
                    if (Mathf.Abs(l.x - anchor.x) > 0.020f || Mathf.Abs(l.z - anchor.z) > 0.025f) continue;
                    if (l.y > 0f || l.y < -0.06f) continue;
                    depth = Mathf.Min(depth, l.y);
                }
            }
            if (Application.isPlaying) UnityEngine.Object.Destroy(m); else UnityEngine.Object.DestroyImmediate(m);
            // With no point in the window the depth stays at MaxValue and palmDepth keeps 0.02. A
            // depth of exactly zero is not taken either.
            if (depth < 0f && depth > -0.08f) palmDepth = -depth;
        }

        /// Two-bone solve for one arm, then turn each bone from where its child is to where the solve put it.
        static void Arm(RigSkeleton skel, bool left, Vector3 target, Vector3 pole)
        {
            var bn = skel.bones;
            var up = bn[RigSkeleton.SideBone(1, left)];
            var lo = bn[RigSkeleton.SideBone(2, left)];
            var end = bn[RigSkeleton.SideBone(3, left)];
            int w = RigSkeleton.SideIndex(left);
            RigMath.SolveTwoBone(up.position, target, pole, skel.upperArm[w], skel.lowerArm[w],
                0.995f, out var elbow, out var wrist, out _, out _);
            // The upper bone is turned first, because turning it moves the lower bone and the
            // hand. The lower bone's direction is measured only after that move.
            up.rotation = Quaternion.FromToRotation(lo.position - up.position, elbow - up.position) * up.rotation;
            lo.rotation = Quaternion.FromToRotation(end.position - lo.position, wrist - lo.position) * lo.rotation;
        }

        /// The arm that holds the board. The two-bone solve places the elbow and wrist; the forearm is then
        /// twisted about its own line toward the wanted hand rotation, within MaxForearmTurn, and the hand is
        /// set to that rotation.
        void HoldingArm(RigSkeleton skel, bool left, Vector3 target, Vector3 pole, Quaternion hand)
        {
            var bn = skel.bones;
            int upIndex = RigSkeleton.SideBone(1, left);
            int loIndex = RigSkeleton.SideBone(2, left);
            int endIndex = RigSkeleton.SideBone(3, left);
            var up = bn[upIndex];
            var lo = bn[loIndex];
            var end = bn[endIndex];
            int w = RigSkeleton.SideIndex(left);

            RigMath.SolveTwoBone(up.position, target, pole, skel.upperArm[w], skel.lowerArm[w],
                0.995f, out var elbow, out var wrist, out var bendUp, out var reach);
            Reach = reach;
            // The rotations are built from the solve's bend axis and the arm frames, so the twist
            // about each bone is fixed rather than left to FromToRotation.
            up.rotation = RigMath.SafeLookRotation(elbow - up.position, bendUp)
                        * Quaternion.Inverse(skel.upperArmFrame[w]) * skel.restRot[upIndex];
            lo.rotation = RigMath.SafeLookRotation(wrist - lo.position, bendUp)
                        * Quaternion.Inverse(skel.lowerArmFrame[w]) * skel.restRot[loIndex];

            // The forearm points at the wrist now whatever its twist — measure how far it still has to
            // turn about that line to land the hand where it should point.
            var spin = lo.rotation * Quaternion.Inverse(skel.restRot[loIndex]) * skel.restRot[endIndex];
            var line = (wrist - elbow).normalized;
            // The twist part of the remaining turn about the forearm's line, clamped to the comfortable range.
            var q = hand * Quaternion.Inverse(spin);
            // q and -q are the same rotation. Flipping to w >= 0 keeps the twist angle below
            // within -180..180 degrees rather than wrapping past it.
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            // Swing-twist split: projecting the quaternion's vector part onto the forearm line
            // keeps only the turn about that line, and drops any swing of the hand off it.
            var axis = line * Vector3.Dot(new Vector3(q.x, q.y, q.z), line);
            // The twist angle is 2·atan2(|axis|, w), signed by whether the projected axis points
            // along the line or against it. A raw 130 is clamped below to 100.
            var twist = 2f * Mathf.Atan2(axis.magnitude, q.w) * Mathf.Rad2Deg * Mathf.Sign(Vector3.Dot(axis, line));
            ForearmTurn = twist;
            twist = Mathf.Clamp(twist, -MaxForearmTurn, MaxForearmTurn);
            var turnAboutLine = Quaternion.AngleAxis(twist, line);
            lo.rotation = turnAboutLine * lo.rotation;
            // The hand bone is set to the wanted rotation anyway, so this is the angle the wrist
            // has to cover beyond the clamped forearm turn.
            WristBend = Quaternion.Angle(turnAboutLine * spin, hand);

            end.rotation = hand;
        }
        /// How far the holding forearm would have to turn about its own line to land the hand, before clamping.
        public float ForearmTurn { get; private set; }
        /// The most the holding forearm is turned about its own line, in degrees either way.
        public const float MaxForearmTurn = 100f;
    }
}
