/*
 * Dresses the displayed rider by swapping textures on its goggle, jacket and board materials
 * without editing the shared materials. The constructor scans the rider's renderers once, sorting
 * matching materials into three slot lists and keeping the first lens and jacket maps it finds.
 * Wear looks up each loadout entry in the catalogue, gets that item's texture from Picture, which
 * builds it once and caches it by id, and applies it to each material through a per-material
 * property block. Slots past the third go to the brand wear instead. Warm builds the textures
 * ahead of time, and Dispose releases them.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// What the rider is wearing, on the skater that is shown.
    public sealed class RiderWardrobe
    {
        /// A part of the rider.
        private struct Part
        {
            public Renderer renderer;
            public int index;
            /// <summary>
            /// Set when the material had an emission texture, so that Wear also overrides the
            /// emission map and the old glow does not show through.
            /// </summary>
            public bool emission;
        }

        public const string LensMaterial = "Rider_Lens";
        public const string JacketMaterial = "Rider_Anorak";
        public const int BoardSeed = 2087;

        public static readonly string[] BoardMaterials = { "Board_Top", "Board_Base" };
        /// <summary>
        /// Read as the _BaseMap_ST scale and offset, this flips U and V (scale -1, offset 1),
        /// turning deck pictures half a turn.
        /// </summary>
        public static readonly Vector4 DeckTurn = new Vector4(-1f, -1f, 1f, 1f);

        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private static readonly int BaseMapST = Shader.PropertyToID("_BaseMap_ST");

        private Texture lensSource;
        private Texture jacketSource;
        /// <summary>
        /// The jacket's pixels, mask and luma are worked out on first use and then reused for every
        /// jacket colour.
        /// </summary>
        private Color32[] jacketPixels;
        private byte[] yokeMask;
        private float yokeLuma;

        // Goggles, jacket, board.
        private readonly List<Part>[] parts = { new List<Part>(), new List<Part>(), new List<Part>() };
        /// <summary>
        /// Cached by item id. A null result is stored too, so an item whose picture failed is not
        /// tried again by Picture or Warm.
        /// </summary>
        private readonly Dictionary<string, Texture2D> made = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Ids whose texture came from the career decks; only these get DeckTurn, and Dispose does
        /// not destroy them.
        /// </summary>
        private readonly HashSet<string> decks = new HashSet<string>();
        /// <summary>
        /// The item id last applied to each slot, so that wearing the same item again does nothing.
        /// </summary>
        private readonly string[] applied = new string[3];
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        /// <summary>
        /// The board texture's scale. For example, a board map 1024 high gives 4, and one under 256
        /// high gives 1.
        /// </summary>
        private int boardScale = 4;

        public string Found =>
            "goggles " + parts[0].Count + ", jacket " + parts[1].Count + ", board " + parts[2].Count;

        public bool Any => parts[0].Count + parts[1].Count + parts[2].Count > 0;

        public RiderWardrobe(Transform rider)
        {
            brandWear = new Brands.BrandWear(rider);
            // Inactive children are scanned too, so parts that are hidden now are still dressed.
            foreach (var r in rider.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    string name = m.name;
                    int slot = Named(name, LensMaterial) ? 0
                             : Named(name, JacketMaterial) ? 1
                             : Named(name, BoardMaterials[0]) || Named(name, BoardMaterials[1]) ? 2
                             : -1;
                    if (slot < 0) continue;
                    parts[slot].Add(new Part
                    {
                        renderer = r,
                        index = i,
                        emission = m.HasProperty(EmissionMap) && m.GetTexture(EmissionMap) != null,
                    });
                    Texture map = m.HasProperty(BaseMap) ? m.GetTexture(BaseMap) : null;
                    if (slot == 0 && lensSource == null) lensSource = map;
                    if (slot == 1 && jacketSource == null) jacketSource = map;
                    // Unlike lens and jacket, the scale comes from the last board material that
                    // has a map.
                    if (slot == 2 && map != null) boardScale = Mathf.Max(1, map.height / 256);
                }
            }
        }

        /// A material is the part when its name is it or it is that part's copy:
        /// the materials are named after the part they cover, and a copy carries
        /// a space and its number after the name.
        private static bool Named(string name, string part)
            => name.StartsWith(part, System.StringComparison.Ordinal)
               && (name.Length == part.Length || name[part.Length] == ' ');

        /// Put the skater into a loadout. A slot the catalogue does not know is
        /// left as the rider was modelled.
        public void Wear(GearCatalogue catalogue, Loadout loadout)
        {
            int slots = catalogue.Slots.Count;
            // Both the catalogue's slot count and the loadout's length bound the loop.
            for (int s = 0; s < slots && s < loadout.Count; s++)
            {
                var item = catalogue.Find(loadout[s]);
                if (item == null) continue;
                int slot = (int)item.Slot;
                if (slot >= parts.Length) { brandWear.Set(item); continue; }
                // Negative slots are skipped, as is an item already on that slot.
                if (slot < 0 || applied[slot] == item.Id) continue;
                applied[slot] = item.Id;

                // A default item gives a null texture, so the cleared block is applied and the
                // material shows its own maps again.
                var tex = item.IsDefault ? null : Picture(item);
                bool deck = tex != null && decks.Contains(item.Id);
                foreach (var p in parts[slot])
                {
                    if (p.renderer == null) continue;
                    // The one block is reused; clearing it per part keeps another part's emission
                    // or deck tiling from leaking in.
                    block.Clear();
                    if (tex != null)
                    {
                        block.SetTexture(BaseMap, tex);
                        block.SetTexture(MainTex, tex);
                        if (p.emission) block.SetTexture(EmissionMap, tex);
                        if (deck) block.SetVector(BaseMapST, DeckTurn);
                    }
                    // Applied per material index, so only that slot's material on a shared
                    // renderer changes.
                    p.renderer.SetPropertyBlock(block, p.index);
                }
            }
            brandWear.Apply();
        }

        private readonly Brands.BrandWear brandWear;
        public Brands.BrandWear Brand => brandWear;

        // Every picture that will be needed, made now, while the page is asleep:
        // wearing the skater swaps a texture, takes a full-resolution copy off
        // the card and mipmaps it.
        public int Warm(GearCatalogue catalogue)
        {
            // Counts the textures attempted, including any that failed; brand items are warmed but
            // not counted.
            int n = 0;
            foreach (var slot in catalogue.Slots)
                foreach (var item in slot.Items)
                {
                    if (item.IsDefault || made.ContainsKey(item.Id)) continue;
                    if ((int)item.Slot >= parts.Length) { brandWear.Warm(item); continue; }
                    Picture(item);
                    n++;
                }
            return n;
        }

        // ----- pictures --------------------------------------------------

        private Texture2D Picture(ItemDef d)
        {
            if (made.TryGetValue(d.Id, out var tex)) return tex;
            switch (d.Slot)
            {
                // If the lens map cannot be read, no other case matches, so tex stays null and the
                // warning below is logged.
                case SlotKind.Goggles when ReadBack(lensSource, out int w, out int h) is var px && px != null:
                    tex = Make(GearPaint.Lens(px, d.Lens[0], d.Lens[1]), w, h, "Lens " + d.Name);
                    break;
                case SlotKind.Jacket:
                    if (jacketPixels == null)
                    {
                        jacketPixels = ReadBack(jacketSource, out _, out _);
                        if (jacketPixels != null)
                            yokeMask = GearPaint.YokeMask(jacketPixels, out yokeLuma);
                    }
                    // The jacket texture takes its size from the source map, which ReadBack
                    // sampled at that same size.
                    if (jacketPixels != null)
                        tex = Make(GearPaint.Yoke(jacketPixels, yokeMask, yokeLuma, d.Yoke),
                                   jacketSource.width, jacketSource.height, "Jacket " + d.Name);
                    break;
                case SlotKind.Board:
                    if (d.Deck != null)
                    {
                        tex = NorvaLor.Career.CareerDecks.Picture(d.Deck);
                        // Deck pictures return early, skipping the warning; if none comes back,
                        // the item falls through and is cached as null.
                        if (tex != null) { made[d.Id] = tex; decks.Add(d.Id); return tex; }
                    }
                    else
                    {
                        // The fixed seed gives every board the same pattern, with only the palette
                        // changing.
                        tex = BoardGraphic.Make(BoardSeed, boardScale, GearPaint.Palette(d.Palette));
                        tex.name = "Board " + d.Name;
                        tex.anisoLevel = 8;
                    }
                    break;
            }
            if (tex == null)
                Debug.LogWarning("[Menu] no picture for " + d.Id + ": its part's map was not found on the rider");
            made[d.Id] = tex;
            return tex;
        }

        private static Texture2D Make(Color32[] px, int w, int h, string name)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = name, wrapMode = TextureWrapMode.Repeat, anisoLevel = 4 };
            tex.SetPixels32(px);
            // Once the pixels are uploaded, the CPU copy is dropped, so these textures cannot be
            // read again later.
            tex.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            return tex;
        }

        /// The part's own map, picked off the card where it runs.
        private static Color32[] ReadBack(Texture src, out int w, out int h)
        {
            w = h = 0;
            if (src == null) return null;
            w = src.width;
            h = src.height;
            // Blitting through a temporary render target lets a map be read even when it is not
            // CPU-readable; the active target is saved and restored around the read.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
            tex.Apply(false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            var px = tex.GetPixels32();
            // The staging texture is only needed for GetPixels32 and is destroyed at once.
            Object.Destroy(tex);
            return px;
        }

        public void Dispose()
        {
            brandWear.Dispose();
            foreach (var pair in made)
            {
                // Deck textures are left alone here; every other cached picture is destroyed.
                if (pair.Value != null && !decks.Contains(pair.Key)) Object.Destroy(pair.Value);
            }
            made.Clear();
            decks.Clear();
        }
    }
}
