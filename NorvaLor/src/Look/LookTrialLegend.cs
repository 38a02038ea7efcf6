using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using NorvaLor.Online;

namespace NorvaLor.Look
{
    /// <summary>One legend row: left key chip, state to its right. The controls and
    /// timing rows are chip-less (Key empty, no State).</summary>
    public struct LookTrialRow
    {
        /// <summary>The key's printed word, empty for an unkeyed pass.</summary>
        public string Key;
        public string Name;

        /// <summary>Right column text.</summary>
        public string State;

        /// <summary>The right column on a yellow chip (the pass is on).</summary>
        public bool On;

        /// <summary>
        /// Key and State must be set, because a default row has null strings and throws here. A set
        /// row prints like "[3] DEPTH OF FIELD ON (yellow)".
        /// </summary>
        public override string ToString() =>
            (Key.Length > 0 ? "[" + Key + "] " : "") + Name + (State.Length > 0 ? " " + State + (On ? " (yellow)" : "") : "");
    }

    /// <summary>
    /// The look-trial legend as the printed keys block.
    ///
    /// Layout and measurements are pure and run on any machine from the row text;
    /// glyphs are drawn by whichever device owns the screen.
    /// </summary>
    public static class LookTrialLegend
    {
        /// <summary>Row height, and the font's cap height as a fraction of a row.</summary>
        public const float RowHigh = 21f, CapOfRow = 0.47f;

        /// <summary>Inset of the text from the plate's edge, the gap between the
        /// columns, and the gap between rows.</summary>
        public const float Pad = 7f, ColumnGap = 8f, RowGap = 1f;

        /// <summary>Item slot: the block is one plate plus labels.</summary>
        public const int Slot = -3;

        public static readonly Color32 Ink = PanelBuild.Ink;
        public static readonly Color32 Paper = PanelBuild.Paper;
        /// <summary>
        /// The on-state chip colour, with its text drawn in Ink on top.
        /// </summary>
        public static readonly Color32 Tape = new Color32(255, 229, 0, 255);

        /// <summary>Rows in print order: a chipped row for each pass in the table
        /// (left the key, its printed word; right OFF or ON, ON on a yellow chip),
        /// then chip-less rows for the unkeyed passes, then the HDR row with its key,
        /// the controls row, and the frame timing row.</summary>
        public static List<LookTrialRow> Rows(IReadOnlyList<LookTrialKey> table, IEnumerable<string> unkeyed,
            ICollection<string> active, string hdrState, bool hdrOn, string frame)
        {
            var rows = new List<LookTrialRow>();
            foreach (LookTrialKey k in table)
            {
                if (k.Action != LookTrialAction.Pass) continue;
                // A null active set shows every pass OFF.
                bool on = active != null && active.Contains(k.Pass);
                rows.Add(new LookTrialRow { Key = k.Word, Name = LookTrialKeys.Name(k.Pass), State = on ? "ON" : "OFF", On = on });
            }
            if (unkeyed != null)
                foreach (string pass in unkeyed)
                {
                    bool on = active != null && active.Contains(pass);
                    rows.Add(new LookTrialRow { Key = "", Name = LookTrialKeys.Name(pass), State = on ? "ON" : "OFF", On = on });
                }
            rows.Add(new LookTrialRow { Key = LookTrialKeys.Word(LookTrialKeys.HdrKey), Name = "HDR OUTPUT", State = hdrState ?? "", On = hdrOn });
            // The controls row has no key and no state, so Build gives it the full plate width.
            rows.Add(new LookTrialRow { Key = "", Name = LookTrialKeys.Word(LookTrialKeys.AllOffKey) + " ALL OFF   " +
                LookTrialKeys.Word(LookTrialKeys.PaperDownKey) + " " + LookTrialKeys.Word(LookTrialKeys.PaperUpKey) +
                " PAPER WHITE   " + LookTrialKeys.Word(LookTrialKeys.LegendKey) + " HIDE", State = "" });
            rows.Add(new LookTrialRow { Key = "", Name = frame ?? "NO TIMING", State = "" });
            return rows;
        }

        /// <summary>The HDR row's state: not offered, off, or on with the paper white
        /// in nits.</summary>
        public static string HdrState(bool available, bool active, float paperWhite) =>
            !available ? "NOT ON THIS SCREEN" :
            !active ? "OFF" :
            "ON " + Mathf.RoundToInt(paperWhite).ToString(CultureInfo.InvariantCulture) + " NITS";

        /// <summary>The frame timing row: frame time and GPU time in milliseconds.
        /// Before any frame is measured, "NO TIMING".</summary>
        public static string Frame(double frameMs, double gpuMs) =>
            frameMs > 0 ? "FRAME " + frameMs.ToString("0.0", CultureInfo.InvariantCulture) + " MS" +
                          (gpuMs > 0 ? "  GPU " + gpuMs.ToString("0.0", CultureInfo.InvariantCulture) + " MS" : "  GPU NONE") : "NO TIMING";

        /// <summary>Where the legend's plate goes: vertically on a fixed band,
        /// horizontally from the left margin to the count (never under the count, nor
        /// under the versus panel when online).</summary>
        public static Rect Area(Vector2 screen, bool online)
        {
            // layout pixels scaled to the screen, so the same gap at 4K as at 360p
            float s = OnlineLayout.Scale(screen);
            float yLo = 294f * s, yHi = 492f * s;
            float x0 = 96f * s, x1 = OnlineLayout.Place(OnlineLayout.Slot.Count, screen).xMin;
            if (online) x1 = Mathf.Min(x1, OnlineLayout.Place(OnlineLayout.Slot.Versus, screen).xMin);
            x1 -= 24f * s;
            // The Max calls keep the rect at least one pixel wide when the count sits left of the
            // margin, so Build's shrink divisions stay finite and positive.
            return Rect.MinMaxRect(x0, yLo, Mathf.Max(x0 + 1, x1), Mathf.Max(yLo + 1, yHi));
        }

        /// <summary>Backing, key chips, text and state chips. Every body starts at one
        /// common column, a keyless row's name included, so the names read as one
        /// column under the chips.</summary>
        public static PanelList Build(IReadOnlyList<LookTrialRow> rows, Vector2 screen, IPanelMeasure m, bool online = false)
        {
            var list = new PanelList { State = "look trial" };
            // When there is nothing to draw or no way to measure, the result is an empty list,
            // still tagged with its state.
            if (rows == null || rows.Count == 0 || m == null || screen.x <= 0 || screen.y <= 0) return list;

            Rect area = Area(screen, online);
            float s = OnlineLayout.Scale(screen);
            float shrunk = 1f;
            // Block height in layout pixels: 10 rows are 10 × 21 + 9 × 1 = 219, and the block
            // shrinks if 219 × s exceeds the band.
            float blockH = rows.Count * RowHigh + (rows.Count - 1) * RowGap;
            if (blockH * s > area.height) shrunk = area.height / (blockH * s);
            // the widest row, scaled down to fit
            float w, keyW, nameW, stateW;
            int px;
            // Text is measured at an integer pixel size, so width does not fall in step with the
            // scale. Up to three passes close in, and the last scale stands even if it still
            // overflows.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                float fit = Measure(rows, s * shrunk, m, out px, out keyW, out nameW, out stateW);
                // Half a pixel of slack absorbs rounding in the measured width.
                if (fit <= area.width + 0.5f) break;
                shrunk *= area.width / fit;
            }
            list.Shrunk = shrunk;
            float f = s * shrunk;
            // Measured once more at the settled scale, so widths and px match what is drawn.
            w = Measure(rows, f, m, out px, out keyW, out nameW, out stateW);
            float rowH = RowHigh * f, gap = RowGap * f, pad = Pad * f, colGap = ColumnGap * f;
            float cap = m.Cap(px);
            float lineW = Mathf.Max(1f, 1.2f * f);
            float x0 = area.xMin, y = area.yMin;
            foreach (LookTrialRow row in rows)
            {
                Rect cell = new Rect(x0, y, w, rowH);
                // Every later item of this row carries this index in On, tying it to its plate,
                // while the plate itself has -1.
                int backing = list.Items.Count;
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = cell, Colour = Ink, Slot = Slot, On = -1 });
                // Centres the cap height in the row: a row of 21 with a cap of 10 puts the
                // baseline 15.5 below its top.
                float baseline = y + (rowH + cap) * 0.5f, x = x0 + pad;
                if (keyW > 0)
                {
                    // the chip is the common key width, the printed word centred in it
                    if (row.Key.Length > 0)
                    {
                        // The chip inset is 14% of the row, at least one pixel, so a row 21 high
                        // gets a chip about 15.1 high.
                        float inset = Mathf.Max(1f, rowH * 0.14f);
                        Rect chip = new Rect(x, y + inset, keyW, rowH - 2 * inset);
                        list.Items.Add(new PanelItem
                        {
                            Kind = PanelKind.Outline, R = chip, Colour = Paper, Line = lineW,
                            Slot = Slot, On = backing
                        });
                        Vector3 mk = m.Measure(row.Key, px);
                        Label(list, row.Key, px, chip.center.x - mk.x * 0.5f, baseline, mk, chip, Paper, backing);
                    }
                    // one common first column, a keyless row's name included
                    if (row.Key.Length > 0 || row.State.Length > 0) x += keyW + colGap;
                }
                Vector3 mt = m.Measure(row.Name, px);
                // Rows with neither key nor state clip to the plate's right pad, and the others
                // stop at the common name column.
                float nameLeft = (row.State.Length == 0 && row.Key.Length == 0) ? x0 + w - pad : x + nameW;
                Label(list, row.Name, px, x, baseline, mt, Rect.MinMaxRect(x, y, nameLeft, y + rowH), Paper, backing);
                if (row.State.Length > 0)
                {
                    // States start after the widest name, so they line up in one column.
                    float sx = x + nameW + colGap;
                    Vector3 ms = m.Measure(row.State, px);
                    if (row.On)
                    {
                        float inset = Mathf.Max(1f, rowH * 0.14f);
                        // The yellow chip reaches half a pad past the text on each side, which is
                        // the pad counted into stateW.
                        Rect chip = new Rect(sx - pad * 0.5f, y + inset, ms.x + pad, rowH - 2 * inset);
                        list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = chip, Colour = Tape, Slot = Slot, On = backing });
                        Label(list, row.State, px, sx, baseline, ms, chip, Ink, backing);
                    }
                    else Label(list, row.State, px, sx, baseline, ms,
                        Rect.MinMaxRect(sx, y, sx + stateW, y + rowH), Paper, backing);
                }
                y += rowH + gap;
            }
            return list;
        }

        /// <summary>
        /// m is the text's measure: x its width, y its height above the baseline, z its depth
        /// below. The Ink rect spans both.
        /// </summary>
        private static void Label(PanelList list, string text, int px, float x, float baseline, Vector3 m,
            Rect chip, Color32 colour, int on)
        {
            list.Items.Add(new PanelItem
            {
                Kind = PanelKind.Label, Text = text, Px = px, X = x, Baseline = baseline,
                Colour = colour, R = chip, Slot = Slot, On = on, Ink = new Rect(x, baseline - m.y, m.x, m.y + m.z)
            });
        }

        /// <summary>Panel width at a scale: the font size from the cap height, the
        /// widest key, the widest chipped and chip-less name, the widest state, with the
        /// pads either side.</summary>
        private static float Measure(IReadOnlyList<LookTrialRow> rows, float s, IPanelMeasure m, out int px,
            out float keyW, out float nameW, out float stateW)
        {
            // The font size is chosen for a cap height of 21 × 0.47 ≈ 9.9 layout pixels at scale
            // s.
            px = PanelBuild.PxFor(RowHigh * CapOfRow, s, m);
            float rowH = RowHigh * s, pad = Pad * s, colGap = ColumnGap * s;
            keyW = 0; nameW = 0; stateW = 0;
            float chipless = 0; bool any = false;
            foreach (LookTrialRow row in rows)
            {
                // any stays false when no row has a key, and then the key column takes no width.
                if (row.Key.Length > 0) { any = true; keyW = Mathf.Max(keyW, m.Measure(row.Key, px).x); }
                float nw = m.Measure(row.Name, px).x;
                if (row.State.Length == 0 && row.Key.Length == 0) chipless = Mathf.Max(chipless, nw);
                else nameW = Mathf.Max(nameW, nw);
                if (row.State.Length > 0) stateW = Mathf.Max(stateW, m.Measure(row.State, px).x + pad);
            }
            // A key chip is never narrower than 0.86 of a row, so a one-character word still gets
            // a near-square chip: 18.06 at a row of 21.
            if (any) keyW = Mathf.Max(keyW + pad, rowH * 0.86f);
            // The panel is as wide as the wider of the chipped layout and the longest chip-less
            // line, padded on both sides.
            return Mathf.Max(pad + (any ? keyW + colGap : 0) + nameW + (stateW > 0 ? colGap + stateW : 0) + pad,
                pad + chipless + pad);
        }
    }
}
