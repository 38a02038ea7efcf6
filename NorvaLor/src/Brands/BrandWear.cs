using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using NorvaLor.Menu;

namespace NorvaLor.Brands
{
    /// <summary>
    /// Puts bought headphones and a bought beanie on the rider's head and bought gloves on her hands.
    /// </summary>
    /// <remarks>
    /// Parts come from the baked <c>wear_parts</c> resource and are skinned to the rider's own
    /// <c>Rider_Head</c> bones. The gloves are a copy of her <c>Rider_Mittens</c> mesh, pushed
    /// out a little along its normals. <see cref="Clear"/> returns her to the undressed state.
    /// </remarks>
    public sealed class BrandWear
    {
        /// <summary>
        /// The rider's head part, matched against either its mesh name or its object name.
        /// </summary>
        public const string Head = "Rider_Head";
        public const string Mittens = "Rider_Mittens";
        private readonly Transform rider;
        /// <summary>
        /// One renderer per key. If several match the same name, the last one found wins.
        /// </summary>
        private readonly Dictionary<string, SkinnedMeshRenderer> sources = new Dictionary<string, SkinnedMeshRenderer>();
        private readonly Dictionary<SlotKind, ItemDef> worn = new Dictionary<SlotKind, ItemDef>();
        private readonly List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// Meshes, textures and materials built here are owned by this instance and destroyed in
        /// Clear.
        /// </summary>
        private readonly List<Object> made = new List<Object>();
        /// <summary>
        /// The key of the last applied kit. Apply's key is never empty (it is at least "-|-|-"), so
        /// the first Apply after construction or Dispose always builds.
        /// </summary>
        private string shown = "";

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int Smoothness = Shader.PropertyToID("_Smoothness");
        private static readonly int Metallic = Shader.PropertyToID("_Metallic");
        private static readonly int AlphaClip = Shader.PropertyToID("_AlphaClip");
        private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
        private static readonly int Cull = Shader.PropertyToID("_Cull");

        // The clearance, in metres, of the gloves just above her mittens.
        public const float GloveGap = 0.007f;

        // The band between the cuff and the glove proper.
        public const float GloveBand = 0.037f;

        /// <summary>
        /// Static and loaded once, so the decoded parts are shared by every BrandWear. Data is only
        /// set inside Part, so anything reading it must call Part first.
        /// </summary>
        private static WearFile data;
        private static Dictionary<string, WearPart> byName;

        private static WearPart Part(string name)
        {
            if (byName == null)
            {
                TextAsset a = Resources.Load<TextAsset>("wear_parts");
                // Without the resource a default WearFile stands in.
                data = a != null ? JsonUtility.FromJson<WearFile>(a.text) : new WearFile();
                byName = new Dictionary<string, WearPart>();
                foreach (WearPart p in data.parts)
                {
                    // A duplicate part name overwrites the earlier entry.
                    byName[p.name] = p;
                }
            }
            WearPart w;
            // An unknown name gives null, and callers then spawn nothing for it.
            return byName.TryGetValue(name, out w) ? w : null;
        }

        public BrandWear(Transform rider)
        {
            this.rider = rider;
            // Every skinned mesh under the rider, matched by mesh name or by object name.
            foreach (SkinnedMeshRenderer r in rider.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                string name = r.sharedMesh != null ? r.sharedMesh.name : r.name;
                if (name == Head || r.name == Head)
                {
                    sources[Head] = r;
                }
                else if (name == Mittens || r.name == Mittens)
                {
                    sources[Mittens] = r;
                }
            }
        }

        /// <summary>
        /// Counts spawned objects, not items: headphones alone give two.
        /// </summary>
        public int Count => spawned.Count;

        /// <summary>What is worn right now in a slot.</summary>
        public ItemDef Worn(SlotKind k)
        {
            ItemDef d;
            return worn.TryGetValue(k, out d) ? d : null;
        }

        // ----------------------------------------------------------------- design

        /// <summary>
        /// The part names <see cref="Apply"/> spawns for this kit, by the same rule.
        /// </summary>
        public static List<string> PartsFor(ItemDef headphones, ItemDef beanie, ItemDef gloves)
        {
            var names = new List<string>();
            if (headphones != null)
            {
                // ?? binds tighter than ?:, so this is "bare" without a beanie, else the beanie's
                // style or "cuff". This must stay in step with Apply's names.
                names.Add("hp_band_" + (beanie != null ? beanie.Style ?? "cuff" : "bare"));
                names.Add("hp_cups_" + (headphones.Style ?? "big"));
            }
            if (beanie != null)
            {
                names.Add("beanie_" + (beanie.Style ?? "cuff"));
            }
            if (gloves != null)
            {
                names.Add("gloves_L");
                names.Add("gloves_R");
            }
            return names;
        }

        /// <summary>Wear an item; a slot's default item takes that slot off again.</summary>
        public void Set(ItemDef d)
        {
            if (d == null)
            {
                return;
            }
            // A default item clears the slot rather than being worn. Nothing changes on screen
            // until Apply.
            if (d.IsDefault)
            {
                worn.Remove(d.Slot);
                return;
            }
            worn[d.Slot] = d;
        }

        /// <summary>Diagnostics for the console: what she is wearing and whether the parts fit.</summary>
        public string Describe()
        {
            var s = new System.Text.StringBuilder();
            foreach (GameObject g in spawned)
            {
                SkinnedMeshRenderer r = g.GetComponent<SkinnedMeshRenderer>();
                SkinnedMeshRenderer head;
                Transform head_t = sources.TryGetValue(Head, out head) ? head.transform : null;
                s.Append(g.name).Append(": enabled ").Append(r.enabled)
                    .Append(" visible ").Append(r.isVisible)
                    .Append(" bounds ").Append(r.bounds.center.ToString("F2")).Append(" ").Append(r.bounds.size.ToString("F2"))
                    .Append(" meshBounds ").Append(r.sharedMesh.bounds.center.ToString("F2")).Append(" ").Append(r.sharedMesh.bounds.size.ToString("F2"))
                    .Append(" shader ").Append(r.sharedMaterial != null ? r.sharedMaterial.shader.name : "-")
                    .Append(" layer ").Append(g.layer).Append(" active ").Append(g.activeInHierarchy);
                if (head_t != null)
                {
                    SkinnedMeshRenderer h = head_t.GetComponent<SkinnedMeshRenderer>();
                    s.Append(" | rider head bounds ").Append(h.bounds.center.ToString("F2")).Append(" ").Append(h.bounds.size.ToString("F2"))
                        .Append(" mesh ").Append(h.sharedMesh.bounds.center.ToString("F2"));
                }
                s.Append('\n');
                SkinnedMeshRenderer src;
                if (g.name.StartsWith("Wear_gloves") && sources.TryGetValue(Mittens, out src))
                {
                    // Compare the baked glove with the baked mittens it was copied from.
                    Mesh gb = new Mesh(), mb = new Mesh();
                    r.BakeMesh(gb);
                    src.BakeMesh(mb);
                    s.Append("   baked glove ").Append(gb.bounds.center.ToString("F3")).Append(" ").Append(gb.bounds.size.ToString("F3"))
                        .Append(" | baked mittens ").Append(mb.bounds.center.ToString("F3")).Append(" ").Append(mb.bounds.size.ToString("F3"))
                        .Append(" | bones ").Append(r.bones.Length).Append(" of mittens ").Append(src.bones.Length)
                        .Append(" bind ").Append(src.sharedMesh.bindposes.Length)
                        .Append(" | local ").Append(g.transform.localScale.ToString("F2")).Append(" vs ").Append(src.transform.localScale.ToString("F2")).Append('\n');
                    Object.Destroy(gb);
                    Object.Destroy(mb);
                }
            }
            return s.ToString();
        }

        // ---------------------------------------------------------------- apply

        /// <summary>Put the worn kit onto the player. Cheap no-op when nothing changed.</summary>
        public void Apply()
        {
            ItemDef h = Worn(SlotKind.Headphones);
            ItemDef b = Worn(SlotKind.Beanie);
            ItemDef g = Worn(SlotKind.Gloves);
            // Only item Ids are compared, so a changed item under the same Id counts as unchanged.
            string key = (h?.Id ?? "-") + "|" + (b?.Id ?? "-") + "|" + (g?.Id ?? "-");
            if (key == shown)
            {
                return;
            }
            // Set before spawning, so a part that fails to spawn is not retried until the kit
            // changes.
            shown = key;
            // Any change rebuilds the whole kit, not just the changed slot.
            Clear();

            // Headphones ride the head; their band follows the beanie's style, or is bare
            // without one. Sub 0 is the band, 1 the cup shell, 2 the beanie.
            if (h != null)
            {
                Spawn("hp_band_" + (b != null ? b.Style ?? "cuff" : "bare"), h, Head, 0);
                Spawn("hp_cups_" + (h.Style ?? "big"), h, Head, 1);
            }
            if (b != null)
            {
                Spawn("beanie_" + (b.Style ?? "cuff"), b, Head, 2);
            }
            if (g != null)
            {
                SpawnGloves(g);
            }
        }

        /// <summary>
        /// Is there a part by this name, baked by the build?
        /// </summary>
        public static bool HasPart(string name) => Part(name) != null;

        /// <summary>
        /// Every part the build baked.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> PartNames()
        {
            // Any name will do here; the call only makes sure byName is loaded.
            Part("hp_cups_big");
            return new System.Collections.Generic.List<string>(byName.Keys);
        }

        /// <summary>Whether a part's data is sound; if not, <paramref name="why"/> says what is wrong.</summary>
        public static bool CheckPart(string name, out string why)
        {
            WearPart w = Part(name);
            why = "";
            if (w == null) { why = "missing"; return false; }
            // Vertex count. Example: pos of 30 floats is 10 vertices, so nrm needs 30, uv 20, and
            // bi and bw 40 each.
            int n = w.pos.Length / 3;
            // Lengths are checked first so the loops below never index past an array.
            if (w.pos.Length % 3 != 0 || w.nrm.Length != w.pos.Length || w.uv.Length != n * 2
                || w.bi.Length != n * 4 || w.bw.Length != n * 4)
            { why = "array lengths"; return false; }
            if (w.bones == null || w.bones.Length == 0) { why = "no bones"; return false; }
            for (int i = 0; i < n; i++)
            {
                float sum = w.bw[i * 4] + w.bw[i * 4 + 1] + w.bw[i * 4 + 2] + w.bw[i * 4 + 3];
                // Four weights per vertex must add to 1 within 0.01.
                if (Mathf.Abs(sum - 1f) > 0.01f) { why = "weights of vertex " + i + " add to " + sum; return false; }
                for (int k = 0; k < 4; k++)
                    if (w.bi[i * 4 + k] < 0 || w.bi[i * 4 + k] >= w.bones.Length)
                    { why = "bone index"; return false; }
            }
            // Exactly four surfaces are expected; surface 3 is the maker's mark in Build.
            if (w.tris.Count != 4) { why = "sub-meshes"; return false; }
            foreach (WearSub s in w.tris)
            {
                if (s.t.Length % 3 != 0) { why = "triangle count"; return false; }
                foreach (int t in s.t)
                    if (t < 0 || t >= n) { why = "triangle corner"; return false; }
            }
            return true;
        }

        /// <summary>Decode the body parts early, while the menu is still open.</summary>
        public void Warm(ItemDef d)
        {
            // Only triggers the one-time decode of the part file; the item is not looked at.
            Part("hp_cups_big");
        }

        /// <summary>
        /// The gloves, made from her own mittens.
        /// </summary>
        /// <remarks>
        /// Her mittens mesh is copied with its own bone weights and bind poses, each vertex
        /// moved out a few millimetres along its normal. A one-pixel-high texture along the
        /// wrist-to-fingertip axis then says which part is bare, which is the cuff band and
        /// which is the glove.
        /// </remarks>
        private void SpawnGloves(ItemDef item)
        {
            // Loads data, which the guard below reads.
            Part("hp_cups_big");
            SkinnedMeshRenderer src;
            if (!sources.TryGetValue(Mittens, out src) || src == null || src.sharedMesh == null
                || data == null || data.gloves.Count < 2)
            {
                return;
            }
            Mesh sm = src.sharedMesh;
            Vector3[] rv = sm.vertices, rn = sm.normals;
            int n = rv.Length;
            GloveMeta L = data.gloves.Find(delegate (GloveMeta g) { return g.side == "L"; });
            GloveMeta R = data.gloves.Find(delegate (GloveMeta g) { return g.side == "R"; });
            var V = new Vector3[n];
            var uvs = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // Vertices are split by the sign of x in the mittens' mesh space: negative x uses
                // the left glove's data.
                GloveMeta g = rv[i].x < 0f ? L : R;
                Vector3 h = new Vector3(g.h[0], g.h[1], g.h[2]), a = new Vector3(g.a[0], g.a[1], g.a[2]);
                // Distance of the vertex along a, measured from h.
                float t = Vector3.Dot(rv[i] - h, a);       // along her wrist-to-fingertip axis
                // Pushed out 7 mm along its normal so the glove sits just outside the mittens. The
                // normals are reused unchanged.
                V[i] = rv[i] + rn[i].normalized * GloveGap;
                // The u coordinate maps t from -0.08..0.25 to 0..1, clamped. Example: t = 0.085
                // gives u = 0.5.
                uvs[i] = new Vector2(Mathf.InverseLerp(-0.08f, 0.25f, t), 0.5f);
            }
            var mesh = new Mesh { name = "Wear gloves", indexFormat = sm.indexFormat };
            mesh.vertices = V;
            mesh.normals = rn;
            mesh.uv = uvs;
            // Same bone weights and bind poses as the mittens, so the mittens' bones array skins
            // it unchanged.
            mesh.boneWeights = sm.boneWeights;
            mesh.bindposes = sm.bindposes;
            // Every source surface is merged into one sub-mesh so the single glove material covers
            // all of it.
            mesh.subMeshCount = 1;
            var allt = new System.Collections.Generic.List<int>();
            for (int k = 0; k < sm.subMeshCount; k++)
            {
                allt.AddRange(sm.GetTriangles(k));
            }
            mesh.SetTriangles(allt, 0);
            mesh.RecalculateBounds();
            made.Add(mesh);

            // Cuff position tc is the mean of both sides plus gloveStart. Example: tc = 0.085
            // gives cutoff 0.5 and palmEnd 0.612. Texels 0–255 are then bare, about 256–313 are
            // the band, and the rest are the glove.
            float tc = (L.tc + R.tc) * 0.5f + data.gloveStart, cutoff = Mathf.InverseLerp(-0.08f, 0.25f, tc);
            float palmEnd = Mathf.InverseLerp(-0.08f, 0.25f, tc + GloveBand);
            // Palette entries are 0xAARRGGBB; the alpha byte is never used.
            uint[] p = item.Palette ?? new uint[] { 0xFFCCCCCCu, 0xFF222222u, 0xFF111111u };
            // The last argument false makes this an sRGB texture, matching the sRGB palette bytes.
            // Point filtering and clamping keep the band edges hard and stop the ends wrapping.
            var tex = new Texture2D(512, 1, TextureFormat.RGBA32, false, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                name = "Wear gloves " + item.Id,
            };
            var pix = new Color32[512];
            for (int i = 0; i < 512; i++)
            {
                float t = (i + 0.5f) / 512f;
                // The band uses palette entry 1, or entry 0 if the palette has only one colour.
                uint c = t < palmEnd ? p[Mathf.Min(1, p.Length - 1)] : p[0];
                // Alpha 0 texels fall below the 0.5 cutoff and are discarded, leaving the wrist
                // bare.
                pix[i] = t < cutoff ? new Color32(0, 0, 0, 0)
                    : new Color32((byte)(c >> 16 & 255), (byte)(c >> 8 & 255), (byte)(c & 255), 255);
            }
            tex.SetPixels32(pix);
            tex.Apply(false, false);
            made.Add(tex);

            var mat = new Material(src.sharedMaterial != null
                    ? src.sharedMaterial.shader : Shader.Find("Universal Render Pipeline/Lit"))
            { name = "Wear gloves " + item.Id };
            mat.SetColor(BaseColor, Color.white);
            mat.SetTexture(BaseMap, tex);
            mat.SetFloat(AlphaClip, 1f);
            mat.SetFloat(Cutoff, 0.5f);
            // Alpha clipping needs the keyword and the AlphaTest queue as well as the floats.
            mat.EnableKeyword("_ALPHATEST_ON");
            mat.renderQueue = (int)RenderQueue.AlphaTest;
            mat.SetFloat(Smoothness, 0.12f);
            mat.SetFloat(Metallic, 0f);
            made.Add(mat);

            var go = new GameObject("Wear_gloves");
            // A sibling of the mittens with the same local transform, so both share one space.
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            go.layer = src.gameObject.layer;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = src.bones;
            smr.rootBone = src.rootBone;
            smr.sharedMaterial = mat;
            // Bounds follow the skinned pose every frame, so the part is not culled by stale
            // bounds.
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = src.shadowCastingMode;
            smr.receiveShadows = true;
            smr.renderingLayerMask = src.renderingLayerMask;
            spawned.Add(go);
        }

        private void Spawn(string partName, ItemDef item, string source, int order)
        {
            WearPart data = Part(partName);
            SkinnedMeshRenderer src;
            if (data == null || !sources.TryGetValue(source, out src) || src == null || src.sharedMesh == null)
            {
                return;
            }

            Transform[] boneMap = src.bones;
            Matrix4x4[] bindposes = src.sharedMesh.bindposes;
            // True only when the source is the mittens. Then the source's bones are used whole,
            // and weights come from its nearest vertices below.
            bool headBand = source == Mittens;
            Transform[] bones;
            Matrix4x4[] poses;
            if (headBand)
            {
                // The source's whole skeleton, in order - nothing to remap.
                bones = boneMap;
                poses = bindposes;
            }
            else
            {
                bones = new Transform[data.bones.Length];
                poses = new Matrix4x4[data.bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    // First bone with the part's bone name. The bind pose at the same index is
                    // taken with it, so each bone and its pose stay paired.
                    int found = System.Array.FindIndex(boneMap, b => b != null && b.name == data.bones[i]);
                    if (found < 0)
                    {
                        Debug.LogWarning("[Wear] " + partName + ": the rider's " + source + " has no bone " + data.bones[i]);
                        // One missing bone abandons the whole part; nothing is spawned for it.
                        return;
                    }
                    bones[i] = boneMap[found];
                    poses[i] = bindposes[found];
                }
            }

            int n = data.pos.Length / 3;
            Vector3[] vp = new Vector3[n], vn = new Vector3[n];
            Vector2[] vu = new Vector2[n];
            BoneWeight[] bw = new BoneWeight[n];
            for (int i = 0; i < n; i++)
            {
                // Exported (x, y, z) becomes (x, -z, -y). Example: (1, 2, 3) becomes (1, -3, -2).
                vp[i] = new Vector3(data.pos[i * 3], -data.pos[i * 3 + 2], -data.pos[i * 3 + 1]);
                vn[i] = new Vector3(data.nrm[i * 3], -data.nrm[i * 3 + 2], -data.nrm[i * 3 + 1]);
                vu[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]);
                bw[i] = new BoneWeight
                {
                    boneIndex0 = data.bi[i * 4], boneIndex1 = data.bi[i * 4 + 1],
                    boneIndex2 = data.bi[i * 4 + 2], boneIndex3 = data.bi[i * 4 + 3],
                    weight0 = data.bw[i * 4], weight1 = data.bw[i * 4 + 1],
                    weight2 = data.bw[i * 4 + 2], weight3 = data.bw[i * 4 + 3],
                };
            }
            if (headBand)
            {
                // Each vertex takes the bone weights of the source vertex nearest to the point
                // it was generated from (exported alongside it), or to itself if none was.
                Vector3[] svert = src.sharedMesh.vertices;
                BoneWeight[] sbw = src.sharedMesh.boneWeights;
                bool inSrc = data.src != null && data.src.Length == data.pos.Length;
                for (int i = 0; i < n; i++)
                {
                    Vector3 from = inSrc
                        ? new Vector3(data.src[i * 3], -data.src[i * 3 + 2], -data.src[i * 3 + 1]) : vp[i];
                    int best = 0;
                    float bd = float.MaxValue;
                    // Brute force over every source vertex; on a tie the first vertex found is
                    // kept.
                    for (int k = 0; k < svert.Length; k++)
                    {
                        float d = (svert[k] - from).sqrMagnitude;
                        if (d < bd) { bd = d; best = k; }
                    }
                    bw[i] = sbw[best];
                }
            }
            // 16-bit indices reach only 65535, so larger parts need 32-bit.
            var mesh = new Mesh { name = "Wear " + partName, indexFormat = n > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.vertices = vp;
            mesh.normals = vn;
            mesh.uv = vu;
            mesh.boneWeights = bw;
            mesh.bindposes = poses;

            // One sub-mesh per surface so each can carry its own material, but only for the
            // surfaces the item actually uses.
            var used = new System.Collections.Generic.List<int>();
            for (int s = 0; s < data.tris.Count; s++)
            {
                if (data.tris[s].t != null && data.tris[s].t.Length > 0)
                {
                    // used[k] holds the part's surface index for mesh sub-mesh k, which picks its
                    // material.
                    used.Add(s);
                }
            }
            mesh.subMeshCount = used.Count;
            for (int k = 0; k < used.Count; k++)
            {
                // Cloned because the cached part is shared. Swapping in place would flip the
                // stored winding on every second spawn.
                int[] tris = (int[])data.tris[used[k]].t.Clone();
                // The axis swap above mirrors the part, which flips its winding; swap two
                // corners per triangle so every face points outward again.
                for (int l = 0; l + 2 < tris.Length; l += 3)
                {
                    int tmp = tris[l + 1]; tris[l + 1] = tris[l + 2]; tris[l + 2] = tmp;
                }
                mesh.SetTriangles(tris, k);
            }
            mesh.RecalculateBounds();
            made.Add(mesh);

            var mats = new Material[used.Count];
            for (int k = 0; k < used.Count; k++)
            {
                mats[k] = Material(src, item, used[k]);
            }
            var go = new GameObject("Wear_" + partName);
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            go.layer = src.gameObject.layer;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            smr.rootBone = src.rootBone;
            smr.sharedMaterials = mats;
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = src.shadowCastingMode;
            smr.receiveShadows = true;
            smr.renderingLayerMask = src.renderingLayerMask;

            spawned.Add(go);
        }

        /// <summary>
        /// The same part as a static mesh, with nobody to skin it to, in the part's own
        /// exported frame, for previews.
        /// </summary>
        public static Mesh StaticMesh(string partName, out int[] used)
        {
            // On an unknown part, used stays null.
            used = null;
            WearPart w = Part(partName);
            if (w == null) return null;
            int n = w.pos.Length / 3;
            var vp = new Vector3[n];
            var vn = new Vector3[n];
            var vu = new Vector2[n];
            for (int i = 0; i < n; i++)
            {
                // No axis swap and no winding swap, unlike Spawn.
                vp[i] = new Vector3(w.pos[i * 3], w.pos[i * 3 + 1], w.pos[i * 3 + 2]);
                vn[i] = new Vector3(w.nrm[i * 3], w.nrm[i * 3 + 1], w.nrm[i * 3 + 2]);
                vu[i] = new Vector2(w.uv[i * 2], w.uv[i * 2 + 1]);
            }
            var used_list = new System.Collections.Generic.List<int>();
            for (int s = 0; s < w.tris.Count; s++)
                if (w.tris[s].t != null && w.tris[s].t.Length > 0) used_list.Add(s);
            // The caller owns this mesh; it is not tracked in made.
            var mesh = new Mesh { name = "Wear " + partName, indexFormat = n > 65000 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
            mesh.vertices = vp;
            mesh.normals = vn;
            mesh.uv = vu;
            mesh.subMeshCount = used_list.Count;
            for (int k = 0; k < used_list.Count; k++)
                mesh.SetTriangles(w.tris[used_list[k]].t, k);
            mesh.RecalculateBounds();
            used = used_list.ToArray();
            return mesh;
        }

        /// <summary>The material these parts would wear, for the same static mesh.</summary>
        public static Material MakeMaterial(Shader sh, ItemDef item, int sub)
        {
            // Not tracked in made; the caller destroys it.
            return Build(sh, item, sub);
        }

        private Material Material(SkinnedMeshRenderer src, ItemDef item, int sub)
        {
            Material m = Build(src.sharedMaterial != null ? src.sharedMaterial.shader
                : Shader.Find("Universal Render Pipeline/Lit"), item, sub);
            made.Add(m);
            return m;
        }

        private static Material Build(Shader sh, ItemDef item, int sub)
        {
            var m = new Material(sh) { name = "Wear " + item.Id + " " + sub };
            // Default palette used when the item has none.
            var p = item.Palette ?? new uint[] { 0xFFCCCCCCu, 0xFF222222u, 0xFF111111u };
            if (sub == 3)
            {
                // An optional mark from the item's maker (see BrandData), alpha-cut. Without
                // a mark texture the material stays plain white.
                var tex = BrandData.Mark(item.Brand);
                m.SetColor(BaseColor, Color.white);
                if (tex != null)
                {
                    m.SetTexture(BaseMap, tex);
                }
                m.SetFloat(AlphaClip, 1f);
                m.SetFloat(Cutoff, 0.5f);
                m.EnableKeyword("_ALPHATEST_ON");
                m.renderQueue = (int)RenderQueue.AlphaTest;
                m.SetFloat(Smoothness, 0.3f);
                m.SetFloat(Metallic, 0f);
            }
            else
            {
                // Surfaces past the palette's end reuse its last colour. Example: with two
                // colours, sub 2 uses entry 1.
                m.SetColor(BaseColor, ToColor(p[Mathf.Min(sub, p.Length - 1)]));
                // Knitted yarn and gloves are dull, headphone plastic only a little less so.
                bool rubberish = item.Slot != SlotKind.Headphones;
                // Headphones: band 0.5, other surfaces 0.35. Beanies and gloves: 0.12.
                m.SetFloat(Smoothness, rubberish ? 0.12f : sub == 0 ? 0.5f : 0.35f);
                m.SetFloat(Metallic, 0f);
            }
            return m;
        }

        private static Color ToColor(uint c)
        {
            // The palette colours are authored in sRGB; the material colour setter converts them to linear.
            return new Color((c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f).WithAlpha(1f);
        }

        private void Clear()
        {
            foreach (GameObject g in spawned)
            {
                // Destroy is deferred to the end of the frame, so old and new parts coexist until
                // then.
                if (g != null) Object.Destroy(g);
            }
            spawned.Clear();
            foreach (Object o in made)
            {
                if (o != null) Object.Destroy(o);
            }
            made.Clear();
        }

        /// <summary>The player was rebuilt: drop our objects and what was worn.</summary>
        public void Dispose()
        {
            Clear();
            worn.Clear();
            // Forces the next Apply to rebuild even an unchanged kit.
            shown = "";
        }
    }

    internal static class ColorExt
    {
        public static Color WithAlpha(this Color c, float a) { c.a = a; return c; }
    }
}
