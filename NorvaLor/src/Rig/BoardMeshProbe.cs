using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Measures the skinned board mesh against the snow. Vertices are
    /// skinned on the CPU from the board's bones, split into a nose end and
    /// a tail end along the board's local Z, and compared with a snow
    /// height function.
    /// </summary>
    public sealed class BoardMeshProbe
    {
        // Vertices within this many metres above their end's lowest vertex
        // are measured against the snow.
        const float Band = 0.06f;

        readonly Transform root;
        readonly List<Part> parts = new List<Part>();
        /// <summary>
        /// Skinned positions of every kept vertex, parts concatenated in list order; Measure and
        /// LowestOverLine walk the parts in the same order, so a running index finds each vertex.
        /// </summary>
        Vector3[] world = Array.Empty<Vector3>();

        public bool Valid => parts.Count > 0;

        /// <summary>Vertices kept across all skinned parts.</summary>
        public int VertexCount { get; private set; }

        /// <summary>Uses <see cref="EndZ"/> as the end cutoff.</summary>
        public BoardMeshProbe(Transform boardRoot) : this(boardRoot, EndZ)
        {
        }

        /// <summary>Distance along the board's local Z from its centre beyond
        /// which vertices count as nose or tail.</summary>
        public const float EndZ = 0.4f;

        /// <summary>
        /// Keeps the vertices whose local Z lies at least <paramref name="endZ"/>
        /// from the board's centre; zero or less keeps every vertex.
        /// </summary>
        public BoardMeshProbe(Transform boardRoot, float endZ)
        {
            root = boardRoot;
            if (boardRoot == null)
            {
                return;
            }

            // Inactive children count too, so a hidden board mesh is still measured.
            foreach (var smr in boardRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                var mesh = smr.sharedMesh;
                // Vertices and weights are read on the CPU, so only readable meshes with bones can
                // be skinned here.
                if (mesh == null || !mesh.isReadable || smr.bones == null || smr.bones.Length == 0)
                {
                    continue;
                }

                var p = new Part
                {
                    bones = smr.bones,
                    bindposes = mesh.bindposes,
                    verts = mesh.vertices,
                    weights = mesh.boneWeights,
                };
                // SkinOne indexes weights by vertex and skin matrices by bone, so both counts must
                // match.
                if (p.weights.Length != p.verts.Length || p.bindposes.Length != p.bones.Length)
                {
                    continue;
                }
                p.skin = new Matrix4x4[p.bones.Length];

                // Classify by the current pose, along the board's local Z.
                Skin(ref p);
                var idx = new List<int>();
                var end = new List<sbyte>();
                for (int i = 0; i < p.verts.Length; i++)
                {
                    // The split is fixed from the pose at construction and later poses reuse it.
                    // With endZ 0.4, a vertex at local z 0.39 is dropped and one at -0.45 goes to
                    // the tail.
                    var local = boardRoot.InverseTransformPoint(SkinOne(ref p, i));
                    if (endZ > 0f && Mathf.Abs(local.z) < endZ)
                    {
                        continue;
                    }
                    idx.Add(i);
                    // A vertex at exactly z = 0 is counted on the tail side.
                    end.Add((sbyte)(local.z > 0f ? 1 : -1));
                }
                // A part with no vertex past the cutoff is left out entirely and adds nothing to
                // VertexCount.
                if (idx.Count == 0)
                {
                    continue;
                }

                p.index = idx.ToArray();
                p.end = end.ToArray();
                // The triangle list is only kept when every vertex was kept,
                // so its indices line up with the skinned vertices.
                if (endZ <= 0f && idx.Count == p.verts.Length)
                {
                    p.tris = mesh.triangles;
                }
                VertexCount += idx.Count;
                parts.Add(p);
            }
            world = new Vector3[VertexCount];
        }

        struct Part
        {
            public Transform[] bones;
            public Matrix4x4[] bindposes;
            public Matrix4x4[] skin;
            public Vector3[] verts;
            public BoneWeight[] weights;
            public int[] index;   // vertices kept
            public sbyte[] end;   // +1 nose side, -1 tail side, parallel to index
            public int[] tris;    // null unless every vertex was kept
        }

        // Skinning matrices: bone localToWorld times bindpose; a missing
        // bone contributes nothing.
        static void Skin(ref Part p)
        {
            for (int b = 0; b < p.bones.Length; b++)
            {
                p.skin[b] = p.bones[b] != null
                    ? p.bones[b].localToWorldMatrix * p.bindposes[b]
                    : Matrix4x4.zero;
            }
        }

        /// <summary>
        /// Linear blend of up to four bones, using the matrices from the last Skin call. Weights
        /// are used as stored, not renormalised. A zero weight is skipped, so its bone index is
        /// never read.
        /// </summary>
        static Vector3 SkinOne(ref Part p, int i)
        {
            var bw = p.weights[i];
            var v = p.verts[i];
            var pos = Vector3.zero;
            if (bw.weight0 > 0f)
            {
                pos += bw.weight0 * p.skin[bw.boneIndex0].MultiplyPoint3x4(v);
            }
            if (bw.weight1 > 0f)
            {
                pos += bw.weight1 * p.skin[bw.boneIndex1].MultiplyPoint3x4(v);
            }
            if (bw.weight2 > 0f)
            {
                pos += bw.weight2 * p.skin[bw.boneIndex2].MultiplyPoint3x4(v);
            }
            if (bw.weight3 > 0f)
            {
                pos += bw.weight3 * p.skin[bw.boneIndex3].MultiplyPoint3x4(v);
            }
            return pos;
        }

        /// <summary>
        /// Nose and tail height over the given snow, both signed the same
        /// way (positive = above), in metres.
        /// </summary>
        public void Measure(Func<Vector3, float> snowY,
                            out float nose, out float tail,
                            out Vector3 nosePoint, out Vector3 tailPoint)
        {
            // An end stays NaN when it has no kept vertex, or when snowY gave no finite height for
            // any of its measured vertices.
            nose = tail = float.NaN;
            nosePoint = tailPoint = Vector3.zero;
            if (!Valid)
            {
                return;
            }

            var lowNose = float.MaxValue;
            var lowTail = float.MaxValue;
            int at = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                // part is a copy of the struct, but its arrays are shared with the stored entry,
                // so Skin refreshes the stored matrices as well.
                Skin(ref part);
                for (int k = 0; k < part.index.Length; k++, at++)
                {
                    var v = SkinOne(ref part, part.index[k]);
                    world[at] = v;
                    // Each end's floor comes from its own vertices.
                    if (part.end[k] > 0) { lowNose = Mathf.Min(lowNose, v.y); }
                    else { lowTail = Mathf.Min(lowTail, v.y); }
                }
            }

            at = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];
                for (int k = 0; k < part.index.Length; k++, at++)
                {
                    var v = world[at];
                    bool isNose = part.end[k] > 0;
                    float low = isNose ? lowNose : lowTail;
                    // Only vertices near their end's lowest point are measured.
                    if (v.y > low + Band) { continue; }

                    // With Band 0.06 and a nose floor at y 1.20, nose vertices up to 1.26 reach
                    // here.
                    float s0 = snowY(v);
                    if (!RigMath.IsFinite(s0)) { continue; }

                    // Negative when the vertex is below the snow. The smallest height wins, so the
                    // deepest measured vertex of each end is reported.
                    float h = v.y - s0;
                    if (isNose)
                    {
                        // The finite check lets the first height in, since any comparison with NaN
                        // is false.
                        if (!RigMath.IsFinite(nose) || h < nose) { nose = h; nosePoint = v; }
                    }
                    else if (!RigMath.IsFinite(tail) || h < tail)
                    {
                        tail = h;
                        tailPoint = v;
                    }
                }
            }
        }

        /// <summary>
        /// Lowest signed height of the mesh where its edges cross the vertical
        /// plane through <paramref name="a"/> and <paramref name="b"/>, measured
        /// against the straight line from a to b. Only parts whose triangle
        /// list was kept take part; NaN when nothing crosses or the line is
        /// degenerate.
        /// </summary>
        public float LowestOverLine(Vector3 a, Vector3 b, out Vector3 point)
        {
            point = Vector3.zero;
            var line = new Vector3(b.x - a.x, 0f, b.z - a.z);
            float len = line.magnitude;
            // With a and b at the same x and z the plane has no direction, and the result is NaN.
            if (!Valid || len < 1e-4f)
            {
                return float.NaN;
            }
            line /= len;
            // Horizontal normal of the vertical plane; LineX is zero on the plane and changes sign
            // across it.
            var perp = new Vector3(-line.z, 0f, line.x);

            // Signed distance across the line.
            float LineX(Vector3 v) => Vector3.Dot(v - a, perp);

            float result = float.NaN;
            int at = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                var part = parts[p];

                Skin(ref part);
                // part0 is where this part's vertices start in world. Triangle indices line up
                // from there because a part with triangles kept all its vertices in order.
                int part0 = at;
                for (int k = 0; k < part.index.Length; k++, at++)
                {
                    // Parts without triangles are still skinned, so the running offset stays right
                    // for the parts after them.
                    world[at] = SkinOne(ref part, part.index[k]);
                }
                var tris = part.tris;
                if (tris == null)
                {
                    continue;
                }

                // A trailing partial triangle is ignored. An edge shared by two triangles is
                // tested twice, which leaves the minimum unchanged.
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    for (int v = 0; v < 3; v++)
                    {
                        var u = world[part0 + tris[t + v]];
                        var w = world[part0 + tris[t + (v + 1) % 3]];
                        float un = LineX(u);
                        float wn = LineX(w);
                        // Skips edges wholly on one side. un == wn also covers an edge lying in
                        // the plane and keeps the division below from being by zero.
                        if (un * wn > 0f || un == wn)
                        {
                            continue;
                        }

                        // Example: un 0.02 and wn -0.06 give a fraction of 0.25, a quarter of the
                        // way from u to w.
                        var mix = u + (w - u) * (un / (un - wn));
                        float along = Vector3.Dot(mix - a, line);
                        // Crossings beyond either end of the horizontal segment from a to b are
                        // left out.
                        if (along < 0f || along > len)
                        {
                            continue;
                        }

                        // Example: a.y 1, b.y 2 and a crossing halfway along give a reference
                        // height of 1.5.
                        float ch = Mathf.Lerp(a.y, b.y, along / len);
                        float h = mix.y - ch;
                        if (float.IsNaN(result) || h < result)
                        {
                            result = h;
                            point = mix;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Height at p's x and z of the plane through origin with normal up;
        /// NaN when the plane is close to vertical.
        /// </summary>
        public static float PlaneY(Vector3 origin, Vector3 up, Vector3 p)
        {
            if (Mathf.Abs(up.y) <= 1e-4f)
            {
                return float.NaN;
            }
            // Solves up · (q - origin) = 0 for q.y, so up need not be unit length. Example: origin
            // at zero and up (0.6, 0.8, 0) give y -0.75 at x 1.
            return origin.y - ((p.x - origin.x) * up.x + (p.z - origin.z) * up.z) / up.y;
        }
    }
}
