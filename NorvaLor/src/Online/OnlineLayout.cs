/*
 * Lays out the online-mode panels in a virtual space 900 units high whose width follows the
 * screen's aspect ratio, then scales unit rectangles to pixels by screen height over 900. Place
 * maps a Slot to its unit rectangle through PlaceUnits and converts it with ToPixels; Reserved
 * returns, for each screen, the blocks that other UI occupies, also in pixels. FitScale uses a
 * rough per-character width estimate to shrink text so it fits a placed slot. Check tests every
 * slot in All against the screen edges, its own screen's reserved blocks and two neighbour pairs,
 * and returns a report that is empty when it finds nothing.
 */
using System;
using System.Text;
using UnityEngine;

namespace NorvaLor.Online
{
    public static class OnlineLayout
    {
        /// <summary>
        /// Every unit rectangle is multiplied by screen height divided by this, so one unit is one
        /// pixel on a screen 900 pixels high.
        /// </summary>
        public const float UnitsHigh = 900f;

        /// <summary>
        /// Inset from the left and right edges in units; right-anchored slots and blocks subtract
        /// it from the unit width.
        /// </summary>
        public const float Side = 96f;
        public const float Top = 54f;
        public const float Bottom = 54f;
        public const float Margin = 24f;

        public const float PromptsHigh = 36f;
        public const float PromptsWide = 520f;

        public const float StationTitleRight = 720f;
        public const float StationTitleFoot = 300f;

        public const float MainColumnRight = 820f;

        public const float PlaceRight = 480f;
        public const float HudTopFoot = 205f;

        public const float ScoreWide = 340f;
        public const float ScoreFoot = 215f;

        public const float BriefTop = 150f;
        public const float BriefFoot = 270f;

        public const float StackHigh = 330f;
        public const float StackRight = 720f;

        public const float BigPt = 24f;
        public const float LinePt = 17f;
        public const float SmallPt = 14f;

        /// <summary>
        /// Menu is an alias with the same value as MainMenu, so the two cannot be told apart.
        /// </summary>
        public enum Over
        {
            MainMenu,
            Station,
            Round,
            Menu = MainMenu
        }

        public enum Slot
        {
            Menu,
            Station,
            Words,
            Count,
            Versus,
            Round,
            Table,
            ReadyUp,
            // PanelBuild's names: the line under the count, and the words at the foot.
            Who = Versus,
            Arc = Words
        }

        /// <summary>
        /// Every slot not named here (Count, Versus, Round, Table) falls through to Round; Check
        /// uses the result to pick the reserved blocks a slot must avoid.
        /// </summary>
        public static OnlineLayout.Over Where(OnlineLayout.Slot s)
        {
            if (s == OnlineLayout.Slot.Menu)
            {
                return OnlineLayout.Over.MainMenu;
            }
            if (s == OnlineLayout.Slot.Station || s == OnlineLayout.Slot.Words || s == OnlineLayout.Slot.ReadyUp)
            {
                return OnlineLayout.Over.Station;
            }
            return OnlineLayout.Over.Round;
        }

        public static float UnitsWide(Vector2 screen)
        {
            // The negated test also catches zero, negative and NaN heights, which fall back to
            // 1600, the width of a 16:9 screen.
            if (!(screen.y > 0f))
            {
                return 1600f;
            }
            // Example: 1920x1080 gives 1920 / 1080 * 900 = 1600 units.
            return screen.x / screen.y * OnlineLayout.UnitsHigh;
        }

        public static float Scale(Vector2 screen)
        {
            // Example: a 1080-pixel-high screen gives 1080 / 900 = 1.2 pixels per unit.
            return screen.y / OnlineLayout.UnitsHigh;
        }

        public static Rect Place(OnlineLayout.Slot s, Vector2 screen)
        {
            return OnlineLayout.ToPixels(OnlineLayout.PlaceUnits(s, OnlineLayout.UnitsWide(screen)), screen);
        }

        private static Rect ToPixels(Rect u, Vector2 screen)
        {
            float scale = OnlineLayout.Scale(screen);
            return new Rect(u.x * scale, u.y * scale, u.width * scale, u.height * scale);
        }

        /// <summary>
        /// Right-anchored slots start at W minus Side minus their width; centred ones start at mid
        /// minus half their width. At W = 1600 the Menu spans x 1044 to 1504, ending on the right
        /// inset.
        /// </summary>
        private static Rect PlaceUnits(OnlineLayout.Slot s, float W)
        {
            float mid = W * 0.5f;
            switch (s)
            {
                case OnlineLayout.Slot.Menu:
                    return new Rect(W - OnlineLayout.Side - 460f, OnlineLayout.Top, 460f, 732f);
                case OnlineLayout.Slot.Station:
                    return new Rect(W - OnlineLayout.Side - 560f, OnlineLayout.Top, 560f, 572f);
                case OnlineLayout.Slot.Words:
                    return new Rect(W - OnlineLayout.Side - 560f, 656f, 560f, 130f);
                case OnlineLayout.Slot.ReadyUp:
                    return new Rect(mid - 330f, 694f, 660f, 92f);
                case OnlineLayout.Slot.Count:
                    return new Rect(mid - 160f, 294f, 320f, 160f);
                case OnlineLayout.Slot.Versus:
                    return new Rect(mid - 330f, 458f, 660f, 50f);
                case OnlineLayout.Slot.Round:
                    return new Rect(W - OnlineLayout.Side - 470f, 294f, 470f, 330f);
                case OnlineLayout.Slot.Table:
                    {
                        // The left edge stays 640 units in from the right inset but never goes
                        // below 744, so on narrow screens the table narrows instead. At W = 1600:
                        // left 864, width 640; at W = 1200: left 744, width 360.
                        float left = Mathf.Max(W - OnlineLayout.Side - 640f, 744f);
                        return new Rect(left, 294f, W - OnlineLayout.Side - left, 492f);
                    }
                default:
                    // An unknown slot gets a zero rectangle, which Check reports as off the screen
                    // because its width is zero.
                    return default(Rect);
            }
        }

        private static float StackTop(float H)
        {
            // With the constants this is 900 - 54 - 330 = 516.
            return H - OnlineLayout.Bottom - OnlineLayout.StackHigh;
        }

        public static Rect[] Reserved(OnlineLayout.Over o, Vector2 screen)
        {
            float wide = OnlineLayout.UnitsWide(screen);
            float high = OnlineLayout.UnitsHigh;
            // Every screen reserves this bottom-right prompt strip; at W = 1600 it spans x 984 to
            // 1504 and y 810 to 846.
            Rect prompts = Rect.MinMaxRect(wide - OnlineLayout.Side - OnlineLayout.PromptsWide, high - OnlineLayout.Bottom - OnlineLayout.PromptsHigh, wide - OnlineLayout.Side, high - OnlineLayout.Bottom);
            Rect[] units;
            switch (o)
            {
                case OnlineLayout.Over.MainMenu:
                    units = new Rect[]
                    {
                        Rect.MinMaxRect(OnlineLayout.Side, OnlineLayout.Top, OnlineLayout.MainColumnRight, high - OnlineLayout.Bottom),
                        prompts
                    };
                    break;
                case OnlineLayout.Over.Station:
                    units = new Rect[]
                    {
                        Rect.MinMaxRect(OnlineLayout.Side, OnlineLayout.Top, OnlineLayout.StationTitleRight, OnlineLayout.StationTitleFoot),
                        prompts
                    };
                    break;
                // Round gets five blocks: top-left HUD, top-right score, bottom-left stack, the
                // prompts, and a full-width band from y 150 to 270.
                default:
                    units = new Rect[]
                    {
                        Rect.MinMaxRect(OnlineLayout.Side, OnlineLayout.Top, OnlineLayout.PlaceRight, OnlineLayout.HudTopFoot),
                        Rect.MinMaxRect(wide - OnlineLayout.Side - OnlineLayout.ScoreWide, OnlineLayout.Top, wide - OnlineLayout.Side, OnlineLayout.ScoreFoot),
                        Rect.MinMaxRect(OnlineLayout.Side, OnlineLayout.StackTop(high), OnlineLayout.StackRight, high - OnlineLayout.Bottom),
                        prompts,
                        Rect.MinMaxRect(0f, OnlineLayout.BriefTop, wide, OnlineLayout.BriefFoot)
                    };
                    break;
            }
            Rect[] pixels = new Rect[units.Length];
            for (int i = 0; i < units.Length; i++)
            {
                pixels[i] = OnlineLayout.ToPixels(units[i], screen);
            }
            return pixels;
        }

        /// <summary>
        /// Sums one em width per character times px: uppercase 0.722 (I 0.278, M and W 0.833),
        /// digits 0.556, space 0.278, quote 0.474, hyphen 0.333, anything else including lowercase
        /// 0.3. Example: "AI 7" at 20 px is (0.722 + 0.278 + 0.278 + 0.556) * 20 = 36.68.
        /// </summary>
        public static float EstimateWidth(string text, float px)
        {
            float width = 0f;
            foreach (char c in text)
            {
                float em;
                if (c >= 'A' && c <= 'Z')
                {
                    switch (c)
                    {
                        case 'I':
                            em = 0.278f;
                            break;
                        default:
                            em = ((c == 'M' || c == 'W') ? 0.833f : 0.722f);
                            break;
                    }
                }
                else if (c >= '0' && c <= '9')
                {
                    em = 0.556f;
                }
                else
                {
                    switch (c)
                    {
                        case ' ':
                            em = 0.278f;
                            break;
                        case '"':
                            em = 0.474f;
                            break;
                        case '-':
                            em = 0.333f;
                            break;
                        default:
                            em = 0.3f;
                            break;
                    }
                }
                width += px * em;
            }
            return width;
        }

        public static float FitScale(OnlineLayout.Slot slot, string[] lines, float[] pts, Vector2 screen)
        {
            // The UI factor is screen height over 982, floored at 0.7, and pads and point sizes
            // scale with it.
            float ui = Mathf.Max(0.7f, screen.y / 982f);
            float pad = 14f * ui;
            float needWide = 0f;
            float needHigh = 0f;
            // pts is indexed alongside lines, so it needs at least as many entries.
            for (int i = 0; i < lines.Length; i++)
            {
                needWide = Mathf.Max(needWide, OnlineLayout.EstimateWidth(lines[i], pts[i] * ui));
                // Each line takes 1.2 times its point size plus a 6-unit gap; the gap after the
                // last line is taken back below.
                needHigh += pts[i] * ui * 1.2f + 6f * ui;
            }
            needWide += pad * 2f;
            needHigh += pad * 2f - 6f * ui;
            Rect rect = OnlineLayout.Place(slot, screen);
            return Mathf.Min(new float[]
            {
                1f,
                rect.width / needWide,
                rect.height / needHigh
            });
        }

        public static string Check(Vector2 screen)
        {
            StringBuilder sb = new StringBuilder();
            Rect rect = new Rect(0f, 0f, screen.x, screen.y);
            foreach (OnlineLayout.Slot slot in OnlineLayout.All)
            {
                Rect placed = OnlineLayout.Place(slot, screen);
                // The 0.01 allowance on the right and bottom edges absorbs float rounding from
                // scaling.
                if (placed.width <= 0f || placed.height <= 0f || placed.xMin < 0f || placed.yMin < 0f || placed.xMax > rect.xMax + 0.01f || placed.yMax > rect.yMax + 0.01f)
                {
                    sb.Append(slot).Append(" off the screen ").Append(placed).Append("; ");
                }
                foreach (Rect other in OnlineLayout.Reserved(OnlineLayout.Where(slot), screen))
                {
                    if (placed.Overlaps(other))
                    {
                        sb.Append(slot).Append(" over a block ").Append(other).Append("; ");
                    }
                }
            }
            // Local function sharing sb and screen; it checks slot pairs on the same screen, which
            // Reserved does not cover.
            void Apart(OnlineLayout.Slot a, OnlineLayout.Slot j)
            {
                if (OnlineLayout.Place(a, screen).Overlaps(OnlineLayout.Place(j, screen)))
                {
                    sb.Append(a).Append(" over ").Append(j).Append("; ");
                }
            }
            Apart(OnlineLayout.Slot.Station, OnlineLayout.Slot.Words);
            Apart(OnlineLayout.Slot.Count, OnlineLayout.Slot.Versus);
            return sb.ToString();
        }

        /// <summary>
        /// Each distinct Slot value appears once; Check only tests slots listed here.
        /// </summary>
        public static readonly OnlineLayout.Slot[] All = new OnlineLayout.Slot[]
        {
            OnlineLayout.Slot.Menu,
            OnlineLayout.Slot.Station,
            OnlineLayout.Slot.Words,
            OnlineLayout.Slot.Count,
            OnlineLayout.Slot.Versus,
            OnlineLayout.Slot.Round,
            OnlineLayout.Slot.Table,
            OnlineLayout.Slot.ReadyUp
        };
    }
}
