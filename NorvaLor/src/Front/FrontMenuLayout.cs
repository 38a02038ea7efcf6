using NorvaLor.Online;
using NorvaLor.Online.Match;
using UnityEngine;

namespace NorvaLor.Front
{
    /// <summary>Layout of the front menu: the ranked rows, the party line, the
    /// weekly board, the account corner, the news line and the prompts.</summary>
    public static class FrontMenuLayout
    {
        // The sheet: black ink on white paper, yellow tape. One yellow thing per
        // screen, always the one that means "this one".
        public static readonly Color32 Ink = NorvaLor.Online.PanelBuild.Ink;
        public static readonly Color32 Paper = NorvaLor.Online.PanelBuild.Paper;
        public static readonly Color32 Tape = new(255, 229, 0, 255);
        public static readonly Color32 Soft = new(255, 255, 255, 196);
        public static readonly Color32 Faint = new(255, 255, 255, 140);
        public static readonly Color32 Live = new(92, 242, 138, 255);

        // The unit: px at height 900, scaled to this screen.
        public const float Side = 96f;
        public const float Top = 54f;
        public const float ColumnTop = 258f;
        public const float BigHigh = 80f, BigCap = 34f;   // the MULTIPLAYER row
        public const float High = 46f, Cap = 17f;         // a ranked row
        public const float Gap = 8f, GroupGap = 22f;
        public const float LabelCap = 10.5f, HintCap = 11.5f;

        // One unit for everything: px at height 900, scaled to this screen.
        public static float Unit(Vector2 size) => size.y / 900f;

        /// <summary>
        /// Scales only the alpha and clamps the factor to 0..1. For example, a=196 with a factor of
        /// .5 gives 98.
        /// </summary>
        static Color32 A(Color32 c, float a) =>
            new(c.r, c.g, c.b, (byte)Mathf.RoundToInt(c.a * Mathf.Clamp01(a)));

        /// <summary>The screen: the fading ground, PLAY over the ranked rows, the
        /// focused row's line beside it, the party under MULTIPLAYER, the board,
        /// the account corner, the news line and the prompts along the bottom.</summary>
        public static PanelList Build(Vector2 size, FrontMenu.Item[][] rows, int frow,
            int fcol, string line, string note, ControlFamily f, FrontData d,
            float alpha, NorvaLor.Online.IPanelMeasure m, float since = 0f)
        {
            var list = new PanelList { State = "frontMenu" };
            // At a height of 1080 the unit is 1.2, so Side becomes 115 px there.
            float u = Unit(size);
            float left = Mathf.Round(Side * u);
            float ty = ColumnTop * u;

            string cK = FlowKeys.Word(FlowKey.Confirm, f);

            // The confirm key is measured once here. Every lone row reserves its width, even when
            // unfocused, so the column width does not change as focus moves.
            int kpx = PanelBuild.PxFor(FrontMenuLayout.Cap, u, m);
            ButtonIcon[] cG = ButtonIcons.Parse(cK, f);
            float cIh = Mathf.Round(PanelIcons.High(m.Cap(kpx)) * 1.1f);
            float cIw = PanelIcons.Width(cG, cIh, kpx, m);
            float keyGap = Mathf.Round(12f * u);
            // The widest row sets the width of the whole column.
            float bigG = 0f;
            float labelStep = Mathf.Round(8f * u);
            foreach (var row in rows)
            {
                // Every row must hold at least one item, because row[0] is read unguarded.
                bool big = row[0] == FrontMenu.Item.Multiplayer;
                int bpx = PanelBuild.PxFor(big ? FrontMenuLayout.BigCap : FrontMenuLayout.Cap, u, m);
                float coll = Mathf.Round((big ? 26f : 18f) * u);
                float maxT = 0f;
                foreach (var it in row) maxT = Mathf.Max(maxT, m.Measure(FrontMenu.Word(it), bpx).x);
                // A lone row needs its pads, the key, the gap and the words. A shared row needs
                // its widest word padded in every cell, plus one labelStep between each pair of
                // cells.
                bigG = Mathf.Max(bigG, row.Length == 1
                    ? coll + cIw + keyGap + maxT + coll
                    : (coll + maxT + coll) * row.Length + labelStep * (row.Length - 1));
            }
            bigG = Mathf.Round(bigG);
            // The ground starts 148u down and runs 330u past the column's right edge, fading from
            // the left.
            Ground(list, new Rect(0f, 148f * u, left + bigG + 330f * u, size.y - 148f * u), fromLeft: true, most: .62f, fadeTop: 150f * u);
            // The corner ground behind the account and the online count.
            Ground(list, new Rect(size.x - 520f * u, 0f, 520f * u, 175f * u), fromLeft: false, most: .75f, fadeTop: 0f);

            Section(list, "PLAY", left, ty, u, m);
            ty += 16f * u;
            Rect actionRow = Rect.zero;
            float xmax = 0f;          // the widest row's right edge, which the line sits after
            for (int r = 0; r < rows.Length; r++)
            {
                var row = rows[r];
                bool big = row[0] == FrontMenu.Item.Multiplayer;
                if (row[0] == FrontMenu.Item.Rider)
                {
                    ty += FrontMenuLayout.GroupGap * u;
                    Section(list, "RIDER", left, ty, u, m);
                    ty += 16f * u;
                }
                if (row[0] == FrontMenu.Item.Settings) ty += FrontMenuLayout.GroupGap * u;
                float row_h = Mathf.Round((big ? FrontMenuLayout.BigHigh : FrontMenuLayout.High) * u);
                int n = row.Length;
                // Cells are floored, and the last cell takes the remainder, so every row ends
                // exactly at left + bigG. For example, bigG 401, step 8 and n 3 give cells of 128,
                // 128 and 129.
                float cell = Mathf.Floor((bigG - labelStep * (n - 1)) / n);
                float x = left;
                for (int i = 0; i < n; i++)
                {
                    // fcol is clamped, so a column index carried from a wider row lands on the
                    // last cell of a shorter one.
                    bool on = r == frow && i == Mathf.Min(fcol, n - 1);
                    // Round each edge so the column never jumps half a pixel.
                    float w = i == n - 1 ? left + bigG - x : cell;
                    Rect cellR = new(Mathf.Round(x), Mathf.Round(ty), Mathf.Round(w), row_h);
                    Button(list, cellR, FrontMenu.Word(row[i]), on ? cG : null, cIw, cIh,
                        keyGap, kpx, big ? FrontMenuLayout.BigCap : FrontMenuLayout.Cap,
                        alone: n == 1, focus: on, u, m);
                    if (on) actionRow = cellR;
                    x += w + labelStep;
                }
                // Every row spans the same width, so the focused row's edge is always left + bigG.
                // If frow matches no row, actionRow stays empty and the line below is not drawn.
                if (r == frow) xmax = left + bigG;
                ty += row_h + labelStep;
                if (big)
                {
                    Party(list, d, new Vector2(left, ty + 14f * u), u, m);
                    // The space for the party line is kept even when the party is empty and Party
                    // draws nothing.
                    ty += FrontMenuLayout.BigCap * u;
                }
            }

            if (actionRow.width > 0 && !string.IsNullOrEmpty(line))
                Text(list, line, FrontMenuLayout.HintCap, xmax + 20f * u, actionRow.center.y, FrontMenuLayout.Soft, false, u, m);
            if (!string.IsNullOrEmpty(note)) { Text(list, note, FrontMenuLayout.HintCap, left, ty + 14f * u, FrontMenuLayout.Tape, false, u, m); ty += 30f * u; }
            Board(list, d, left, ty + 24f * u, bigG, u, m);
            CornerOnly(list, d, size, u, m);
            FrontNews.Lay(list, FrontNews.Message, size, since, u, m);
            Prompts(list, new[] { f == ControlFamily.Keyboard ? "ARROWS" : FlowKeys.Word(FlowKey.Up, f), cK },
                          new[] { "MOVE", "CHOOSE" }, f, size, u, m);
            // Fading is applied last, so it reaches every item added above, including the news and
            // the prompts.
            for (int i = 0; i < list.Items.Count; i++)
            {
                var it = list.Items[i];
                it.Colour = A(it.Colour, alpha);
                list.Items[i] = it;
            }
            return list;
        }

        /// <summary>The bottom bar of prompts, right-aligned between the side margins.</summary>
        public static void Prompts(PanelList list, string[] keys, string[] words, ControlFamily f, Vector2 size, float u, NorvaLor.Online.IPanelMeasure m)
        {
            Rect bar = Rect.MinMaxRect(Side * u, 0f, size.x - Side * u, size.y - Top * u);
            PanelBuild.PromptRow(list, keys, words, f, bar, u, 32f, HintCap, 8f, m);
        }

        // A fading ground: 28 stacked ink blocks, each with the alpha that lets the
        // full stack reach `most`, growing out from one edge.
        public static void Ground(PanelList list, Rect r, bool fromLeft,
            float most, float fadeTop)
        {
            // Twenty-eight layers of alpha s cover 1-(1-s)^28, so s is solved for `most`. For
            // example, most .62 gives s of about 9/255. The result is clamped to at least 1 so a
            // small `most` still draws.
            byte stop = (byte)Mathf.Clamp(Mathf.RoundToInt((1f - Mathf.Pow(1f - most, 1f / 28f)) * 255f), 1, 255);
            for (int i = 0; i < 28; i++)
            {
                // The sizes run from sqrt(1/28), about .19, up to 1. Only the anchored edge lies
                // under all 28 layers, so the dark falls off away from it. The corner ground
                // shrinks both ways and is darkest at its top-right.
                float a = Mathf.Sqrt((i + 1f) / 28f);
                // The smaller blocks start lower, so the top edge of the left ground also fades,
                // by up to about .81 of fadeTop.
                float crop = fadeTop * (1f - a);
                var sr = fromLeft
                    ? new Rect(r.x, r.y + crop, r.width * a, r.height - crop)
                    : new Rect(r.xMax - r.width * a, r.y, r.width * a, r.height * a);
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = sr,
                    Colour = new Color32(FrontMenuLayout.Ink.r, FrontMenuLayout.Ink.g, FrontMenuLayout.Ink.b, stop), On = -1 });
            }
        }

        // A section marker: just its letters, dim, standing over nothing.
        static void Section(PanelList list, string words, float x, float cy, float u, NorvaLor.Online.IPanelMeasure m)
        {
            Text(list, words, FrontMenuLayout.LabelCap, x, cy, FrontMenuLayout.Faint, false, u, m);
        }

        // One cell on the menu. The focused one gets an outline and paper-coloured
        // words, and the confirm key beside its words when they fit.
        static void Button(PanelList list, Rect r, string words, ButtonIcon[] key, float keyW,
            float ih, float kgap, int kpx, float cap, bool alone, bool focus,
            float u, NorvaLor.Online.IPanelMeasure m)
        {
            int px = PanelBuild.PxFor(cap, u, m);
            // The cell block's index is passed as On to the outline, the key and the label, which
            // ties them to this hit target.
            int at = list.Items.Count;
            // The cell is the hit target.
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r,
                Colour = new Color32(FrontMenuLayout.Ink.r, FrontMenuLayout.Ink.g, FrontMenuLayout.Ink.b, (byte)(focus ? 242 : 224)), On = -1 });
            float line = Mathf.Max(1f, Mathf.Round((focus ? 2f : 1f) * u));
            if (focus)
                list.Items.Add(new PanelItem { Kind = PanelKind.Outline, R = r,
                    Colour = FrontMenuLayout.Paper, Line = line, On = at });
            float tw = m.Measure(words, px).x;
            float pad = Mathf.Round((r.height > 60f * u ? 26f : 18f) * u);
            // In a shared cell the key is dropped unless it fits with 20u to spare. A lone row
            // always has room for it.
            if (!alone && key != null && keyW + kgap + tw + 20f * u > r.width)
                key = null;
            // A lone row's words sit at the pad. Shared cells centre the key and the words
            // together.
            float x = alone ? r.x + pad : r.center.x - ((key != null ? keyW + kgap : 0f) + tw) * .5f;
            if (key != null) x = PanelIcons.Lay(list, key, x, r.center.y, ih, kpx, Mathf.Max(1f, Mathf.Round(1.2f * u)), m, 0, at) + kgap;
            else if (alone) x += keyW + kgap;
            Label(list, words, px, r, x, r.center.y, focus ? FrontMenuLayout.Paper : new Color32(255, 255, 255, 230), at, m);
        }

        // Who is in the party: one round lettered head per seat, then the names
        // and the count of seats taken.
        static void Party(PanelList list, FrontData d, Vector2 at, float u, NorvaLor.Online.IPanelMeasure m)
        {
            if (d.Party.Length == 0) return;
            int ppx = PanelBuild.PxFor(FrontMenuLayout.HintCap, u, m);
            float ph = Mathf.Round(24f * u);
            float px = Mathf.Round(at.x);
            // At most 8 heads are drawn, but the names and the count below use the whole party.
            for (int i = 0; i < d.Party.Length && i < 8; i++)
            {
                // A null seat reads as empty and gets a "?" head.
                string seat = d.Party[i] ?? "";
                ButtonIcon icon = new ButtonIcon { Shape = IconShape.Face, Sign = FaceSign.Letter,
                    Legend = seat.Length > 0 ? seat.Substring(0, 1) : "?" };
                px = PanelIcons.Lay(list, new[] { icon }, px, at.y, ph, ppx,
                    Mathf.Max(1f, Mathf.Round(1.4f * u)), m, 0, -1) + Mathf.Round(3f * u);
            }
            px += Mathf.Round(10f * u);
            // One seat reads "YOUR PARTY: name — 1 OF 8". More seats list every name,
            // comma-separated.
            string line = (d.Party.Length == 1 ? "YOUR PARTY: " + d.Party[0] : string.Join(", ", d.Party))
                + " — " + d.Party.Length + " OF 8";
            Text(list, line, FrontMenuLayout.HintCap, px, at.y, FrontMenuLayout.Soft, false, u, m);
        }

        // The top-right corner: the account with its kind and a lettered head,
        // and the live count of riders online with its dot.
        public static void CornerOnly(PanelList list, FrontData d, Vector2 size, float u, NorvaLor.Online.IPanelMeasure m)
        {
            float right = size.x - Side * u; float cy = Top * u + 12f * u;
            if (!string.IsNullOrEmpty(d.Account))
            {
                int npx = PanelBuild.PxFor(HintCap, u, m);
                float ph = Mathf.Round(24f * u);
                float ow = m.Measure(d.Account, npx).x;
                float kind = m.Measure(d.AccountKind, PanelBuild.PxFor(9.5f, u, m)).x;
                // The corner runs right to left: the account flush right, its kind 10u before it,
                // then the head 10u further.
                float left = right - ow;
                Text(list, d.Account, HintCap, left, cy, FrontMenuLayout.Paper, false, u, m);
                Text(list, d.AccountKind, 9.5f, left - 10f * u - kind, cy, FrontMenuLayout.Soft, false, u, m);
                // Substring is safe here because the branch requires a non-empty Account.
                ButtonIcon icon = new ButtonIcon { Shape = IconShape.Face, Sign = FaceSign.Letter, Legend = d.Account.Substring(0, 1) };
                PanelIcons.Lay(list, new[] { icon }, left - 10f * u - kind - 10f * u - ph, cy, ph, npx,
                    Mathf.Max(1f, Mathf.Round(1.4f * u)), m, 0, -1);
                cy += 32f * u;
            }
            else
            {
                Text(list, "NOT SIGNED IN", FrontMenuLayout.LabelCap, right, cy, FrontMenuLayout.Faint, true, u, m);
                cy += 32f * u;
            }
            // A negative count hides the online line entirely.
            if (d.Online >= 0)
            {
                // 12345 reads "12,345 RIDERS ONLINE", and 1 takes the singular.
                string words = d.Online.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + (d.Online == 1 ? " RIDER ONLINE" : " RIDERS ONLINE");
                int wpx = PanelBuild.PxFor(HintCap, u, m);
                float w = m.Measure(words, wpx).x;
                float dot = Mathf.Round(7f * u);
                Text(list, words, HintCap, right, cy, d.Offline ? FrontMenuLayout.Faint : FrontMenuLayout.Paper, true, u, m);
                list.Items.Add(new PanelItem { Kind = PanelKind.Block,
                    R = new Rect(Mathf.Round(right - w - 10f * u - dot), Mathf.Round(cy - dot * .5f), dot, dot),
                    Colour = d.Offline ? FrontMenuLayout.Faint : FrontMenuLayout.Live, On = -1 });
            }

        }

        // The board: the course's heading and when it ends over one rule, the
        // ranks down the sheet, the player's own row under them when it has a
        // rank, or a sign-in hint for a guest. Only when there are rows.
        static void Board(PanelList list, FrontData d, float x, float y, float W, float u, NorvaLor.Online.IPanelMeasure m)
        {
            // With no ranked rows the whole board is skipped, including the guest hint.
            if (d.Top.Length == 0) return;
            Text(list, d.Course + " — TOP THIS WEEK", FrontMenuLayout.LabelCap, x, y, FrontMenuLayout.Faint, false, u, m);
            if (!string.IsNullOrEmpty(d.Ends)) Text(list, d.Ends, FrontMenuLayout.LabelCap, x + W, y, FrontMenuLayout.Faint, true, u, m);
            y += 12f * u;
            list.Items.Add(new PanelItem { Kind = PanelKind.Block,
                R = new Rect(x, Mathf.Round(y), W, Mathf.Max(1f, Mathf.Round(1f * u))),
                Colour = new Color32(255, 255, 255, 102), On = -1 });
            y += 18f * u;
            // Columns: the rank in a column sized to the widest rank shown (the
            // player's own, which can outrun the list), the name, the score with
            // thousands apart.
            int bpx = PanelBuild.PxFor(12f, u, m);
            // The rank column is at least "00" wide. A long own rank such as 1234 widens it, so
            // every rank right-aligns at x + rw.
            float rw = m.Measure("00", bpx).x;
            if (d.Me.Rank > 0) rw = Mathf.Max(rw, m.Measure(d.Me.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture), bpx).x);
            float nx = x + rw + 16f * u;
            float sx = x + W;           // the scores' right edge: numbers right-align
            void Row(FrontData.Row r, Color32 ink)
            {
                Text(list, r.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture), 12f, x + rw, y, ink, true, u, m);
                Text(list, r.Name, 12f, nx, y, ink, false, u, m);
                Text(list, r.Score.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), 12f, sx, y, ink, true, u, m);
                y += 23f * u;
            }
            var top = d.Offline ? FrontMenuLayout.Faint : FrontMenuLayout.Paper;
            foreach (var r in d.Top) Row(r, top);
            // A rank of zero or less counts as unranked. Only a guest then gets the hint; anyone
            // else gets nothing.
            if (d.Me.Rank > 0) { y += 3f * u; Row(d.Me, d.Offline ? FrontMenuLayout.Faint : FrontMenuLayout.Tape); }
            else if (d.Guest) { y += 3f * u; Text(list, "SIGN IN TO GET ON THE BOARD", HintCap, x, y, FrontMenuLayout.Tape, false, u, m); }
        }

        // Words with a dark shadow under them, offset by about a pixel and a half.
        public static float Text(PanelList list, string words, float cap, float x, float cy, Color32 c, bool rightAligned, float u, NorvaLor.Online.IPanelMeasure m)
        {
            int px = PanelBuild.PxFor(cap, u, m);
            float w = m.Measure(words, px).x;
            if (rightAligned) x -= w;
            // The shadow is offset by at least 1 px and added first, so it draws under the words.
            float g = Mathf.Max(1f, Mathf.Round(1.5f * u));
            Label(list, words, px, new Rect(x - 2f + g, cy - px + g, w + 4f, px * 2f), x + g, cy + g,
                new Color32(FrontMenuLayout.Ink.r, FrontMenuLayout.Ink.g, FrontMenuLayout.Ink.b, (byte)(c.a * .7f)), -1, m);
            return Label(list, words, px, new Rect(x - 2f, cy - px, w + 4f, px * 2f), x, cy, c, -1, m);
        }

        public static float Label(PanelList list, string text, int px, Rect box, float x, float cy,
            Color32 c, int on, NorvaLor.Online.IPanelMeasure m)
        {
            Vector3 ext = m.Measure(text, px);
            // The baseline drops half a cap height below cy, which makes cy the vertical centre of
            // the capitals.
            float baseline = Mathf.Round(cy + m.Cap(px) * .5f);
            x = Mathf.Round(x);
            list.Items.Add(new PanelItem { Kind = PanelKind.Label, R = box, Text = text, Px = px,
                X = x, Baseline = baseline, Colour = c, On = on,
                Ink = new Rect(x, baseline - ext.y, ext.x, ext.y + ext.z) });
            return x + ext.x;
        }
    }
}
