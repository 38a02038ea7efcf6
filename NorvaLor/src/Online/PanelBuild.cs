/*
 * Lays out a PanelState as a flat PanelList of draw items (ink blocks, paper outlines, icons and
 * labels) for the online play screens. Build picks a screen by s.Show and builds a list of Rows of
 * Chips with small chaining helpers. It then hands the rows to Stack, which wraps rows that are
 * too wide, shrinks the whole stack evenly to fit a region from OnlineLayout, and paints each chip
 * in pixels. Paint and AddLabel append items whose On field holds the index of the block they sit
 * on, so each block is added before its children. After the screen, Build adds the friend marker,
 * the single sign and the rider heads; a sign is dropped if it overlaps any item already in the
 * list, so these come last. Every size is in logical units times the screen scale u, measured
 * through an IPanelMeasure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>
    /// Lays a panel state out as geometry: chips in rows, stacked into the
    /// screen regions that fit the screen, plus the friend marker and the
    /// floating name signs.
    /// </summary>
    public static class PanelBuild
    {
        /// <summary>
        /// Ink fills every chip block; Paper is the colour of the words, outlines, ticks and the
        /// filled part of a hold gauge drawn on it.
        /// </summary>
        public static readonly Color32 Ink = new Color32(11, 11, 12, 255);
        public static readonly Color32 Paper = new Color32(255, 255, 255, 255);

        // Cap heights and chip heights, in logical units.
        public const float TitleCap = 19.2f;
        /// <summary>
        /// Each Cap is the cap height that PxFor turns into a font pixel size, and each High is the
        /// chip's height. RowHigh takes the tallest High in a row as the row's height.
        /// </summary>
        public const float TitleHigh = 40f;
        public const float LabelCap = 12.9f;
        public const float LabelHigh = 32.5f;
        public const float SmallCap = 11.5f;
        public const float SmallHigh = 30f;
        public const float CodeCap = 34f;
        public const float CodeHigh = 66f;
        public const float FieldLetters = 6f;
        /// <summary>
        /// The countdown's large centred Code chip uses these sizes.
        /// </summary>
        public const float CountCap = 80f;
        public const float CountHigh = 130f;
        public const float KeyHigh = 28.4f;

        /// The least inset of a key's glyphs from its chip's edge.
        public const float KeyInset = 3.7f;

        // Metrics, in those same logical units.
        /// A chip's padding each side of its words.
        public const float PadX = 13.7f;

        public const float KeyPad = 9f;
        /// <summary>
        /// A row's default GapBefore, so the row sits flush under the one above it. Chips within a
        /// row are still separated by ChipGap.
        /// </summary>
        public const float Gap = 0f;

        /// The air between groups of rows.
        public const float GroupGap = 11f;
        /// The seam between neighbouring chips and rows.
        public const float ChipGap = 1f;

        /// The hairline every outline and the tick are drawn with.
        public const float Hair = 1.6f;

        public const float FloorCap = 11.4f;

        /// The air between a key and the word for it.
        public const float KeyWordGap = 8.5f;

        /// The draw level the friend marker sits on.
        public const int MarkerSlot = -2;

        /// The opening of a quieter caption line.
        public const string QuietStart = "NOTHING FROM ";

        /// The sample the joining field's width floor is measured from.
        public const string FieldLeast = "WWWWWW_";

        /// The draw level of a prompt row.
        public const int PromptRowSlot = -3;

        /// <summary>
        /// Draw level for the floating name signs. Panel chips use the integer value of their
        /// layout slot instead, and prompt rows use PromptRowSlot.
        /// </summary>
        private const int SignSlot = -1;
        /// <summary>
        /// PxFor measures the cap height at this pixel size to get the font's cap-to-pixel ratio.
        /// FontDerivedCap is used in its place when that measurement gives 0.1 or less.
        /// </summary>
        private const int DerivedPx = 200;
        private const float FontDerivedCap = 0.72f;
        /// <summary>
        /// A tick's side is the rounded cap times 1.35. For example, a 10 px cap gives 13.5, which
        /// rounds to a 14 px tick.
        /// </summary>
        private const float TickScale = 1.35f;
        /// <summary>
        /// Height of the hold gauge chip. ChipWidth gives a bar zero width, because Stack stretches
        /// it under the row before it.
        /// </summary>
        private const float HoldBarHigh = 8f;
        /// <summary>
        /// NameSign clamps a sign's box inside these screen margins, scaled by u.
        /// </summary>
        private const float SideMargin = 96f;
        private const float TopMargin = 54f;
        /// <summary>
        /// Extra space added round a sign's box, used only for the overlap tests, never drawn.
        /// </summary>
        private const float SignAir = 8f;
        /// <summary>
        /// Space after the word HOLD, before the key's own label.
        /// </summary>
        private const float HoldGap = 8.22f;
        /// <summary>
        /// Horizontal padding that Code chips use in place of PadX, in both ChipWidth and Paint.
        /// </summary>
        private const float CodePadX = 20.55f;

        /// <summary>
        /// The kind decides how ChipWidth and Paint handle a chip. Key draws icons and words, and
        /// Bar draws a gauge. Value and Field are always outlined. Value and Code centre their
        /// text, while Text and Field start it at the left padding.
        /// </summary>
        private enum ChipKind
        {
            Text = 0,
            Key = 1,
            Value = 2,
            Code = 3,
            Bar = 4,
            Field = 5,
        }

        /// <summary>
        /// One box in a row. Word kinds read from Text, while key chips use Label and Icons.
        /// </summary>
        private sealed class Chip
        {
            public ChipKind Kind;

            /// What a word chip reads, or a value on the table.
            public string Text;
            /// <summary>
            /// Cap picks the pixel size through PxFor, and High is the drawn height. Both are in
            /// logical units and are multiplied by the scale at layout time.
            /// </summary>
            public float Cap;
            public float High;
            /// <summary>
            /// Adds a paper outline. Paint never reaches the outline step for Key or Bar chips, so
            /// it has no effect on them.
            /// </summary>
            public bool Outline;

            /// A check mark the chip carries at its start.
            public bool Tick;

            /// The width floor this chip is walked up to, in logical units.
            /// Zero for one that sizes to its own ink.
            public float MinWidth;

            /// What a control chip reads: the key, then the word for it.
            public string Label;
            /// <summary>
            /// The key's parsed glyphs. Hold is the flag from ButtonIcons.Hold; when it is set, the
            /// word HOLD is drawn between the icons and the label.
            /// </summary>
            public ButtonIcon[] Icons;
            public bool Hold;

            /// How full a bar chip is, 0..1.
            public float Fill = -1;
        }

        /// <summary>
        /// Chips are laid left to right with ChipGap between them. GapBefore is the vertical space
        /// above the row; Measure and Stack ignore it on the first row of a stack.
        /// </summary>
        private sealed class Row
        {
            public float GapBefore;
            public readonly List<Chip> Chips = new List<Chip>();
        }

        /// <summary>
        /// Starts an empty row. The helpers below each append one chip and return the same row, so
        /// Label(Label(R(), a), b) builds a then b from left to right.
        /// </summary>
        private static Row R(float gapBefore = Gap)
        {
            return new Row { GapBefore = gapBefore };
        }

        /// <summary>
        /// Appends a word-style chip with MinWidth 0, so it sizes to its own ink unless a caller
        /// raises the floor later.
        /// </summary>
        private static Row Add(this Row r, ChipKind k, string text, float cap, float high,
                               bool outline = false)
        {
            r.Chips.Add(new Chip { Kind = k, Text = text, Cap = cap, High = high, Outline = outline });
            return r;
        }

        /// <summary>
        /// These preset the cap and height for each look. Value uses Label's sizes but is a Value
        /// kind, so Paint outlines it and centres its text.
        /// </summary>
        private static Row Title(this Row r, string t) { return Add(r, ChipKind.Text, t, TitleCap, TitleHigh); }
        private static Row Label(this Row r, string t, bool outline = false) { return Add(r, ChipKind.Text, t, LabelCap, LabelHigh, outline); }
        private static Row Small(this Row r, string t, bool outline = false) { return Add(r, ChipKind.Text, t, SmallCap, SmallHigh, outline); }
        private static Row Value(this Row r, string t) { return Add(r, ChipKind.Value, t, LabelCap, LabelHigh); }
        private static Row Code(this Row r, string t) { return Add(r, ChipKind.Code, t, CodeCap, CodeHigh); }

        /// <summary>
        /// ButtonIcons.Hold splits the key into a hold flag and a glyph string. The glyph string is
        /// parsed into icons for control family f, and action becomes the words after the icons.
        /// </summary>
        private static Row Key(this Row r, string key, string action, ControlFamily f)
        {
            bool hold;
            string glyphs;
            hold = ButtonIcons.Hold(key, out glyphs);
            r.Chips.Add(new Chip {
                Kind = ChipKind.Key, Text = key, Icons = ButtonIcons.Parse(glyphs, f), Hold = hold,
                Label = action, Cap = LabelCap, High = LabelHigh
            });
            return r;
        }

        /// An outlined word chip with the ready tick leading it.
        private static Row Ticked(this Row r, string t, float cap = LabelCap, float high = LabelHigh)
        {
            // With both Outline and Tick set, Paint draws the outline and a check at the chip's
            // start, then shifts the words right by the tick's side plus KeyWordGap.
            r.Chips.Add(new Chip { Kind = ChipKind.Text, Text = t, Cap = cap, High = high, Outline = true, Tick = true });
            return r;
        }

        /// The ready tick's side: a touch taller than the cap of the words it leads.
        private static float TickHigh(IPanelMeasure m, int px) { return Mathf.Round(m.Cap(px) * TickScale); }

        /// The hold gauge: a bar chip filled in paper.
        private static Row Bar(this Row r, float fill)
        {
            // The fill is clamped to 0..1 here, so Paint's filled width never exceeds the track.
            r.Chips.Add(new Chip { Kind = ChipKind.Bar, Fill = Mathf.Clamp01(fill), Cap = LabelCap, High = HoldBarHigh });
            return r;
        }

        /// A name, or "FRIEND" when there is none.
        public static string Q(string name) { return string.IsNullOrEmpty(name) ? "FRIEND" : name; }

        /// Minutes, seconds and tenths.
        public static string Clock(int ms)
        {
            // Negative times show as 0:00.0. For example, 83456 ms gives t = 834 tenths, so
            // 834/600 = 1 minute, 83 % 60 = 23 seconds and 834 % 10 = 4, which reads "1:23.4".
            // Minutes are not padded, and leftover milliseconds are dropped.
            if (ms < 0) ms = 0;
            var t = ms / 100;
            var inv = CultureInfo.InvariantCulture;
            return (t / 600).ToString(inv) + ":" + (t / 10 % 60).ToString("00", inv) + "." + (t % 10).ToString(inv);
        }

        /// A score with thousands separators.
        public static string Score(int s) { return s.ToString("N0", CultureInfo.InvariantCulture); }

        /// The pixel size that gives a cap height at a scale, from the font's
        /// own cap ratio.
        public static int PxFor(float capUnits, float u, IPanelMeasure m)
        {
            // For example, if the cap at 200 px measures 144 px, the ratio is 0.72. A 12.9-unit
            // cap at u = 1.5 then needs 12.9 × 1.5 / 0.72 = 26.875, which rounds to 27 px. The
            // result is never below 1.
            var derived = m.Cap(DerivedPx) / DerivedPx;
            if (derived <= 0.1f) derived = FontDerivedCap;
            return Mathf.Max(1, Mathf.RoundToInt(capUnits * u / derived));
        }

        /// <summary>
        /// The list is named after the state even when it is left empty. A null measure or null
        /// state returns it with no items.
        /// </summary>
        public static PanelList Build(PanelState s, Vector2 screen, IPanelMeasure m)
        {
            var list = new PanelList { State = s != null ? s.Name : "" };
            if (m == null || s == null) return list;

            switch (s.Show)
            {
                case PanelState.Screen.MenuChip:
                {
                    var rows = new List<Row>();
                    rows.Add(Keys(R(), s.Prompts, s.Family));
                    // The Words line sits a GroupGap below the key row and appears only when Words
                    // is not empty.
                    if (s.Words.Length > 0) rows.Add(Small(R(GroupGap), s.Words));
                    Stack(list, MenuSlot(s), rows, screen, m);
                    break;
                }
                case PanelState.Screen.MenuChoose:
                {
                    // Five choice rows, the fourth reading s.Quick. The row whose index equals
                    // s.Focus gets Label's outline, and only the first row gets GroupGap to
                    // separate it from the title.
                    var choices = new[] {
                        "HOST", "HOST ON THIS NETWORK", "JOIN", s.Quick, "CLOSE"
                    };
                    var rows = new List<Row> { Title(R(), "PLAY WITH A FRIEND") };
                    for (int i = 0; i < choices.Length; i++)
                        rows.Add(Label(R(i == 0 ? GroupGap : Gap), choices[i], s.Focus == i));
                    if (s.Words.Length > 0) rows.Add(Small(R(GroupGap), s.Words));
                    PromptRows(rows, s.Prompts, s.Family);
                    Stack(list, MenuSlot(s), rows, screen, m);
                    break;
                }
                case PanelState.Screen.MenuJoin:
                {
                    // Sorts the trimmed text in a fixed order. Empty text gets the hint. Then the
                    // full code shape is tested before the full address shape, and a partial code
                    // before falling back to a partial address.
                    var typed = s.Field.Trim();
                    var note = typed.Length == 0 ? "A CODE OR AN ADDRESS"
                        : OnlinePanel.IsCodeShape(typed) ? "A CODE"
                        : OnlinePanel.IsAddressShape(typed) ? "AN ADDRESS"
                        : OnlineSession.LooksLikeCode(typed) ? "TYPING A CODE"
                        : "TYPING AN ADDRESS";
                    // Uppercase plus a caret, with a width floor measured from
                    // FieldLeast so the field keeps one size whatever is typed.
                    var field = Add(R(GroupGap), ChipKind.Field, s.Field.ToUpperInvariant() + (s.Caret ? "_" : " "),
                        LabelCap, LabelHigh);
                    // The floor is FieldLeast's measured width plus both pads, in pixels, divided
                    // by u into logical units; ChipWidth multiplies it back by u. For example, a
                    // 90 px sample at u = 1 gives 117.4 units. The caret is "_" or a space, so the
                    // text keeps nearly one width as it blinks.
                    var u0 = OnlineLayout.Scale(screen);
                    field.Chips[0].MinWidth = (m.Measure(FieldLeast, PxFor(LabelCap, u0, m)).x
                        + PadX * 2f * u0) / Mathf.Max(0.0001f, u0);
                    var rows = new List<Row> {
                        Title(R(), "JOIN A FRIEND"),
                        field,
                        Small(R(), note)
                    };
                    if (s.Words.Length > 0) rows.Add(Small(R(GroupGap), s.Words));
                    PromptRows(rows, s.Prompts, s.Family);
                    // The keyboard-only note follows the prompt row, flush beneath it.
                    if (s.KeyboardOnly.Length > 0) rows.Add(Small(R(), s.KeyboardOnly));
                    Stack(list, MenuSlot(s), rows, screen, m);
                    break;
                }
                case PanelState.Screen.Joining:
                {
                    // Over the relay, the joined code is shown uppercased. A direct join shows the
                    // address as typed.
                    var rows = new List<Row> {
                        Title(R(), "PLAY WITH A FRIEND"),
                        Label(R(GroupGap), s.ViaRelay ? "JOINING BY THE CODE" : "JOINING"),
                        Value(R(), s.ViaRelay ? s.Address.ToUpperInvariant() : s.Address)
                    };
                    // The step text gets s.Dots periods appended, so the line grows as the dot
                    // count changes.
                    if (s.RelayStep.Length > 0)
                        rows.Add(Small(R(), s.RelayStep + new string('.', s.Dots)));
                    PromptRows(rows, s.Prompts, s.Family);
                    // The gauge row follows the prompt row directly, and Stack stretches a bar
                    // under the row laid before it, so the gauge underlines the prompts.
                    if (s.Hold > 0f) rows.Add(Bar(R(), s.Hold));
                    Stack(list, OnlineLayout.Slot.Station, rows, screen, m);
                    break;
                }
                case PanelState.Screen.Quick:
                {
                    var rows = new List<Row> {
                        Title(R(), "QUICK MATCH"),
                        Label(R(GroupGap), s.Words.Length > 0 ? s.Words : "LOOKING FOR RIDERS"),
                        Small(R(), s.Quick + ", ON THIS NETWORK")
                    };
                    PromptRows(rows, s.Prompts, s.Family);
                    Stack(list, MenuSlot(s), rows, screen, m);
                    break;
                }
                case PanelState.Screen.Station:
                    Station(list, s, screen, m);
                    break;
                case PanelState.Screen.Countdown:
                {
                    // The countdown text is a Code chip at count size. Because the slot is Count,
                    // Stack centres it vertically in its region, and centre: true centres it
                    // horizontally.
                    Stack(list, OnlineLayout.Slot.Count, new List<Row> {
                        Add(R(), ChipKind.Code, s.Title, CountCap, CountHigh)
                    }, screen, m, centre: true);

                    // With more than one other rider, one line: yourself,
                    // "AGAINST", then each rider joined by "AND".
                    if (s.Riders.Length > 1)
                    {
                        // For example, riders A and B give the row "ME AGAINST A AND B". The "AND"
                        // word goes before every rider except the first.
                        var against = Label(Label(R(), Q(s.MyName)), "AGAINST");
                        bool first = true;
                        foreach (var rider in s.Riders)
                        {
                            if (!first) Label(against, "AND");
                            first = false;
                            Label(against, Q(rider.Name));
                        }
                        Stack(list, OnlineLayout.Slot.Who, new List<Row> {
                            against
                        }, screen, m, centre: true);
                    }
                    else
                    {
                        // With one or no rider listed, the single other name is used, falling back
                        // to FRIEND through Q.
                        Stack(list, OnlineLayout.Slot.Who, new List<Row> {
                            Label(Label(Label(R(), Q(s.MyName)), "AGAINST"), Q(s.OtherName))
                        }, screen, m, centre: true);
                    }
                    // Only lines starting with QuietStart are shown here. The first sits flush and
                    // the rest ChipGap apart, stacked in the Round slot.
                    var quiet = new List<Row>();
                    foreach (var line in s.Lines)
                        if (IsQuiet(line)) quiet.Add(Small(R(quiet.Count == 0 ? Gap : ChipGap), line));
                    if (quiet.Count > 0) Stack(list, OnlineLayout.Slot.Round, quiet, screen, m);
                    break;
                }
                case PanelState.Screen.Round:
                    Round(list, s, screen, m);
                    break;
                case PanelState.Screen.Table:
                    Table(list, s, screen, m);
                    break;
                case PanelState.Screen.Words:
                    // bottom: true sets the row against the bottom edge of the Arc region.
                    Stack(list, OnlineLayout.Slot.Arc, new List<Row> {
                        Label(R(), s.Words)
                    }, screen, m, bottom: true);
                    break;
            }

            // These come after the screen because NameSign hides any sign whose box overlaps an
            // item already in the list. Adding the marker first means the signs also avoid it.
            if (s.Marker && s.MarkerWords.Length > 0) Marker(list, s, screen, m);

            if (s.Sign) Sign(list, s, screen, m);

            if (s.Heads.Length > 0) Heads(list, s, screen, m);

            return list;
        }

        /// The station region while in the station, the menu region otherwise.
        private static OnlineLayout.Slot MenuSlot(PanelState s)
        {
            return s.InStation ? OnlineLayout.Slot.Station : OnlineLayout.Slot.Menu;
        }

        /// Whether a line is a quieter caption.
        public static bool IsQuiet(string line)
        {
            return line != null && line.StartsWith(QuietStart, StringComparison.Ordinal);
        }

        private static void Marker(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            // FriendMarker.Place sizes the box from the words' pixel width and the scaled padding.
            // The arrow box and the words' x position are also derived from that box.
            var u = OnlineLayout.Scale(screen);
            var px = PxFor(LabelCap, u, m);
            var text = s.MarkerWords;
            var pad = PadX * u;
            var box = FriendMarker.Place(screen, m.Measure(text, px).x, pad, s.MarkerRight);

            // The black chip, the turning arrow in paper, then the words.
            int block = list.Items.Count;
            // The block's index is read before it is added, so the arrow and the label can point
            // at it through On.
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = box, Colour = Ink, Slot = MarkerSlot, On = -1 });
            list.Items.Add(new PanelItem {
                Kind = PanelKind.Arrow, R = FriendMarker.ArrowBox(box, pad, screen),
                Colour = Paper, Turn = s.MarkerTurn, Text = s.MarkerArrow, Slot = MarkerSlot, On = block
            });
            AddLabel(list, text, px, box, FriendMarker.WordsLeft(box, pad, screen), m, MarkerSlot, block);
        }

        /// The HUD regions a floating name keeps clear of, by screen.
        public static Rect[] SignKeepsClearOf(PanelState s, Vector2 screen)
        {
            switch (s.Show)
            {
                case PanelState.Screen.Joining:
                case PanelState.Screen.Station:
                case PanelState.Screen.Words:
                    return OnlineLayout.Reserved(OnlineLayout.Over.Station, screen);
                case PanelState.Screen.MenuChip:
                case PanelState.Screen.MenuChoose:
                case PanelState.Screen.MenuJoin:
                    return OnlineLayout.Reserved(s.InStation ? OnlineLayout.Over.Station : OnlineLayout.Over.Menu, screen);
                // Quick, Countdown, Round, Table and any other screen keep clear of the round HUD
                // regions.
                default:
                    return OnlineLayout.Reserved(OnlineLayout.Over.Round, screen);
            }
        }

        /// Lays key chips right-aligned along the bottom of an area, wrapping
        /// upward when a line runs out of width, and returns their bounds.
        public static Rect PromptRow(PanelList list, string[] keys, string[] words, ControlFamily f, Rect area,
            float u, float chipHigh, float cap, float gap, IPanelMeasure m)
        {
            // Empty keys are skipped and produce no chip. A key with no matching word gets an
            // empty label, and when no chips remain the result is Rect.zero.
            var chips = new List<Chip>();
            for (int i = 0; i < keys.Length; i++)
            {
                if (string.IsNullOrEmpty(keys[i])) continue;
                bool hold;
                string glyphs;
                hold = ButtonIcons.Hold(keys[i], out glyphs);
                chips.Add(new Chip {
                    Kind = ChipKind.Key, Text = keys[i], Icons = ButtonIcons.Parse(glyphs, f), Hold = hold,
                    Label = i < words.Length ? words[i] ?? "" : "", Cap = cap, High = chipHigh
                });
            }
            if (chips.Count == 0) return Rect.zero;

            var lines = new List<List<Chip>>();
            var line = new List<Chip>();
            float lineWidth = 0f;
            foreach (var c in chips)
            {
                float w = Mathf.Round(ChipWidth(c, u, m));
                // Greedy wrap: a chip starts a new line when adding it, with its gap, would pass
                // the area's width. The first chip of a line is always accepted, even if it is
                // wider than the area alone. For example, at width 300 with gap 4 and chips of
                // 120: 120, then 244, then 368 > 300, giving lines [120, 120] and [120].
                if (line.Count > 0 && lineWidth + gap * u + w > area.width)
                {
                    lines.Add(line);
                    line = new List<Chip>();
                    lineWidth = 0f;
                }
                lineWidth += (line.Count > 0 ? gap * u : 0f) + w;
                line.Add(c);
            }
            lines.Add(line);

            float high = Mathf.Round(chipHigh * u);
            // Layout starts with the bottom line flush against the area's bottom edge.
            float y = Mathf.Round(area.yMax - high);
            var bounds = Rect.zero;
            // Lines are walked from last to first so the final wrapped line sits at the bottom and
            // earlier lines stack upward. Each line is right-aligned with Floor.
            for (int p = lines.Count - 1; p >= 0; p--)
            {
                float step = Mathf.Round(gap * u);
                float width = 0f;
                for (int j = 0; j < lines[p].Count; j++)
                    width += Mathf.Round(ChipWidth(lines[p][j], u, m)) + (j > 0 ? step : 0f);
                float x = Mathf.Floor(area.xMax - width);
                foreach (var c in lines[p])
                {
                    float w = Mathf.Round(ChipWidth(c, u, m));
                    var r = new Rect(x, y, w, high);
                    Paint(list, PromptRowSlot, c, r, u, m);
                    // Bounds starts as Rect.zero and is replaced by the first chip's rect, then
                    // grows by min and max to cover every chip.
                    bounds = bounds.width <= 0f ? r : Rect.MinMaxRect(
                        Mathf.Min(bounds.xMin, r.xMin), Mathf.Min(bounds.yMin, r.yMin),
                        Mathf.Max(bounds.xMax, r.xMax), Mathf.Max(bounds.yMax, r.yMax));
                    x += w + step;
                }
                y = Mathf.Round(y - high - gap * u);
            }
            return bounds;
        }

        private static Row Keys(Row r, PanelState.Prompt[] ps, ControlFamily f)
        {
            // Every prompt becomes a key chip on the same row, in order. Stack may later break the
            // row if it is too wide.
            foreach (var p in ps) Key(r, p.Key, p.Label, f);
            return r;
        }

        private static void PromptRows(List<Row> rows, PanelState.Prompt[] ps, ControlFamily f)
        {
            // No prompts, no row. Otherwise exactly one key row is added, a GroupGap below the
            // previous row.
            if (ps.Length == 0) return;
            rows.Add(Keys(R(GroupGap), ps, f));
        }

        private static void Station(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            // A rider's row: the name, a HOST tag when host is true, and READY or NOT READY. The
            // READY chip is outlined.
            Row Who(string name, bool host, bool ready, float gap)
            {
                var row = Label(R(gap), Q(name));
                if (host) Label(row, "HOST");
                return Label(row, ready ? "READY" : "NOT READY", ready);
            }

            // The party screen replaces the rest of the station, with the ready call stacked in
            // its own slot when asked for.
            if (s.Party)
            {
                PartyScreen(list, s, screen, m);
                if (s.ReadyCall) ReadyCall(list, s, screen, m);
                return;
            }

            var rows = new List<Row> { Title(R(), "PLAY WITH A FRIEND") };
            if (s.ModeWords.Length > 0) rows.Add(Small(R(GroupGap), s.ModeWords));
            // Own row: ChipGap under the mode words when they are shown, otherwise GroupGap below
            // the title.
            rows.Add(Who(s.MyName, s.IsHost, s.MyReady, s.ModeWords.Length > 0 ? ChipGap : GroupGap));
            if (s.OtherPresent)
            {
                // With several riders, each gets its own row from the Riders list. With one, the
                // other rider is the host exactly when this player is not.
                if (s.Riders.Length > 1)
                {
                    foreach (var rider in s.Riders)
                    {
                        var row = Label(R(ChipGap), Q(rider.Name));
                        if (rider.Host) Label(row, "HOST");
                        rows.Add(Label(row, rider.Ready ? "READY" : "NOT READY", rider.Ready));
                    }
                }
                else
                {
                    rows.Add(Who(s.OtherName, !s.IsHost, s.OtherReady, ChipGap));
                }
                if (s.ViaRelay && s.JoinCode.Length > 0)
                    rows.Add(Small(R(ChipGap), "CODE " + s.JoinCode));
            }
            else if (s.ViaRelay && s.JoinCode.Length == 0)
            {
                // Over the relay, before a code exists, the relay step with its dots stands in for
                // the code.
                rows.Add(Label(R(GroupGap), s.RelayStep + new string('.', s.Dots)));
            }
            else if (s.ViaRelay)
            {
                rows.Add(Label(R(GroupGap), "GIVE THEM THIS CODE"));
                rows.Add(Code(R(), s.JoinCode));
                rows.Add(Small(R(), s.Copied ? "THE CODE IS COPIED" : "WAITING FOR A FRIEND", s.Copied));
            }
            else
            {
                // A direct host lists each of its addresses as an outlined, centred Value row.
                rows.Add(Label(R(GroupGap), "GIVE THEM THIS ADDRESS"));
                foreach (var address in s.HostAddresses) rows.Add(Value(R(ChipGap), address));
                rows.Add(Small(R(), "WAITING FOR A FRIEND"));
            }
            // The status line reads OPEN until the other rider is present, then reads POOR or
            // GOOD.
            rows.Add(Small(R(GroupGap), !s.OtherPresent ? "CONNECTION OPEN"
                : s.Poor ? "CONNECTION POOR: NOTHING FOR 2 S" : "CONNECTION GOOD"));
            if (s.ViaRelay) rows.Add(Small(R(), "THROUGH THE INTERNET"));
            if (s.Message.Length > 0) rows.Add(Label(R(GroupGap), s.Message));
            PromptRows(rows, s.Prompts, s.Family);
            if (s.Hold > 0f) rows.Add(Bar(R(), s.Hold));
            // This hint is shown to a host whose partner is present while CanStart is false.
            if (s.IsHost && s.OtherPresent && !s.CanStart)
                rows.Add(Small(R(ChipGap), "START WHEN BOTH ARE READY"));
            Stack(list, OnlineLayout.Slot.Station, rows, screen, m);
        }

        /// The party's leaderboard: up to four passes, each shortening the
        /// names further and the last dropping the fourth column, until the
        /// widest row fits the table.
        private static void Leaderboard(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            // Each line is split on three spaces. Lines with four or more fields become table rows
            // using fields 0 to 3, and any other line becomes a caption below the board.
            var table = new List<string[]>();
            var lines = new List<string>();
            foreach (var line in s.Lines)
            {
                var f = line.Split(new[] { "   " }, StringSplitOptions.None);
                if (f.Length >= 4) table.Add(f);
                else lines.Add(line);
            }
            var tableWidth = OnlineLayout.Place(OnlineLayout.Slot.Table, screen).width;
            var u = OnlineLayout.Scale(screen);
            var board = new List<Row>();
            for (int pass = 0; pass < 4; pass++)
            {
                bool full = pass == 0;
                // Pass 0 keeps four columns and long names. Pass 1 drops the fourth column. Passes
                // 2 and 3 cut names to 12 and then 9 characters. For example, "ABCDEFGHIJKLM" at
                // 12 becomes its first 11 letters plus ".".
                int longest = pass <= 1 ? 99 : pass == 2 ? 12 : 9;
                board.Clear();
                foreach (var b in table)
                {
                    var name = b[1].Trim();
                    if (name.Length > longest) name = name.Substring(0, longest - 1) + ".";
                    var row = Value(Label(Label(R(board.Count == 0 ? GroupGap : ChipGap), b[0].Trim()), name), b[2].Trim());
                    if (full) Small(row, b[3].Trim());
                    board.Add(row);
                }
                int cols = full ? 4 : 3;
                // Each column gets a floor equal to its widest natural chip, converted back to
                // logical units, so the cells line up down the board.
                for (int j = 0; j < cols; j++)
                {
                    float widest = 0f;
                    foreach (var row in board) widest = Mathf.Max(widest, Natural(row.Chips[j], screen, m));
                    foreach (var row in board) row.Chips[j].MinWidth = widest / u;
                }
                float width = 0f;
                foreach (var row in board) width = Mathf.Max(width, RowWidth(row, u, m));
                // The first pass that fits stops the loop. If none fits, the fourth pass stands
                // and Stack shrinks it instead.
                if (width <= tableWidth) break;
            }
            var rows = new List<Row> { Title(R(), s.Title.Length > 0 ? s.Title : "LEADERBOARD") };
            rows.AddRange(board);
            for (int i = 0; i < lines.Count; i++)
                rows.Add(i == 0 ? Label(R(GroupGap), lines[i], true) : Small(R(ChipGap), lines[i]));
            PromptRows(rows, s.Prompts, s.Family);
            // centre is true here, but in the Table slot Stack also starts every row at the same
            // left edge, so the columns stay aligned.
            Stack(list, OnlineLayout.Slot.Table, rows, screen, m, true);
        }

        private static void ReadyCall(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            var rows = new List<Row>();
            // Not ready: a title-sized "PRESS" followed by a title-sized key chip reading "TO
            // READY UP". Ready: a ticked READY, plus a count of riders who are not ready when
            // there are any.
            if (!s.MyReady)
            {
                bool hold;
                string glyphs;
                hold = ButtonIcons.Hold(s.ReadyKey, out glyphs);
                var press = Title(R(), "PRESS");
                press.Chips.Add(new Chip {
                    Kind = ChipKind.Key, Text = s.ReadyKey, Icons = ButtonIcons.Parse(glyphs, s.Family), Hold = hold,
                    Label = "TO READY UP", Cap = TitleCap, High = TitleHigh
                });
                rows.Add(press);
            }
            else
            {
                var ready = Ticked(R(), "READY", TitleCap, TitleHigh);
                if (s.NotReady > 0)
                    Label(ready, "WAITING FOR " + s.NotReady.ToString() + (s.NotReady == 1 ? " RIDER" : " RIDERS"));
                rows.Add(ready);
            }
            // A negative value hides the lobby countdown line.
            if (s.LobbyLeftS >= 0)
                rows.Add(Label(R(ChipGap), "THE SESH STARTS IN " + s.LobbyLeftS.ToString() + " S"));
            // Both centre and bottom are set, so the rows are centred across the ReadyUp region
            // and sit against its bottom edge.
            Stack(list, OnlineLayout.Slot.ReadyUp, rows, screen, m, true, true);
        }

        private static void Heads(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            // Each rider's floating name on its own, so one off-screen or
            // hidden name drops no other.
            foreach (var head in s.Heads)
            {
                // Only points inside the screen, edges included, are tried. NameSign may still
                // drop a head for an overlap, and it counts only the heads it draws.
                if (head.At.x >= 0 && head.At.x <= screen.x && head.At.y >= 0 && head.At.y <= screen.y)
                    NameSign(list, s, screen, m, head.At, head.InFront, Q(head.Name), head.Ready, true);
            }
        }

        private static void PartyScreen(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            var leaderName = "";
            // Keeps the last row that leads and is not this player. The name stays empty when this
            // player leads, and the title then reads YOUR PARTY.
            foreach (var row in s.PartyRows) { if (row.Leader && !row.Me) leaderName = row.Name; }
            var rows = new List<Row> { Title(R(), s.IsHost || leaderName.Length == 0
                ? "YOUR PARTY" : Q(leaderName) + "'S PARTY") };

            // The member count shown out of eight.
            rows.Add(Small(R(ChipGap), s.PartyRows.Length.ToString() + " OF " + 8.ToString()));

            // The members one row each, READY with its tick or NOT READY.
            for (int i = 0; i < s.PartyRows.Length; i++)
            {
                var member = s.PartyRows[i];
                // This player's own row is outlined through Label's outline flag.
                var line = Label(R(i == 0 ? GroupGap : ChipGap), Q(member.Name), member.Me);
                if (member.Leader) Small(line, "LEADER");
                if (member.Ready) Ticked(line, "READY");
                else Label(line, "NOT READY");
                if (member.Talking) Small(line, "TALKING", true);
                rows.Add(line);
            }

            // Only one of these lines is shown: waiting first, then a copied invite, then the
            // host's prompt to invite someone.
            if (s.PartyWaiting)
            {
                rows.Add(Label(R(GroupGap), s.RelayStep + new string('.', s.Dots)));
            }
            else if (s.Invited && s.InviteLink.Length > 0)
            {
                rows.Add(Label(R(GroupGap), "INVITE COPIED: SEND IT TO A FRIEND", true));
                rows.Add(Small(R(ChipGap), s.InviteLink));
            }
            else if (s.IsHost && s.PartyRows.Length <= 1 && s.InviteLink.Length > 0)
            {
                rows.Add(Label(R(GroupGap), "INVITE A FRIEND TO RIDE WITH YOU"));
            }
            if (s.FindWords.Length > 0) rows.Add(Label(R(GroupGap), s.FindWords, true));

            // The connection line appears only once there is someone to be connected to.
            if (s.PartyRows.Length > 1)
                rows.Add(Small(R(GroupGap), s.Poor ? "CONNECTION POOR: NOTHING FOR 2 S" : "CONNECTION GOOD"));
            if (s.Message.Length > 0) rows.Add(Label(R(GroupGap), s.Message));
            PromptRows(rows, s.Prompts, s.Family);
            if (s.Hold > 0f) rows.Add(Bar(R(), s.Hold));
            Stack(list, OnlineLayout.Slot.Station, rows, screen, m);
        }

        /// A line split at double spaces into chips: the last token a value
        /// when it is a number, the rest labels.
        private static PanelBuild.Row FlowLine(PanelBuild.Row r, string line)
        {
            // Splits on double spaces. The last of two or more tokens becomes a Value only when it
            // starts with a digit and is all digits once commas are removed. For example, "BEST
            // 1,250" gives a label and a value, while "TIME  1:23.4" gives two labels.
            var tokens = line.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
            for (int j = 0; j < tokens.Length; j++)
            {
                var t = tokens[j].Trim();
                if (t.Length == 0) continue;
                if (j == tokens.Length - 1 && j > 0 && t.Length > 0 && char.IsDigit(t[0]) && t.Replace(",", "").Replace(".", "").Trim().Length > 0 && IsAllDigits(t.Replace(",", "")))
                    Value(r, t);
                else Label(r, t);
            }
            return r;
        }

        private static bool IsAllDigits(string t)
        {
            // An empty string is not all digits.
            foreach (var c in t) if (c < '0' || c > '9') return false;
            return t.Length > 0;
        }

        private static void Round(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            var rows = new List<Row>();
            if (s.Title.Length > 0) rows.Add(Title(R(), s.Title));
            for (int i = 0; i < s.Lines.Length; i++)
            {
                // The first line sits GroupGap under a title, or flush with no title. Later lines
                // sit ChipGap apart.
                float gap = i == 0 ? s.Title.Length > 0 ? GroupGap : Gap : ChipGap;
                // Quiet lines are always small with GroupGap. A Focus of zero or more turns the
                // lines into a menu with the focused line outlined, and otherwise each line is
                // flowed into chips.
                if (IsQuiet(s.Lines[i])) rows.Add(Small(R(GroupGap), s.Lines[i]));
                else if (s.Focus >= 0) rows.Add(Label(R(gap), s.Lines[i], i == s.Focus));
                else rows.Add(FlowLine(R(gap), s.Lines[i]));
            }
            if (s.Poor) rows.Add(Small(R(ChipGap), "CONNECTION POOR"));
            PromptRows(rows, s.Prompts, s.Family);
            if (s.Hold > 0f) rows.Add(Bar(R(), s.Hold));
            Stack(list, OnlineLayout.Slot.Round, rows, screen, m);
        }

        /// The results table: one row per result, or, when that is wider
        /// than the table, the first cell on a row of its own above the rest.
        private static void Table(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            if (s.Party)
            {
                Leaderboard(list, s, screen, m);
                return;
            }
            var rows = new List<Row> { Title(R(), s.Title.Length > 0 ? s.Title : "RESULTS") };
            var results = new List<Row>();
            var lines = new List<string>();
            var table = new List<string[]>();
            foreach (var line in s.Lines)
            {
                var f = line.Split(new[] { "   " }, StringSplitOptions.None);
                if (f.Length >= 4) table.Add(f);
                else lines.Add(line);
            }
            var tableWidth = OnlineLayout.Place(OnlineLayout.Slot.Table, screen).width;
            // Pass 0 puts each result on one four-column row. Pass 1 puts the first cell on its
            // own row above a three-cell row. The second pass runs only if the first is wider than
            // the table.
            for (int pass = 0; pass < 2; pass++)
            {
                bool split = pass == 1;
                results.Clear();
                foreach (var b in table)
                {
                    // The first result sits GroupGap under the title. In the split layout, results
                    // are half a GroupGap apart, and otherwise ChipGap apart.
                    float gap = results.Count == 0 ? GroupGap : split ? GroupGap * 0.5f : ChipGap;
                    if (split)
                    {
                        results.Add(Label(R(gap), b[0].Trim()));
                        results.Add(Value(Value(Label(R(ChipGap), b[1].Trim()), b[2].Trim()), b[3].Trim()));
                    }
                    else
                    {
                        results.Add(Value(Value(Label(Label(R(gap), b[0].Trim()), b[1].Trim()), b[2].Trim()), b[3].Trim()));
                    }
                }
                int cols = split ? 3 : 4;
                for (int j = 0; j < cols; j++)
                {
                    float widest = 0f;
                    // Only rows with exactly cols chips are equalised, so in the split layout the
                    // single-cell heading rows keep their own widths.
                    foreach (var row in results)
                        if (row.Chips.Count == cols && j < row.Chips.Count)
                            widest = Mathf.Max(widest, Natural(row.Chips[j], screen, m));
                    foreach (var row in results)
                        if (row.Chips.Count == cols && j < row.Chips.Count)
                            row.Chips[j].MinWidth = widest / OnlineLayout.Scale(screen);
                }
                float width = 0f;
                foreach (var row in results) width = Mathf.Max(width, RowWidth(row, OnlineLayout.Scale(screen), m));
                // If even the split layout is too wide, it is kept as it stands and Stack shrinks
                // it.
                if (width <= tableWidth) break;
            }
            rows.AddRange(results);
            for (int i = 0; i < lines.Count; i++)
                rows.Add(IsQuiet(lines[i]) ? Small(R(GroupGap), lines[i]) : Label(R(i == 0 ? GroupGap : ChipGap), lines[i]));
            PromptRows(rows, s.Prompts, s.Family);
            Stack(list, OnlineLayout.Slot.Table, rows, screen, m, true);
        }

        private static void Sign(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m)
        {
            // The name falls back to OtherName when SignName is empty, then to FRIEND. This sign
            // never shows a tick and never counts as a head.
            NameSign(list, s, screen, m, s.SignAt, s.SignInFront,
                Q(s.SignName.Length > 0 ? s.SignName : s.OtherName), false, false);
        }

        /// One floating name at a screen point, held inside the screen's
        /// margins, and dropped when it would cover the panel or the HUD.
        private static void NameSign(PanelList list, PanelState s, Vector2 screen, IPanelMeasure m,
            Vector2 at, bool inFront, string t, bool ready, bool head = false)
        {
            // Each early return leaves its reason in SignHidden. A later sign's reason replaces an
            // earlier one.
            if (!inFront)
            {
                list.SignHidden = "behind the camera";
                return;
            }
            var u = OnlineLayout.Scale(screen);
            var px = PxFor(LabelCap, u, m);
            var ink = m.Measure(t, px);
            float tick = ready ? TickHigh(m, px) : 0f;
            // Width is the words' ink plus padding on both sides, plus the tick and its gap for a
            // ready rider.
            float width = ink.x + PadX * 2f * u + (ready ? tick + KeyWordGap * u : 0f);
            float height = LabelHigh * u;
            // The box is centred on at.x, with its yMax at at.y.
            float bx = at.x - width * 0.5f;
            float by = at.y - height;
            bx = Mathf.Clamp(bx, SideMargin * u, screen.x - SideMargin * u - width);
            by = Mathf.Clamp(by, TopMargin * u, screen.y - TopMargin * u - height);
            // The test box adds SignAir on every side, so a sign is also dropped when it comes
            // within that distance of an item.
            var box = new Rect(bx - SignAir * u, by - SignAir * u, width + SignAir * 2f * u, height + SignAir * 2f * u);

            foreach (var o in list.Items)
            {
                // Labels are tested by their ink rect and every other item by its full rect. The
                // first overlap hides the sign.
                if (box.Overlaps(o.Kind == PanelKind.Label ? o.Ink : o.R))
                {
                    list.SignHidden = "over the panel";
                    return;
                }
            }
            foreach (var o in SignKeepsClearOf(s, screen))
                if (box.Overlaps(o))
                {
                    list.SignHidden = "over the HUD";
                    return;
                }
            // Counted only after both overlap tests pass, so HeadsDrawn reflects the heads
            // actually drawn.
            if (head) list.HeadsDrawn++;

            // The ink chip, then for a ready rider the paper outline and the
            // check, then the words.
            int block = list.Items.Count;
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = new Rect(bx, by, width, height),
                Colour = Ink, Slot = SignSlot, On = -1 });
            float x = bx + PadX * u;
            if (ready)
            {
                // The hairline is at least 1 px at any scale.
                float tickLine = Mathf.Max(1f, Mathf.Round(Hair * u));
                list.Items.Add(new PanelItem { Kind = PanelKind.Outline,
                    R = new Rect(bx, by, width, height), Colour = Paper,
                    Line = tickLine, Slot = SignSlot, On = block });
                // The check is vertically centred in the sign and starts at the left padding. The
                // words then start after it.
                list.Items.Add(new PanelItem {
                    Kind = PanelKind.Icon, Check = true,
                    R = new Rect(Mathf.Round(x), Mathf.Round(by + (height - tick) * 0.5f), tick, tick),
                    Colour = Paper, Line = tickLine, Slot = SignSlot, On = block
                });
                x += tick + KeyWordGap * u;
            }
            AddLabel(list, t, px, new Rect(bx, by, width, height), x, m, SignSlot, block);
        }

        /// A chip's width at the screen's scale, without its width floor.
        private static float Natural(Chip c, Vector2 screen, IPanelMeasure m)
        {
            // Ignores MinWidth, so measuring for column floors is not inflated by a floor set in
            // an earlier pass.
            return ChipWidth(c, OnlineLayout.Scale(screen), m, true);
        }

        /// Breaks prompt rows (and, in the round slot, word rows) that are
        /// wider than the region, wraps a single text chip that is, shrinks
        /// the stack until it fits, then lays the rows out in pixels.
        private static void Stack(PanelList list, OnlineLayout.Slot slot, List<Row> rows, Vector2 screen,
            IPanelMeasure m, bool centre = false, bool bottom = false)
        {
            var region = OnlineLayout.Place(slot, screen);
            var u = OnlineLayout.Scale(screen);

            var laid = new List<Row>();
            foreach (var row in rows)
            {
                // Key-only rows always break when too wide. Rows of only words and values break
                // only in the Round slot.
                bool prompts = row.Chips.TrueForAll(c => c.Kind == ChipKind.Key);
                bool words = slot == OnlineLayout.Slot.Round && row.Chips.TrueForAll(c => c.Kind == ChipKind.Text || c.Kind == ChipKind.Value);
                if (row.Chips.Count > 1 && (prompts || words) && RowWidth(row, u, m) > region.width)
                {
                    var wrapped = new Row { GapBefore = row.GapBefore };
                    foreach (var c in row.Chips)
                    {
                        wrapped.Chips.Add(c);
                        // Greedy: each chip that pushes the row past the region moves to a new row
                        // with ChipGap, as long as the row already has another chip. A single chip
                        // is left in place even if it is too wide.
                        if (wrapped.Chips.Count > 1 && RowWidth(wrapped, u, m) > region.width)
                        {
                            wrapped.Chips.RemoveAt(wrapped.Chips.Count - 1);
                            laid.Add(wrapped);
                            wrapped = new Row { GapBefore = ChipGap };
                            wrapped.Chips.Add(c);
                        }
                    }
                    laid.Add(wrapped);
                }
                else if (row.Chips.Count == 1 && row.Chips[0].Kind == ChipKind.Text && Natural(row.Chips[0], screen, m) > region.width)
                {
                    var c = row.Chips[0];
                    bool firstLine = true;
                    // The wrap width leaves room for the chip's padding on both sides.
                    foreach (var line in Wrap(c.Text, c.Cap, region.width - PadX * 2f * u, u, m))
                    {
                        laid.Add(Add(new Row { GapBefore = firstLine ? row.GapBefore : Gap },
                            ChipKind.Text, line, c.Cap, c.High, c.Outline));
                        firstLine = false;
                    }
                }
                else laid.Add(row);
            }

            // Shrink the whole stack uniformly until it fits the region.
            float fit = 1f;
            // The measurement is not linear, because PxFor rounds pixel sizes, so fitting is
            // repeated up to eight times. Each pass scales fit by the ratio less 0.5%. For
            // example, 500 wide in a 400 region gives a ratio of 0.8 and a fit of 0.796, which is
            // then measured again.
            for (int pass = 0; pass < 8; pass++)
            {
                var natural = Measure(laid, u * fit, m);
                float ratio = Mathf.Min(1f, region.width / Mathf.Max(1f, natural.x), region.height / Mathf.Max(1f, natural.y));
                if (ratio >= 0.999f) break;
                fit *= ratio * 0.995f;
            }
            // Keeps the smallest fit of any Stack call made on this list so far.
            list.Shrunk = Mathf.Min(list.Shrunk, fit);

            var scaled = u * fit;
            var size = Measure(laid, scaled, m);
            // bottom places the stack against the region's bottom edge, the Count slot centres it
            // vertically, and any other slot starts at the top.
            float y = bottom ? region.yMax - size.y
                : slot == OnlineLayout.Slot.Count ? region.center.y - size.y * 0.5f : region.y;

            var last = new Rect();
            bool first = true;
            foreach (var row in laid)
            {
                // The first row's gap is skipped, matching Measure.
                if (!first) y += row.GapBefore * scaled;
                first = false;
                float width = RowWidth(row, scaled, m), height = RowHigh(row, scaled);
                // Rows are right-aligned in the region unless centre is set.
                float x = centre ? region.center.x - width * 0.5f : region.xMax - width;

                // In the Table slot, every row starts at the left edge of the stack centred as a
                // block, so equal-width columns line up.
                if (slot == OnlineLayout.Slot.Table) x = region.center.x - size.x * 0.5f;

                // A hold gauge spans the row laid before it.
                if (row.Chips.Count == 1 && row.Chips[0].Kind == ChipKind.Bar)
                {
                    // The gauge takes last's x and width, so it spans the row above it. If it is
                    // the first row, last is an empty rect.
                    Paint(list, (int)slot, row.Chips[0], new Rect(last.x, y, last.width, height), scaled, m);
                    y += height;
                    continue;
                }

                last = new Rect(x, y, width, height);
                for (int j = 0; j < row.Chips.Count; j++)
                {
                    var c = row.Chips[j];
                    float w = ChipWidth(c, scaled, m);
                    float ink = c.High * scaled;
                    // Each chip is vertically centred in the row by its own height. The next chip
                    // starts after this one's width plus ChipGap.
                    Paint(list, (int)slot, c, new Rect(x, y + (height - ink) * 0.5f, w, ink), scaled, m);
                    x += w + ChipGap * scaled;
                }
                y += height;
            }
        }

        /// Breaks text into lines no wider than a width: after a colon when
        /// the part before it fits, else at the last space that fits.
        private static IEnumerable<string> Wrap(string text, float cap, float width, float u, IPanelMeasure m)
        {
            // For example, when "CONNECTION POOR: NOTHING FOR 2 S" is too wide and "CONNECTION
            // POOR:" fits, the break falls after the colon. Only the first ": " is considered.
            // Otherwise the last space that fits is used, and with no such space the rest stays on
            // one line, however wide.
            var px = PxFor(cap, u, m);
            var lines = new List<string>();
            var rest = text;
            while (rest.Length > 0)
            {
                if (m.Measure(rest, px).x <= width)
                {
                    lines.Add(rest);
                    break;
                }
                int cut = -1;
                int colon = rest.IndexOf(": ", StringComparison.Ordinal);
                if (colon > 0 && m.Measure(rest.Substring(0, colon + 1), px).x <= width) cut = colon + 1;
                if (cut < 0)
                {
                    for (int i = rest.Length - 1; i > 0; i--)
                    {
                        if (rest[i] == ' ' && m.Measure(rest.Substring(0, i), px).x <= width)
                        {
                            cut = i;
                            break;
                        }
                    }
                }
                if (cut < 0)
                {
                    lines.Add(rest);
                    break;
                }
                // The cut line drops trailing spaces, and the remainder drops leading ones, so no
                // line starts with a space.
                lines.Add(rest.Substring(0, cut).TrimEnd());
                rest = rest.Substring(cut).TrimStart();
            }
            return lines;
        }

        private static float ChipWidth(Chip c, float u, IPanelMeasure m, bool natural = false)
        {
            // A bar has no width of its own, because Stack spans it under the row above.
            if (c.Kind == ChipKind.Bar) return 0f;
            var px = PxFor(c.Cap, u, m);
            float width;
            if (c.Kind == ChipKind.Key)
            {
                float icon = PanelIcons.High(m.Cap(px));
                // A key chip's width: the left inset (the icon centred in the chip's height, but
                // at least KeyInset), then the icons, the gap, an optional HOLD with its gap, the
                // label, and one right pad.
                width = Mathf.Max(KeyInset * u, (c.High * u - icon) * 0.5f) + PanelIcons.Width(c.Icons, icon, px, m)
                    + KeyWordGap * u + (c.Hold ? m.Measure("HOLD", px).x + HoldGap * u : 0f)
                    + m.Measure(c.Label, px).x + PadX * u;
            }
            else
            {
                float pad = (c.Kind == ChipKind.Code ? CodePadX : PadX) * u;
                width = m.Measure(c.Text, px).x + pad * 2f + (c.Tick ? TickHigh(m, px) + KeyWordGap * u : 0f);
            }
            // The MinWidth floor is applied unless the natural width is asked for.
            return natural ? width : Mathf.Max(width, c.MinWidth * u);
        }

        private static float RowWidth(Row r, float u, IPanelMeasure m)
        {
            // A gauge row adds nothing to the stack's width.
            if (r.Chips.Count == 1 && r.Chips[0].Kind == ChipKind.Bar) return 0f;
            float width = 0f;
            for (int i = 0; i < r.Chips.Count; i++)
                width += ChipWidth(r.Chips[i], u, m) + (i < r.Chips.Count - 1 ? ChipGap * u : 0f);
            return width;
        }

        private static float RowHigh(Row r, float u)
        {
            float high = 0f;
            foreach (var c in r.Chips) high = Mathf.Max(high, c.High * u);
            return high;
        }

        private static Vector2 Measure(List<Row> rows, float u, IPanelMeasure m)
        {
            float width = 0f;
            float height = 0f;
            for (int i = 0; i < rows.Count; i++)
            {
                width = Mathf.Max(width, RowWidth(rows[i], u, m));
                // The height is the sum of the row heights plus each gap except the first row's.
                height += RowHigh(rows[i], u) + (i > 0 ? rows[i].GapBefore * u : 0f);
            }
            return new Vector2(width, height);
        }

        private static void Paint(PanelList list, int slot, Chip c, Rect r, float u, IPanelMeasure m)
        {
            // The hairline is at least 1 px.
            float line = Mathf.Max(1f, Mathf.Round(Hair * u));
            if (c.Kind == ChipKind.Bar)
            {
                // The ink track fills the rect. The paper fill is inset by the hairline on every
                // side, and its width is scaled by Fill. For example, 200 wide with a 2 px line
                // and a fill of 0.5 gives 98. Nothing is added at zero fill.
                int track = list.Items.Count;
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = Ink, Slot = slot, On = -1 });
                if (c.Fill > 0f)
                {
                    list.Items.Add(new PanelItem {
                        Kind = PanelKind.Block,
                        R = new Rect(r.x + line, r.y + line, (r.width - line * 2f) * c.Fill, r.height - line * 2f),
                        Colour = Paper, Slot = slot, On = track
                    });
                }
                return;
            }

            // The block's index is taken before it is added, so the icons, outline, tick and words
            // can point at it.
            int block = list.Items.Count;
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = Ink, Slot = slot, On = -1 });
            var px = PxFor(c.Cap, u, m);
            if (c.Kind == ChipKind.Key)
            {
                // The icon height is held at least 2 px under the chip's height. The inset centres
                // the icon vertically but never goes below KeyInset.
                float icon = Mathf.Min(PanelIcons.High(m.Cap(px)), Mathf.Round(r.height - 2f));
                float inset = Mathf.Max(KeyInset * u, (r.height - icon) * 0.5f);
                // PanelIcons.Lay returns the x after the last icon, and the words start KeyWordGap
                // beyond that.
                float x = PanelIcons.Lay(list, c.Icons, r.x + inset, r.center.y, icon, px, line, m, slot, block) + KeyWordGap * u;
                if (c.Hold)
                {
                    AddLabel(list, "HOLD", px, r, x, m, slot, block);
                    x += m.Measure("HOLD", px).x + HoldGap * u;
                }
                AddLabel(list, c.Label, px, r, x, m, slot, block);
                return;
            }
            if (c.Outline || c.Kind == ChipKind.Value || c.Kind == ChipKind.Field)
            {
                list.Items.Add(new PanelItem {
                    Kind = PanelKind.Outline, R = r, Colour = Paper, Line = line, Slot = slot, On = block
                });
            }
            float pad = (c.Kind == ChipKind.Code ? CodePadX : PadX) * u;
            float textWidth = m.Measure(c.Text, px).x;
            // Text and Field words start at the left padding. Value and Code words are centred in
            // the chip.
            float textX = c.Kind == ChipKind.Text || c.Kind == ChipKind.Field ? r.x + pad : r.center.x - textWidth * 0.5f;
            if (c.Tick)
            {
                float tick = TickHigh(m, px);
                var box = new Rect(Mathf.Round(r.x + pad), Mathf.Round(r.center.y - tick * 0.5f), tick, tick);
                list.Items.Add(new PanelItem {
                    Kind = PanelKind.Icon, Check = true, R = box, Colour = Paper, Line = line, Slot = slot, On = block
                });
                // A tick moves the words right by the tick's side plus KeyWordGap.
                textX = r.x + pad + tick + KeyWordGap * u;
            }
            AddLabel(list, c.Text, px, r, textX, m, slot, block);
        }

        /// Words in a chip, on a baseline that centres their cap height.
        private static void AddLabel(PanelList list, string text, int px, Rect chip, float x, IPanelMeasure m, int slot, int on)
        {
            var ink = m.Measure(text, px);
            float cap = m.Cap(px);
            // The baseline sits half a cap below the chip's centre, so the capitals are centred.
            // The x position is rounded to whole pixels.
            float baseline = Mathf.Round(chip.center.y + cap * 0.5f);
            x = Mathf.Round(x);
            // The ink rect starts at baseline minus ink.y and is ink.y plus ink.z tall, so y is
            // the extent above the baseline and z the extent below. NameSign tests overlap against
            // this rect.
            list.Items.Add(new PanelItem {
                Kind = PanelKind.Label, R = chip, Text = text, Px = px, X = x, Baseline = baseline,
                Colour = Paper, Slot = slot, On = on,
                Ink = new Rect(x, baseline - ink.y, ink.x, ink.y + ink.z)
            });
        }
    }
}
