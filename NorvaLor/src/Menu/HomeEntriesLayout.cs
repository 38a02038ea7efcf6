/*
 * Lays out the home menu's entry buttons as dark blocks, two to a row and right-aligned, then
 * turns them into a PanelList of blocks, labels and a focus marker. Blocks works out the
 * rectangles and the shared text size. BuildOpaque adds one block and one label per word, plus an
 * outline, a yellow bar and an arrow for the focused entry, and an optional note block under the
 * lowest row. Build fades that list by alpha. Fits checks a finished list against the screen and
 * reports the first thing that breaks.
 */
using System.Collections.Generic;
using NorvaLor.Online;
using UnityEngine;

// Board buttons, two to a row, spaced so their words never overlap.

namespace NorvaLor.Menu
{
    public static class HomeEntriesLayout
    {
        public static readonly Color32 Ink = new Color32(11, 11, 12, 255);
        public static readonly Color32 Paper = new Color32(255, 255, 255, 255);
        public static readonly Color32 Tape = new Color32(255, 229, 0, 255);

        public const float High = 42f, Cap = 16.5f, Pad = 14f, Gap = 10f;
        public const float TopUnits = 102f;
        public const float ArrowReach = 64f;
        public const float NoteCap = 11.5f, NoteHigh = 30f;

        /// <summary>
        /// Rows sit 52 units apart and are 42 high, which leaves 10 units between rows. Each row is
        /// filled from its last word leftward, from size.x - 96s, so the second word sits
        /// rightmost. For example, at s = 1, size.x = 800 and words 72 and 52 wide, word 1 is 80
        /// wide at x = 624 and word 0 is 100 wide at x = 514, with 10 units between them.
        /// </summary>
        public static Rect[] Blocks(Vector2 size, string[] words, IPanelMeasure m, out int px)
        {
            float s = OnlineLayout.Scale(size);
            px = PanelBuild.PxFor(Cap, s, m);
            var boxes = new Rect[words.Length];
            float h = High * s;
            float limit = size.x - 96f * s;
            const int perRow = 2;
            for (int row = 0; row * perRow < words.Length; row++)
            {
                float y = (TopUnits + row * 52f) * s;
                float x = limit;
                int start = row * perRow;
                int end = Mathf.Min(words.Length, start + perRow);
                for (int i = end - 1; i >= start; i--)
                {
                    float w = m.Measure(words[i], px).x + 28f * s;
                    x -= w;
                    boxes[i] = new Rect(x, y, w, h);
                    x -= Gap * s;
                }
            }
            return boxes;
        }

        public static PanelList Build(Vector2 size, string[] words, int focus, string note, IPanelMeasure m, float alpha = 1f)
        {
            var list = BuildOpaque(size, words, focus, note, m);
            // When alpha is below 1, every item's alpha is multiplied by alpha clamped to 0 to 1,
            // so 0.4 turns 255 into 102. Each changed item is written back into the list.
            if (alpha >= 1f) return list;
            for (int i = 0; i < list.Items.Count; i++)
            {
                var it = list.Items[i];
                it.Colour.a = (byte)Mathf.RoundToInt(it.Colour.a * Mathf.Clamp01(alpha));
                list.Items[i] = it;
            }
            return list;
        }

        static PanelList BuildOpaque(Vector2 size, string[] words, int focus, string note, IPanelMeasure m)
        {
            var list = new PanelList { State = "home-entries" };
            // A missing measurer or an empty word list gives a list that carries only its state
            // name.
            if (m == null || words == null || words.Length == 0) return list;

            float s = OnlineLayout.Scale(size);
            var boxes = Blocks(size, words, m, out int px);
            for (int i = 0; i < boxes.Length; i++)
            {
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = boxes[i], Colour = Ink });

                // A focus value outside the word range draws no marker.
                if (i == focus)
                {
                    list.Items.Add(new PanelItem {
                        Kind = PanelKind.Outline, R = boxes[i], Colour = Paper,
                        Line = Mathf.Max(1f, Mathf.Round(2f * s))
                    });
                    float cy = boxes[i].center.y;
                    float asz = 26f * s;
                    // The bar starts 64s left of the block and is 41s wide, so it ends at x - 23s.
                    // The arrow spans x - 36s to x - 10s, so the bar runs to the arrow's centre.
                    list.Items.Add(new PanelItem {
                        Kind = PanelKind.Block, Colour = Tape,
                        R = new Rect(boxes[i].x - ArrowReach * s, cy - 4f * s, 54f * s - asz * 0.5f, 8f * s)
                    });
                    list.Items.Add(new PanelItem {
                        Kind = PanelKind.Arrow, Colour = Tape, Turn = 90f,
                        R = new Rect(boxes[i].x - Gap * s - asz, cy - asz * 0.5f, asz, asz)
                    });
                }
                Label(list, boxes[i], words[i], px, m, Pad * s);
            }

            // The note goes 10 units below the lowest block and is right-aligned to the same edge
            // as the rows.
            if (!string.IsNullOrEmpty(note))
            {
                float y = 0f;
                foreach (var b in boxes) y = Mathf.Max(y, b.yMax);
                int npx = PanelBuild.PxFor(NoteCap, s, m);
                float w = m.Measure(note, npx).x + 28f * s;
                var r = new Rect(size.x - 96f * s - w, y + Gap * s, w, NoteHigh * s);
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = Ink });
                Label(list, r, note, npx, m, Pad * s);
            }
            return list;
        }

        static void Label(PanelList list, Rect box, string text, int px,
            IPanelMeasure m, float pad)
        {
            var b = m.Measure(text, px);
            float cap = m.Cap(px);
            // The baseline is set half the cap height below the box centre, so capitals sit
            // centred vertically. The ink rect spans from b.y above the baseline to b.z below it.
            float build = box.center.y + cap * 0.5f;
            list.Items.Add(new PanelItem {
                Kind = PanelKind.Label, R = box, Colour = Paper, Text = text, Px = px,
                X = box.x + pad, Baseline = build,
                Ink = new Rect(box.x + pad, build - b.y, b.x, b.y + b.z)
            });
        }

        /// <summary>
        /// The check stops at the first failure, with half a unit of tolerance on every edge.
        /// Labels are tested by their ink rather than their box.
        /// </summary>
        public static bool Fits(PanelList list, Vector2 size, out string why)
        {
            why = "";
            var frame = new Rect(Vector2.zero, size);
            var inks = new List<Rect>();
            foreach (var it in list.Items)
            {
                var ink = it.Kind == PanelKind.Label ? it.Ink : it.R;
                if (ink.xMin < frame.xMin - 0.5f || ink.yMin < frame.yMin - 0.5f ||
                    ink.xMax > frame.xMax + 0.5f || ink.yMax > frame.yMax + 0.5f)
                { why = "off the screen: " + (it.Text ?? it.Kind.ToString()); return false; }
                if (it.Kind == PanelKind.Label &&
                    (ink.xMin < it.R.xMin - 0.5f || ink.xMax > it.R.xMax + 0.5f ||
                     ink.yMin < it.R.yMin - 0.5f || ink.yMax > it.R.yMax + 0.5f))
                { why = "words out of their block: " + it.Text; return false; }
                // Only blocks whose colour exactly equals Ink are compared for overlap, alpha
                // included, so the tape bar is left out. Blocks in a faded list no longer match
                // Ink, so none of them are collected.
                if (it.Kind == PanelKind.Block && it.Colour.Equals(Ink))
                    inks.Add(it.R);
            }
            for (int a = 0; a < inks.Count; a++)
                for (int b = a + 1; b < inks.Count; b++)
                    if (inks[a].Overlaps(inks[b])) { why = "blocks overlap"; return false; }
            return true;
        }
    }
}
