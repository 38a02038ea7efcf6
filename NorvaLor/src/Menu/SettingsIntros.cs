using NorvaLor.Look;
using NorvaLor.Online;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>Settings rows that replay an intro film: the game's own intro
    /// and Gough's intro. Corkboard words on the settings table, measured and
    /// drawn by the one PanelPainter path that Online uses. It draws on top of
    /// Settings, both on screen and onto captured stills.</summary>
    [DefaultExecutionOrder(11)]
    public sealed class SettingsIntros : MonoBehaviour
    {
        public GameFlow Flow;

        /// <summary>Fixed rows under the settings panel, one per intro film.</summary>
        public static readonly string[] Words = { "WATCH INTRO", "WATCH GOUGH INTRO" };

        void OnEnable()
        {
            // Paired with the removal in OnDisable, so a disabled or destroyed component never
            // draws onto stills and re-enabling never subscribes twice.
            OffscreenCapture.OverlayTop += DrawOnStill;
        }

        void OnDisable()
        {
            OffscreenCapture.OverlayTop -= DrawOnStill;
        }

        public bool Showing => Flow != null && Flow.Model != null
            && Flow.Model.IntroRows && Flow.Model.Route == MenuRoute.Settings && !Flow.Model.ControlsOpen
            && !PictureWipe.Running;

        /// <summary>The index of the focused word, or -1 when the settings
        /// focus is on neither.</summary>
        int Focus => Flow.Model.SetFocus == SettingRow.WatchIntro ? 0
            : Flow.Model.SetFocus == SettingRow.WatchGoughIntro ? 1 : -1;

        /// <summary>
        /// Builds the layout at the still's own pixel size rather than the screen's, so the rows
        /// scale with the capture.
        /// </summary>
        bool DrawOnStill(Texture2D tex)
            => Showing && PanelPainter.OntoStill(tex, SettingsIntrosLayout.Build(
                new Vector2(tex.width, tex.height), Focus, PanelFont.Get()));

        void OnGUI()
        {
            // OnGUI runs for layout and input events too; painting only on Repaint draws the rows
            // once per frame.
            if (Event.current.type != EventType.Repaint || !Showing) return;
            // A lower GUI.depth draws later, so the rows sit above OnGUI scripts with a higher
            // depth.
            GUI.depth = -890;
            PanelPainter.PaintGui(SettingsIntrosLayout.Build(
                new Vector2(Screen.width, Screen.height), Focus, PanelFont.Get()));
        }
    }

    /// <summary>The intro-film words laid out in a row, each a block with its
    /// label; the focused word is drawn in tape colour with dark ink.</summary>
    public static class SettingsIntrosLayout
    {
        public const float Left = 560f, Middle = 92f, High = 42f;
        public static readonly Color32 Ink = new Color32(11, 11, 12, 255), Paper = new Color32(255, 255, 255, 255),
            Tape = new Color32(255, 229, 0, 255);
        public const float Cap = 16.5f, Pad = 14f, Gap = 10f;

        public static PanelList Build(Vector2 size, int focus, IPanelMeasure m)
        {
            var list = new PanelList { State = "settings-intros" };
            // Without a measurer the list comes back empty but still carries its State.
            if (m == null) return list;
            float s = OnlineLayout.Scale(size);
            int px = PanelBuild.PxFor(Cap, s, m);
            float x = Left * s, h = High * s, Top = 71f * s;

            for (int i = 0; i < SettingsIntros.Words.Length; i++)
            {
                string name = SettingsIntros.Words[i];
                Vector3 ext = m.Measure(name, px);
                // The block is the text width plus 28 scaled units; with Pad 14 on the left, 14
                // remain on the right, so the label is centred.
                var r = new Rect(x, Top, ext.x + 28f * s, h);
                bool on = i == focus;
                list.Items.Add(new PanelItem { Kind = PanelKind.Block, R = r, Colour = on ? Tape : Ink });
                // Half the cap height below the block's centre, so capitals sit vertically centred
                // in it.
                float baseline = r.center.y + m.Cap(px) * 0.5f;
                list.Items.Add(new PanelItem
                {
                    Kind = PanelKind.Label, R = r, Colour = on ? Ink : Paper,
                    Text = name, Px = px, X = r.x + Pad * s, Baseline = baseline,
                    Ink = new Rect(r.x + Pad * s, baseline - ext.y, ext.x, ext.y + ext.z),
                });
                // At scale 1, the first block starts at 560; a 120-wide label makes it 148 wide,
                // so the next one starts at 718.
                x = r.xMax + Gap * s;
            }
            return list;
        }
    }

    /// <summary>Camera framing for a box: projection through a pinhole camera
    /// (screen height is units.y / (2 tan(fov/2))), the screen rectangle of an
    /// oriented box, and searches for a camera position that fits the box
    /// inside a given screen region. Pure logic.</summary>
    public static class ShotFit
    {
        /// <summary>How much of the target region the shot is asked to fill
        /// with the box.</summary>
        public const float Fill = 0.92f;

        /// <summary>Where a point lands on a screen of this many units, and
        /// whether it is even in front of the camera.</summary>
        public static bool Project(Vector3 eye, Vector3 look, float fov, Vector2 units, Vector3 p, out float x, out float y)
            => Project(eye, Quaternion.LookRotation(look - eye, Vector3.up), fov, units, p, out x, out y);

        /// <summary>Projection by rotation alone. look = eye + the camera's own
        /// forward is exactly LookRotation(look - eye), so the two overloads
        /// agree.</summary>
        public static bool Project(Vector3 eye, Quaternion rot, float fov, Vector2 units, Vector3 p, out float x, out float y)
        {
            Vector3 v = Quaternion.Inverse(rot) * (p - eye);
            x = y = 0f;
            // Points behind or almost on the camera plane cannot be divided by v.z; x and y stay 0
            // and the result is false.
            if (v.z <= 0.0001f) return false;
            // Focal length in screen units; at 1080 high and a 60 degree fov, f = 540 / tan 30 ≈
            // 935.3.
            float f = units.y * 0.5f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            x = units.x * 0.5f + v.x / v.z * f;
            // Subtracted because screen y grows downward.
            y = units.y * 0.5f - v.y / v.z * f;
            return true;
        }

        /// <summary>The screen-space rectangle of an oriented box: the upright
        /// rectangle wrapping its eight projected corners. False when any
        /// corner goes behind the camera.</summary>
        public static bool Bounds(Vector3 eye, Quaternion rot, float fov, Vector2 units, Vector3 c, Vector3 half, Quaternion frame, out Rect b)
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            b = default;
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving each of the eight
                // corners once.
                Vector3 lo = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                if (!Project(eye, rot, fov, units, c + frame * lo, out float x, out float y)) return false;
                x0 = Mathf.Min(x0, x);
                x1 = Mathf.Max(x1, x);
                y0 = Mathf.Min(y0, y);
                y1 = Mathf.Max(y1, y);
            }
            b = Rect.MinMaxRect(x0, y0, x1, y1);
            return true;
        }

        /// <summary>The direction through a screen point, from the same
        /// projection Project uses inverted.</summary>
        static Vector3 Ray(Vector2 at, float fov, Vector2 units)
        {
            float f = units.y * 0.5f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            return new Vector3((at.x - units.x * 0.5f) / f, -(at.y - units.y * 0.5f) / f, 1f).normalized;
        }

        /// <summary>The aim through a screen gap: the camera is turned so the
        /// gap's centre looks along the box's direction from the original eye,
        /// and its standoff is found by doubling until the box fits and then
        /// bisecting down, never nearer than the original distance and never
        /// further than maxDistance.</summary>
        public static void InGap(Vector3 c, Vector3 half, Quaternion frame,
            Vector3 eye0, Vector3 look0, float fov, Vector2 units, Rect gap,
            out Vector3 eye, out Vector3 look, float maxDistance = float.PositiveInfinity)
        {
            Vector3 um = eye0 - look0;
            float dist = um.magnitude;
            eye = eye0;
            look = look0;
            if (dist < 0.001f || gap.width < 1f || gap.height < 1f) return;
            Vector3 outward = um / dist;
            var fit = Shrink(gap);
            Vector3 ray = Ray(fit.center, fov, units);              // local ray: +Z is the lens axis
            // Turns the camera so the local ray through the gap centre points along -outward, back
            // at the box.
            Quaternion aim = Quaternion.LookRotation(-outward, Vector3.up) * Quaternion.Inverse(Quaternion.LookRotation(ray, Vector3.up));
            // Rebuilt from its forward with world up, which removes any roll the composition left.
            aim = Quaternion.LookRotation(aim * Vector3.forward, Vector3.up); // straight up
            float d = dist;
            if (!Fits(c, half, frame, outward, aim, fov, units, fit, d))
            {
                float lo = dist, hi = dist * 2f;
                int guard = 0;
                // Doubling stops after 12 steps; if the box still does not fit, the bisection
                // below still runs and can end on a distance that does not fit.
                while (!Fits(c, half, frame, outward, aim, fov, units, fit, hi) && guard++ < 12) { lo = hi; hi *= 2f; }
                for (int i = 0; i < 24; i++)
                {
                    float mid = 0.5f * (lo + hi);
                    if (Fits(c, half, frame, outward, aim, fov, units, fit, mid)) hi = mid; else lo = mid;
                }
                d = hi;
            }
            // A maxDistance below the fit distance can leave the box overflowing the gap; a
            // maxDistance below dist is overridden by dist.
            d = Mathf.Max(dist, Mathf.Min(d, maxDistance));
            eye = c + outward * d;
            // At least one unit ahead, so the look point never falls on the eye.
            look = eye + aim * Vector3.forward * Mathf.Max(1f, d);
        }

        /// <summary>InGap through every region, keeping the one that puts the
        /// eye closest to the box. Regions under one unit wide or high are
        /// skipped; chosen is -1 when none was used.</summary>
        public static void InRoomiest(Vector3 c, Vector3 half, Quaternion frame,
            Vector3 eye0, Vector3 look0, float fov, Vector2 units, Rect[] regions,
            out Vector3 eye, out Vector3 look, out int chosen, float maxDistance = float.PositiveInfinity)
        {
            eye = eye0;
            look = look0;
            chosen = -1;
            float keepD = float.MaxValue;
            for (int i = 0; i < regions.Length; i++)
            {
                var r = regions[i];
                if (r.width < 1f || r.height < 1f) continue;
                InGap(c, half, frame, eye0, look0, fov, units, r, out Vector3 e, out Vector3 l, maxDistance);
                float d = (e - c).sqrMagnitude;
                // Ties within 1e-6 keep the earlier region.
                if (d >= keepD - 1e-6f) continue;
                keepD = d;
                eye = e;
                look = l;
                chosen = i;
            }
        }

        static bool Fits(Vector3 c, Vector3 half, Quaternion frame, Vector3 outward,
            Quaternion rot, float fov, Vector2 units, Rect room, float d)
            => Bounds(c + outward * d, rot, fov, units, c, half, frame, out var b) && Inside(b, room);

        /// <summary>Uniform shrink about the rectangle's own centre, to the
        /// Fill share of its size.</summary>
        static Rect Shrink(Rect r)
        {
            // A 100-wide region loses 4 on each side, leaving 92.
            float dx = r.width * (1f - 0.92f) * 0.5f, dy = r.height * (1f - 0.92f) * 0.5f;
            return Rect.MinMaxRect(r.xMin + dx, r.yMin + dy, r.xMax - dx, r.yMax - dy);
        }

        static bool Inside(Rect inner, Rect outer)
            => inner.xMin >= outer.xMin - 0.5f && inner.xMax <= outer.xMax + 0.5f
            && inner.yMin >= outer.yMin - 0.5f && inner.yMax <= outer.yMax + 0.5f;

        /// <summary>Keeps the original camera rotation and moves the eye back
        /// along the ray through the region's centre, searching for the
        /// nearest distance at which the box fits inside the region.</summary>
        public static void FixedAim(Vector3 c, Vector3 half, Quaternion frame,
            Vector3 eye0, Vector3 look0, float fov, Vector2 units, Rect region,
            out Vector3 eye, out Vector3 look)
        {
            eye = eye0;
            look = look0;
            if (region.width < 1f || region.height < 1f) return;
            Quaternion rot = Quaternion.LookRotation(look0 - eye0, Vector3.up);
            var fit = Shrink(region);
            Vector3 ray = rot * Ray(fit.center, fov, units);
            // The result never lands nearer than 0.3 along the ray, even if the box would fit
            // there.
            float lo = 0.3f, hi = 2.0f;
            int guard = 0;
            while (!FitsFixed(c, half, frame, ray, rot, fov, units, fit, hi) && guard++ < 12) hi *= 2f;
            for (int i = 0; i < 24; i++)
            {
                float m = 0.5f * (lo + hi);
                if (FitsFixed(c, half, frame, ray, rot, fov, units, fit, m)) hi = m; else lo = m;
            }
            // Stepping back along the ray keeps the box centre on the region's centre.
            eye = c - ray * hi;
            // Sixteen units along the unchanged forward, so the original rotation is kept.
            look = eye + rot * Vector3.forward * 16f;
        }

        static bool FitsFixed(Vector3 c, Vector3 half, Quaternion frame, Vector3 ray,
            Quaternion rot, float fov, Vector2 units, Rect room, float d)
            => Bounds(c - ray * d, rot, fov, units, c, half, frame, out var b) && Inside(b, room);
    }
}
