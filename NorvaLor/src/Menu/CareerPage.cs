using NorvaLor.Career;
using NorvaLor.Online;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The career's two pages as panel layouts (CareerScreen paints them): the CAREER page — the
    /// head, the spots with their three marks, the offers, the focused spot's card, the tasks and
    /// the prompts — and a run's results bill with the hold's two lines. Blocks of ink with paper
    /// words, in the panel's design units (OnlineLayout.Scale), like HomeEntriesLayout.
    /// </summary>
    public static class CareerPage
    {
        public static readonly Color32 Ink = PanelBuild.Ink;
        public static readonly Color32 Paper = PanelBuild.Paper;
        public static readonly Color32 Tape = new Color32(255, 229, 0, 255);

        public const float Left = 96f, Top = 102f, Column = 430f, CardColumn = 380f, Gap = 16f, Pad = 14f;
        /// <summary>The artboard height at HUD 100 %: the bill follows the player's HUD size.</summary>
        public const float HudHeight = 1080f;

        /// <summary>Where the results' prompts paint, in HUD artboard units: the hold's two lines go
        /// below them. Top above bottom means no prompt box was measured.</summary>
        public struct ResultsHold
        {
            public int Score;
            public float PromptsTop, PromptsBottom;

            public static ResultsHold For(int score) =>
                new ResultsHold { Score = score, PromptsTop = float.MaxValue, PromptsBottom = float.MinValue };
        }

        /// <summary>The CAREER page: focus runs over the spots, then the offers.</summary>
        public static PanelList Build(Vector2 size, CareerValues v, int focus, int offers, string[] tokens,
            string[] labels, ControlFamily f, IPanelMeasure m)
        {
            var list = new PanelList { State = "career" };
            if (m == null || v == null) return list;
            float s = OnlineLayout.Scale(size);
            int tpx = PanelBuild.PxFor(PanelBuild.TitleCap, s, m), px = PanelBuild.PxFor(PanelBuild.LabelCap, s, m);
            int spx = PanelBuild.PxFor(PanelBuild.SmallCap, s, m);
            float x = Left * s, w = Column * s, y = Top * s;
            y = Row(list, new Rect(x, y, w, PanelBuild.TitleHigh * s), v.T("careerLevel") + "  " + v.T("careerStep"),
                v.T("spotsCount"), tpx, m, s, false) + Gap * s;
            int spots = 0;
            while (v.T("spotRow" + spots + "Name").Length > 0) spots++;
            for (int i = 0; i < spots; i++)
                y = Row(list, new Rect(x, y, w, PanelBuild.LabelHigh * s), v.T("spotRow" + i + "Name"),
                    Marks((int)v.N("spotRow" + i + "Marks")), px, m, s, focus == i) + PanelBuild.ChipGap * s;
            if (offers > 0)
            {
                y = Row(list, new Rect(x, y + Gap * s, w, PanelBuild.SmallHigh * s), v.T("offerLine"), "", spx, m, s, false);
                for (int i = 0; i < offers; i++)
                    y = Row(list, new Rect(x, y + PanelBuild.ChipGap * s, w, PanelBuild.LabelHigh * s), v.T("offer" + i + "Name"),
                        v.T("offer" + i + "Line"), px, m, s, focus == spots + i);
            }
            // The card of the focused spot, then the open tasks, in the column beside.
            float cx = x + w + Gap * 2f * s, cw = CardColumn * s, cy = Top * s;
            cy = Row(list, new Rect(cx, cy, cw, PanelBuild.TitleHigh * s), v.T("spotCardName"), "", tpx, m, s, false) + PanelBuild.ChipGap * s;
            for (int g = 1; g <= 3; g++)
                cy = Row(list, new Rect(cx, cy, cw, PanelBuild.LabelHigh * s), v.T("spotCard" + g),
                    v.F("spotCard" + g + "Met") ? "MET" : "", px, m, s, false) + PanelBuild.ChipGap * s;
            cy += Gap * s;
            for (int i = 0; i < CareerView.TaskRows; i++)
                if (v.F("task" + i + "On"))
                    cy = Row(list, new Rect(cx, cy, cw, PanelBuild.SmallHigh * s), v.T("task" + i + "Words"),
                        v.T("task" + i + "Count"), spx, m, s, false) + PanelBuild.ChipGap * s;
            PanelBuild.PromptRow(list, tokens ?? new string[0], labels ?? new string[0], f,
                new Rect(x, 0f, size.x - x - Left * s, size.y - 54f * s), s, PanelBuild.KeyHigh, PanelBuild.LabelCap,
                PanelBuild.ChipGap, m);
            return list;
        }

        /// <summary>The results bill at the player's HUD size: the run's XP lines, the total, the
        /// level bar's words, the season and what dropped; then the hold's two lines — the score
        /// and the XP — below the bill and below the prompts wherever those paint.</summary>
        public static PanelList ResultsList(Vector2 size, CareerValues v, float hudSize, IPanelMeasure m, ResultsHold hold)
        {
            var list = new PanelList { State = "career-results" };
            if (m == null || v == null) return list;
            float s = size.y / (HudHeight / Mathf.Clamp(hudSize / 100f, 0.5f, 2f));
            int px = PanelBuild.PxFor(PanelBuild.LabelCap, s, m), tpx = PanelBuild.PxFor(PanelBuild.TitleCap, s, m);
            float x = Left * s, w = Column * s, y = Top * s, high = PanelBuild.LabelHigh * s;
            for (int i = 0; i < CareerView.ResultLines; i++)
                if (v.T("xpLine" + i).Length > 0)
                    y = Row(list, new Rect(x, y, w, high), v.T("xpLine" + i), v.T("xpValue" + i), px, m, s, false) + PanelBuild.ChipGap * s;
            y = Row(list, new Rect(x, y, w, high), v.T("levelFrom") + (v.F("levelUp") ? " → " + v.T("levelTo") : ""),
                v.T("xpTotal"), px, m, s, v.F("levelUp")) + PanelBuild.ChipGap * s;
            foreach (string line in new[] { v.T("seasonLine"), v.T("dropLine") })
                if (line.Length > 0) y = Row(list, new Rect(x, y, w, high), line, "", px, m, s, false) + PanelBuild.ChipGap * s;
            if (hold.PromptsTop < hold.PromptsBottom) y = Mathf.Max(y, hold.PromptsBottom * s);
            y += Gap * s;
            y = Row(list, new Rect(x, y, w, PanelBuild.TitleHigh * s), "SCORE", hold.Score.ToString("N0",
                System.Globalization.CultureInfo.InvariantCulture), tpx, m, s, false) + PanelBuild.ChipGap * s;
            Row(list, new Rect(x, y, w, PanelBuild.TitleHigh * s), "XP", v.T("xpTotal"), tpx, m, s, false);
            return list;
        }

        /// <summary>Three marks, one per gap, filled where its bit is set.</summary>
        static string Marks(int bits)
        {
            var c = new char[3];
            for (int g = 0; g < 3; g++) c[g] = (bits & (1 << g)) != 0 ? '■' : '□';
            return new string(c);
        }

        /// <summary>One ink block with its words on the left and its value on the right; focus
        /// draws it in tape. Returns the block's lower edge.</summary>
        static float Row(PanelList list, Rect r, string words, string value, int px, IPanelMeasure m, float s, bool focus)
        {
            list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = focus ? Tape : Ink });
            Color32 ink = focus ? Ink : Paper;
            Label(list, r, words ?? "", px, m, r.x + Pad * s, ink);
            if (!string.IsNullOrEmpty(value)) Label(list, r, value, px, m, r.xMax - Pad * s - m.Measure(value, px).x, ink);
            return r.yMax;
        }

        static void Label(PanelList list, Rect box, string text, int px, IPanelMeasure m, float x, Color32 colour)
        {
            if (text.Length == 0) return;
            var b = m.Measure(text, px);
            float baseline = box.center.y + m.Cap(px) * 0.5f;
            list.Items.Add(new PanelItem
            {
                Kind = PanelKind.Label, R = box, Colour = colour, Text = text, Px = px, X = x, Baseline = baseline,
                Ink = new Rect(x, baseline - b.y, b.x, b.y + b.z)
            });
        }
    }
}
