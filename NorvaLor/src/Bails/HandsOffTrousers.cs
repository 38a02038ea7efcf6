using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using NorvaLor.Rig;
using NorvaLor.Rig.Form;

namespace NorvaLor.Bails
{
    /// <summary>
    /// Lets the arms change posture while the hands stay out of the
    /// trousers. Each leg is first swung about the line through its own
    /// hip and foot, and only as far as the hands need. If that is not
    /// enough, the arm on that side moves itself.
    /// The trousers mesh is baked on the frames a hand is near a leg
    /// (on LOD1 too when <see cref="UseFar"/> is set). Only the vertices
    /// skinned to the leg bones are read.
    /// </summary>
    public sealed class HandsOffTrousers
    {
        public bool Built { get; private set; }

        /// <summary>
        /// This switch is static, so it applies to every instance.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>Use the LOD1 meshes instead of the near ones.</summary>
        public static bool UseFar = false;

        /// <summary>
        /// Smallest first: a small shift along the body before a large one
        /// across it. The first that clears wins, and the displacement
        /// handed to the IK is this vector itself, so what is measured is
        /// what is asked for.
        /// </summary>
        static readonly Vector2[] Grips = MakeGrips();
        /// <summary>
        /// Glove is added around each hand point, Margin is the clearance that counts as clear, and
        /// Along is the half-width of the bucket window as well as the fixed step size.
        /// </summary>
        public const float Glove = 0.020f, Margin = 0.015f, Along = 0.040f;
        public const float ConeDeg = 25f;
        static readonly float CosCone = Mathf.Cos(ConeDeg * Mathf.Deg2Rad);
        public const float Bucket = 0.020f;
        const float BucketFrom = -0.30f;
        public static float RelaxTime = 0.15f;

        readonly RiderRig rig;
        readonly Part[] parts = new Part[4];
        public const float KneeMax = 30f;
        public const float NearBake = 0.28f;   // a hand this close to a leg segment
        public const int BakeEvery = 1;
        int sinceBake;
        bool wasNear;
        bool easedHave;

        readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        readonly List<int[]> partOf = new List<int[]>();   // per vertex: leg part or -1
        readonly List<Mesh> baked = new List<Mesh>();
        readonly List<Vector3> verts = new List<Vector3>();
        readonly Vector3[] slide = new Vector3[2];
        readonly float[] knee = new float[2];
        readonly List<Vector3> pts = new List<Vector3>();
        readonly Quaternion[] rigLocal = new Quaternion[6];
        readonly Quaternion[] eased = new Quaternion[6];
        readonly bool[] wasFree = new bool[2];
        readonly System.Diagnostics.Stopwatch watch = new System.Diagnostics.Stopwatch();

        public int Moved { get; private set; }
        public int Bakes { get; private set; }

        public readonly float[] GripClear = new float[2];
        public readonly bool[] GripMoved = new bool[2];
        public readonly float[] GripShift = new float[2];
        readonly bool[] legHeld = new bool[2];

        static Vector2[] MakeGrips()
        {
            var g = new List<Vector2>();
            // The grid runs 17 steps along the board (±0.16 m) by 7 steps outward (0 to 0.12 m) at
            // Glove spacing, which gives 118 candidates.
            for (int a = -8; a <= 8; a++)
                for (int s = 0; s <= 6; s++)
                {
                    // The zero shift is left out because the caller has already tested the hand
                    // where it lies.
                    if (a == 0 && s == 0) continue;
                    g.Add(new Vector2(a * Glove, s * Glove));
                }
            // Sort key is x² + 0.25·y², so a shift across the board costs a quarter of one along
            // it. For example, (0.02, 0) and (0, 0.04) both score 0.0004 and rank together.
            g.Sort((a, b) => (a.x * a.x + 0.25f * a.y * a.y)
                .CompareTo(b.x * b.x + 0.25f * b.y * b.y));
            return g.ToArray();
        }

        const int Thigh = 4, Shin = 5, Foot = 6;

        public HandsOffTrousers(RiderRig rig, RiderController rider)
        { this.rig = rig; Build(rider); }

        bool IsHolding(FormContext fc, bool left)
        {
            if (fc == null) return false;
            for (int k = 0; k < 2; k++)
                if (StanceMap.IsLeft(rig.stance, k == 0) == left && fc.armGrabW[k] > 0.02f) return true;
            return false;
        }

        sealed class Part
        {
            public Transform bone, child;
            public Vector3 a, axis;
            public float len;
            public readonly List<Vector4>[] buckets = new List<Vector4>[64];   // 2 cm each along the leg
            public Part()
            {
                for (int i = 0; i < buckets.Length; i++) buckets[i] = new List<Vector4>();
            }
        }

        /// <summary>The thigh and the shin on each side, and the trousers vertices skinned to them.</summary>
        void Build(RiderController rider)
        {
            RigSkeleton skel = rig.Skeleton;
            Dictionary<Transform, int> partOfBone = new Dictionary<Transform, int>();
            for (int side = 0; side < 2; side++)
            {
                bool left = side == 0;
                Transform thigh = skel.bones[RigSkeleton.SideBone(Thigh, left)];
                Transform shin = skel.bones[RigSkeleton.SideBone(Shin, left)];
                Transform foot = skel.bones[RigSkeleton.SideBone(Foot, left)];
                // A missing leg bone leaves Built false, so Apply does nothing for this rig.
                if (thigh == null || shin == null || foot == null) return;
                parts[2 * side] = new Part { bone = thigh, child = shin };
                parts[2 * side + 1] = new Part { bone = shin, child = foot };
                partOfBone[thigh] = 2 * side;
                partOfBone[shin] = 2 * side + 1;
            }
            int total = 0;
            // Inactive children are included here; the filters below decide which ones to keep.
            var renderers = new List<SkinnedMeshRenderer>(rider.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            var names = new HashSet<string>();
            foreach (var r in renderers) names.Add(r.name);
            foreach (var r in renderers)
            {
                Mesh m = r.sharedMesh;
                bool lod1 = r.name.EndsWith("_LOD1", System.StringComparison.Ordinal);
                if (m == null || !m.isReadable) continue;
                if (System.Text.RegularExpressions.Regex.IsMatch(r.name, "_LOD[2-9]")) continue;
                // Exactly one of each near/LOD1 pair is used. A near mesh with no _LOD1 sibling is
                // still used when UseFar is set.
                if (lod1 ? !UseFar : (UseFar && names.Contains(r.name + "_LOD1"))) continue;
                // Only near renderers have to be active. A LOD1 renderer is taken whatever its
                // state.
                if (!lod1 && !r.gameObject.activeInHierarchy) continue;
                Transform[] bs = r.bones;
                BoneWeight[] ws = m.boneWeights;
                // The per-vertex part table must line up with the vertices. A mesh whose weights
                // do not match is skipped.
                if (ws == null || ws.Length != m.vertexCount) continue;
                int[] of = new int[ws.Length];
                int mine = 0;
                for (int i = 0; i < ws.Length; i++)
                {
                    // Only the first bone influence decides which leg part a vertex belongs to.
                    int bi = ws[i].boneIndex0;
                    of[i] = (bi >= 0 && bi < bs.Length && bs[bi] != null && partOfBone.TryGetValue(bs[bi], out int p)) ? p : -1;
                    if (of[i] >= 0) mine++;
                }
                if (mine == 0) continue;
                skins.Add(r);
                partOf.Add(of);
                baked.Add(new Mesh());
                total += mine;
            }
            if (total == 0)
            {
                Debug.LogWarning("[HandsClear] no readable leg mesh: off");
                return;
            }
            Built = true;
            Debug.Log($"[HandsClear] trousers from {total} leg vertices in {skins.Count} meshes ({string.Join(", ", skins.ConvertAll(x => x.name))}), baked each frame a hand is near a leg");
        }

        /// <summary>
        /// Where each leg segment is now. Each axis is normalised and its
        /// length kept separately.
        /// </summary>
        void LegLines()
        {
            foreach (Part q in parts)
            {
                q.a = q.bone.position;
                Vector3 d = q.child.position - q.a;
                // The length is floored at 0.1 mm so the axis division never divides by zero.
                q.len = Mathf.Max(d.magnitude, 1e-4f);
                q.axis = d / q.len;
            }
        }

        /// <summary>
        /// Rebuild the lists: bake the trousers and store, per segment and
        /// per bucket along it, the direction and distance of each vertex
        /// from the leg line, in the bone's own frame.
        /// </summary>
        void Refresh()
        {
            Bakes++;
            LegLines();
            foreach (Part q in parts) foreach (var b in q.buckets) b.Clear();
            for (int i = 0; i < skins.Count; i++)
            {
                SkinnedMeshRenderer r = skins[i];
                if (r == null) continue;
                r.BakeMesh(baked[i], true);
                baked[i].GetVertices(verts);
                Matrix4x4 l2w = r.transform.localToWorldMatrix;
                int[] of = partOf[i];
                // Both counts bound the loop, in case the baked vertex count differs from the
                // table.
                for (int j = 0; j < verts.Count && j < of.Length; j++)
                {
                    if (of[j] < 0) continue;
                    Part q = parts[of[j]];
                    Vector3 off = l2w.MultiplyPoint3x4(verts[j]) - q.a;
                    float along = Vector3.Dot(off, q.axis);
                    // There are 64 buckets of 2 cm starting 0.30 m before the bone, covering -0.30
                    // to +0.98 m along the segment. For example, along = 0.10 goes to bucket 20;
                    // anything outside that range is dropped.
                    int bi = Mathf.FloorToInt((along - BucketFrom) / Bucket);
                    if (bi < 0 || bi >= q.buckets.Length) continue;
                    Vector3 lat = off - along * q.axis;
                    float dist = lat.magnitude;
                    // A vertex lying on the axis has no direction to compare against, so it is
                    // skipped.
                    if (dist < 1e-4f) continue;
                    // The direction is stored in the bone's own frame. Between bakes it then turns
                    // with the bone, while only the leg lines are redrawn.
                    lat = q.bone.InverseTransformDirection(lat / dist);
                    q.buckets[bi].Add(new Vector4(lat.x, lat.y, lat.z, dist));
                }
            }
        }

        /// <summary>Distance from q to the leg line, minus how far the leg comes; >0 is outside.</summary>
        public float Clearance(Vector3 q, out Vector3 way)
        {
            return Clearance(q, out way, out int part, out float dist, out float surface);
        }

        float Clearance(Vector3 q, out Vector3 way, out int part, out float dist, out float surface)
        {
            // The value 9 means no segment lies within 0.45 m. In that case part stays -1 and way
            // points up.
            float best = 9f;
            way = Vector3.up;
            part = -1;
            dist = surface = 0;
            for (int ci = 0; ci < 4; ci++)
            {
                Part c = parts[ci];
                // The projection is clamped to the segment, so past either joint the distance is
                // measured to that joint.
                float t = Mathf.Clamp(Vector3.Dot(q - c.a, c.axis), 0f, c.len);
                Vector3 foot = c.a + c.axis * t;
                Vector3 off = q - foot;
                float dd = off.magnitude;
                if (dd > 0.45f) continue;
                Vector3 lat = off - Vector3.Dot(off, c.axis) * c.axis;
                float surf = 0;
                if (lat.sqrMagnitude > 1e-8f)
                {
                    lat = c.bone.InverseTransformDirection(lat.normalized);
                    // The window spans ±Along around the hand's foot point. For example, t = 0.10
                    // reads buckets 18 through 22.
                    int lo = Mathf.FloorToInt((t - Along - BucketFrom) / Bucket);
                    int hi = Mathf.FloorToInt((t + Along - BucketFrom) / Bucket);
                    for (int bi = Mathf.Max(0, lo); bi <= hi && bi < c.buckets.Length; bi++)
                        foreach (Vector4 s in c.buckets[bi])
                            if (s.w > surf && (s.x * lat.x + s.y * lat.y + s.z * lat.z) >= CosCone)
                                surf = s.w;
                }
                else surf = 0.2f;
                // For example, a distance of 0.12 with surface 0.08 and Glove 0.02 leaves 0.02,
                // which is at least Margin and therefore clear.
                float cl = dd - surf - Glove;
                if (cl < best) { best = cl; part = ci; dist = dd; surface = surf; way = dd > 1e-5f ? off / dd : Vector3.up; }
            }
            return best;
        }

        /// <summary>Worst clearance over a hand's sample points against one leg turned by deg.</summary>
        float WorstLeg(List<Vector3> at, int side, float deg)
        {
            Part thigh = parts[2 * side], shin = parts[2 * side + 1];
            Vector3 hip = thigh.a;
            Vector3 ax = (shin.child.position - hip).normalized;
            // The points are turned by -deg instead of turning the leg, which matches SwingLeg's
            // +deg about the same hip-to-foot line. The stored bone frames are not turned.
            Quaternion spin = Quaternion.AngleAxis(-deg, ax);
            float worst = 9f;
            foreach (Vector3 p in at)
            {
                Vector3 moved = hip + spin * (p - hip);
                worst = Mathf.Min(worst, PartClear(thigh, moved), PartClear(shin, moved));
            }
            return worst;
        }

        static float PartClear(Part c, Vector3 q)
        {
            float tt = Mathf.Clamp(Vector3.Dot(q - c.a, c.axis), 0f, c.len);
            Vector3 off = q - (c.a + c.axis * tt);
            float dd = off.magnitude;
            if (dd > 0.45f) return 9f;
            Vector3 lat = off - Vector3.Dot(off, c.axis) * c.axis;
            float surf = 0.2f;
            if (lat.sqrMagnitude > 1e-8f)
            {
                lat = c.bone.InverseTransformDirection(lat.normalized);
                surf = 0;
                int lo = Mathf.FloorToInt((tt - Along - BucketFrom) / Bucket);
                int hi = Mathf.FloorToInt((tt + Along - BucketFrom) / Bucket);
                for (int bi = Mathf.Max(0, lo); bi <= hi && bi < c.buckets.Length; bi++)
                    foreach (Vector4 s in c.buckets[bi])
                        if (s.w > surf && (s.x * lat.x + s.y * lat.y + s.z * lat.z) >= CosCone)
                            surf = s.w;
            }
            return dd - surf - Glove;
        }

        /// <summary>The shift that pushes a hand's points clear, summed over every segment they touch.</summary>
        Vector3 PushOut(List<Vector3> at)
        {
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in at)
                foreach (Part c in parts)
                {
                    float cl = PartClear(c, p);
                    if (cl >= Margin) continue;
                    float tt = Mathf.Clamp(Vector3.Dot(p - c.a, c.axis), 0, c.len);
                    Vector3 off = p - (c.a + c.axis * tt);
                    // A point on the line has no outward direction and adds nothing.
                    if (off.sqrMagnitude < 1e-10f) continue;
                    // Each point and segment short of Margin adds its deficit plus 3 mm, pointing
                    // outward. For example, a clearance of 0.005 adds 0.013 m. Several points
                    // inside the same leg add up.
                    sum += off.normalized * (Margin - cl + 0.003f);
                }
            return sum;
        }

        /// <summary>
        /// A leg turns about the line through its own hip and foot, standing
        /// where it is now, so a zero angle writes nothing. The foot keeps
        /// its world rotation.
        /// </summary>
        void SwingLeg(RigSkeleton skel, int side, float deg)
        {
            if (Mathf.Abs(deg) < 1e-3f) return;
            bool left = side == 0;
            Transform thigh = skel.bones[RigSkeleton.SideBone(Thigh, left)];
            Transform foot = skel.bones[RigSkeleton.SideBone(Foot, left)];
            if (thigh == null || foot == null) return;
            Vector3 ax = (foot.position - thigh.position).normalized;
            // The foot lies on the turning axis, so its position stays put. Its rotation is saved
            // and restored, so the foot does not twist with the thigh.
            Quaternion now = foot.rotation;
            thigh.rotation = Quaternion.AngleAxis(deg, ax) * thigh.rotation;
            foot.rotation = now;
        }

        /// <summary>
        /// What binds a hand right now: the nearest segment, distance,
        /// surface and clearance at a point, and the grip state of each hand.
        /// </summary>
        public string Explain(Vector3 world)
        {
            string[] names = { "Lth", "Lsh", "Rth", "Rsh" };
            float cl = Clearance(world, out _, out int p, out float dist, out float surf);
            // Distances are shown in centimetres, and the grip values are already stored in
            // centimetres.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} d{1:0.0} s{2:0.0} c{3:0.0} grip L {4:0.0}/{5:0.0}/{6} R {7:0.0}/{8:0.0}/{9}",
                p >= 0 ? names[p] : "-", dist * 100, surf * 100, cl * 100,
                GripClear[0], GripShift[0], GripMoved[0], GripClear[1], GripShift[1], GripMoved[1]);
        }

        /// <summary>Fingertips may stay bent; the palm and the first joint may not pass through cloth.</summary>
        void HandPoints(RigSkeleton skel, bool left, List<Vector3> into)
        {
            into.Clear();
            Transform hand = skel.bones[RigSkeleton.SideBone(RigSkeleton.Hand, left)];
            Transform index = skel.bones[RigSkeleton.FingerBone(2, 1, left)];
            Transform little = skel.bones[RigSkeleton.FingerBone(2, 3, left)];
            if (hand == null) return;
            into.Add(hand.position);
            if (index != null) into.Add((hand.position + index.position) * 0.5f);
            if (little != null) into.Add(little.position);
        }

        /// <summary>Worst clearance over a set of hand sample points with the hand shifted as asked.</summary>
        float Worst(List<Vector3> at, Vector3 shift, out Vector3 way, out Vector3 where)
        {
            float worst = 9f;
            way = Vector3.up;
            where = Vector3.zero;
            foreach (Vector3 p in at)
            {
                Vector3 w;
                float cl = Clearance(p + shift, out w);
                if (cl < worst) { worst = cl; way = w; where = p + shift; }
            }
            return worst;
        }

        /// <summary>
        /// Runs once a frame after the rig is posed. Arms that are not
        /// holding anything ease out of the offset they were given last
        /// frame, then the hands are kept clear of the legs.
        /// </summary>
        public void Apply(float dt)
        {
            if (!Enabled || !Built || rig == null || !rig.IsBound) return;
            watch.Restart();
            RigSkeleton skel = rig.Skeleton;
            FormContext fc = rig.FormState;
            // For example, dt = 1/60 with RelaxTime 0.15 gives about 0.105 per frame. RelaxTime is
            // floored at 1 ms.
            float ease = 1f - Mathf.Exp(-dt / Mathf.Max(1e-3f, RelaxTime));
            for (int side = 0; side < 2; side++)
            {
                bool holding = IsHolding(fc, side == 0);
                for (int limb = 0; limb < 3; limb++)
                {
                    int i = side * 3 + limb;
                    Transform bone = skel.bones[Smoothed[i]];
                    if (bone == null) continue;
                    // This is the pose the rig wrote this frame, before anything from this class
                    // is added.
                    rigLocal[i] = bone.localRotation;
                    // Easing starts only when the arm was also free last frame and an offset has
                    // been stored.
                    if (!holding && wasFree[side] && easedHave)
                    {
                        eased[i] = Quaternion.Slerp(eased[i], Quaternion.identity, ease);
                        bone.localRotation = rigLocal[i] * eased[i];
                        // The eased offset already holds last frame's slide, so it is not applied again.
                        slide[side] = Vector3.zero;
                    }
                }
                wasFree[side] = !holding;
            }

            bool fired = Step(dt);

            // The offset this frame is what the next one eases from
            for (int i = 0; i < 6; i++)
            {
                Transform bone = skel.bones[Smoothed[i]];
                // Everything done on top of the rig's pose this frame, the easing included,
                // becomes next frame's starting offset.
                if (bone != null) eased[i] = Quaternion.Inverse(rigLocal[i]) * bone.localRotation;
            }
            easedHave = true;
            double ms = watch.Elapsed.TotalMilliseconds;
            Frames++;
            MsAll += ms;
            if (fired) { NearFrames++; MsNear += ms; }
        }

        public double MsAll, MsNear;
        public int Frames, NearFrames;

        public string Cost()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "[HandsClear] {0} frames, {1:0.000} ms a frame on average; {2} with a hand near a leg (baked), {3:0.000} ms each; hands moved on {4}",
                Frames, Frames > 0 ? MsAll / Frames : 0, NearFrames, NearFrames > 0 ? MsNear / NearFrames : 0, Moved);
        }

        /// <summary>
        /// Shoulder, elbow and hand for the left side, then the right, indexed as side·3 + limb.
        /// </summary>
        static readonly int[] Smoothed = { RigSkeleton.SideBone(RigSkeleton.UpperArm, true), RigSkeleton.SideBone(RigSkeleton.LowerArm, true), RigSkeleton.SideBone(RigSkeleton.Hand, true), RigSkeleton.SideBone(RigSkeleton.UpperArm, false), RigSkeleton.SideBone(RigSkeleton.LowerArm, false), RigSkeleton.SideBone(RigSkeleton.Hand, false) };

        bool Step(float dt)
        {
            RigSkeleton skel = rig.Skeleton;
            FormContext fc = rig.FormState;
            // 1. Cheap check: is any point of any hand near a leg segment
            //    at all? If not, relax and do nothing - and this runs
            //    every frame, so it must cost next to nothing.
            Transform hip = rig.BoardRoot;
            // This check uses the live bone positions, because the stored leg lines may be stale
            // from the last near frame.
            bool near = false;
            for (int side = 0; side < 2 && !near; side++)
            {
                HandPoints(skel, side == 0, pts);
                foreach (Vector3 p in pts)
                {
                    foreach (Part q in parts)
                        if (ToLine(p, q.bone.position, q.child.position) < NearBake) { near = true; break; }
                    if (near) break;
                }
            }
            if (!near)
            {
                wasNear = false;
                Ease(dt);
                legHeld[0] = false; legHeld[1] = false;
                KneesBack(skel, 1f - Mathf.Exp(-dt / 0.06f));
                return false;
            }
            // With BakeEvery at 1 this always holds, so every near frame bakes. The first frame of
            // a near spell always bakes.
            if (sinceBake >= BakeEvery - 1 || !wasNear) { Refresh(); sinceBake = 0; }
            else
            {
                // Between bakes only the segments are redrawn to the legs
                // as they are now; the garment keeps its last bake.
                LegLines();
                sinceBake++;
            }
            wasNear = true;
            float k = 1f - Mathf.Exp(-dt / 0.06f);
            // The leg search runs once a frame, only for the first holding hand that reaches it,
            // and it tries both legs for that hand.
            bool bent = false, tiled = false;
            legHeld[0] = false; legHeld[1] = false;
            for (int side = 0; side < 2; side++)
            {
                bool left = side == 0;
                // Shoulder, elbow, wrist. The whole arm turns about the
                // shoulder; nothing but the hand is free.
                Transform ua = skel.bones[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)];
                Transform la = skel.bones[RigSkeleton.SideBone(RigSkeleton.LowerArm, left)];
                Transform hand = skel.bones[RigSkeleton.SideBone(RigSkeleton.Hand, left)];
                if (ua == null || la == null || hand == null) continue;

                // How much of this hand's hold is the arms themselves.
                float armW = 0, grip = 0;
                if (fc != null)
                    for (int k2 = 0; k2 < 2; k2++)
                        if (StanceMap.IsLeft(rig.stance, k2 == 0) == left && fc.armGrabW[k2] > 0.02f)
                        { armW = 1f; grip = fc.armGrabW[k2]; }

                // --- move the legs aside, each leg alone at its own hip.
                //     Tried only while the hand does not clear, at fixed
                //     angles, smallest turn first. Both legs are tried in
                //     one pass, once a frame.
                HandPoints(skel, left, this.pts);
                if (this.pts.Count == 0) continue;
                Vector3 v = Vector3.zero;
                if (armW > 0.5f && !tiled)
                {
                    for (int s = 0; s < 2; s++)
                    {
                        float steer = 0f;
                        if (WorstLeg(this.pts, s, 0f) < Margin)
                        {
                            // Take the smallest angle that clears; when none
                            // does, the one that comes closest.
                            float best = -9f;
                            for (int m = 1; m <= 6; m++)
                                for (int us = -1; us <= 1; us += 2)
                                {
                                    // The candidates are ±5°, ±10° and so on up to ±30°, positive
                                    // first. The first angle that clears wins. If none clears, the
                                    // one coming closest is kept.
                                    float cand = us * m * KneeMax / 6f;
                                    float cl = WorstLeg(this.pts, s, cand);
                                    if (cl >= Margin && (best < Margin || Mathf.Abs(cand) < Mathf.Abs(steer)))
                                    { best = cl; steer = cand; continue; }
                                    if (best < Margin && cl > best) { best = cl; steer = cand; }
                                }
                        }
                        // Follow a larger angle at once; ease back toward a
                        // smaller one.
                        float e = Mathf.Abs(steer) > Mathf.Abs(knee[s]) ? 1f : k;
                        knee[s] = Mathf.Lerp(knee[s], steer, e);
                        legHeld[s] = true;
                    }
                    tiled = true;
                    if (Mathf.Abs(knee[0]) > 1e-3f || Mathf.Abs(knee[1]) > 1e-3f)
                    {
                        SwingLeg(skel, 0, knee[0]);
                        SwingLeg(skel, 1, knee[1]);
                        bent = true;
                        // The trousers are rebaked after the swing, so the arm search below
                        // measures against the legs where they now are.
                        Refresh();                 // the surface the hands move onto
                        HandPoints(skel, left, this.pts);   // and the points to clear it with
                    }
                }
                if (armW > 0.5f && hip != null && Worst(this.pts, Vector3.zero, out _, out _) < Margin)   // the hand does not yet fit where it lies
                {
                    // Off the body: along the board first, then outward
                    // from it, within what the arm can reach.
                    Vector3 axis = hip.forward;
                    Vector3 refp = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane((this.pts.Count > 1 ? this.pts[1] : this.pts[0]) - hip.position, hip.up), axis);
                    Vector3 track = refp.sqrMagnitude > 1e-6f ? refp.normalized : hip.right;
                    float bestGrip = -9f;
                    // Last frame's slide is kept while it still clears, so the hand does not hop
                    // between equally ranked grips.
                    if (slide[side].sqrMagnitude > 1e-8f && Worst(this.pts, slide[side], out _, out _) >= Margin)
                    { v = slide[side]; bestGrip = 9f; }
                    // A displacement beyond the arm's reach is not tried.
                    float cap = 0.97f * ((la.position - ua.position).magnitude + (hand.position - la.position).magnitude);
                    if (bestGrip < Margin)
                        foreach (Vector2 g in Grips)
                        {
                            Vector3 e2 = axis * g.x + track * g.y;
                            if ((hand.position + e2 - ua.position).magnitude > cap) continue;
                            float cl = Worst(this.pts, e2, out _, out _);
                            if (cl >= Margin) { v = e2; break; }
                            // If nothing clears, the grip that comes closest is kept.
                            if (cl > bestGrip) { bestGrip = cl; v = e2; }
                        }
                    GripClear[side] = Worst(this.pts, v, out _, out _) * 100f;
                }
                Vector3 w = Vector3.Lerp(slide[side], v, k);
                // The slide eases toward v, but jumps straight to v if the eased value would leave
                // the hand inside. When v is zero, the slide only eases away.
                slide[side] = v != Vector3.zero && Worst(this.pts, w, out _, out _) < Margin ? v : w;
                GripShift[side] = slide[side].magnitude * 100f;
                GripMoved[side] = slide[side].sqrMagnitude > 1e-8f && MoveHand(ua, la, hand, slide[side]);
                if (GripMoved[side]) Moved++;
                // A firmly gripping hand that already clears is left as it is.
                if (armW > 0.5f && grip >= 0.95f)
                {
                    HandPoints(skel, left, this.pts);
                    if (Worst(this.pts, Vector3.zero, out _, out _) >= Margin) continue;
                }

                // Push the hand out of the cloth; where the IK will not
                // take the shift, turn the whole arm at the shoulder.
                bool armMoved = false;
                // At most 10 push rounds per hand per frame.
                for (int i = 0; i < 10; i++)
                {
                    HandPoints(skel, left, this.pts);
                    float worst = Worst(this.pts, Vector3.zero, out Vector3 way, out Vector3 at);
                    if (worst >= Margin) break;
                    Vector3 shift = PushOut(this.pts);
                    // If no point is short against any single segment, the hand is pushed along
                    // the worst point's outward direction.
                    if (shift.sqrMagnitude < 1e-8f) shift = way * (Margin - worst + 0.003f);
                    if (!MoveHand(ua, la, hand, shift))
                    {
                        Vector3 d = at - ua.position;
                        Vector3 rq = shift;
                        Vector3 rot = Vector3.Cross(d, rq);
                        Vector3 res = Vector3.ProjectOnPlane(d, rq.normalized);
                        float cos = res.magnitude;
                        if (rot.sqrMagnitude < 1e-10f || cos < 0.05f) break;
                        // The upper arm turns by the angle that moves the point about |shift| at
                        // its radius from the shoulder. For example, 0.03 m at 0.5 m is about
                        // 3.4°. Radii under 5 cm are not turned.
                        float deg = Mathf.Atan2(rq.magnitude, cos) * Mathf.Rad2Deg;
                        ua.rotation = Quaternion.AngleAxis(deg, rot.normalized) * ua.rotation;
                    }
                    armMoved = true;
                }
                // Still inside: try fixed steps in a few directions and keep
                // the first that clears, undoing each that does not.
                HandPoints(skel, left, this.pts);
                if (Worst(this.pts, Vector3.zero, out _, out _) < Margin && hip != null)
                {
                    Vector3 refp = this.pts.Count > 1 ? this.pts[1] : this.pts[0];
                    Vector3 grain = Vector3.ProjectOnPlane(Vector3.ProjectOnPlane(refp - hip.position, hip.up), hip.forward);
                    Vector3 away = grain.sqrMagnitude > 1e-6f ? grain.normalized : hip.right;
                    Vector3[] dirs = { away, -hip.up, hip.up, hip.forward, -hip.forward };
                    bool fixd = false;
                    // Steps of 4, 8 and 12 cm are tried, each in all five directions before the
                    // step grows.
                    for (int dist = 1; dist <= 3 && !fixd; dist++)
                        foreach (Vector3 d in dirs)
                        {
                            Vector3 step = d * (Along * dist);
                            // A step that would not clear even as a pure translation is not tried
                            // on the arm.
                            if (Worst(this.pts, step, out _, out _) < Margin) continue;
                            Quaternion ua0 = ua.rotation, la0 = la.rotation, wa0 = hand.rotation;
                            if (!MoveHand(ua, la, hand, step))
                            {
                                Vector3 rad = refp - ua.position;
                                Vector3 rot2 = Vector3.Cross(rad, step);
                                Vector3 res = Vector3.ProjectOnPlane(rad, step.normalized);
                                float cos = res.magnitude;
                                if (rot2.sqrMagnitude < 1e-10f || cos < 0.05f) continue;
                                ua.rotation = Quaternion.AngleAxis(Mathf.Atan2(step.magnitude, cos) * Mathf.Rad2Deg, rot2.normalized) * ua.rotation;
                            }
                            HandPoints(skel, left, this.pts);
                            if (Worst(this.pts, Vector3.zero, out _, out _) >= Margin) { fixd = true; armMoved = true; break; }
                            // A step that failed is undone before the next one is tried.
                            ua.rotation = ua0; la.rotation = la0; hand.rotation = wa0;
                            HandPoints(skel, left, this.pts);
                        }
                }
                if (armMoved) Moved++;
            }
            // A leg that was not swung this frame drifts back toward zero.
            if (!bent) KneesBack(skel, k);
            return true;
        }

        void KneesBack(RigSkeleton skel, float k)
        {
            for (int s = 0; s < 2; s++)
                if (!legHeld[s])
                {
                    knee[s] = Mathf.Lerp(knee[s], 0f, k);
                    // A leftover below 0.05° becomes exactly zero, so SwingLeg stops writing.
                    if (Mathf.Abs(knee[s]) < 0.05f) knee[s] = 0f;
                    SwingLeg(skel, s, knee[s]);
                }
        }

        static float ToLine(Vector3 q, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // The segment length is floored, so a zero-length bone measures to its start point.
            float t = Mathf.Clamp01(Vector3.Dot(q - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector3.Distance(q, a + ab * t);
        }

        /// <summary>
        /// The slide falls away while no hand is near a leg, and what is
        /// left of it is still applied to the arm.
        /// </summary>
        void Ease(float dt)
        {
            RigSkeleton skel = rig.Skeleton;
            float k = 1f - Mathf.Exp(-dt / 0.06f);
            for (int side = 0; side < 2; side++)
            {
                slide[side] = Vector3.Lerp(slide[side], Vector3.zero, k);
                if (slide[side].sqrMagnitude < 1e-8f) continue;
                bool left = side == 0;
                Transform ua = skel.bones[RigSkeleton.SideBone(RigSkeleton.UpperArm, left)];
                Transform la = skel.bones[RigSkeleton.SideBone(RigSkeleton.LowerArm, left)];
                Transform hand = skel.bones[RigSkeleton.SideBone(RigSkeleton.Hand, left)];
                // What is left of the slide is still applied, so the hand returns smoothly rather
                // than snapping back.
                if (ua != null && la != null && hand != null) MoveHand(ua, la, hand, slide[side]);
            }
        }

        /// <summary>
        /// Solve the two-bone chain on the world points and rotate the real
        /// bones; the hand keeps its world rotation. The move is undone and
        /// false returned when the hand does not get closer to the target
        /// or the elbow flips to the other side.
        /// </summary>
        static bool MoveHand(Transform ua, Transform la, Transform hand, Vector3 shift)
        {
            Quaternion handRot = hand.rotation, uaRot = ua.rotation, laRot = la.rotation;
            Vector3 shoulder = ua.position, elbow = la.position, wrist = hand.position;
            float upper = (elbow - shoulder).magnitude;
            float lower = (wrist - elbow).magnitude;
            Vector3 target = wrist + shift;
            Vector3 reach = wrist - shoulder;
            // The pole follows the elbow's current bend. The fallback is used only when the arm is
            // straight or has zero length.
            Vector3 pole = reach.sqrMagnitude > 1e-8f ? Vector3.ProjectOnPlane(elbow - shoulder, reach.normalized) : Vector3.zero;
            if (pole.sqrMagnitude < 1e-8f) pole = Vector3.Cross(reach, Vector3.up);
            RigMath.SolveTwoBone(shoulder, target, pole.normalized, upper, lower, 0.999f, out Vector3 elbowTo, out Vector3 wristTo, out Vector3 _, out float _);
            if (!RigMath.IsFinite(elbowTo) || !RigMath.IsFinite(wristTo)) return false;
            ua.rotation = Quaternion.FromToRotation(elbow - shoulder, elbowTo - shoulder) * ua.rotation;
            // This reads the hand position after the upper arm has turned, so the forearm aims
            // from where the elbow now is.
            la.rotation = Quaternion.FromToRotation(hand.position - la.position, wristTo - la.position) * la.rotation;
            hand.rotation = handRot;
            Vector3 bendBefore = Vector3.ProjectOnPlane(elbow - shoulder, reach.normalized);
            Vector3 reachAfter = hand.position - shoulder;
            Vector3 bendAfter = reachAfter.sqrMagnitude > 1e-8f ? Vector3.ProjectOnPlane(la.position - shoulder, reachAfter.normalized) : bendBefore;
            // The hand must end at least 2 mm nearer the target than it started. For example, a
            // 0.03 shift must finish within 0.028 of the target.
            bool closer = (hand.position - target).magnitude < shift.magnitude - 0.002f;
            // The elbow must keep bending to the same side of the shoulder-to-hand line.
            bool sameBend = bendBefore.sqrMagnitude < 1e-6f || bendAfter.sqrMagnitude < 1e-6f || Vector3.Dot(bendBefore, bendAfter) > 0f;
            if (!closer || !sameBend)
            {
                ua.rotation = uaRot;
                la.rotation = laRot;
                hand.rotation = handRot;
                return false;
            }
            return true;
        }
    }
}
