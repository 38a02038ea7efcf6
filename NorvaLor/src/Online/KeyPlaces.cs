using NorvaLor.Menu;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Online
{
    // Paints the on-screen keys of the HUD and the menu as panel items, beneath or beside
    // the controls they belong to.
    public static class KeyPlaces
    {
        // The panel slot the keys are painted in
        public const int Slot = -4;

        /// <summary>
        /// Extra width on each side a chip's key may take past its box
        /// </summary>
        public const float ChipSlack = 5f;
        // Extra width a menu line's column may take
        public const float ColumnSlack = 20f;
        // A chip's key height as a share of the chip's own height
        public const float ChipFill = 1f;
        // A sheet line's key height as a share of the line's stride
        public const float LineFill = 0.84f;
        // A tab's key height as a share of the tab's own height
        public const float TabFill = 0.8f;

        // Tabs carry their key on a ground block beneath it
        public static bool HasGround(KeyPlace p)
        {
            return p == KeyPlace.TabLeft || p == KeyPlace.TabRight;
        }

        // One control's key, its icons with HOLD before them where the key is held, inside
        // the control's box; returns the painted bounds
        public static Rect Paint(PanelList list, KeyPlace p, string key, ControlFamily f, Rect box,
            float alpha, float u, IPanelMeasure m)
        {
            // Nothing to paint gives Rect.zero.
            if (string.IsNullOrEmpty(key) || alpha <= 0.004f || box.width <= 0.5f || box.height <= 0.5f || u <= 0f)
                return Rect.zero;
            // In game pixels; the panel system paints in units (PanelBuild.cs)
            Rect r = new Rect(box.x * u, box.y * u, box.width * u, box.height * u);
            // Items from here on belong to this key; only they get the alpha below.
            int from = list.Items.Count;
            if (KeyBoxes.IsSheet(p))
            {
                // One line per key, at a fixed stride: 26 px on the HUD, 35 px in the menu
                float h = (p == KeyPlace.HudSheet ? 26f : 35f) * u;
                // Menu lines align on the box's right edge, HUD lines on its left
                bool menuRole = p == KeyPlace.MenuSheet;
                float slop = ColumnSlack * u;
                var lines = key.Split('\n');
                // One height for the whole sheet: the widest line decides
                float w = Mathf.Round(h * LineFill);
                // Each Fit starts from the current height, so the height only shrinks and every
                // line shares it.
                foreach (string s in lines) w = Mathf.Min(w, Fit(s, f, w, r.width + slop, m));
                for (int i = 0; i < lines.Length; i++)
                {
                    // An empty line still takes its stride, so later lines keep their places.
                    if (lines[i].Length == 0) continue;
                    bool hold;
                    var icons = Icons(lines[i], f, out hold);
                    int lpx = LegendPx(w, m);
                    float need = PanelIcons.Width(icons, w, lpx, m) + (hold ? HoldWidth(lpx, w, m) : 0f);
                    float cy = r.y + h * (i + 0.5f);
                    float x = menuRole ? Mathf.Floor(r.xMax - need) : Mathf.Round(r.x);
                    Lay(list, icons, hold, x, cy, w, lpx, u, m);
                }
            }
            else
            {
                float slack = ChipSlack * u;
                bool grounded = HasGround(p);
                // A tab's ground block fills its box
                if (grounded)
                {
                    Rect slot = Rect.MinMaxRect(Mathf.Round(r.xMin), Mathf.Round(r.yMin), Mathf.Round(r.xMax), Mathf.Round(r.yMax));
                    // The block is added before the key's own items.
                    list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = slot,
                        Colour = PanelBuild.Ink, Slot = Slot, On = -1 });
                }
                // Tabs use 0.8 of the box height, chips the whole box.
                float wantedH = Mathf.Round(r.height * (grounded ? TabFill : 1f));
                float th = Fit(key, f, wantedH, r.width + 2f * slack, m);
                bool hold;
                var icons = Icons(key, f, out hold);
                int tlpx = LegendPx(th, m);
                float need = PanelIcons.Width(icons, th, tlpx, m) + (hold ? HoldWidth(tlpx, th, m) : 0f);
                // Centred in the box
                Lay(list, icons, hold, Mathf.Round(r.center.x - need * 0.5f), r.center.y, th, tlpx, u, m);
            }
            Rect bounds = Rect.zero;
            // Alpha 0.5 gives a scale of 128, and an item alpha of 255 becomes 128. The product
            // stays within int range.
            byte scale = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * Mathf.Clamp01(alpha)), 0, 255);
            for (int i = from; i < list.Items.Count; i++)
            {
                var it = list.Items[i];
                it.Colour.a = (byte)(it.Colour.a * scale / 255);
                list.Items[i] = it;
                // A label counts by its ink, anything else by its rect
                Rect b = it.Kind == PanelKind.Label ? it.Ink : it.R;
                // The first item with width seeds the bounds.
                bounds = bounds.width <= 0f ? b : Rect.MinMaxRect(Mathf.Min(bounds.xMin, b.xMin), Mathf.Min(bounds.yMin, b.yMin),
                    Mathf.Max(bounds.xMax, b.xMax), Mathf.Max(bounds.yMax, b.yMax));
            }
            return bounds;
        }

        // A key's width in panel units at the chip's own height
        public static float WidthUnits(KeyPlace p, string key, ControlFamily f, IPanelMeasure m)
        {
            if (string.IsNullOrEmpty(key) || m == null) return 0f;
            float h = Mathf.Round(KeyBoxes.ChipHigh(p) * ChipFill);
            bool hold;
            var icons = Icons(key, f, out hold);
            int lpx = LegendPx(h, m);
            return PanelIcons.Width(icons, h, lpx, m) + (hold ? HoldWidth(lpx, h, m) : 0f);
        }

        public static float WidthUnits(KeyPlace p, string key, ControlFamily f)
        {
            return WidthUnits(p, key, f, PanelFont.Get());
        }

        static ButtonIcon[] Icons(string key, ControlFamily f, out bool hold)
        {
            // The key's hold marker, then its icons (ButtonIcons.cs)
            string verb;
            hold = ButtonIcons.Hold(key, out verb);
            return ButtonIcons.Parse(verb, f);
        }

        // HOLD's px: half the key's height
        static int LegendPx(float h, IPanelMeasure m)
        {
            return PanelBuild.PxFor(h * 0.5f, ChipFill, m);
        }

        static float HoldWidth(int px, float h, IPanelMeasure m)
        {
            // The gap after HOLD is 0.16 of the key's height: 4 px at 22 px, matching Lay's
            // advance.
            return m.Measure("HOLD", px).x + Mathf.Round(0.16f * h);
        }

        // The key's height shrunk until it fits maxW, never below 9 px
        public static float Fit(string key, ControlFamily f, float h, float maxW, IPanelMeasure m)
        {
            bool hold;
            var icons = Icons(key, f, out hold);
            // At most 40 passes, and never below 9 px. The result can still be too wide once
            // either limit is hit.
            for (int i = 0; i < 40 && h > 9f; i++)
            {
                int lpx = LegendPx(h, m);
                float need = PanelIcons.Width(icons, h, lpx, m) + (hold ? HoldWidth(lpx, h, m) : 0f);
                if (need <= maxW) break;
                // Each pass shrinks by at most a fifth. With h 30, need 60 and maxW 40, the factor
                // is max(0.8, 0.67), giving 24. Flooring takes at least 1 px off a whole height.
                h = Mathf.Max(9f, Mathf.Floor(h * Mathf.Max(TabFill, maxW / need)));
            }
            return h;
        }

        static void Lay(PanelList list, ButtonIcon[] icons, bool hold, float x, float cy, float h, int lpx,
            float u, IPanelMeasure m)
        {
            // Icon spacing is never under 1 px.
            float p = Mathf.Max(1f, Mathf.Round(1.6f * u));
            if (hold)
            {
                var ext = m.Measure("HOLD", lpx);
                // The baseline sits half a cap height from the centre line so the capitals centre
                // on cy.
                float top = Mathf.Round(cy + m.Cap(lpx) * 0.5f);
                list.Items.Add(new PanelItem { Kind = PanelKind.Label, R = new Rect(x, cy - h * 0.5f, ext.x, h),
                    Text = "HOLD", Px = lpx, X = x, Baseline = top, Colour = PanelBuild.Paper, Slot = Slot, On = -1,
                    Ink = new Rect(x, top - ext.y, ext.x, ext.y + ext.z) });
                x += ext.x + Mathf.Round(0.16f * h);
            }
            PanelIcons.Lay(list, icons, x, cy, h, lpx, p, m, Slot, -1);
        }

        // Every on-screen key of the HUD, its pause keys and the menu; each box decides
        // whether and with what alpha its key shows (KeyBoxes.Read)
        public static void AddAll(PanelList list, StreetHudBinder hud, bool hudShown, float hudScale,
            MenuBinder menu, bool menuShown, Vector2 menuUnits, Vector2 size, IPanelMeasure m)
        {
            if (hud != null && hudShown && hud.KeysPainted && hud.KeyBoxReader != null)
            {
                // The HUD is laid out for 1080 lines: 2160 lines at scale 1 give 2 px a unit.
                float lu = size.y * hudScale / 1080f;
                foreach (var p in KeyBoxes.HudPlaces)
                {
                    var closeBox = KeyBoxes.Read(hud.KeyBoxReader, p);
                    if (!closeBox.Shows) continue;
                    Paint(list, p, hud.KeyText(p), hud.Family, closeBox.Units, closeBox.Alpha, lu, m);
                }
                // Pause keys only show with the HUD shown.
                if (hud.PauseKeysPainted)
                    foreach (var p in KeyBoxes.PausePlaces)
                    {
                        var closeBox = KeyBoxes.Read(hud.KeyBoxReader, p);
                        if (!closeBox.Shows) continue;
                        Paint(list, p, hud.KeyText(p), hud.Family, closeBox.Units, closeBox.Alpha, lu, m);
                    }
            }
            // A zero menu height would divide by zero below.
            if (menu != null && menuShown && menu.KeysPainted && menu.KeyBoxReader != null && menuUnits.y > 0f)
            {
                float lu = size.y / menuUnits.y;
                foreach (var p in KeyBoxes.MenuPlaces)
                {
                    var closeBox = KeyBoxes.Read(menu.KeyBoxReader, p);
                    if (!closeBox.Shows) continue;
                    // Menu keys take their family per place; the HUD uses one family for all.
                    Paint(list, p, menu.KeyText(p), menu.KeyFamily(p), closeBox.Units, closeBox.Alpha, lu, m);
                }
            }
        }
    }
}
