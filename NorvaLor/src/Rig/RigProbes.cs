/*
 * Reads a rider rig's bones into a 69-slot array of per-step values and stores them as channels of
 * a ProbeRun, and can also sample silhouette masks. The constructor resolves the named bones, rest
 * rotations, leg length, ankle and binding heights, board bones and dreadlock chains. If any
 * required body bone is missing it sets Valid false, and Record and SelfTest then stop early.
 * Measure fills the array in a frame built from the surface normal and the heading, and Record
 * calls it each step. Record then adds bone angular speed and time, and every stride steps calls
 * SampleMasks, which reads that same scratch array. BeginRun must come before Record, because
 * Record does nothing while no run exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Everything an experiment reads out of a rig. One probe class is used by SelfTest and by the
    /// form analysis, so the programmatic test and the scoring read the same numbers.
    ///
    /// KINEMATIC channels read the bones directly: joint angles, lean, board attitude, and signed
    /// distances in a frame built from the surface normal and the heading. VISUAL channels rasterise
    /// a colour-keyed body from a chase camera and from a side view. Distal channels cover the board
    /// nose and tail, the hands and the dreadlock chains.
    /// </summary>
    public sealed class RigProbes
    {
        /// <summary>
        /// Pixel size of the silhouette masks. BeginRun creates the SilhouetteProbe at this size,
        /// and SampleMasks and KneeVisible scale their pixel maths by the height.
        /// </summary>
        public const int MaskWidth  = 960;
        public const int MaskHeight = 540;

        readonly IRiderRig          rig;
        readonly RiderRig           rr;     // direct reads for the tunables the driver exposed
        readonly Stance             stance;
        /// <summary>
        /// Bones whose change in local rotation between steps gives the angular-speed channel. Null
        /// entries are skipped.
        /// </summary>
        readonly Transform[]        tracked;

        Transform hips, spine, chestMid, upperChest, neck, head;
        Transform ulF, llF, ftF, ulR, llR, ftR;
        Transform handF, handR, uaF, uaR;
        Transform boardRoot, boardCenter, boardNose, boardTail;

        SilhouetteProbe sil;
        ProbeRun        run;
        MaskMode        maskMode;
        bool            havePrev;
        /// <summary>
        /// Heights of the nose and tail grab locators above the board root, along its up axis,
        /// taken at construction. They stay zero when a locator is absent.
        /// </summary>
        float           restNoseTipH, restTailTipH;
        /// <summary>
        /// Scratch array that Record fills through Measure. SampleMasks and KneeVisible read
        /// channels from it, so it must hold the step currently being recorded.
        /// </summary>
        readonly float[] tmp = new float[69];
        /// <summary>
        /// Reset by BeginRun and advanced on every recorded step, even when no mask is sampled, so
        /// its motion follows the whole run.
        /// </summary>
        readonly ChaseCameraModel camera = new ChaseCameraModel();
        /// <summary>
        /// Masks are sampled only on steps whose index is a multiple of this. BeginRun keeps it at
        /// 1 or more.
        /// </summary>
        int             maskStride = 1;

        /// <summary>
        /// When set, the lean frame used for the hip offsets is tilted by <see cref="LeanHintDeg"/>
        /// instead of the rig's own inclination.
        /// </summary>
        public bool UseLeanHint;
        /// <summary>
        /// In degrees. It is only read when UseLeanHint is set.
        /// </summary>
        public  float LeanHintDeg;
        /// <summary>When set, a few chase-camera masks per run are written to this folder as PNGs.</summary>
        public  static string MaskPngDir;
        /// <summary>
        /// Cleared by the constructor when a required bone is missing. In that case the remaining
        /// rest data is never captured.
        /// </summary>
        public bool  Valid        { get; private set; }
        public float LegLength    { get; private set; }   // mean of both legs, upper + lower, at bind pose
        public float AnkleHeight  { get; private set; }   // height of the ankle at rest
        public float BindingHeight{ get; private set; }   // board-space y of the binding plate
        public string Note        { get; private set; } = "";

        public SilhouetteProbe Silhouette { get { return sil; } }
        public bool MasksReady { get { return sil != null && sil.Ready; } }

        // Rest references for the distal channels, captured once.
        Quaternion relNoseRest = Quaternion.identity;   // noseBone  relative to boardCenter
        /// <summary>
        /// Captured with the other board references only when both bones were found; otherwise it
        /// stays identity.
        /// </summary>
        Quaternion relTailRest = Quaternion.identity;   // tailBone  relative to boardCenter
        Quaternion rootNoseRest= Quaternion.identity;   // noseBone  relative to the board root
        Quaternion rootTailRest= Quaternion.identity;
        Transform  locNose, locTail;
        readonly Quaternion[] restRot = new Quaternion[3];   // hips, upperChest, head
        bool  haveFootFrames;
        Quaternion footFrameF = Quaternion.identity, footFrameR = Quaternion.identity;
        Quaternion footRestF  = Quaternion.identity, footRestR  = Quaternion.identity;

        // Dreadlock chains, measured from root to tip rather than per bone.
        readonly List<Transform> dreadRoot = new List<Transform>();
        /// <summary>
        /// Parallel to dreadRoot: entry i is the last bone of the chain that starts at
        /// dreadRoot[i].
        /// </summary>
        readonly List<Transform> dreadTip  = new List<Transform>();

        // Previous local rotations of the tracked bones, for their angular speed.
        readonly Quaternion[] prevLocal;

        /// <summary>
        /// The nose and tail bones are needed together with the centre; the grab locators are
        /// checked separately where they are used.
        /// </summary>
        public    bool            HasBoardBones { get { return boardCenter != null && boardNose != null && boardTail != null; } }

        /// <summary>
        /// Depth-first search that checks the node itself before its children, so it returns the
        /// first match in that order. It returns null for a null root or when nothing matches.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var f = FindDeep(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Brings an angle into the range -180 to 180 by whole turns; for example, 190 becomes
        /// -170. Both 180 and -180 are left as they are.
        /// </summary>
        static float Wrap(float a) { while (a > 180f) a -= 360f; while (a < -180f) a += 360f; return a; }
        public int   DreadChains  { get { return dreadRoot.Count; } }

        /// <summary>
        /// World yaw about the vertical axis: 0 along +z and 90 along +x, since Atan2 takes x
        /// first.
        /// </summary>
        static float YawOf(Vector3 v) { return Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg; }
        /// <summary>
        /// Angle above the horizontal. The clamp stops rounding from pushing the dot product past
        /// ±1 and making Asin return NaN.
        /// </summary>
        static float Elev(Vector3 v)  { return Mathf.Asin(Mathf.Clamp(Vector3.Dot(v.normalized, Vector3.up), -1f, 1f)) * Mathf.Rad2Deg; }

        /// <summary>
        /// The bone array and the name array are matched by index. The fields with an F suffix take
        /// the stance's front side and those with an R suffix take the rear side.
        /// </summary>
        public RigProbes(IRiderRig rig, Transform[] bones, string[] boneNames, Stance stance)
        {
            this.rig    = rig;
            rr          = rig as RiderRig;
            this.stance = stance;
            // A null bone list becomes an empty array, so prevLocal and the loop in Record still
            // work.
            tracked     = bones ?? new Transform[0];
            // One previous rotation per tracked bone, indexed like tracked. It only holds
            // meaningful values once havePrev is true.
            prevLocal   = new Quaternion[tracked.Length];

            string missing = "";
            // Looks up a bone by name and records every name that has no non-null transform. This
            // lets all the missing names be reported together rather than only the first.
            Func<string, Transform> b = n =>
            {
                int i = Array.IndexOf(boneNames, n);
                if (i >= 0 && bones[i] != null) return bones[i];
                missing += n + " ";
                return null;
            };
            hips       = b("Hips");
            spine      = b("Spine");
            chestMid   = b("Chest");
            upperChest = b("UpperChest");
            neck       = b("Neck");
            head       = b("Head");
            // Whether the front foot is the left one, taken from the stance. It decides which
            // side's bones go into the front fields.
            bool lf    = StanceMap.IsLeft(stance, true);
            ulF = b(RigNames.Side("UpperLeg", lf));  llF = b(RigNames.Side("LowerLeg", lf));  ftF = b(RigNames.Side("Foot", lf));
            ulR = b(RigNames.Side("UpperLeg", !lf)); llR = b(RigNames.Side("LowerLeg", !lf)); ftR = b(RigNames.Side("Foot", !lf));
            handF = b(RigNames.Side("Hand", lf));    handR = b(RigNames.Side("Hand", !lf));
            uaF   = b(RigNames.Side("UpperArm", lf));uaR   = b(RigNames.Side("UpperArm", !lf));
            // Returns before any rest data is read, so Valid stays false and every derived value
            // keeps its default.
            if (missing.Length > 0) { Valid = false; Note = "missing bones: " + missing; return; }

            // A bound RiderRig skeleton supplies its stored rest rotations, foot frames and leg
            // measures. Any other rig falls back to the live pose.
            var sk = (rr != null && rr.Skeleton != null && rr.Skeleton.IsBound) ? rr.Skeleton : null;
            if (sk != null)
            {
                restRot[0] = sk.restRot[RigSkeleton.Hips];
                restRot[1] = sk.restRot[RigSkeleton.UpperChest];
                restRot[2] = sk.restRot[RigSkeleton.Head];
                int sF = RigSkeleton.SideIndex(lf), sR = RigSkeleton.SideIndex(!lf);
                footFrameF = sk.footFrame[sF];                       footFrameR = sk.footFrame[sR];
                footRestF  = sk.restRot[RigSkeleton.SideBone(RigSkeleton.Foot, lf)];
                footRestR  = sk.restRot[RigSkeleton.SideBone(RigSkeleton.Foot, !lf)];
                haveFootFrames = true;
                LegLength   = sk.legLength;
                AnkleHeight = sk.ankleHeight;
            }
            else
            {
                // Without a bound skeleton, the pose at construction serves as rest. If the rig is
                // not in its neutral pose then, the head, chest and hip channels are offset.
                restRot[0] = hips.rotation; restRot[1] = upperChest.rotation; restRot[2] = head.rotation;
                // The sum of both legs' thigh and shank lengths, halved, is the mean leg length;
                // for example, 0.45 + 0.43 per side gives 0.5 × 1.76 = 0.88.
                LegLength = 0.5f * ((llF.position - ulF.position).magnitude + (ftF.position - llF.position).magnitude
                                  + (llR.position - ulR.position).magnitude + (ftR.position - llR.position).magnitude);
                // The mean world height of the two feet above the character root, or above world
                // zero when there is no root.
                AnkleHeight = 0.5f * (ftF.position.y + ftR.position.y) - (rig.CharacterRoot != null ? rig.CharacterRoot.position.y : 0f);
            }

            // Each binding locator falls back to 0.03 on its own, and the default also holds when
            // there is no RiderRig board.
            BindingHeight = 0.03f;
            if (rr != null && rr.board != null)
            {
                Vector3 pF, pR; Quaternion qq;
                float bF = 0.03f, bR = 0.03f;
                if (rr.board.TryGetLocatorRest("Loc_Binding_Front", out pF, out qq)) bF = pF.y;
                if (rr.board.TryGetLocatorRest("Loc_Binding_Rear",  out pR, out qq)) bR = pR.y;
                // For example, a front locator at 0.04 with no rear locator gives (0.04 + 0.03) /
                // 2 = 0.035.
                BindingHeight = 0.5f * (bF + bR);
            }

            boardRoot = rig.BoardRoot;
            if (boardRoot != null)
            {
                boardCenter = FindDeep(boardRoot, "Board_Center");
                boardNose   = FindDeep(boardRoot, "Board_Nose");
                boardTail   = FindDeep(boardRoot, "Board_Tail");
                locNose     = FindDeep(boardRoot, "Loc_Grab_Nose");
                locTail     = FindDeep(boardRoot, "Loc_Grab_Tail");
                // Rest rotation of each end bone in the board centre's frame. It is only set when
                // both bones exist.
                if (boardCenter != null && boardNose != null) relNoseRest = Quaternion.Inverse(boardCenter.rotation) * boardNose.rotation;
                if (boardCenter != null && boardTail != null) relTailRest = Quaternion.Inverse(boardCenter.rotation) * boardTail.rotation;
                // Relative to the board root, for twist.
                if (boardNose != null) rootNoseRest = Quaternion.Inverse(boardRoot.rotation) * boardNose.rotation;
                // The twist channels in Measure divide these out, so each tail reads zero at the
                // construction pose.
                if (boardTail != null) rootTailRest = Quaternion.Inverse(boardRoot.rotation) * boardTail.rotation;
                // The tip's height above the board root, measured along the board's own up axis.
                if (locNose != null) restNoseTipH = Vector3.Dot(locNose.position - boardRoot.position, boardRoot.up);
                if (locTail != null) restTailTipH = Vector3.Dot(locTail.position - boardRoot.position, boardRoot.up);
            }

            // Every transform whose name starts with Sec_Dread and ends in _01 starts a chain, and
            // inactive objects are included. The walk follows first children while they keep the
            // prefix. A chain with no such child is skipped, since its root and tip would
            // coincide.
            var root = rig.CharacterRoot;
            if (root != null)
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                {
                    string n = t.name;
                    if (!n.StartsWith("Sec_Dread", StringComparison.Ordinal)) continue;
                    if (!n.EndsWith("_01", StringComparison.Ordinal)) continue;
                    var tip = t;
                    while (tip.childCount > 0 && tip.GetChild(0).name.StartsWith("Sec_Dread", StringComparison.Ordinal))
                        tip = tip.GetChild(0);
                    if (tip != t) { dreadRoot.Add(t); dreadTip.Add(tip); }
                }
            Valid = true;
        }

        public float RestNoseTipHeight { get { return restNoseTipH; } }
        public float RestTailTipHeight { get { return restTailTipH; } }

        // --- Measurement -------------------------------------------------------------------------------

        public void Measure(RigInput inp, float[] d)
        {
            // Writes every channel except 0 and 36, which Record fills. The up axis is the surface
            // normal, and fwd is the heading with its normal component removed, falling back to
            // world forward when the heading is zero or parallel to the normal.
            Vector3 up  = RigMath.SafeNormalize(inp.surfaceNormal, Vector3.up);
            Vector3 fwd = inp.heading - up * Vector3.Dot(inp.heading, up);
            fwd = fwd.sqrMagnitude > 1e-8f ? fwd.normalized : Vector3.forward;
            // With up along +y and fwd along +z, this cross product is +x. So lat points to the
            // right of the heading, and positive lateral values mean rightward.
            Vector3 lat  = Vector3.Cross(up, fwd);
            Vector3 root = inp.rootPosition;
            Vector3 hipC  = 0.5f * (ulF.position + ulR.position);
            Vector3 feetC = 0.5f * (ftF.position + ftR.position);
            Vector3 body  = hipC - feetC;
            // Angle of the hip centre over the feet centre, tipped toward lat. For example, hips
            // 0.1 to the right and 1.0 above the feet give atan2(0.1, 1) ≈ 5.7 degrees.
            float lean = Mathf.Atan2(Vector3.Dot(body, lat), Vector3.Dot(body, up)) * Mathf.Rad2Deg;
            d[1] = lean;

            // Roll of the body against world up, seen along the heading.
            Vector3 vUp   = Vector3.up - fwd * Vector3.Dot(Vector3.up, fwd);
            // Unlike the lean, this roll is taken against world up, with both vectors projected
            // onto the plane across the heading. It stays 0 when either projection vanishes.
            Vector3 vBody = body - fwd * Vector3.Dot(body, fwd);
            float roll = 0f;
            if (vUp.sqrMagnitude > 1e-8f && vBody.sqrMagnitude > 1e-8f)
                roll = -Mathf.Sign(Vector3.Dot(Vector3.Cross(vUp, vBody), fwd)) * Vector3.Angle(vUp, vBody);
            d[2] = roll;

            // All four board angles stay NaN when the rig has no board root.
            float boardRoll = float.NaN, boardPitch = float.NaN, boardYawRel = float.NaN, boardYaw = float.NaN;
            if (boardRoot != null)
            {
                Vector3 bUp = boardRoot.up, bFwd = boardRoot.forward;
                // Roll is the board's up tipped toward lat, pitch is its forward raised along the
                // normal, yawRel is its forward relative to the heading, and yaw is its world yaw.
                boardRoll   = Mathf.Atan2(Vector3.Dot(bUp, lat), Vector3.Dot(bUp, up)) * Mathf.Rad2Deg;
                boardPitch  = Mathf.Asin(Mathf.Clamp(Vector3.Dot(bFwd, up), -1f, 1f)) * Mathf.Rad2Deg;
                Vector3 bFlat = bFwd - up * Vector3.Dot(bFwd, up);
                boardYawRel = Mathf.Atan2(Vector3.Dot(bFlat, lat), Vector3.Dot(bFlat, fwd)) * Mathf.Rad2Deg;
                boardYaw    = YawOf(bFwd);
            }
            d[3] = boardRoll; d[4] = boardPitch; d[5] = boardYawRel; d[23] = boardYaw;

            // Hip centre relative to the input root position, split into lateral, normal and
            // forward components.
            Vector3 hipRel = hipC - root;
            d[6] = Vector3.Dot(hipRel, lat);
            d[7] = Vector3.Dot(hipRel, up);
            d[8] = Vector3.Dot(hipRel, fwd);

            // The same offset in a frame tilted by the lean.
            float incl = (UseLeanHint ? LeanHintDeg : rr != null ? rr.Inclination : lean) * Mathf.Deg2Rad;
            // The tilt comes from the hint when UseLeanHint is set, otherwise from a RiderRig's
            // Inclination, otherwise from the measured lean. Up is rotated toward lat by that
            // angle; at 90 degrees, leanUp equals lat.
            Vector3 leanUp  = up * Mathf.Cos(incl) + lat * Mathf.Sin(incl);
            Vector3 leanLat = lat * Mathf.Cos(incl) - up * Mathf.Sin(incl);
            d[9]  = Vector3.Dot(hipRel, leanLat);
            d[10] = Vector3.Dot(hipRel, leanUp);
            d[11] = Vector3.Dot(hipRel, fwd);
            // Hip height along the tilted up, less binding and ankle height, in leg lengths. For
            // example, (0.95 − 0.035 − 0.08) / 0.88 ≈ 0.95. It is NaN when the leg length is about
            // zero.
            d[12] = LegLength > 0.0001f ? (d[10] - BindingHeight - AnkleHeight) / LegLength : float.NaN;

            d[13] = RigMath.Flexion(ulF.position, llF.position, ftF.position);
            d[14] = RigMath.Flexion(ulR.position, llR.position, ftR.position);
            d[15] = ShankLean(ftF, llF.position, footFrameF, footRestF);
            d[16] = ShankLean(ftR, llR.position, footFrameR, footRestR);

            // Each world rotation is multiplied by the inverse of its rest rotation, so these are
            // identity at rest. The rotated axes below then show only the change from rest.
            Quaternion headQ  = head.rotation * Quaternion.Inverse(restRot[2]);
            Quaternion chestQ = upperChest.rotation * Quaternion.Inverse(restRot[1]);
            Quaternion hipsQ  = hips.rotation * Quaternion.Inverse(restRot[0]);
            Vector3 headFwd  = headQ * Vector3.forward;
            Vector3 chestFwd = chestQ * Vector3.forward;
            Vector3 chestUp  = chestQ * Vector3.up;
            Vector3 hipsFwd  = hipsQ * Vector3.forward;
            Vector3 hipsUp   = hipsQ * Vector3.up;
            d[17] = Elev(headFwd);
            d[18] = Elev(chestFwd);
            float gazeYaw, gazePitch;
            // Only the yaw output is stored.
            PoseMath.GazeAngles(chestQ, headFwd, out gazeYaw, out gazePitch);
            d[19] = gazeYaw;

            // Direction of travel: horizontal velocity, or the heading when nearly at rest.
            Vector3 flatVel = Vector3.ProjectOnPlane(inp.velocity, Vector3.up);
            // Direction of travel is the horizontal velocity above 0.5, otherwise the flattened
            // heading, reversed when forward speed is negative. A vertical heading flattens to
            // zero, and the length check then falls back to world forward.
            Vector3 travel = flatVel.magnitude > 0.5f
                ? flatVel.normalized
                : Vector3.ProjectOnPlane(inp.heading, Vector3.up).normalized * (inp.forwardSpeed < 0f ? -1f : 1f);
            if (travel.sqrMagnitude < 0.25f) travel = Vector3.forward;
            Vector3 headFlat = Vector3.ProjectOnPlane(headFwd, Vector3.up);
            // Head yaw relative to travel, wrapped to ±180. It reads 0 when the head looks
            // straight up or down and has no horizontal direction.
            d[20] = headFlat.sqrMagnitude > 1e-6f ? Wrap(YawOf(headFlat) - YawOf(travel)) : 0f;
            d[21] = YawOf(chestFwd);
            d[22] = YawOf(hipsFwd);
            d[24] = YawOf(travel);
            // Hip and chest roll toward lat about the surface normal, then chest pitch measured
            // within the chest's own flattened heading.
            d[25] = Mathf.Atan2(Vector3.Dot(hipsUp, lat), Vector3.Dot(hipsUp, up)) * Mathf.Rad2Deg;
            d[26] = Mathf.Atan2(Vector3.Dot(chestUp, lat), Vector3.Dot(chestUp, up)) * Mathf.Rad2Deg;
            // When the chest faces along the normal, the flattened chest heading falls back to the
            // surface heading.
            Vector3 chestFlat = RigMath.SafeNormalize(chestFwd - up * Vector3.Dot(chestFwd, up), fwd);
            d[27] = Mathf.Atan2(Vector3.Dot(chestUp, chestFlat), Vector3.Dot(chestUp, up)) * Mathf.Rad2Deg;
            // Total tilt of the hips' up axis from the surface normal, with no sign.
            d[41] = Vector3.Angle(hipsUp, up);

            // Hands ahead of the mid-chest along travel, then hand, hip, shoulder and head heights
            // above the root along the normal.
            d[28] = Vector3.Dot(handF.position - chestMid.position, travel);
            d[29] = Vector3.Dot(handR.position - chestMid.position, travel);
            d[38] = Vector3.Dot(handF.position - root, up);
            d[39] = Vector3.Dot(handR.position - root, up);
            d[37] = Vector3.Dot(hips.position - root, up);
            d[56] = Vector3.Dot(0.5f * (uaF.position + uaR.position) - root, up);
            d[57] = Vector3.Dot(head.position - root, up);
            // Distance of the head from the board plane through the root, taken along the board's
            // up and unsigned.
            d[58] = boardRoot != null ? Mathf.Abs(Vector3.Dot(head.position - boardRoot.position, boardRoot.up)) : float.NaN;
            // These use plain world y, not the surface normal.
            d[59] = handF.position.y - uaF.position.y;
            d[60] = handR.position.y - uaR.position.y;

            // Hands relative to the shoulder centre, in the chest frame.
            Vector3 shoulderC  = 0.5f * (uaF.position + uaR.position);
            // The shoulder line has its chest-forward and chest-up parts removed. The left axis of
            // the chest rotation is the fallback when the shoulders line up with that plane.
            Vector3 shoulderAx = uaF.position - uaR.position;
            shoulderAx = RigMath.SafeNormalize(shoulderAx - chestFwd * Vector3.Dot(shoulderAx, chestFwd) - chestUp * Vector3.Dot(shoulderAx, chestUp), chestQ * Vector3.left);
            Vector3 handFRel = handF.position - shoulderC;
            Vector3 handRRel = handR.position - shoulderC;
            d[61] = Vector3.Dot(handFRel, chestFwd);
            d[62] = Vector3.Dot(handFRel, chestUp);
            d[63] = Vector3.Dot(handFRel, shoulderAx);
            d[64] = Vector3.Dot(handRRel, chestFwd);
            d[65] = Vector3.Dot(handRRel, chestUp);
            d[66] = Vector3.Dot(handRRel, shoulderAx);

            // Lean of the hand centre over the feet centre, built like the body lean.
            Vector3 handsC = 0.5f * (handF.position + handR.position) - feetC;
            d[67] = Mathf.Atan2(Vector3.Dot(handsC, lat), Vector3.Dot(handsC, up)) * Mathf.Rad2Deg;

            // Segment-weighted centre of mass over the feet.
            Vector3 com = (0.081f * head.position
                         + 0.2485f * (hips.position + upperChest.position)
                         + 0.025f * (uaF.position + handF.position)
                         + 0.025f * (uaR.position + handR.position)
                         + 0.05f * (ulF.position + llF.position)
                         + 0.05f * (ulR.position + llR.position)
                         + 0.0305f * (llF.position + ftF.position)
                         + 0.0305f * (llR.position + ftR.position)) / 1f - feetC;
            // The weights sum to 1.0 (0.081 + 2×0.2485 + 4×0.025 + 4×0.05 + 4×0.0305), so the sum
            // is a weighted mean position. Each weight is applied to both end joints of a segment.
            // Its lean over the feet centre is computed as for the body.
            d[68] = Mathf.Atan2(Vector3.Dot(com, lat), Vector3.Dot(com, up)) * Mathf.Rad2Deg;

            // Grab locator heights above the root along the normal. They are NaN when a locator is
            // missing.
            d[30] = locNose != null ? Vector3.Dot(locNose.position - root, up) : float.NaN;
            d[31] = locTail != null ? Vector3.Dot(locTail.position - root, up) : float.NaN;
            // Twist of each end bone about the board root's local x, relative to its rest. The
            // nose value is sign-flipped and the tail value is not.
            d[32] = boardRoot != null && boardNose != null
                ? -TwistX(Quaternion.Inverse(boardRoot.rotation) * boardNose.rotation * Quaternion.Inverse(rootNoseRest)) : float.NaN;
            d[33] = boardRoot != null && boardTail != null
                ? TwistX(Quaternion.Inverse(boardRoot.rotation) * boardTail.rotation * Quaternion.Inverse(rootTailRest)) : float.NaN;

            // Passed through from the rig's own metrics.
            RigMetrics metrics = rig.Metrics;
            d[34] = metrics.grabError;
            d[35] = metrics.maxBoneAngularSpeed;

            // Dreadlock chains: mean angle of the root-to-tip direction from world down, and how far it trails behind the travel direction.
            float dreadHang = float.NaN, dreadTrail = float.NaN;
            // A chain hanging straight down gives hang 0 and trail 0. A chain pointing
            // horizontally against travel gives hang 90, and atan2(1, 0) gives trail 90. Both stay
            // NaN when there are no chains.
            if (dreadRoot.Count > 0)
            {
                float hang = 0f, trail = 0f;
                for (int i = 0; i < dreadRoot.Count; i++)
                {
                    Vector3 chain = dreadTip[i].position - dreadRoot[i].position;
                    hang  += Vector3.Angle(chain, Vector3.down);
                    trail += Mathf.Atan2(Vector3.Dot(chain, -travel), -chain.y) * Mathf.Rad2Deg;
                }
                dreadHang  = hang / dreadRoot.Count;
                dreadTrail = trail / dreadRoot.Count;
            }
            d[40] = dreadHang;
            d[55] = dreadTrail;

            // The controller's own values, copied unchanged. The state enum is stored as its
            // integer value.
            d[42] = inp.inclination;
            d[43] = inp.edgeAngle;
            d[44] = inp.slipAngle;
            d[45] = inp.steer;
            d[46] = inp.airYaw;
            d[47] = inp.airYawRate;
            d[48] = (int)inp.state;
            d[49] = inp.forwardSpeed;
            d[50] = inp.velocity.magnitude;
            // An infinite time to impact is stored as −1.
            d[51] = float.IsInfinity(inp.timeToImpact) ? -1f : inp.timeToImpact;
            d[52] = inp.brake;
            d[53] = inp.popCharge;
            d[54] = inp.grab ? 1f : 0f;
        }

        /// <summary>
        /// Takes the twist part of the rotation about local x, whose angle is 2·atan2(x, w). For
        /// example, 30 degrees about x gives 2 × 15 = 30. The same rotation written with w negative
        /// gives 2 × (−165) = −330, which Wrap returns to 30.
        /// </summary>
        static float TwistX(Quaternion q)
        {
            // Swing-twist about the local x axis: rotation angle of the twist part.
            return Wrap(2f * Mathf.Atan2(q.x, q.w) * Mathf.Rad2Deg);
        }

        // Forward lean of the shank in the foot's sagittal plane.
        float ShankLean(Transform foot, Vector3 knee, Quaternion footFrame, Quaternion footRest)
        {
            // The result is the knee's offset from the ankle, measured from the foot's up toward
            // its forward. A shank straight along up reads 0.
            Vector3 f, u;
            // Use the rig's foot frame when the skeleton is bound; otherwise fall back to the joint's own axes.
            if (haveFootFrames)
            {
                // Carries the foot's change from rest into the skeleton's foot frame, so forward
                // and up follow the foot axes rather than the bone's raw axes.
                var cur = foot.rotation * Quaternion.Inverse(footRest) * footFrame;
                f = cur * Vector3.forward; u = cur * Vector3.up;
            }
            else { u = foot.up; f = foot.forward; }
            // Only the parts of the offset along forward and up count, so sideways knee motion
            // does not change the angle.
            Vector3 s = knee - foot.position;
            return Mathf.Atan2(Vector3.Dot(s, f), Vector3.Dot(s, u)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Allocates 69 channels, each one step long per slot. Masks are disabled when the probes
        /// are invalid. Clearing havePrev makes the first step's angular speed 0. The silhouette
        /// probe is created and bound once, then kept for later runs.
        /// </summary>
        public ProbeRun BeginRun(string name, float dt, int steps, MaskMode masks, int stride)
        {
            run       = new ProbeRun { name = name, dt = dt, capacity = steps,
                                       ch = new float[69][] };
            for (int i = 0; i < 69; i++) run.ch[i] = new float[steps];
            maskMode  = Valid ? masks : MaskMode.None;
            maskStride = Mathf.Max(1, stride);
            havePrev  = false;
            camera.Reset();
            if (maskMode != MaskMode.None && sil == null)
            {
                sil = new SilhouetteProbe(MaskWidth, MaskHeight);
                sil.Bind(rig.CharacterRoot, rig.BoardRoot);
            }
            return run;
        }

        /// <summary>
        /// Steps outside capacity are ignored. Count becomes k + 1, so it assumes steps arrive in
        /// increasing order.
        /// </summary>
        public void Record(RigInput input, int k)
        {
            if (!Valid || run == null) return;
            if (k < 0 || k >= run.capacity) return;
            Measure(input, tmp);

            // Angular speed of every tracked bone in its local frame.
            float maxSpeed = 0f;
            // In degrees per second, in each bone's local frame, keeping the largest value over
            // all tracked bones.
            for (int i = 0; i < tracked.Length; i++)
            {
                var t = tracked[i];
                if (t == null) continue;
                Quaternion cur = t.localRotation;
                if (havePrev)
                {
                    float d = Quaternion.Angle(prevLocal[i], cur) / run.dt;
                    if (d > maxSpeed) maxSpeed = d;
                }
                prevLocal[i] = cur;
            }
            havePrev = true;
            tmp[36] = maxSpeed;

            // Channel 0 is the step time. The whole scratch array, including channels 0 and 36, is
            // then copied into column k.
            tmp[0] = k * run.dt;
            for (int i = 0; i < 69; i++) run.ch[i][k] = tmp[i];
            run.count = k + 1;
            camera.Update(input, run.dt);
            if (maskMode != MaskMode.None && sil != null && sil.Ready && (k % maskStride) == 0)
                SampleMasks(input, k);
        }

        // --- Visual verification: rasterised silhouettes from the chase camera and a side view.

        // Debug aid: writes the current rasterised mask as a PNG so it can be compared against a reference image.
        void WriteMaskPng(string tag)
        {
            // Later bit tests overwrite earlier ones, so bits 4 and 8 win. Either of those is
            // drawn lighter when bit 1 is also set. Any failure is logged as a warning and not
            // passed on.
            try
            {
                var tex = new Texture2D(sil.Width, sil.Height, TextureFormat.RGB24, false);
                var px = new Color32[sil.Width * sil.Height];
                for (int y = 0; y < sil.Height; y++)
                for (int x = 0; x < sil.Width; x++)
                {
                    ushort m = sil.Mask[y * sil.Width + x];
                    Color32 c = new Color32(40, 40, 40, 255);
                    if ((m & 16) != 0) c = new Color32(90, 90, 120, 255);
                    if ((m & 2) != 0)  c = new Color32(60, 150, 60, 255);
                    if ((m & 64) != 0) c = new Color32(200, 170, 120, 255);
                    if ((m & 1) != 0)  c = new Color32(150, 150, 150, 255);
                    if ((m & 4) != 0)  c = (m & 1) != 0 ? new Color32(255, 140, 140, 255) : new Color32(230, 30, 30, 255);
                    if ((m & 8) != 0)  c = (m & 1) != 0 ? new Color32(140, 140, 255, 255) : new Color32(30, 60, 230, 255);
                    // Mask row 0 goes to the last texture row, because Texture2D pixel rows start
                    // at the bottom.
                    px[(sil.Height - 1 - y) * sil.Width + x] = c;
                }
                tex.SetPixels32(px); tex.Apply();
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(MaskPngDir, "mask_" + tag + ".png"), ImageConversion.EncodeToPNG(tex));
                UnityEngine.Object.Destroy(tex);
            }
            catch (Exception ex) { Debug.LogWarning("[RigLab] mask png: " + ex.Message); }
        }

        void SampleMasks(RigInput input, int k)
        {
            // Every value starts as NaN, so anything that cannot be measured for this frame stays
            // NaN.
            var fm = new MaskFrame { step = k, time = k * run.dt };
            for (int i = 0; i < fm.v.Length; i++) fm.v[i] = float.NaN;
            Vector3 up  = RigMath.SafeNormalize(input.surfaceNormal, Vector3.up);

            if ((maskMode & MaskMode.Chase) != 0)
            {
                // Draws the chase-camera view. The extra output of the call is kept as value 7.
                float vm; sil.Rasterise(camera.Position, camera.Rotation, 65f, input.rootPosition, up, out vm);
                fm.v[7] = vm;

                // Metres per pixel at the chest's depth, so the signed distances come out in metres.
                Vector3 tV = Quaternion.Inverse(camera.Rotation) * (upperChest.position - camera.Position);
                // Pixel size in metres at the chest's depth, with the depth held to at least 0.5,
                // using the same fixed tangent as KneeVisible. It turns the pixel signed distances
                // into metres.
                float perPix = 2f * Mathf.Max(0.5f, tV.z) * Mathf.Tan(0.567232f) / sil.Height;
                fm.v[0] = sil.SignedDistance(2, 0) * perPix;
                fm.v[1] = sil.SignedDistance(3, 0) * perPix;
                fm.v[10] = tmp[19];

                // Writes only when a folder is set, and only at mask counts 0, 20 and 40, so at
                // most three images per run.
                if (MaskPngDir != null && run.masks.Count % 20 == 0 && run.masks.Count <= 40)
                    WriteMaskPng(run.name + "_" + run.masks.Count);

                int bx0, by0, bx1, by1;
                int imgF = sil.Height - 1;
                float csx, csy, cdx, cdy;
                // Horizontal centroid gap between ids 7 and 6, scaled by the width of id 6's box,
                // with the width held to at least 1. For example, (520 − 480) / 100 gives 0.4.
                if (sil.BBox(6, out bx0, out by0, out bx1, out by1)
                    && sil.Centroid(7, 0, imgF, out csx, out csy)
                    && sil.Centroid(6, 0, imgF, out cdx, out cdy))
                    fm.v[2] = (csx - cdx) / Mathf.Max(1f, bx1 - bx0 + 1);

                int tx0, ty0, tx1, ty1;
                // Band roll over the top 12% of id 4's box, at least 3 rows; a box 200 rows tall
                // gives 24.
                if (sil.BBox(4, out tx0, out ty0, out tx1, out ty1))
                    fm.v[3] = sil.BandRoll(4, ty0, ty0 + Mathf.Max(3, Mathf.RoundToInt(0.12f * (ty1 - ty0 + 1))));

                int cx0, cy0, cx1, cy1;
                if (sil.BBox(0, out cx0, out cy0, out cx1, out cy1))
                {
                    // Despite its name, bw is the box height in rows. It sets a top band of 25%
                    // and a bottom band of 15%, each at least 3 rows.
                    int bw = cy1 - cy0 + 1;
                    fm.v[4] = sil.BandRoll(0, cy0, cy0 + Mathf.Max(3, Mathf.RoundToInt(0.25f * bw)));
                    fm.v[5] = sil.BandRoll(0, cy1 - Mathf.Max(3, Mathf.RoundToInt(0.15f * bw)), cy1);
                }

                float Cx, Cy;
                // Angle from id 6's centroid to id 8's, measured from the image's row axis, along
                // which y grows downward.
                if (sil.Centroid(8, 0, imgF, out Cx, out Cy)
                    && sil.Centroid(6, 0, imgF, out cdx, out cdy))
                    fm.v[6] = Mathf.Atan2(Cx - cdx, Cy - cdy) * Mathf.Rad2Deg;
            }

            if ((maskMode & MaskMode.Side) != 0)
            {
                // The side view is drawn without the root and up used by the chase view. The mean
                // of the kinematic knee flexions is stored beside the image-based knee angle.
                Vector3 sp; Quaternion sr; ChaseCameraModel.SideView(input, out sp, out sr);
                float vmS;
                sil.Rasterise(sp, sr, 65f, Vector3.zero, Vector3.zero, out vmS);
                fm.v[8] = KneeVisible(sp, sr, input, up);
                fm.v[9] = 0.5f * (tmp[13] + tmp[14]);
            }
            run.masks.Add(fm);
        }

        // Knee bend as seen in the side view: the difference between the outline slopes of the
        // upper and the lower leg, on the side the rider is travelling towards.
        float KneeVisible(Vector3 camPos, Quaternion camRot, RigInput input, Vector3 up)
        {
            // The height scale is the hip height along the normal from the step just measured, at
            // least 0.2. The row mapping projects a point that far above the root into camera
            // space and turns it into a pixel row, with row 0 at the top.
            float lL = Mathf.Max(0.2f, tmp[7]);
            var V = UnityEngine.Matrix4x4.TRS(camPos, camRot, Vector3.one).inverse;
            float tanH = Mathf.Tan(0.567232f);
            Func<float, int> row = h =>
            {
                Vector3 c = V.MultiplyPoint3x4(input.rootPosition + up * h);
                return Mathf.RoundToInt((0.5f - c.y / (c.z * tanH) * 0.5f) * sil.Height);
            };
            Vector3 heading = Vector3.ProjectOnPlane(input.heading, up).normalized;
            Vector3 vel     = Vector3.ProjectOnPlane(input.velocity, up);
            // Travel is chosen as in Measure but flattened on the surface plane. Its sign against
            // the camera's right picks which outline edge the slopes are read from.
            Vector3 hDir = vel.magnitude > 0.5f ? vel.normalized : heading * (input.forwardSpeed < 0f ? -1f : 1f);
            Vector3 right = camRot * Vector3.right;
            float axSign = Vector3.Dot(hDir, right) >= 0f ? 1f : -1f;

            float upperSlope, lowerSlope;
            // With a height scale of 0.9, the upper band spans 0.765 to 0.495 above the root and
            // the lower band 0.36 to 0.135. Either band failing gives NaN.
            if (!sil.OutlineSlope(4, row(0.85f * lL), row(0.55f * lL), axSign, out upperSlope)) return float.NaN;
            if (!sil.OutlineSlope(4, row(0.40f * lL), row(0.15f * lL), axSign, out lowerSlope)) return float.NaN;
            float aU = Mathf.Atan(upperSlope) * Mathf.Rad2Deg, aL = Mathf.Atan(lowerSlope) * Mathf.Rad2Deg;
            return Mathf.Abs(aU - aL);
        }

        // --- Self-test --------------------------------------------------------------------------------

        public bool SelfTest(RigInput input, out List<string> lines)
        {
            // Moves the hips 1 cm along each surface axis, then bends each knee by 5 degrees.
            // After each change it checks that Measure reports the change, and it restores every
            // bone before moving on.
            lines = new List<string>();
            bool ok = true;
            if (!Valid) { lines.Add("probes not valid: " + Note); return false; }

            var d0  = new float[69];
            var d1  = new float[69];
            Measure(input, d0);

            // Built like Measure's frame but with no fallback, so the axis order and signs match
            // channels 7, 6 and 8.
            Vector3 up  = RigMath.SafeNormalize(input.surfaceNormal, Vector3.up);
            Vector3 fwd = Vector3.ProjectOnPlane(input.heading, up).normalized;
            Vector3 lat = Vector3.Cross(up, fwd);
            var axes = new[] { up, lat, fwd };
            var name = new[] { "F.up", "F.right", "F.forward" };
            var chan = new[] { 7, 6, 8 };
            Vector3 keep = hips.position;

            for (int i = 0; i < 3; i++)
            {
                // Measure takes the hip centre from the upper-leg positions, so this shift reaches
                // the offset channels only if those bones follow the hips transform.
                hips.position = keep + axes[i] * 0.01f;
                Measure(input, d1);
                float pd = d1[chan[i]] - d0[chan[i]];
                float z0 = d1[9] - d0[9];
                float ax = d1[10] - d0[10];
                float ay = d1[11] - d0[11];
                // The change in the tilted-frame offsets should also be 1 cm in length, because
                // that frame is a rotation of the surface frame. Both checks allow 1 mm.
                float rms = Mathf.Sqrt(z0 * z0 + ax * ax + ay * ay);
                bool w = Mathf.Abs(pd - 0.01f) <= 0.001f && Mathf.Abs(rms - 0.01f) <= 0.001f;
                if (!w) ok = false;
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "hips +1.00 cm along {0}: probe F channel {1:0.000} cm, K frame {2:0.000} cm  {3}",
                    name[i], pd * 100f, rms * 100f, w ? "ok" : "MISS"));
            }
            hips.position = keep;

            var ul = new[] { ulF, ulR }; var ll = new[] { llF, llR }; var ft = new[] { ftF, ftR };
            int[] kch = { 13, 14 };
            string[] tag = { "front", "rear" };
            for (int s = 0; s < 2; s++)
            {
                Vector3 a0 = ul[s].position, kn0 = ll[s].position, an0 = ft[s].position;
                Quaternion q0 = ll[s].rotation;
                Vector3 thigh = kn0 - a0, shank = an0 - kn0;
                float a12 = Vector3.Angle(thigh, shank);
                // The normal of the thigh–shank plane is the natural hinge. A straight leg has no
                // such plane, so the axis is crossed with lat instead.
                Vector3 natAxis = Vector3.Cross(thigh, shank);
                if (natAxis.sqrMagnitude < 1e-8f) natAxis = Vector3.Cross(thigh, lat);
                natAxis.Normalize();

                // Try +5 deg about the natural bend axis; if that does not increase the bend, rotate the other way.
                ll[s].rotation = Quaternion.AngleAxis(5f, natAxis) * q0;
                // The thigh vector is reused from before the bend, because only the lower leg is
                // rotated.
                float a = Vector3.Angle(kn0 - a0, ft[s].position - ll[s].position);
                float sign = +1f;
                if (a < a12)
                { ll[s].rotation = Quaternion.AngleAxis(-5f, natAxis) * q0;
                  a = Vector3.Angle(kn0 - a0, ft[s].position - ll[s].position);
                  sign = -1f; }
                // The actual bend must be within 0.05 degrees of 5, and the probe's reading within
                // 0.5 degrees of it.
                float injected = a - a12;
                Measure(input, d1);
                float got = d1[kch[s]] - d0[kch[s]];
                // Restored before the next side, so the rear knee test starts from the untouched
                // pose.
                ll[s].rotation = q0;
                bool w = Mathf.Abs(injected - 5f) <= 0.05f && Mathf.Abs(got - 5f) <= 0.5f;
                if (!w) ok = false;
                lines.Add(string.Format(CultureInfo.InvariantCulture,
                    "{0} knee +5.00 deg (injected {1:0.000}, about {2}): probe reports {3:0.000} deg ({4:0.0}% of 5)  {5}",
                    tag[s], injected, sign > 0 ? "+n" : "-n", got, 100f * got / 5f, w ? "ok" : "MISS"));
            }

            // The perturbations must have left no trace in the skeleton.
            Measure(input, d1);
            // Compares the hip height and both knee channels with the first measurement. Hip
            // height must match to 1e−5 and the knees to 1e−3.
            bool restored = Mathf.Abs(d1[7] - d0[7]) < 1e-5f && Mathf.Abs(d1[13] - d0[13]) < 1e-3f && Mathf.Abs(d1[14] - d0[14]) < 1e-3f;
            if (!restored) ok = false;
            lines.Add("bones restored: " + (restored ? "yes" : "NO"));
            return ok;
        }


        /// <summary>
        /// Passes this probe set along with the run, so the analysis can read the rest measures and
        /// bones.
        /// </summary>
        public FormBlock Analyse(ProbeRun r, ScriptedRigInput script, RigTuning tuning)
        {
            return FormAnalysis.Run(this, r, script, tuning);
        }

        // --- Live readout -----------------------------------------------------------------------------

        public string Describe(float[] d)
        {
            // Leg lengths here is channel 12, the tilted hip height less binding and ankle,
            // expressed in leg lengths.
            return string.Format(CultureInfo.InvariantCulture,
                "knee F {0:0} R {1:0} deg  shank F {2:0} R {3:0} deg  lean {4:0.0} deg  hips {5:0.000} L  head elev {6:0} deg",
                d[13], d[14], d[15], d[16], d[1], d[12], d[17]);
        }
    }
}
