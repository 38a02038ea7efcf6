using System;
using System.Collections.Generic;
using System.Linq;
using NorvaLor.Brands;
using NorvaLor.Career;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// One thing a rider can put on.
    public sealed class ItemDef
    {
        public readonly string Id;
        public readonly SlotKind Slot;
        public readonly string Name;
        public readonly ItemSource Source;
        public readonly string PaletteWord;
        public readonly Unlock EarnedBy;
        /// <summary>The three colours its icon shows.</summary>
        public readonly uint ColorA, ColorB, ColorC;
        public readonly bool IsDefault;
        /// <summary>
        /// The lens colours: [0] is the lit colour, [1] where the lens is dark.
        /// </summary>
        public readonly uint[] Lens;
        /// <summary>The jacket's one colour.</summary>
        public readonly uint Yoke;
        /// <summary>The colours of a board, null where the item has none.</summary>
        public readonly uint[] Palette;

        /// <summary>
        /// Starter depends only on EarnedBy and is independent of IsDefault.
        /// </summary>
        public bool Starter => EarnedBy == Unlock.None;

        /// <summary>
        /// The deck this board is. Null for everything that is not a deck.
        /// </summary>
        public readonly string Deck;
        public readonly string Brand;
        public readonly string Style;

        public ItemDef(string id, SlotKind slot, string name, ItemSource source,
                       Unlock earnedBy, bool isDefault, uint[] lens = null, uint yoke = 0,
                       uint[] palette = null, string paletteWord = null,
                       string brand = null, string style = null, string deck = null)
        {
            Brand = brand; Style = style;
            Id = id; Slot = slot; Name = name; Source = source;
            EarnedBy = earnedBy; IsDefault = isDefault;
            Lens = lens; Yoke = yoke; Palette = palette; PaletteWord = paletteWord; Deck = deck;
            // A lens needs at least two colours; ColorC repeats the lit colour, so the icon reads
            // lit, dark, lit.
            if (lens != null) { ColorA = lens[0]; ColorB = lens[1]; ColorC = lens[0]; }
            else if (palette != null) { ColorA = palette[0]; ColorB = palette[1 % palette.Length]; ColorC = palette[2 % palette.Length]; }
            else { ColorA = ColorB = ColorC = yoke; }
        }
    }

    public sealed class SlotDef
    {
        public readonly SlotKind Kind;
        public readonly string Word;
        public readonly string Note;
        /// <summary>The card art index of this slot.</summary>
        public readonly int CardArt;
        public readonly IReadOnlyList<ItemDef> Items;

        public SlotDef(SlotKind kind, string word, string note, int cardArt, IReadOnlyList<ItemDef> items)
        {
            Kind = kind; Word = word; Note = note; CardArt = cardArt; Items = items;
        }

        public int IndexOf(string id)
        {
            // Ordinal string comparison; -1 when no item has this id.
            for (int i = 0; i < Items.Count; i++) if (Items[i].Id == id) return i;
            return -1;
        }
        /// <summary>
        /// The first item flagged IsDefault, else the first item; a slot with no items throws here.
        /// </summary>
        public ItemDef Default => Items.FirstOrDefault(i => i.IsDefault) ?? Items[0];
    }

    public sealed class RiderDef
    {
        public readonly string Id;
        /// <summary>The rider's name until the player names them.</summary>
        public readonly string DefaultName;
        public RiderDef(string id, string defaultName) { Id = id; DefaultName = defaultName; }
    }

    /// <summary>
    /// The slots, items and riders the wardrobe offers: the first build, the career
    /// wardrobe (round one and round two) and the variant with brand wear slots.
    /// Each catalogue is built once and cached.
    /// </summary>
    public sealed class GearCatalogue
    {
        public readonly IReadOnlyList<SlotDef> Slots;
        public readonly IReadOnlyList<RiderDef> Riders;

        public GearCatalogue(IReadOnlyList<SlotDef> slots, IReadOnlyList<RiderDef> riders)
        {
            Slots = slots ?? throw new ArgumentNullException("slots");
            Riders = riders ?? throw new ArgumentNullException("riders");
        }

        public SlotDef Slot(SlotKind k)
        {
            // The first slot of that kind, or null when the catalogue has none.
            foreach (var s in Slots) if (s.Kind == k) return s;
            return null;
        }

        /// <summary>
        /// Slots and items are searched in order, so with duplicate ids the first match wins.
        /// </summary>
        public ItemDef Find(string id)
        {
            foreach (var s in Slots)
                foreach (var it in s.Items) if (it.Id == id) return it;
            return null;
        }

        // ---- ARGB values ----
        public const uint Ink = 0xFF111114U, Tape = 0xFFFFE500U, Signal = 0xFFFF4D00U;

        /// <summary>
        /// The career wardrobe for the current round switch.
        /// </summary>
        public static GearCatalogue Career => CareerFor(CareerSwitch.RoundTwo);

        /// <summary>
        /// The career wardrobe: the first build plus the career boards, and with round two
        /// also the level's goggles, jackets and boards. Cached per round.
        /// </summary>
        public static GearCatalogue CareerFor(bool roundTwo)
        {
            // Each round is built once per run, so later changes to BrandData.Enabled or to the
            // career drops are not picked up.
            if (!roundTwo) return careerFirstSlice ?? (careerFirstSlice = MakeCareer(false));
            return career ?? (career = MakeCareer(true));
        }

        static GearCatalogue MakeCareer(bool roundTwo)
        {
            var fb = FirstBuild;
            var slots = new List<SlotDef>();
            // Deck boards get the id "board." plus the word and carry the word as their deck.
            ItemDef D(string word, string name, uint[] c) => new ItemDef(
                "board." + word, SlotKind.Board, name, ItemSource.StarterKit, Unlock.Career,
                false, null, 0, c, null, deck: word);
            foreach (var s in fb.Slots)
            {
                // Existing items are copied first, so the first build's items keep their indices
                // and career items come after them.
                var items = new List<ItemDef>(s.Items);
                if (s.Kind == SlotKind.Board)
                {
                    items.Add(D("varsity", "VARSITY", new[] { Tape, Ink, Tape }));
                    items.Add(D("earthguy", "EARTH GUY", new uint[] { 0xFF19D3FF, Ink, 0xFF19D3FF }));
                    items.Add(D("eye", "EYE", new[] { Ink, 0xFFFF2D95, Ink }));
                    items.Add(D("water", "WATER", new uint[] { 0xFFFFFFFF, 0xFFFF2D95, 0xFF19D3FF }));
                    items.Add(D("legacy", "LEGACY", new[] { Ink, 0xFFFFFFFF, Signal }));
                    items.Add(D("speed", "SPEED", new[] { Ink, 0xFFFF6A00, Ink }));
                    items.Add(D("another", "ANOTHER", new uint[] { 0xFF2B3A2A, 0xFFFFFFFF, Tape }));
                }
                // Every slot walks all drops, but each drop lands only in the slot of its kind;
                // other drop kinds are skipped.
                if (roundTwo)
                {
                    // The round's level drops: goggles, jackets and boards.
                    foreach (var d in CareerSource.Gear())
                    {
                        switch (d.Kind)
                        {
                            case LevelDropKind.Lens:
                                if (s.Kind == SlotKind.Goggles)
                                    items.Add(new ItemDef(d.Id, SlotKind.Goggles, d.Name, ItemSource.StarterKit,
                                        Unlock.Career, false, lens: d.colours));
                                break;
                            case LevelDropKind.Jacket:
                                if (s.Kind == SlotKind.Jacket)
                                    items.Add(new ItemDef(d.Id, SlotKind.Jacket, d.Name, ItemSource.StarterKit,
                                        Unlock.Career, false, yoke: d.colours[0]));
                                break;
                            case LevelDropKind.Board:
                                if (s.Kind == SlotKind.Board)
                                    items.Add(new ItemDef(d.Id, SlotKind.Board, d.Name, ItemSource.StarterKit,
                                        Unlock.Career, false, palette: d.colours));
                                break;
                        }
                    }
                }
                // A slot that gained nothing keeps its original SlotDef instance.
                slots.Add(items.Count == s.Items.Count ? s : new SlotDef(s.Kind, s.Word, s.Note, s.CardArt, items));
            }
            // The riders are shared with the first build.
            return new GearCatalogue(slots, fb.Riders);
        }

        /// <summary>
        /// The first build's catalogue, with brand wear slots only when BrandData.Enabled.
        /// </summary>
        static GearCatalogue firstBuild;
        /// <summary>
        /// BrandData.Enabled is read only on first access.
        /// </summary>
        public static GearCatalogue FirstBuild => firstBuild
            ?? (firstBuild = MakeFirstBuild(BrandData.Enabled, false, false));

        static GearCatalogue career;
        static GearCatalogue careerFirstSlice;

        /// <summary>The first build with brands on, gloves and beanie included.</summary>
        static GearCatalogue withBrands;

        /// <summary>
        /// This is cached apart from FirstBuild and differs from it even with brands on, because
        /// gloves and beanie are added.
        /// </summary>
        public static GearCatalogue WithBrands =>
            withBrands ?? (withBrands = MakeFirstBuild(true, gloves: true, beanie: true));

        static GearCatalogue MakeFirstBuild(bool brands, bool gloves, bool beanie)
        {
            // Goggles and jacket sit ahead of the board.
            var goggles = new SlotDef(SlotKind.Goggles, "GOGGLES", "", 1, new[]
            {
                new ItemDef("goggles.sunset-mirror", SlotKind.Goggles, "SUNSET MIRROR",   ItemSource.CameWith,      Unlock.None,        true,  lens: new uint[] { 0xFFFF8A00U, 0xFFB43CFFU }),
                new ItemDef("goggles.smoke",         SlotKind.Goggles, "SMOKE",           ItemSource.StarterKit,    Unlock.None,        false, lens: new uint[] { 0xFF5D5D66U, 0xFF3B3B42U }),
                new ItemDef("goggles.ice-mirror",    SlotKind.Goggles, "ICE MIRROR",      ItemSource.StarterKit,    Unlock.None,        false, lens: new uint[] { 0xFF7FE3FFU, 0xFF2B62FFU }),
                new ItemDef("goggles.gold-mirror",   SlotKind.Goggles, "GOLD MIRROR",     ItemSource.StarterKit,    Unlock.UnderPar,    false, lens: new uint[] { 0xFFFFD23AU, 0xFFC98A00U }),
            });
            var jacket = new SlotDef(SlotKind.Jacket, "JACKET", "", 2, new[]
            {
                new ItemDef("jacket.moss-ink",  SlotKind.Jacket, "MOSS / INK",  ItemSource.CameWith,   Unlock.None, true,  yoke: 0xFF56803DU),
                new ItemDef("jacket.tape-ink",  SlotKind.Jacket, "TAPE / INK",  ItemSource.StarterKit, Unlock.None, false, yoke: Tape),
                new ItemDef("jacket.signal-ink", SlotKind.Jacket, "SIGNAL / INK", ItemSource.StarterKit, Unlock.None, false, yoke: Signal),
                new ItemDef("jacket.paper-ink", SlotKind.Jacket, "PAPER / INK", ItemSource.StarterKit, Unlock.FourFamilies, false, yoke: 0xFFF4F4F4U),
            });
            var board = new SlotDef(SlotKind.Board, "BOARD", "", 3, new[]
            {
                new ItemDef("board.static",  SlotKind.Board, "STATIC",  ItemSource.GeneratedFor, Unlock.None, true,  palette: new uint[] { 0xFFFF2EC4, 0xFFAAFF28, 0xFF1EE6FF, 0xFFFFE628, 0xFFFF9F2E, 0xFF8C50FF }),
                new ItemDef("board.tape",    SlotKind.Board, "TAPE",    ItemSource.Generated,    Unlock.None, false, palette: new uint[] { Tape },    paletteWord: "TAPE"),
                new ItemDef("board.signal",  SlotKind.Board, "SIGNAL",  ItemSource.Generated,    Unlock.None, false, palette: new uint[] { Signal },  paletteWord: "SIGNAL"),
                new ItemDef("board.ice",     SlotKind.Board, "ICE",     ItemSource.Generated,    Unlock.Bank10000, false, palette: new uint[] { 0xFF9FE8FF, 0xFFFFFFFF }, paletteWord: "ICE"),
            });
            // Loadout indexes slots by this order, so reordering it shifts which id belongs to
            // which slot.
            var slots = new List<SlotDef> { goggles, jacket, board };
            if (brands) slots.AddRange(BrandData.WearSlots(gloves, beanie));
            // One rider, the renamable default.
            return new GearCatalogue(slots.ToArray(),
                new[] { new RiderDef("rider.01", "RIDER 01") });
        }
    }

    /// <summary>
    /// The equipped set — one item id per slot, in slot order.
    /// </summary>
    public sealed class Loadout : IEquatable<Loadout>
    {
        private readonly string[] ids;
        public Loadout(GearCatalogue catalogue)
        {
            ids = new string[catalogue.Slots.Count];
            // A new loadout starts on every slot's default.
            for (int i = 0; i < ids.Length; i++) ids[i] = catalogue.Slots[i].Default.Id;
        }

        /// <summary>
        /// The array is taken as is; Copy hands this constructor a clone.
        /// </summary>
        Loadout(string[] ids) { this.ids = ids; }

        public int Count => ids.Length;

        public string this[int slotIndex]
        {
            get { return ids[slotIndex]; }
            // The setter does not check that the id belongs to the slot.
            set { ids[slotIndex] = value; }
        }

        public Loadout Copy() { return new Loadout((string[])ids.Clone()); }

        /// <summary>
        /// Returns a changed copy and leaves this loadout as it was.
        /// </summary>
        public Loadout With(int slotIndex, string id)
        {
            var c = Copy();
            c.ids[slotIndex] = id;
            return c;
        }

        public bool Equals(Loadout o)
        {
            // Loadouts of different lengths are never equal; null ids are equal to each other.
            if (o == null || o.ids.Length != ids.Length) return false;
            for (int i = 0; i < ids.Length; i++) if (!string.Equals(ids[i], o.ids[i], StringComparison.Ordinal)) return false;
            return true;
        }
        public override bool Equals(object obj) { return Equals(obj as Loadout); }
        /// <summary>
        /// Equal loadouts always share a length, so this matches Equals; all loadouts of one
        /// catalogue hash alike.
        /// </summary>
        public override int GetHashCode() { return ids.Length; }
        public override string ToString() { return string.Join(",", ids); }

        public string[] ToArray() { return (string[])ids.Clone(); }

        /// <summary>
        /// The saved ids painted onto the defaults — an unknown id, or an item the player
        /// does not own, keeps the default.
        /// </summary>
        public static Loadout FromSaved(GearCatalogue catalogue, IEnumerable<string> saved, Func<ItemDef, bool> owned)
        {
            var l = new Loadout(catalogue);
            if (saved == null) return l;
            // A later saved id for the same slot kind overwrites an earlier one; a null owned
            // check counts every item as held.
            foreach (var id in saved)
            {
                var it = id == null ? null : catalogue.Find(id);
                if (it == null) continue;                 // an item this build no longer has keeps its default
                if (owned != null && !owned(it)) continue;// an item the player does not hold keeps its default
                // Every slot of the item's kind takes the id.
                for (int i = 0; i < catalogue.Slots.Count; i++)
                    if (catalogue.Slots[i].Kind == it.Slot) l.ids[i] = it.Id;
            }
            return l;
        }
    }

    /// <summary>
    /// The colour maths for gear textures: the lens tint and the yoke recolour.
    /// </summary>
    public static class GearPaint
    {
        public static Color32 Of(uint argb)
        {
            // The byte casts keep the low eight bits, e.g. 0xFFFF4D00 gives r 255, g 77, b 0, a
            // 255.
            return new Color32((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb, (byte)(argb >> 24));
        }

        /// <summary>
        /// BT.601 weights, result 0..1: white gives 1, pure red about 0.299.
        /// </summary>
        public static float Luma(Color32 c) { return (0.299f * c.r + 0.587f * c.g + 0.114f * c.b) / 255f; }

        /// <summary>Hue in degrees and saturation of a colour.</summary>
        public static void HueSat(Color32 c, out float hue, out float sat)
        {
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            float mx = Mathf.Max(r, Mathf.Max(g, b)), mn = Mathf.Min(r, Mathf.Min(g, b));
            float df = mx - mn;
            // HSV saturation: (max − min) / max, and 0 for black.
            sat = mx > 0.0001f ? df / mx : 0f;
            if (df < 1e-5f) hue = 0f;
            else if (mx == r) hue = 60f * (((g - b) / df) % 6f);
            else if (mx == g) hue = 60f * ((b - r) / df + 2f);
            else hue = 60f * ((r - g) / df + 4f);
            if (hue < 0f) hue += 360f;
        }

        /// <summary>The lens tint: from the dark colour to the lit colour by the pixel's luminance, with the brightest pixels pulled to white.</summary>
        public static Color32[] Lens(Color32[] src, uint light, uint dark)
        {
            var a = Of(light); var b = Of(dark);
            var o = new Color32[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                var p = src[i];
                // t is 0 at luma 0.12 or below and 1 at 0.82 or above; the next line smooths it,
                // e.g. luma 0.47 gives t 0.5, which stays 0.5.
                float t = Mathf.Clamp01((Luma(p) - 0.12f) / 0.7f);
                t = t * t * (3f - 2f * t);
                // The brightest part of the asset keeps its highlight.
                float km = Mathf.Clamp01((Luma(p) - 0.8f) * 2.5f);
                // The highlight goes to white at full strength.
                o[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(b.r, a.r, t), 255f, km), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(b.g, a.g, t), 255f, km), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(Mathf.Lerp(b.b, a.b, t), 255f, km), 0, 255),
                    p.a);
            }
            return o;
        }

        /// <summary>The yoke weight: hue inside a 52–110° window with soft edges, times saturation above 0.22, times lightness above 0.12.</summary>
        public static byte YokeWeight(Color32 c)
        {
            float hue, sat;
            HueSat(c, out hue, out sat);
            // Each factor is a soft ramp: hue 52→60 and 110→102 degrees, saturation 0.22→0.32,
            // luma 0.12→0.20. The moss jacket colour 0xFF56803D (hue about 98, sat 0.52, luma
            // 0.42) weighs 255.
            float w = Mathf.Clamp01((hue - 52f) / 8f) * Mathf.Clamp01((110f - hue) / 8f)
                * Mathf.Clamp01((sat - 0.22f) / 0.10f) * Mathf.Clamp01((Luma(c) - 0.12f) / 0.08f);
            // Truncates, so only a full weight of 1 gives 255.
            return (byte)(255f * w);
        }

        /// <summary>The per-pixel yoke weights and the weighted mean luminance they cover.</summary>
        public static byte[] YokeMask(Color32[] src, out float meanLuma)
        {
            var m = new byte[src.Length];
            double lum = 0, wsum = 0;
            for (int i = 0; i < src.Length; i++)
            {
                byte w = YokeWeight(src[i]);
                m[i] = w;
                if (w > 0) { lum += Luma(src[i]) * w; wsum += w; }
            }
            // With no weighted pixel the mean falls back to 0.5.
            meanLuma = wsum > 0 ? (float)(lum / wsum) : 0.5f;
            return m;
        }

        /// <summary>The yoke recolour: the colour scaled by the pixel's luminance relative to the mean, blended in by the mask weight.</summary>
        public static Color32[] Yoke(Color32[] src, byte[] mask, float meanLuma, uint colour)
        {
            var yo = Of(colour);
            var o = new Color32[src.Length];
            // The mean is floored at 0.05, so inv is at most 20.
            float inv = 1f / Mathf.Max(meanLuma, 0.05f);
            for (int i = 0; i < src.Length; i++)
            {
                var p = src[i];
                int w = mask[i];
                // Unmasked pixels are copied unchanged.
                if (w == 0) { o[i] = p; continue; }
                // A pixel at the mean luma scales by 1; the 0.6 damps the contrast, e.g. twice the
                // mean gives 1.6 and black gives 0.4.
                float scale = 1f + (((Luma(p) * inv) - 1f) * 0.6f);
                float t = w / 255f;
                // The clamp catches channels that scale pushes past 255.
                o[i] = new Color32(
                    (byte)Mathf.Clamp(Mathf.Lerp(p.r, yo.r * scale, t), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(p.g, yo.g * scale, t), 0, 255),
                    (byte)Mathf.Clamp(Mathf.Lerp(p.b, yo.b * scale, t), 0, 255),
                    p.a);
            }
            return o;
        }

        public static Color32[] Palette(uint[] argb)
        {
            // Boards without a palette stay null.
            if (argb == null) return null;
            var o = new Color32[argb.Length];
            for (int i = 0; i < argb.Length; i++) o[i] = Of(argb[i]);
            return o;
        }
    }
}
