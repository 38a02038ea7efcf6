/*
 * Loads brand definitions from a text resource once, lazily, and serves them to menus as lookups,
 * active-brand lists, wear slots, career items and deck pictures. The first read of File fills the
 * cache, then adds entries from a second resource by id. The two switches read the command line on
 * first use and stay cached. Reload clears the file and the real-brands switch but not Enabled.
 * Brand.Active reads NoRealBrands on every call, so changing that switch applies at once, even to
 * a file that is already loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Menu = NorvaLor.Menu;

namespace NorvaLor.Brands
{
    [Serializable] public sealed class BrandNone { public string id, name; }
    [Serializable] public sealed class BrandNones { public BrandNone headphones, beanie, gloves; }
    /// <summary>
    /// WearSlots and CareerItems match slot by exact text, and treat an earn value of "start" as
    /// unlocked at once and any other value as Unlock.Inspect. WearSlots reads colors[0] to
    /// colors[2] for every item it accepts.
    /// </summary>
    [Serializable] public sealed class BrandItem
    {
        public string id, slot, name, style, earn;
        public string[] colors;
    }
    [Serializable] public sealed class Brand
    {
        public string id, name, category, colorA, colorB, line, mark, markSource;
        // True: a real-world brand, not this game's own label — hidden while
        // BrandData.NoRealBrands is set (the command line's -noRealBrands).
        public bool real;
        public bool on = true;
        /// <summary>
        /// Evaluated on each read, so it follows the current NoRealBrands value rather than the
        /// value at load time.
        /// </summary>
        public bool Active => on && !(real && BrandData.NoRealBrands);
        public List<BrandItem> items = new List<BrandItem>();
        /// <summary>
        /// Parsed through Hex on every access, so an empty colour gives opaque black.
        /// </summary>
        public uint A => BrandData.Hex(colorA);
        public uint B => BrandData.Hex(colorB);
    }
    [Serializable] internal sealed class BrandFile
    {
        public int version;
        public BrandNones none;
        public List<Brand> brands = new List<Brand>();
    }

    // Reads Resources/Brands.json, editable without a build: the three "none" items and
    // every brand with its colours and the items it carries. Brands from
    // Resources/BrandsReal.json are added where their id is not already there.
    // Enabled is on unless the command line has -noBrands; either switch can also be set.
    public static class BrandData
    {
        /// <summary>
        /// Null until the first File read, and again after Reload.
        /// </summary>
        static BrandFile file;
        /// <summary>
        /// Null means the command line has not been read yet; once either setter runs, its value
        /// wins over the command line.
        /// </summary>
        static bool? enabled;
        static bool? noReal;

        public const bool GlovesOn = false;
        public const bool BeanieOn = false;

        public static bool Enabled
        {
            get
            {
                if (enabled != null) return enabled.Value;
                // Only the exact argument "-noBrands" turns brands off, with no case folding and
                // no partial match.
                bool v = Array.IndexOf(Environment.GetCommandLineArgs(), "-noBrands") < 0;
                enabled = v;
                return v;
            }
            // Reload does not clear this value, so a value set here survives a reload.
            set => enabled = value;
        }

        // Real-world brands are hidden when this is on (the command line's -noRealBrands).
        public static bool NoRealBrands
        {
            get
            {
                if (noReal != null) return noReal.Value;
                bool v = Array.IndexOf(Environment.GetCommandLineArgs(), "-noRealBrands") >= 0;
                noReal = v;
                return v;
            }
            set => noReal = value;
        }

        static BrandFile File
        {
            get
            {
                if (file != null) return file;
                var asset = Resources.Load<TextAsset>("Brands");
                // A missing asset or a parse that yields null falls through to the built-in
                // default, which has the three none items and no brands.
                file = asset != null ? JsonUtility.FromJson<BrandFile>(asset.text) : null;
                if (file == null) file = new BrandFile
                {
                    none = new BrandNones
                    {
                        headphones = new BrandNone { id = "headphones.none", name = "NONE" },
                        beanie = new BrandNone { id = "beanie.none", name = "NONE" },
                        gloves = new BrandNone { id = "gloves.none", name = "MITTENS" }
                    }
                };
                var real = Resources.Load<TextAsset>("BrandsReal");
                var realFile = real != null ? JsonUtility.FromJson<BrandFile>(real.text) : null;
                // Real brands are appended only when their id is non-empty and not yet present.
                // The main file therefore wins on a clash, and a repeated id inside BrandsReal
                // keeps only its first entry, because Find scans the growing list.
                if (realFile?.brands != null)
                    foreach (var b in realFile.brands)
                        if (b != null && !string.IsNullOrEmpty(b.id) && Find(file, b.id) == null)
                            file.brands.Add(b);
                return file;
            }
        }

        /// <summary>
        /// Linear scan by exact id, returning the first match. It takes the file as an argument so
        /// the merge step can test the list it is building.
        /// </summary>
        static Brand Find(BrandFile f, string id)
        {
            foreach (var b in f.brands) if (b.id == id) return b;
            return null;
        }

        // Every brand in the file, active or not.
        public static IReadOnlyList<Brand> All => File.brands;

        // Brands that are on and not hidden by NoRealBrands.
        public static List<Brand> Active
        {
            get
            {
                var result = new List<Brand>();
                foreach (var b in File.brands) if (b.Active) result.Add(b);
                return result;
            }
        }

        // Unknown ids stay on; a known brand reads its Active.
        public static bool IsOn(string id)
        {
            // A null or empty id is treated as on.
            if (string.IsNullOrEmpty(id)) return true;
            var brand = Find(id);
            return brand == null || brand.Active;
        }

        // Drops the loaded file and the real-brands switch so both are read again.
        public static void Reload()
        {
            file = null;
            noReal = null;
        }

        /// <summary>
        /// Forces the load through File and returns the first brand whose id matches exactly, or
        /// null.
        /// </summary>
        public static Brand Find(string id)
        {
            foreach (var b in File.brands) if (b.id == id) return b;
            return null;
        }

        public static uint Hex(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0xFF000000;
            // Parses hex after dropping any leading '#', then forces the top byte to FF. For
            // example, "#FF8000" gives 0xFFFF8000, and an eight-digit value always ends up with
            // alpha FF. Text that is not hex makes Convert throw.
            return 0xFF000000 | Convert.ToUInt32(s.TrimStart('#'), 16);
        }

        // Resources/BrandMarks/<brand>; null for an empty id or when no such texture exists.
        public static Texture2D Mark(string brand) =>
            string.IsNullOrEmpty(brand) ? null : Resources.Load<Texture2D>("BrandMarks/" + brand);

        /// <summary>
        /// Any slot other than "headphones" or "beanie" maps to Gloves.
        /// </summary>
        static Menu.SlotKind Kind(string slot) => slot == "headphones"
            ? Menu.SlotKind.Headphones : slot == "beanie" ? Menu.SlotKind.Beanie : Menu.SlotKind.Gloves;

        /// <summary>
        /// Slots come out in the fixed order headphones, beanie, gloves, and beanie and gloves
        /// appear only when their flag is set. Each slot lists its none item first, then the items
        /// of every active brand in file order. The order value 4 + s uses the original index, so
        /// gloves alone gives headphones 4 and gloves 6.
        /// </summary>
        public static List<Menu.SlotDef> WearSlots(bool gloves = false, bool beanie = false)
        {
            var f = File;
            var result = new List<Menu.SlotDef>();
            string[] slotKeys = { "headphones", "beanie", "gloves" };
            string[] labels = { "HEADPHONES", "BEANIE", "GLOVES" };
            for (int s = 0; s < slotKeys.Length; s++)
            {
                if (slotKeys[s] == "gloves" && !gloves) continue;
                if (slotKeys[s] == "beanie" && !beanie) continue;
                // Picks the none entry by position, so it depends on slotKeys keeping this order.
                var none = s == 0 ? f.none.headphones : s == 1 ? f.none.beanie : f.none.gloves;
                var items = new List<Menu.ItemDef>
                {
                    new Menu.ItemDef(none.id, Kind(slotKeys[s]), none.name, Menu.ItemSource.CameWith, Menu.Unlock.None, true)
                };
                foreach (var b in f.brands)
                    foreach (var it in b.items)
                        if (it.slot == slotKeys[s] && b.Active)
                        {
                            // Only items from a brand that is Active reach this point. The earn
                            // value "start" makes them unlocked from the outset.
                            bool start = it.earn == "start";
                            var inkset = new uint[] { Hex(it.colors[0]), Hex(it.colors[1]), Hex(it.colors[2]) };
                            items.Add(new Menu.ItemDef(it.id, Kind(slotKeys[s]), it.name,
                                Menu.ItemSource.FromBrand, start ? Menu.Unlock.None : Menu.Unlock.Inspect, false,
                                palette: inkset, brand: b.id, style: it.style));
                        }
                // Each slot is added after its items are gathered, even if only the none item is
                // present.
                result.Add(new Menu.SlotDef(Kind(slotKeys[s]), labels[s], "", 4 + s, items));
            }
            return result;
        }

        // For a word starting with DeckPrefix: Resources/BrandDecks/<item id, dots as
        // underscores>, or null while the item's brand is off.
        public const string DeckPrefix = "brand:";

        /// <summary>
        /// For example, "brand:x.y" loads BrandDecks/x_y. The result is null when the prefix is
        /// missing, when no item has that id, or when the item's brand is not Active. The first
        /// item with a matching id across all brands decides.
        /// </summary>
        public static Texture2D DeckPicture(string word)
        {
            if (word == null || !word.StartsWith(DeckPrefix, StringComparison.Ordinal)) return null;
            string id = word.Substring(DeckPrefix.Length);
            foreach (var b in File.brands)
                foreach (var it in b.items)
                    if (it.id == id) return b.Active ? Resources.Load<Texture2D>("BrandDecks/" + id.Replace('.', '_')) : null;
            return null;
        }

        public static List<Menu.ItemDef> CareerItems(Menu.SlotKind kind)
        {
            // Only Board, Jacket and Goggles have a slot, and any other kind returns an empty
            // list.
            string slot = kind == Menu.SlotKind.Board ? "board"
                        : kind == Menu.SlotKind.Jacket ? "jacket"
                        : kind == Menu.SlotKind.Goggles ? "goggles" : null;
            var result = new List<Menu.ItemDef>();
            if (slot == null) return result;
            foreach (var b in File.brands)
            {
                if (!b.Active) continue;
                foreach (var it in b.items)
                    if (it.slot == slot && it.colors != null && it.colors.Length >= 3)
                    {
                        // Boards take the first two colours as trucks, jackets the first as
                        // tuck, goggles all three as inks plus their deck picture word.
                        bool start = it.earn == "start"; var src = b.id;
                        // All three colours are parsed even for boards and jackets, which use
                        // fewer. The length check above keeps these indexes in range.
                        uint ca = Hex(it.colors[0]), cb = Hex(it.colors[1]), cc = Hex(it.colors[2]);
                        if (kind == Menu.SlotKind.Board)
                            result.Add(new Menu.ItemDef(it.id, kind, it.name, Menu.ItemSource.FromBrand,
                                start ? Menu.Unlock.None : Menu.Unlock.Inspect, false, palette: new[] { ca, cb }, brand: src));
                        else if (kind == Menu.SlotKind.Jacket)
                            result.Add(new Menu.ItemDef(it.id, kind, it.name, Menu.ItemSource.FromBrand,
                                start ? Menu.Unlock.None : Menu.Unlock.Inspect, false, yoke: ca, brand: src));
                        else
                            result.Add(new Menu.ItemDef(it.id, kind, it.name, Menu.ItemSource.FromBrand,
                                start ? Menu.Unlock.None : Menu.Unlock.Inspect, false, null, 0u, new[] { ca, cb, cc }, null, src,
                                null, DeckPrefix + it.id));
                    }
            }
            return result;
        }
    }
}
