/*
 * Poses a snowboard rig and answers queries about where its base and named attachment points are.
 * Bind must run first. It finds the nose and tail bones and the locator transforms under
 * boardRoot, records their rest rotations relative to the root, and skins every readable mesh
 * vertex once to build a board-local base profile tagged with nose and tail weights. Apply then
 * sets the root's world pose and pitches the two tip bones about board-local X from those rest
 * frames, and ReadFlex reverses that rotation. The LowestBase and LowestOverProfile queries bend
 * the cached profile points in code for any given pose and flex rather than reading the posed
 * mesh.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using System;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Drives the snowboard deck: the board root takes the solved world pose, and the
    /// Board_Nose/Board_Tail bones pitch about board-local X for the tip flex. Flex is
    /// absolute about the bind rotations captured in Bind.
    /// </summary>
    public class BoardRig : MonoBehaviour
    {
        /// <summary>
        /// Bind searches only under this transform, and every cached position is in its local
        /// frame; while it is null, Bind fails, Apply does nothing and TryGetLocator returns false.
        /// </summary>
        public Transform boardRoot;          // "Board" bone
        /// <summary>
        /// Lateral X offset shared by both fallback binding locators.
        /// </summary>
        public const float BindingX = -0.05f;

        // Fallback locators (board-root-local pose) when a board rig has no locator bones.
        static Dictionary<string, Pose> fallback;
        /// <summary>
        /// Built on first use and shared by all instances; Bind also uses its keys as the set of
        /// names it accepts as locators.
        /// </summary>
        static Dictionary<string, Pose> Fallback => fallback ?? (fallback = BuildFallback());

        /// <summary>
        /// Bind lists each of these names in Warnings when no transform with that name is found.
        /// </summary>
        static readonly string[] LocatorNames =
        {
            "Loc_Binding_Front", "Loc_Binding_Rear",
            "Loc_Grab_ToeMid", "Loc_Grab_HeelMid",
            "Loc_Grab_ToeFront", "Loc_Grab_HeelFront",
            "Loc_Grab_ToeRear", "Loc_Grab_HeelRear",
            "Loc_Grab_Nose", "Loc_Grab_Tail",
        };

        Transform noseBone, tailBone;
        /// <summary>
        /// Bone rotations relative to boardRoot, captured at Bind; Apply pitches on top of them and
        /// ReadFlex divides them out.
        /// </summary>
        Quaternion noseRest, tailRest;
        /// <summary>
        /// Each tip bone's parent rotation relative to boardRoot at Bind, or identity when the bone
        /// has no parent.
        /// </summary>
        Quaternion noseParentRest, tailParentRest;
        /// <summary>
        /// Local rotations at Bind, which RestoreRest writes back before a rebind.
        /// </summary>
        Quaternion noseLocalRest, tailLocalRest;
        bool bound;

        /// <summary>
        /// Toe entries sit at +X with identity rotation and heel entries mirror them at -X yawed
        /// 180 degrees; front entries are at +Z and rear entries at -Z, the nose grab faces -X and
        /// the tail grab faces +X.
        /// </summary>
        static Dictionary<string, Pose> BuildFallback()
        {
            var id = Quaternion.identity;
            var yaw180 = Quaternion.AngleAxis(180f, Vector3.up);
            var noseId = Quaternion.LookRotation(Vector3.left, Vector3.up);
            var tailId = Quaternion.LookRotation(Vector3.right, Vector3.up);
            return new Dictionary<string, Pose>
            {
                { "Loc_Binding_Front",    new Pose(new Vector3(BindingX,  0.030f,  0.26f),
                    Quaternion.LookRotation(new Vector3( 0.966f, 0f, 0.259f), Vector3.up)) },
                { "Loc_Binding_Rear",     new Pose(new Vector3(BindingX,  0.030f, -0.26f),
                    Quaternion.LookRotation(new Vector3( 0.988f, 0f, -0.156f), Vector3.up)) },
                { "Loc_Grab_ToeMid",      new Pose(new Vector3( 0.126f,  0.0055f, 0.00f), id) },
                { "Loc_Grab_HeelMid",     new Pose(new Vector3(-0.126f,  0.0055f, 0.00f), yaw180) },
                { "Loc_Grab_ToeFront",    new Pose(new Vector3( 0.140f,  0.004f,  0.47f), id) },
                { "Loc_Grab_HeelFront",   new Pose(new Vector3(-0.140f,  0.004f,  0.47f), yaw180) },
                { "Loc_Grab_ToeRear",     new Pose(new Vector3( 0.140f,  0.004f, -0.47f), id) },
                { "Loc_Grab_HeelRear",    new Pose(new Vector3(-0.140f,  0.004f, -0.47f), yaw180) },
                { "Loc_Grab_Nose",        new Pose(new Vector3(0f, 0.04f,  0.76f), noseId) },
                { "Loc_Grab_Tail",        new Pose(new Vector3(0f, 0.04f, -0.76f), tailId) },
            };
        }

        // Mesh-derived base profile (board-root-local): per Z bin and side of X, the lowest
        // skinned vertex and the outermost vertex within ProfileBaseBand above it, each
        // with its nose and tail skin weight so a tip flex can be applied to it.
        public bool HasBaseProfile => profCount > 0;
        public int BaseProfileCount => profCount;

        /// <summary>
        /// Width of a profile bin along board-local Z, in the same units as the mesh positions.
        /// </summary>
        const float ProfileBin = 0.01f;
        /// <summary>
        /// A vertex counts as near its cohort's lowest point when it is at most this much higher.
        /// </summary>
        const float ProfileBaseBand = 0.002f;
        /// <summary>
        /// Number of valid entries in profPos, profNose and profTail; the arrays can be larger.
        /// </summary>
        int profCount;
        /// <summary>
        /// Root-local positions of the nose and tail bones at bind; flex rotates profile points
        /// about these.
        /// </summary>
        Vector3 nosePivot, tailPivot;
        public float[] BaseReliefU => reliefU;      // local Z of each bin center
        public float[] BaseReliefB => reliefB;      // bin's lowest point above the profile minimum
        public int BaseReliefCount => reliefCount;
        /// <summary>
        /// Only the first reliefCount entries are filled.
        /// </summary>
        float[] reliefU, reliefB;
        int reliefCount;

        // The profile over the posed board, measured against the line (xs, ys) along fwd.
        public float LowestOverProfile(Vector3 worldPosition, Quaternion worldRotation,
            float flexNose, float flexTail,
            Vector3 origin, Vector3 fwd, Vector3 up, float[] xs, float[] ys, int n, out Vector3 lowest)
        {
            lowest = worldPosition;
            // Returns NaN and leaves lowest at worldPosition when there is no profile or fewer
            // than two line samples.
            if (profCount == 0 || n < 2) return float.NaN;
            // Same sign convention as Apply; a non-finite flex is treated as zero.
            var rotN = Quaternion.AngleAxis(RigMath.IsFinite(flexNose) ? -flexNose : 0f, Vector3.right);
            var rotT = Quaternion.AngleAxis(RigMath.IsFinite(flexTail) ? flexTail : 0f, Vector3.right);
            var q0 = worldPosition - origin;
            var best = float.MaxValue;
            var bestLocal = Vector3.zero;
            for (var i = 0; i < profCount; i++)
            {
                var p = profPos[i];
                var d = p;
                var wn = profNose[i];
                var wt = profTail[i];
                // Moves the point by its nose weight times the displacement a full rotation about
                // the pivot would give. With the pivot at z 0.42 and p at z 0.72, flexNose 10
                // gives rotN = AngleAxis(-10, X), which raises the tip about 0.052 in Y; a weight
                // of 0.5 raises it about 0.026.
                if (wn > 0f) d += wn * (nosePivot + rotN * (p - nosePivot) - p);
                if (wt > 0f) d += wt * (tailPivot + rotT * (p - tailPivot) - p);
                // World-space offset of the bent point from origin.
                var w = q0 + worldRotation * d;
                // Clearance: the point's height along up minus the value GrindBridge.LineY returns
                // at the point's coordinate along fwd.
                var s = Vector3.Dot(w, up) - GrindBridge.LineY(xs, ys, n, Vector3.Dot(w, fwd));
                if (s < best) { best = s; bestLocal = d; }
            }
            lowest = worldPosition + worldRotation * bestLocal;
            return best == float.MaxValue ? float.NaN : best;
        }

        /// <summary>
        /// Two cohorts per Z bin, even for x &lt; 0 and odd otherwise. A point at zMin + 0.034 with
        /// x = -0.1 falls in bin 3 and gets key 6. The clamp puts out-of-range points in the first
        /// or last bin.
        /// </summary>
        static int Key(Vector3 p, float zMin, int bins) =>
            Mathf.Clamp(Mathf.FloorToInt((p.z - zMin) / ProfileBin), 0, bins - 1) * 2 + (p.x < 0f ? 0 : 1);
        /// <summary>
        /// Appends at profCount; the caller has already sized the arrays for every cohort.
        /// </summary>
        void AddProfile(List<Vector3> pos, List<float> wn, List<float> wt, int i)
        {
            profPos[profCount] = pos[i];
            profNose[profCount] = wn[i];
            profTail[profCount] = wt[i];
            profCount++;
        }

        /// <summary>
        /// Adds one bone influence to a vertex's linear-blend skinned position and tallies weight
        /// that belongs to the nose or tail bone.
        /// </summary>
        void Acc(ref Vector3 world, ref float n, ref float tl,
            Matrix4x4[] skin, Transform[] bones, int b, float w, Vector3 v)
        {
            // !(w > 0f) also rejects NaN weights; invalid indices and null bones are skipped, so
            // their weight is lost.
            if (!(w > 0f) || b < 0 || b >= bones.Length || bones[b] == null) return;
            world += w * skin[b].MultiplyPoint3x4(v);
            // Only an exact match with the bound bone counts, so weight on any other bone,
            // including children of the tip bones, adds nothing to n or tl.
            if (bones[b] == noseBone) n += w;
            else if (bones[b] == tailBone) tl += w;
        }

        /// Profile minimum along up for the given pose. flex* are the bone pitch in
        /// CLIP DEGREES (0 = bind).
        public float LowestBase(Vector3 worldPosition, Quaternion worldRotation, float flexNose, float flexTail,
            Vector3 origin, Vector3 up) =>
            LowestBase(worldPosition, worldRotation, flexNose, flexTail, origin, up, out _);

        public float LowestBase(Vector3 worldPosition, Quaternion worldRotation, float flexNose, float flexTail,
            Vector3 origin, Vector3 up, out Vector3 lowest) =>
            LowestBase(worldPosition, worldRotation, flexNose, flexTail, origin, up, Vector3.zero, 0f, out lowest);

        /// With lineBand > 0 only vertices within the band of the line through the board
        /// along lineDir are considered.
        public float LowestBase(Vector3 worldPosition, Quaternion worldRotation, float flexNose, float flexTail,
            Vector3 origin, Vector3 up, Vector3 lineDir, float lineBand, out Vector3 lowest)
        {
            lowest = worldPosition;
            if (profCount == 0) return float.NaN;
            var rotN = Quaternion.AngleAxis(RigMath.IsFinite(flexNose) ? -flexNose : 0f, Vector3.right);
            var rotT = Quaternion.AngleAxis(RigMath.IsFinite(flexTail) ? flexTail : 0f, Vector3.right);
            // Moving up into the board frame lets each point's height come from one dot product,
            // without transforming every point to world space.
            var normalLocal = Quaternion.Inverse(worldRotation) * up;
            var q0 = worldPosition - origin;
            // Height of the board root along up above origin; the point heights are added to it.
            var baseSupport = Vector3.Dot(q0, up);
            var best = float.MaxValue;
            var bestLocal = Vector3.zero;
            var off = lineBand > 0f;
            var dirLocal = Vector3.zero;
            var dirOrigin = 0f;
            if (off)
            {
                var side = Vector3.Cross(up, lineDir);
                // When lineDir is parallel to up there is no sideways direction, and the band
                // filter is turned off.
                if (side.sqrMagnitude < 1e-8f) off = false;
                else
                {
                    side.Normalize();
                    dirLocal = Quaternion.Inverse(worldRotation) * side;
                    // Board root's sideways offset from origin; adding a point's local sideways
                    // offset gives its distance across the line through origin along lineDir.
                    dirOrigin = Vector3.Dot(worldPosition - origin, side);
                }
            }
            for (var i = 0; i < profCount; i++)
            {
                var p = profPos[i];
                var d = p;
                var wn = profNose[i];
                var wt = profTail[i];
                if (wn > 0f) d += wn * (nosePivot + rotN * (p - nosePivot) - p);
                if (wt > 0f) d += wt * (tailPivot + rotT * (p - tailPivot) - p);
                // Skips points farther than lineBand across that line.
                if (off && Mathf.Abs(dirOrigin + Vector3.Dot(d, dirLocal)) > lineBand) continue;
                var s = Vector3.Dot(d, normalLocal);
                if (s < best) { best = s; bestLocal = d; }
            }
            lowest = worldPosition + worldRotation * bestLocal;
            // If the band excluded every point, the result is NaN and lowest stays worldPosition.
            return best == float.MaxValue ? float.NaN : baseSupport + best;
        }

        /// <summary>
        /// Undoes Apply's flex on the tip bones.
        /// </summary>
        void RestoreRest()
        {
            if (noseBone != null) noseBone.localRotation = noseLocalRest;
            if (tailBone != null) tailBone.localRotation = tailLocalRest;
        }

        /// Pose the deck: solved world pose, then the nose/tail pitch flex.
        /// flex in CLIP DEGREES about bind.
        public void Apply(Vector3 worldPosition, Quaternion worldRotation, float flexNose, float flexTail)
        {
            if (boardRoot == null) return;
            // A non-finite pose leaves the whole rig untouched.
            if (!RigMath.IsFinite(worldPosition) || !RigMath.IsFinite(worldRotation)) return;
            boardRoot.SetPositionAndRotation(worldPosition, RigMath.Normalized(worldRotation));
            // Before Bind only the root moves.
            if (!bound) return;

            // The parent's bind rotation is divided out, so while the parent keeps its bind pose
            // relative to the root, the bone's root-relative rotation becomes pitch times bind;
            // flex 0 gives the bind rotation. A non-finite flex leaves that bone as it was.
            if (noseBone != null && RigMath.IsFinite(flexNose))
                noseBone.localRotation =
                    Quaternion.Inverse(noseParentRest) *
                    Quaternion.AngleAxis(-flexNose, Vector3.right) * noseRest;
            if (tailBone != null && RigMath.IsFinite(flexTail))
                tailBone.localRotation =
                    Quaternion.Inverse(tailParentRest) *
                    Quaternion.AngleAxis(flexTail, Vector3.right) * tailRest;
        }

        /// The current posed flex in clip degrees.
        public void ReadFlex(out float flexNose, out float flexTail)
        {
            flexNose = flexTail = 0f;
            if (!bound) return;
            // Reverses Apply: the parent and rest frames are multiplied back out to leave only the
            // pitch, which is then negated for the nose to match Apply's sign.
            if (noseBone != null)
                flexNose = -SignedAboutRight(noseParentRest * noseBone.localRotation * Quaternion.Inverse(noseRest));
            if (tailBone != null)
                flexTail = SignedAboutRight(tailParentRest * tailBone.localRotation * Quaternion.Inverse(tailRest));
        }

        /// <summary>
        /// Signed angle of q about +X. AngleAxis(-10, X) may come back as 10 about -X or 350 about
        /// +X, and both yield -10. Only the sign of axis.x is read, so q is taken to be a rotation
        /// about X.
        /// </summary>
        static float SignedAboutRight(Quaternion q)
        {
            q.ToAngleAxis(out var angle, out var axis);
            if (angle > 180f) angle -= 360f;
            return axis.x < 0f ? -angle : angle;
        }

        /// Locator world pose. Returns false when the locator is unknown.
        private readonly Dictionary<string, Transform> locators = new Dictionary<string, Transform>(16);
        public bool TryGetLocator(string name, out Vector3 worldPosition, out Quaternion worldRotation)
        {
            worldPosition = Vector3.zero;
            worldRotation = Quaternion.identity;
            if (string.IsNullOrEmpty(name)) return false;
            // Unity's overloaded null check sends destroyed transforms to the fallback.
            if (locators.TryGetValue(name, out var t) && t != null)
            {
                worldPosition = t.position;
                worldRotation = t.rotation;
                return true;
            }
            // Fallback poses follow the root's current pose only, so tip flex does not move them.
            if (boardRoot == null || !Fallback.TryGetValue(name, out var p)) return false;
            worldPosition = boardRoot.TransformPoint(p.position);
            worldRotation = boardRoot.rotation * p.rotation;
            return true;
        }

        /// Locator in the board-root frame.
        public bool TryGetLocatorRest(string name, out Vector3 boardPosition, out Quaternion boardRotation)
        {
            boardPosition = Vector3.zero;
            boardRotation = Quaternion.identity;
            if (string.IsNullOrEmpty(name)) return false;
            // Measured from the transform's current world pose, expressed in the root frame.
            if (boardRoot != null && locators.TryGetValue(name, out var t) && t != null)
            {
                var invRoot = Quaternion.Inverse(boardRoot.rotation);
                boardPosition = invRoot * (t.position - boardRoot.position);
                boardRotation = invRoot * t.rotation;
                return true;
            }
            // The fallback table needs no boardRoot.
            if (!Fallback.TryGetValue(name, out var p)) return false;
            boardPosition = p.position;
            boardRotation = p.rotation;
            return true;
        }

        /// <summary>
        /// Empty when Bind found everything, otherwise names each missing bone or locator.
        /// </summary>
        public string Warnings { get; private set; } = "";
        /// <summary>
        /// Empty until the first profile build; only the first profCount entries are valid.
        /// </summary>
        Vector3[] profPos = Array.Empty<Vector3>();
        float[] profNose = Array.Empty<float>(), profTail = Array.Empty<float>();

        public bool IsBound => bound;

        /// Resolve and cache the bone references.
        public bool Bind(out string error)
        {
            error = "";
            // Apply has changed the tip bones' local rotations, and capturing them now would bake
            // the current flex into the rest frames and the profile.
            if (bound) RestoreRest(); // rebind with clean bind frames
            bound = false;
            locators.Clear();
            noseBone = tailBone = null;
            if (boardRoot == null) { error = "boardRoot is not set"; return false; }

            // Includes inactive children and boardRoot itself. The first transform with each name
            // wins and later duplicates are ignored; a transform named as a tip bone is never
            // stored as a locator.
            foreach (var t in boardRoot.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Board_Nose" && noseBone == null) noseBone = t;
                else if (t.name == "Board_Tail" && tailBone == null) tailBone = t;
                else if (Fallback.ContainsKey(t.name) && !locators.ContainsKey(t.name)) locators.Add(t.name, t);
            }
            var missing = new StringBuilder();
            if (noseBone == null) missing.Append("Board_Nose ");
            if (tailBone == null) missing.Append("Board_Tail ");
            foreach (var name in LocatorNames)
                if (!locators.ContainsKey(name)) missing.Append(name).Append(' ');
            // Message lists the missing names separated by spaces, with no trailing space.
            Warnings = missing.Length > 0 ? $"Board: missing (using fallbacks) {missing.ToString().TrimEnd()}" : "";

            // Bind frames relative to the board root.
            var invRoot = Quaternion.Inverse(boardRoot.rotation);
            // Rest frames are stored relative to the root, so the root's world pose at Bind time
            // does not matter.
            if (noseBone != null)
            {
                noseLocalRest = noseBone.localRotation;
                noseRest = invRoot * noseBone.rotation;
                noseParentRest = noseBone.parent != null ? invRoot * noseBone.parent.rotation : Quaternion.identity;
            }
            if (tailBone != null)
            {
                tailLocalRest = tailBone.localRotation;
                tailRest = invRoot * tailBone.rotation;
                tailParentRest = tailBone.parent != null ? invRoot * tailBone.parent.rotation : Quaternion.identity;
            }

            // Missing tip bones or locators do not fail Bind; only a null boardRoot does.
            BuildBaseProfile();
            bound = true;
            return true;
        }

        void BuildBaseProfile()
        {
            profCount = 0;
            reliefCount = 0;
            // The tip bones are at rest here because Bind restored them first.
            nosePivot = noseBone != null ? boardRoot.InverseTransformPoint(noseBone.position) : new Vector3(0f, 0f, 0.42f);
            tailPivot = tailBone != null ? boardRoot.InverseTransformPoint(tailBone.position) : new Vector3(0f, 0f, -0.42f);

            // Skin every vertex with the bind matrices the renderer uses, in board-root space.
            var pos = new List<Vector3>(4096);
            var wn = new List<float>(4096);
            var wt = new List<float>(4096);
            // Includes renderers on inactive objects.
            foreach (var r in boardRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var m = r.sharedMesh;
                var bones = r.bones;
                // Meshes that are not CPU-readable, have no bones, or whose weight or bindpose
                // counts do not match are skipped without a warning.
                if (m == null || !m.isReadable || bones == null || bones.Length == 0) continue;
                var verts = m.vertices;
                var bws = m.boneWeights;
                var binds = m.bindposes;
                if (bws.Length != verts.Length || binds.Length != bones.Length) continue;
                var skin = new Matrix4x4[bones.Length];
                for (var b = 0; b < bones.Length; b++)
                    skin[b] = bones[b] != null ? bones[b].localToWorldMatrix * binds[b] : Matrix4x4.zero;
                for (var vi = 0; vi < verts.Length; vi++)
                {
                    var bw = bws[vi];
                    var world = Vector3.zero;
                    var n = 0f;
                    var tl = 0f;
                    Acc(ref world, ref n, ref tl, skin, bones, bw.boneIndex0, bw.weight0, verts[vi]);
                    Acc(ref world, ref n, ref tl, skin, bones, bw.boneIndex1, bw.weight1, verts[vi]);
                    Acc(ref world, ref n, ref tl, skin, bones, bw.boneIndex2, bw.weight2, verts[vi]);
                    Acc(ref world, ref n, ref tl, skin, bones, bw.boneIndex3, bw.weight3, verts[vi]);
                    // Stored relative to boardRoot so that the profile does not depend on the
                    // root's world pose.
                    pos.Add(boardRoot.InverseTransformPoint(world));
                    wn.Add(n);
                    wt.Add(tl);
                }
            }
            // With no usable vertices both counts stay zero, HasBaseProfile is false and the
            // Lowest queries return NaN.
            if (pos.Count == 0) return;
            var zMin = float.MaxValue;
            var zMax = float.MinValue;
            for (var i = 0; i < pos.Count; i++)
            {
                zMin = Mathf.Min(zMin, pos[i].z);
                zMax = Mathf.Max(zMax, pos[i].z);
            }
            // One bin per 1 cm of length, plus one. A board 1.6 long gives 161 bins and 322
            // cohorts; the count is capped at 1000, and Key clamps points beyond the cap into the
            // last bin.
            var bins = Mathf.Clamp(Mathf.CeilToInt((zMax - zMin) / ProfileBin) + 1, 1, 1000);

            // Per (bin, side-of-x) cohort: the lowest vertex, and the outermost vertex
            // within ProfileBaseBand above it.
            var it = new int[bins * 2]; // cohort lowest
            var outer = new int[bins * 2]; // cohort outermost near the lowest
            // -1 marks a cohort with no vertex yet.
            for (var i = 0; i < it.Length; i++) it[i] = outer[i] = -1;
            for (var i = 0; i < pos.Count; i++)
            {
                var k = Key(pos[i], zMin, bins);
                // Keeps the vertex with the smallest local Y in each cohort.
                if (it[k] < 0 || pos[i].y < pos[it[k]].y) it[k] = i;
            }
            for (var i = 0; i < pos.Count; i++)
            {
                var k = Key(pos[i], zMin, bins);
                // it[k] is set for every key a vertex maps to, because the first pass already
                // visited it.
                if (pos[i].y > pos[it[k]].y + ProfileBaseBand) continue;
                if (outer[k] < 0 || Mathf.Abs(pos[i].x) > Mathf.Abs(pos[outer[k]].x)) outer[k] = i;
            }

            // Room for two points per cohort, the most AddProfile can be called per cohort.
            profPos = new Vector3[it.Length * 2];
            profNose = new float[it.Length * 2];
            profTail = new float[it.Length * 2];
            for (var k = 0; k < it.Length; k++)
            {
                var i = it[k];
                if (i >= 0) AddProfile(pos, wn, wt, i);
                // The outermost point is added only when it differs from the lowest one, so no
                // vertex is stored twice.
                if (outer[k] >= 0 && outer[k] != it[k]) AddProfile(pos, wn, wt, outer[k]);
            }

            // Relief per Z bin: the lower side's lowest point above the overall minimum.
            reliefU = new float[bins];
            reliefB = new float[bins];
            reliefCount = 0;
            // Lowest Y across all cohorts, which the relief values are measured from.
            var curveY = float.MaxValue;
            for (var k = 0; k < it.Length; k++)
                if (it[k] >= 0) curveY = Mathf.Min(curveY, pos[it[k]].y);
            for (var b = 0; b < bins; b++)
            {
                var left = it[b * 2];
                var right = it[b * 2 + 1];
                if (left < 0 && right < 0) continue;
                // For each bin, takes the lower of its two sides; ties go to the negative-X side.
                var low = left < 0 ? right : right < 0 ? left : pos[left].y <= pos[right].y ? left : right;
                // Bin center: bin 3 with zMin -0.8 gives -0.765.
                reliefU[reliefCount] = zMin + (b + 0.5f) * ProfileBin;
                reliefB[reliefCount] = pos[low].y - curveY;
                reliefCount++;
            }
        }
    }
}
