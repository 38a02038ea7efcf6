using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The menu's layout in canvas units: margins, the list and panel columns,
    /// the description sheet, the help prompts' rows and the free area the
    /// rider is drawn in.
    /// </summary>
    public static class MenuLayout
    {
        /// <summary>
        /// All sizes are canvas units, with y growing downward: tops are smaller than bottoms.
        /// </summary>
        public const float Side = 96f;
        public const float Top = 54f;
        public const float Bottom = 54f;

        /// <summary>The list column's right edge and the list's bottom.</summary>
        public const float ListRight = 660f;
        public const float ListBottom = 360f;

        /// <summary>The right column: the option panel's width and bottom edge.</summary>
        public const float PanelWidth = 440f;
        public const float PanelBottom = 735f;

        /// <summary>How far the option arrows reach past the panel's left edge.</summary>
        public const float OptionArrowReach = 150f;

        /// <summary>Where the option arrows' region starts.</summary>
        public const float OptionsTop = 455f;

        /// <summary>The description sheet at the top right.</summary>
        public const float SheetWidth = 600f;
        public const float SheetBottom = 540f;

        /// <summary>The help prompts: a row's height, the gap between chips and
        /// rows, and the width of a character in a chip.</summary>
        public const float PromptHeight = 36f;
        public const float PromptGap = 8f;
        public const float PromptChar = 14.2f;

        /// <summary>The right edges of the main column's items, for the quoted
        /// and the plain prompt words.</summary>
        public static readonly float[] ItemRightQuoted = { 352f, 400f, 382f, 408f, 560f };
        public static readonly float[] ItemRightPlain = { 290f, 338f, 322f, 346f, 537f };

        /// <summary>
        /// The quoted and plain tables must keep the same length. MainColumnRight walks whichever
        /// one is chosen.
        /// </summary>
        public static float[] ItemRight { get { return FileWordsQuoted ? ItemRightQuoted : ItemRightPlain; } }

        /// <summary>Whether the quoted prompt words were loaded.</summary>
        public static bool FileWordsQuoted;

        /// <summary>
        /// The hints written after an item: the space after the item, the lead
        /// around the hint and the width of a character.
        /// </summary>
        public const float HintAfterItem = 140f;
        public const float HintPadding = 28f;
        public const float HintChar = 13.2f;

        /// <summary>The right edges of the station column's items, for the
        /// quoted and the plain prompt words.</summary>
        public static readonly float[] StationItemRightQuoted = { 400f, 400f, 440f, 372f };
        public static readonly float[] StationItemRightPlain = { 370f, 368f, 388f, 350f };

        public static float[] StationItemRight { get { return FileWordsQuoted ? StationItemRightQuoted : StationItemRightPlain; } }

        public const float Margin = 24f;

        public static float PanelLeft(float width)
        {
            return width - Side - PanelWidth;
        }

        /// <summary>The top of the help prompts' rows.</summary>
        public static float PromptsTop(Vector2 units, string[] keys = null, string[] words = null)
        {
            float widest;
            int rows = PromptRows(units.x, keys, words, out widest);
            // Height of the rows plus the gaps between them. At 1080 high with 2 rows: 1080 - 54 -
            // 72 - 8 = 946.
            return units.y - Bottom - rows * PromptHeight - (rows - 1) * PromptGap;
        }

        /// <summary>How many rows the prompt chips take at this width, and the
        /// widest row.</summary>
        public static int PromptRows(float width, string[] keys, string[] words, out float widest)
        {
            widest = 0f;
            if (keys == null || keys.Length == 0)
            {
                // With no keys, one row of a fixed 420 width is assumed.
                widest = 420f;
                return 1;
            }
            float room = width - 2f * Side;
            float row = 0f;
            int rows = 1;
            for (int i = 0; i < keys.Length; i++)
            {
                // Key "A" with word "Ride" is 46 + 14.2 * 5 = 117 wide. A null key or word counts
                // as 0 characters.
                float chip = 46f + PromptChar * ((keys[i] ?? "").Length + (words != null && i < words.Length ? (words[i] ?? "").Length : 0));
                float step = row > 0f ? PromptGap + chip : chip;
                // A chip wider than the whole room still takes a row alone, so no row is ever left
                // empty.
                if (row > 0f && row + step > room)
                {
                    rows++;
                    widest = Mathf.Max(widest, row);
                    row = chip;
                }
                else
                {
                    row += step;
                }
            }
            widest = Mathf.Max(widest, row);
            return rows;
        }

        /// <summary>The box the help prompts take at the bottom right.</summary>
        public static Rect PromptsBox(Vector2 units, string[] keys = null, string[] words = null)
        {
            float widest;
            int rows = PromptRows(units.x, keys, words, out widest);
            float top = units.y - Bottom - rows * PromptHeight - (rows - 1) * PromptGap;
            float right = units.x - Side;
            // Left edge clamped at Side, so a row wider than the room does not push the box off
            // screen.
            return Rect.MinMaxRect(Mathf.Max(Side, right - widest), top, right, units.y - Bottom);
        }

        /// <summary>The gap between the list and the panel, down to the prompts.</summary>
        public static Rect Gap(Vector2 units, string[] keys = null, string[] words = null)
        {
            float left = ListRight;
            // The +1 floors keep the rectangle at least 1 unit wide and high on small screens.
            float right = Mathf.Max(left + 1f, PanelLeft(units.x));
            float bottom = Mathf.Max(Top + 1f, PromptsTop(units, keys, words));
            return Rect.MinMaxRect(left, Top, right, bottom);
        }

        /// <summary>The region under the list, short of the option arrows.</summary>
        public static Rect UnderList(Vector2 units, string[] keys = null, string[] words = null)
        {
            float right = Mathf.Max(Side + 1f, PanelLeft(units.x) - OptionArrowReach);
            float top = ListBottom;
            float bottom = Mathf.Max(top + 1f, PromptsTop(units, keys, words));
            return Rect.MinMaxRect(Side, top, right, bottom);
        }

        public static Rect[] CloseRegions(Vector2 units, string[] keys = null, string[] words = null)
        {
            return new[] { Gap(units, keys, words), UnderList(units, keys, words) };
        }

        public static Rect OptionArrows(Vector2 units)
        {
            float left = PanelLeft(units.x);
            return Rect.MinMaxRect(left - OptionArrowReach, OptionsTop, left, PanelBottom);
        }

        public static Rect Sheet(Vector2 units)
        {
            return Rect.MinMaxRect(units.x - Side - SheetWidth, Top, units.x - Side, SheetBottom);
        }

        /// <summary>The right edge of the main column: the widest item plus its
        /// hint, or a fixed width where an item has none.</summary>
        public static float MainColumnRight(string[] lines)
        {
            float end = 0f;
            for (int i = 0; i < ItemRight.Length; i++)
            {
                // A 4-character hint adds 140 + 28 + 52.8 = 220.8. An item with no hint adds a
                // fixed 136.
                float hint = lines != null && i < lines.Length && !string.IsNullOrEmpty(lines[i]) ? HintAfterItem + HintPadding + HintChar * lines[i].Length : 136f;
                end = Mathf.Max(end, ItemRight[i] + hint);
            }
            return end;
        }

        /// <summary>The right edge of the station's column, measured the same way.</summary>
        public static float StationColumnRight(string[] lines)
        {
            float end = 0f;
            for (int i = 0; i < StationItemRight.Length; i++)
            {
                float hint = lines != null && i < lines.Length && !string.IsNullOrEmpty(lines[i]) ? HintAfterItem + HintPadding + HintChar * lines[i].Length : 136f;
                end = Mathf.Max(end, StationItemRight[i] + hint);
            }
            return end;
        }

        /// <summary>THE RIDER'S HEIGHT in a region: the rider is drawn at the
        /// model's own width to height ratio, so the height the region leaves is
        /// what the view grants.</summary>
        public const float RiderAspect = 0.64f;
        public static float RiderHeight(Rect r)
        {
            // A 320 x 800 region gives min(800, 500) = 500. An empty or inverted region gives 0.
            return r.width > 0f && r.height > 0f ? Mathf.Min(r.height, r.width / RiderAspect) : 0f;
        }

        /// <summary>The gap between the settings rows: 25 units on a screen 720
        /// units high or less, the full gap from 812 up, blended between.</summary>
        public static float SettingsGapFor(float height)
        {
            // InverseLerp clamps, so 720 or less gives 25 and 812 or more gives 44. At 766 the gap
            // is 34.5.
            return Mathf.Lerp(25f, SettingsRowGap, Mathf.InverseLerp(720f, 812f, height));
        }

        public const float TapesRight = 914f;
        public const float TapesBottom = 800f;

        /// <summary>The settings screen's rows.</summary>
        public const float SettingsRowsTop = 196f;
        public const float SettingsRowHeight = 58f;
        public const float SettingsRowGap = 44f;

        public static float SettingsBottom(int rows, float height = 900f)
        {
            // With 0 rows this is the rows' top, 196. Three rows at 900 high: 196 + 174 + 88 =
            // 458.
            return SettingsRowsTop + rows * SettingsRowHeight + Mathf.Max(0, rows - 1) * SettingsGapFor(height);
        }

        public const float SettingsRight = 1120f;
        public const float SettingsLowerRight = 847f;

        /// <summary>The free region the rider is drawn in for a menu route, above
        /// the prompts. On the settings screen the largest of the candidate
        /// regions wins; with the sheet open a region it covers keeps only the
        /// part beside it or below it.</summary>
        public static Rect MenuFree(MenuRoute route, Vector2 units, float columnRight, int settingsRows, Rect prompts, bool sheetOpen = false)
        {
            float right = units.x - Side;
            float bottom = Top;
            float ceiling = prompts.yMin - Margin;
            float left;
            switch (route)
            {
                case MenuRoute.Tapes:
                    left = 938f;
                    break;
                case MenuRoute.Settings:
                    float barBottom = SettingsBottom(settingsRows, units.y) + Margin;
                    // With one row there is no gap, so the height passed makes no difference: 196
                    // + 58 + 24 = 278.
                    float firstRowBottom = SettingsBottom(1, 900f) + Margin;
                    Rect wide = Rect.MinMaxRect(SettingsRight + Margin, bottom, right, ceiling);
                    Rect rowsOnly = Rect.MinMaxRect(192f, barBottom, right, ceiling);
                    Rect lower = settingsRows > 1 ? Rect.MinMaxRect(SettingsLowerRight + Margin, firstRowBottom, right, ceiling) : rowsOnly;
                    Rect free = default(Rect);
                    Rect sheet = Sheet(units);
                    // Comparison is strict, so on a tie the earlier candidate keeps its place.
                    foreach (Rect candidate in new[] { wide, rowsOnly, lower })
                    {
                        if (!sheetOpen || !candidate.Overlaps(sheet))
                        {
                            if (RiderHeight(candidate) > RiderHeight(free))
                            {
                                free = candidate;
                            }
                        }
                        else
                        {
                            // When the sheet covers the whole width or height, a part comes out
                            // inverted. Its RiderHeight is then 0 and it is never picked.
                            Rect beside = Rect.MinMaxRect(candidate.xMin, candidate.yMin, Mathf.Min(candidate.xMax, sheet.xMin - Margin), candidate.yMax);
                            Rect below = Rect.MinMaxRect(candidate.xMin, Mathf.Max(candidate.yMin, sheet.yMax + Margin), candidate.xMax, candidate.yMax);
                            foreach (Rect part in new[] { beside, below })
                            {
                                if (RiderHeight(part) > RiderHeight(free))
                                {
                                    free = part;
                                }
                            }
                        }
                    }
                    // Falls back to the wide region when every candidate is empty.
                    if (RiderHeight(free) <= 0f)
                    {
                        free = wide;
                    }
                    left = free.xMin;
                    bottom = free.yMin;
                    right = free.xMax;
                    break;
                default:
                    left = columnRight + Margin;
                    break;
            }
            // Both sizes are floored at 40 by moving the left or top edge.
            if (right - left < 40f)
            {
                left = right - 40f;
            }
            if (ceiling - bottom < 40f)
            {
                bottom = ceiling - 40f;
            }
            return Rect.MinMaxRect(left, bottom, right, ceiling);
        }
    }
}
