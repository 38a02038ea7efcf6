using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Where the board is, measured from the board's own renderers, and
    /// published as shader globals so every shader that paints the body cuts the same footprint.
    ///
    /// A footprint, not a plane: the strip is cut along the board's own outline out to the rails
    /// and no further, and only within a height band above the deck's base.
    /// </summary>
    public static class BoardCut
    {
        public static readonly int CentreId = Shader.PropertyToID("_NKBoardCentre");
        public static readonly int FwdId = Shader.PropertyToID("_NKBoardFwd");
        public static readonly int RightId = Shader.PropertyToID("_NKBoardRight");
        public static readonly int UpId = Shader.PropertyToID("_NKBoardUp");
        public static readonly int CutId = Shader.PropertyToID("_NKBoardCut");

        /// <summary>
        /// The board's footprint in the board root's frame, in metres: the centre of its base,
        /// its half length and half width, and the renderer it was measured from.
        /// </summary>
        public struct Footprint
        {
            public Vector3 baseCentre;
            public float halfLength;
            public float halfWidth;
            public string from;
            public bool valid;
        }

        /// <summary>
        /// The footprint of the board's renderer with the largest horizontal extent, from its mesh
        /// bounds in the board root's frame; the base sits at the bounds' lowest point.
        /// Empty when there is no board root or no mesh under it.
        /// </summary>
        public static Footprint Measure(Transform boardRoot)
        {
            Footprint f = default;
            if (boardRoot == null) return f;
            Vector3 o = boardRoot.position;
            // The footprint is expressed on these axes: x right, y up, z forward.
            Vector3 r = boardRoot.right, u = boardRoot.up, fw = boardRoot.forward;
            float best = 0f;
            // Inactive renderers are skipped.
            foreach (var ren in boardRoot.GetComponentsInChildren<Renderer>(false))
            {
                Mesh m = null;
                // Mesh bounds in the renderer's own space, not the renderer's world bounds.
                if (ren is SkinnedMeshRenderer sk) m = sk.sharedMesh;
                else if (ren is MeshRenderer) { var mf = ren.GetComponent<MeshFilter>(); m = mf != null ? mf.sharedMesh : null; }
                if (m == null) continue;
                var b = m.bounds;
                var l2w = ren.transform.localToWorldMatrix;
                Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                // The bounds are boxed in mesh space. Only all 8 corners, carried into the board
                // frame, give their full extent once rotated.
                for (int i = 0; i < 8; i++)
                {
                    var lp = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) != 0 ? 1f : -1f, (i & 2) != 0 ? 1f : -1f, (i & 4) != 0 ? 1f : -1f));
                    var wv = l2w.MultiplyPoint3x4(lp) - o;
                    var p = new Vector3(Vector3.Dot(wv, r), Vector3.Dot(wv, u), Vector3.Dot(wv, fw));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                // The area in the board's right-forward plane picks the renderer. A tie keeps the
                // first, and one of zero area never counts, so f stays invalid.
                float area = (max.x - min.x) * (max.z - min.z);
                if (area <= best) continue;
                best = area;
                // Centred across and along; the base sits at the lowest point, not the middle.
                f.baseCentre = new Vector3(0.5f * (min.x + max.x), min.y, 0.5f * (min.z + max.z));
                f.halfLength = 0.5f * (max.z - min.z);
                f.halfWidth = 0.5f * (max.x - min.x);
                f.from = ren.name;
                f.valid = true;
            }
            return f;
        }

        /// <summary>
        /// Push this frame's board footprint to the shader globals, with the cut's margin, feather
        /// and height from the tuning; a missing board, footprint or tuning clears them instead.
        /// </summary>
        public static void Publish(Transform boardRoot, in Footprint f, SnowFeedbackTuning t)
        {
            if (boardRoot == null || !f.valid || t == null) { Clear(); return; }
            Vector3 r = boardRoot.right, u = boardRoot.up, fw = boardRoot.forward;
            // The base centre, carried from the board frame back to world space.
            Vector3 c = boardRoot.position + r * f.baseCentre.x + u * f.baseCentre.y + fw * f.baseCentre.z;
            // The w of the centre is the on/off flag; Factor scales the whole cut by it.
            Shader.SetGlobalVector(CentreId, new Vector4(c.x, c.y, c.z, t.boardCut != 0 ? 1f : 0f));
            Shader.SetGlobalVector(FwdId, new Vector4(fw.x, fw.y, fw.z, f.halfLength));
            Shader.SetGlobalVector(RightId, new Vector4(r.x, r.y, r.z, f.halfWidth));
            Shader.SetGlobalVector(UpId, new Vector4(u.x, u.y, u.z, 0f));
            // Feather and height are kept above zero, so the smoothstep edges never coincide.
            Shader.SetGlobalVector(CutId, new Vector4(t.boardCutMargin, Mathf.Max(t.boardCutFeather, 0.0001f),
                Mathf.Max(t.boardCutHeight, 0.0001f), 0f));
        }

        /// <summary>Nothing on: every board global set to zero.</summary>
        public static void Clear()
        {
            Shader.SetGlobalVector(CentreId, Vector4.zero);
            Shader.SetGlobalVector(FwdId, Vector4.zero);
            Shader.SetGlobalVector(RightId, Vector4.zero);
            Shader.SetGlobalVector(UpId, Vector4.zero);
            Shader.SetGlobalVector(CutId, Vector4.zero);
        }

        /// <summary>
        /// The remap factor at a world position under a footprint: 1 = untouched, 0 = fully cut.
        /// </summary>
        public static float Factor(Vector3 p, Vector4 centre, Vector4 fwd, Vector4 right, Vector4 up,
            Vector4 cut)
        {
            Vector3 v = p - (Vector3)centre;
            float along = Vector3.Dot(v, (Vector3)fwd), across = Vector3.Dot(v, (Vector3)right);
            float vertical = Vector3.Dot(v, (Vector3)up);
            float half = fwd.w, halfW = right.w;
            // A stadium of radius halfWidth around a segment of ±(half − halfW). With half 0.8 and
            // halfW 0.15 the segment spans ±0.65, and a point at along 0.7, across 0 gets dx 0.05
            // and dist −0.1: inside.
            float dx = Mathf.Max(Mathf.Abs(along) - (half - halfW), 0f);
            float dist = new Vector2(dx, across).magnitude - halfW;
            // 0 out to cut.x beyond the outline, rising to 1 over the next cut.y metres.
            float g = SmoothStep(cut.x, cut.x + cut.y, dist);
            // Full strength anywhere above cut.z below the base, fading to none at 2·cut.z below.
            // With cut.z 0.05: h is 1 at 0.05 m below the base and 0 at 0.1 m below.
            float h = 1f - SmoothStep(cut.z, 2f * cut.z, -vertical);
            // 1 when the flag is off or h is 0; g where h is 1.
            return Mathf.Lerp(1f, g, h * centre.w);
        }

        /// <summary>Factor() reading the live globals.</summary>
        public static float FactorFromGlobals(Vector3 p) => Factor(p,
            Shader.GetGlobalVector(CentreId), Shader.GetGlobalVector(FwdId), Shader.GetGlobalVector(RightId),
            Shader.GetGlobalVector(UpId), Shader.GetGlobalVector(CutId));

        static float SmoothStep(float a, float b, float x)
        {
            // Equal edges become a hard step instead of a division by zero.
            if (b == a) return x < a ? 0f : 1f;
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
    }
}
