/*
 * Builds the element names for on-screen key prompt boxes from each KeyPlace, checks that a
 * key-box reader exposes a full set of them, and reads one box as a rectangle with a combined
 * fade. Names and PauseNames build the HUD, menu and pause lists from Box, Fades and IsChip.
 * Supported and PauseSupported test those lists against a reader, and Read turns the reader's
 * numbers into a Box2. KeyBoxStandIn fills an in-memory reader from the same lists, so reader and
 * checks agree as long as both use these helpers.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Names and reading of the on-screen key prompt boxes a map can carry:
    /// per box a rectangle (L T R B), its fade factors and, for chips, a width.
    /// </summary>
    public static class KeyBoxes
    {
        public const string Flag = "gamePaintsKeys";
        public const string PauseFlag = "gamePaintsPauseKeys";
        public const float HudSheetPitch = 26f;
        public const float MenuSheetPitch = 35f;
        public const float PauseChipHigh = 25f;
        public const float EmptyChipWide = 14f;

        /// <summary>
        /// Relies on the declared order of KeyPlace: HudSheet and every place before it count as
        /// HUD, and so do Select and every place after it.
        /// </summary>
        public static bool IsHud(KeyPlace p) => p <= KeyPlace.HudSheet || IsPause(p);
        public static bool IsPause(KeyPlace p) => p >= KeyPlace.Select;
        public static bool IsSheet(KeyPlace p) =>
            p == KeyPlace.HudSheet || p == KeyPlace.MenuSheet;

        public static string Box(KeyPlace p)
        {
            switch (p)
            {
                case KeyPlace.Rerun: return "keyBoxRerun";
                case KeyPlace.Menu: return "keyBoxMenu";
                case KeyPlace.Down: return "keyBoxDown";
                case KeyPlace.Bail: return "keyBoxBail";
                case KeyPlace.TabLeft: return "keyBoxTabLeft";
                case KeyPlace.TabRight: return "keyBoxTabRight";
                case KeyPlace.Select: return "keyBoxSelect";
                case KeyPlace.Resume: return "keyBoxResume";
                case KeyPlace.Hide: return "keyBoxHide";
                case KeyPlace.Back: return "keyBoxBack";
                // HudSheet, MenuSheet and any unlisted place all share the keyBoxSheet prefix, so
                // the two sheets read and write the same numbers.
                default: return "keyBoxSheet";
            }
        }

        public static bool IsChip(KeyPlace p) => !IsSheet(p);

        /// <summary>
        /// Pause places are checked first, so the switch only sees HUD and menu places; sheets fall
        /// through to 36 even though they are not chips.
        /// </summary>
        public static float ChipHigh(KeyPlace p)
        {
            if (IsPause(p)) return PauseChipHigh;
            switch (p)
            {
                case KeyPlace.TabLeft: return 45f;
                case KeyPlace.Bail: return 29f;
                case KeyPlace.TabRight: return 45f;
                default: return 36f;
            }
        }

        /// <summary>
        /// Counts the per-box fade names; pause boxes get 0 here because they use the shared names
        /// in FadeNames instead.
        /// </summary>
        public static int Fades(KeyPlace p) =>
            IsPause(p) ? 0 : p == KeyPlace.TabLeft || p == KeyPlace.TabRight ? 3 : 2;

        public static string[] FadeNames(KeyPlace p)
        {
            // Select, Resume and Hide share one fade, and Back borrows the sheet's two, so their
            // Fades count of 0 does not apply here; for example, Rerun yields keyBoxRerunA1 and
            // keyBoxRerunA2.
            if (p == KeyPlace.Select || p == KeyPlace.Resume || p == KeyPlace.Hide)
                return new[] { "keyBoxPauseA1" };
            if (p == KeyPlace.Back)
                return new[] { "keyBoxSheetA1", "keyBoxSheetA2" };
            var n = new string[Fades(p)];
            for (int i = 0; i < n.Length; i++) n[i] = Box(p) + "A" + (i + 1);
            return n;
        }

        public static readonly KeyPlace[] HudPlaces =
        {
            KeyPlace.Rerun, KeyPlace.Menu, KeyPlace.Down, KeyPlace.Bail, KeyPlace.HudSheet,
        };

        public static readonly KeyPlace[] MenuPlaces =
        {
            KeyPlace.TabLeft, KeyPlace.TabRight, KeyPlace.MenuSheet,
        };

        public static readonly KeyPlace[] PausePlaces =
        {
            KeyPlace.Select, KeyPlace.Resume, KeyPlace.Hide, KeyPlace.Back,
        };

        /// <summary>
        /// Lists the flag and then, for each place, L, T, R, B, its fades and, for chips, W. The
        /// HUD set has 35 names and the menu set 23, and both begin with the same Flag.
        /// </summary>
        public static List<(string name, HudKind kind)> Names(bool hud)
        {
            var names = new List<(string name, HudKind kind)> { (Flag, HudKind.Boolean) };
            foreach (var p in hud ? HudPlaces : MenuPlaces)
            {
                var b = Box(p);
                foreach (var s in new[] { "L", "T", "R", "B" })
                    names.Add((b + s, HudKind.Number));
                for (int i = 1; i <= Fades(p); i++)
                    names.Add((b + "A" + i, HudKind.Number));
                if (IsChip(p)) names.Add((b + "W", HudKind.Number));
            }
            return names;
        }

        /// <summary>
        /// A null reader is unsupported, and so is a reader that lacks even one name.
        /// </summary>
        public static bool Supported(IKeyBoxReader r, bool hud)
        {
            if (r == null) return false;
            foreach (var (name, _) in Names(hud))
                if (!r.HasKeyName(name)) return false;
            return true;
        }

        // Pause profile names in place order: flag first, L T R B and W per
        // box, then the shared pause fade.
        public static List<(string name, HudKind kind)> PauseNames()
        {
            // Yields 22 names: the flag, five for each of the four pause boxes, and one shared
            // fade.
            var names = new List<(string name, HudKind kind)> { (PauseFlag, HudKind.Boolean) };
            foreach (var p in PausePlaces)
            {
                var b = Box(p);
                foreach (var s in new[] { "L", "T", "R", "B" })
                    names.Add((b + s, HudKind.Number));
                names.Add((b + "W", HudKind.Number));
            }
            names.Add(("keyBoxPauseA1", HudKind.Number));
            return names;
        }

        public static bool PauseSupported(IKeyBoxReader r)
        {
            // A pause profile counts only when a complete HUD profile is also present.
            if (!Supported(r, true)) return false;
            foreach (var (name, _) in PauseNames())
                if (!r.HasKeyName(name)) return false;
            return true;
        }

        public struct Box2
        {
            public Rect Units;
            public float Alpha;

            /// <summary>
            /// Reports false when width or height is 0.5 or less, which includes a box whose R lies
            /// left of its L, or when the combined fade is 0.004 or less.
            /// </summary>
            public bool Shows => Units.width > 0.5f && Units.height > 0.5f && Alpha > 0.004f;
        }

        /// <summary>
        /// Multiplies the clamped fades, so fades of 0.5 and 0.5 give an Alpha of 0.25 and any zero
        /// fade gives 0. L, T, R and B become xMin, yMin, xMax and yMax without being sorted.
        /// </summary>
        public static Box2 Read(IKeyBoxReader r, KeyPlace p)
        {
            var b = Box(p);
            float fade = 1f;
            foreach (var n in FadeNames(p)) fade *= Mathf.Clamp01(r.ReadKeyNumber(n));
            return new Box2
            {
                Units = Rect.MinMaxRect(
                    r.ReadKeyNumber(b + "L"), r.ReadKeyNumber(b + "T"),
                    r.ReadKeyNumber(b + "R"), r.ReadKeyNumber(b + "B")),
                Alpha = fade
            };
        }
    }

    /// <summary>
    /// An in-memory key-prompt profile holding every name of the chosen set.
    /// </summary>
    public sealed class KeyBoxStandIn : IKeyBoxReader
    {
        /// <summary>
        /// Values holds the numbers, and Names is the set HasKeyName reports. Set writes only
        /// Values, so Names stays as NewFile built it.
        /// </summary>
        public readonly Dictionary<string, float> Values =
            new Dictionary<string, float>(System.StringComparer.Ordinal);
        public readonly HashSet<string> Names = new HashSet<string>(System.StringComparer.Ordinal);

        public static KeyBoxStandIn NewFile(bool hud) => NewFile(hud, false);

        public static KeyBoxStandIn NewFile(bool hud, bool pause)
        {
            var f = new KeyBoxStandIn();
            var elements = KeyBoxes.Names(hud);
            // Pause names are added only together with the HUD set, which matches PauseSupported
            // requiring both.
            if (hud && pause) elements.AddRange(KeyBoxes.PauseNames());
            foreach (var (n, kind) in elements)
            {
                // A fade is recognised by an A followed by a single digit at the end of the name,
                // so keyBoxTabLeftA3 starts at 1 and keyBoxTabLeftW at 0.
                f.Names.Add(n);
                // Fade factors start at 1, every other number at 0.
                if (kind == HudKind.Number)
                    f.Values[n] = (n.Length > 2 && n[n.Length - 2] == 'A'
                        && char.IsDigit(n[n.Length - 1])) ? 1f : 0f;
            }
            return f;
        }

        /// <summary>
        /// Puts alpha into the first fade name and 1 into the others, and leaves W unchanged.
        /// Because fades are shared, setting Select also changes Resume and Hide, and setting Back
        /// changes the sheet fades.
        /// </summary>
        public void Set(KeyPlace p, Rect units, float alpha = 1f)
        {
            var b = KeyBoxes.Box(p);
            Values[b + "L"] = units.xMin; Values[b + "T"] = units.yMin;
            Values[b + "R"] = units.xMax; Values[b + "B"] = units.yMax;
            var fade = KeyBoxes.FadeNames(p);
            for (int i = 0; i < fade.Length; i++)
                Values[fade[i]] = i == 0 ? alpha : 1f;
        }

        public bool HasKeyName(string name) => Names.Contains(name);

        /// <summary>
        /// A name with no stored value reads as 0.
        /// </summary>
        public float ReadKeyNumber(string name) =>
            Values.TryGetValue(name, out var v) ? v : 0f;
    }
}
