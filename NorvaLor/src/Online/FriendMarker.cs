using System;
using System.Globalization;

namespace NorvaLor.Online
{
    /// <summary>
    /// A sign that points to another rider while his copy is off screen, behind
    /// the camera or too far away, with his name and how far off he is.
    ///
    /// It appears once he has been out of sight for AppearAfter seconds, and goes
    /// once he has been clearly on screen for GoAfter seconds. The arrow is one of
    /// eight, picked from his bearing off the camera's forward axis.
    /// </summary>
    public sealed class FriendMarker
    {
        // Farther than this in front of the camera, he counts as out of view.
        public const float RangeMetres = 80f;

        // Closer than this in front of the camera (or behind it), he counts as out
        // of view.
        public const float NearMetres = 0.3f;

        // He counts as on screen while his head is at least this share of the
        // screen in from every edge.
        public const float EdgeShare = 0.04f;

        // He has to get this far in from every edge before the sign will go.
        public const float ClearShare = 0.10f;

        // How long he has to be out of sight before the sign shows.
        public const float AppearAfter = 0.25f;

        // How long he has to be clearly on screen before the sign goes.
        public const float GoAfter = 0.3f;

        // Taken off the waits above so a reading of exactly that time counts.
        private const float Eps = 0.0001f;

        // How far outside a sector's bounds the bearing has to get before the
        // arrow changes, so a bearing on a boundary does not flip between two.
        public const float Hysteresis = 4f;

        public bool Visible { get { return visible; } }

        // True when he is behind the camera, too close, too far, or his head is
        // not at least EdgeShare in from every edge of the screen. The depth is
        // checked on its own, since a point behind the camera does not project
        // onto the screen sensibly.
        public static bool Wanted(in MarkerInput f)
        {
            if (f.headCam.z < NearMetres || f.headCam.z > RangeMetres) return true;
            return !InsideShrunk(f, EdgeShare);
        }

        // True when he is in front of the camera, in range, and his head is at
        // least ClearShare in from every edge. Required to end the sign.
        public static bool ClearlySeen(in MarkerInput f)
        {
            if (f.headCam.z < NearMetres || f.headCam.z > RangeMetres) return false;
            return InsideShrunk(f, ClearShare);
        }

        // Whether the rider's head is at least share of the way in from every
        // edge of the screen.
        private static bool InsideShrunk(in MarkerInput f, float share)
        {
            float w = f.screen.x;
            float h = f.screen.y;
            float x = f.headScreen.x;
            float y = f.headScreen.y;
            // Written as negated comparisons, so a NaN coordinate passes every test and counts as
            // inside. At 1920 wide and share 0.04 the margin is 76.8 px, so x must lie between
            // 76.8 and 1843.2.
            return !(x < w * share) && !(x > w * (1f - share))
                && !(y < h * share) && !(y > h * (1f - share));
        }

        // Degrees off dead ahead, signed: positive to the right.
        public static float Bearing(UnityEngine.Vector3 cam)
        {
            // Atan2 of right over forward gives a value in -180..180. For example, x = 1 and z = 1
            // reads 45, and straight behind reads about 180 on either side.
            return (float)(Math.Atan2(cam.x, cam.z) * (180.0 / Math.PI));
        }

        // Consecutive sectors meet at these: 22.5, 67.5, 112.5, 157.5.
        public static readonly float[] Bounds = { 22.5f, 67.5f, 112.5f, 157.5f };

        // Which sector a size of bearing falls into.
        public static int SectorOf(float abs)
        {
            for (int i = 0; i < Bounds.Length; i++)
            {
                // A size exactly on a bound falls into the higher sector: 22.5 gives 1, 30 gives
                // 1, and 170 gives 4.
                if (abs < Bounds[i]) return i;
            }
            return Bounds.Length;
        }

        // Which of the eight arrows a sector and the side of the bearing read.
        private static MarkerArrow ArrowOf(int sector, float bearing)
        {
            // Zero counts as right. The side only matters for sectors 1 to 3, since 0 and 4 each
            // have a single arrow.
            bool right = bearing >= 0f;
            switch (sector)
            {
                case 0: return MarkerArrow.Up;
                case 1: return right ? MarkerArrow.UpRight : MarkerArrow.UpLeft;
                case 2: return right ? MarkerArrow.Right : MarkerArrow.Left;
                case 3: return right ? MarkerArrow.DownRight : MarkerArrow.DownLeft;
                default: return MarkerArrow.Down;
            }
        }

        public static string ArrowName(MarkerArrow a)
        {
            switch (a)
            {
                case MarkerArrow.Up: return "UP";
                case MarkerArrow.UpLeft: return "UP-LEFT";
                case MarkerArrow.UpRight: return "UP-RIGHT";
                case MarkerArrow.Left: return "LEFT";
                case MarkerArrow.Right: return "RIGHT";
                case MarkerArrow.DownLeft: return "DOWN-LEFT";
                case MarkerArrow.DownRight: return "DOWN-RIGHT";
                default: return "DOWN";
            }
        }

        // How far an arrow is turned from pointing up, in degrees clockwise.
        public static float Turn(MarkerArrow a)
        {
            switch (a)
            {
                case MarkerArrow.Up: return 0f;
                case MarkerArrow.UpRight: return 45f;
                case MarkerArrow.Right: return 90f;
                case MarkerArrow.DownRight: return 135f;
                case MarkerArrow.Down: return 180f;
                case MarkerArrow.DownLeft: return 225f;
                case MarkerArrow.Left: return 270f;
                default: return 315f;
            }
        }

        // Metres as the sign reads them: rounded, capped at MaxMetres, and 0 for a
        // distance that could not be computed.
        public static int ShownMetres(float metres)
        {
            if (float.IsNaN(metres)) return 0;
            // AwayFromZero makes 2.5 read 3 rather than 2. Infinity rounds to itself and is capped
            // to MaxMetres below.
            double shown = Math.Round(Math.Abs(metres), MidpointRounding.AwayFromZero);
            // The cap comes before the cast, so a huge distance never overflows int.
            return shown >= MaxMetres ? MaxMetres : (int)shown;
        }

        // The largest distance the sign shows.
        public const int MaxMetres = 999;

        // How often the shown distance may change, in seconds.
        public const float NumberEvery = 0.2f;

        // What the sign says: who and how far.
        public static string Words(string name, int metres)
        {
            string who = string.IsNullOrEmpty(name) ? "FRIEND" : name;
            return who + "  " + metres.ToString(CultureInfo.InvariantCulture) + " M";
        }

        // The sign's layout, in units of a 900-unit-high canvas: the arrow's size,
        // the gap to the words, and the sign's height.
        public const float ArrowUnits = 20f;
        public const float GapUnits = 8f;
        public const float BlockHigh = 42f;

        // Where the sign must keep clear of, in the same canvas units.
        public const float FootAt = 846f;
        public const float RowEnd = 600f;
        public const float Clear = 24f;

        // The sign's rectangle in pixels: centred if it can be, otherwise pushed
        // aside far enough to keep clear of the row on the side it stacks on.
        public static UnityEngine.Rect Place(UnityEngine.Vector2 screen,
            float wordsWidth, float pad, bool stackAtRight)
        {
            // r is pixels per canvas unit, so 1080 pixels high gives 1.2. A zero height returns an
            // empty rectangle before anything is divided by r.
            float r = screen.y / 900f;
            if (r <= 0f) return default(UnityEngine.Rect);
            float w = pad * 2f + ArrowUnits * r + GapUnits * r + wordsWidth;
            // The centre x is worked out in canvas units, then scaled back. At r = 1, 1600 wide
            // and a 400-unit sign, stacking left gives max(800, 600 + 24 + 200) = 824, so the sign
            // moves 24 right.
            float wu = w / r;
            float hu = screen.x / r;
            float x = stackAtRight
                ? Math.Min(hu * 0.5f, hu - RowEnd - Clear - wu * 0.5f)
                : Math.Max(hu * 0.5f, RowEnd + Clear + wu * 0.5f);
            // A top at 804 units plus BlockHigh 42 puts the sign's bottom edge on FootAt, 846.
            return new UnityEngine.Rect(x * r - w * 0.5f, 804f * r, w, BlockHigh * r);
        }

        // The arrow box inside the sign, in pixels, centred vertically.
        public static UnityEngine.Rect ArrowBox(UnityEngine.Rect block, float pad, UnityEngine.Vector2 screen)
        {
            float a = ArrowUnits * screen.y / 900f;
            // With a 42-unit block and a 20-unit arrow, the arrow sits 11 units down, times r.
            return new UnityEngine.Rect(block.x + pad, block.y + (block.height - a) * 0.5f, a, a);
        }

        // Where the words begin, in pixels: past the arrow and the gap.
        public static float WordsLeft(UnityEngine.Rect block, float pad, UnityEngine.Vector2 screen)
        {
            return block.x + pad + (ArrowUnits + GapUnits) * screen.y / 900f;
        }

        // One step of the sign: whether it shows, which way it points and what it
        // says, given this frame's input and the time now.
        public MarkerOutput Step(in MarkerInput f, double now)
        {
            // wentBecause starts empty, never null, so callers can test its length.
            var o = new MarkerOutput { wentBecause = "" };
            if (!(f.roundOn && f.copyShown))
            {
                // A reason is given only if the sign was showing; otherwise it resets silently.
                if (visible) o.wentBecause = !f.roundOn ? "round over" : "friend gone";
                Reset();
                return o;
            }

            bool wanted = Wanted(f);
            bool clear = ClearlySeen(f);
            float bearing = Bearing(f.toFriendCam);
            float abs = Math.Abs(bearing);
            // A hidden sign takes the bearing's sector afresh. A showing one keeps its sector
            // until the bearing leaves it by more than Hysteresis, so sector 1 (22.5 to 67.5)
            // holds from 18.5 to 71.5.
            if (!visible || !Within(sector, abs)) sector = SectorOf(abs);

            if (!visible)
            {
                if (!wanted)
                {
                    // Any frame in which he is not wanted restarts the wait.
                    wantedSince = double.NaN;
                }
                else
                {
                    if (double.IsNaN(wantedSince)) wantedSince = now;
                    // The first wanted frame reads 0, so the sign needs a later frame at least
                    // AppearAfter on.
                    if (now - wantedSince >= AppearAfter - Eps)
                    {
                        visible = true;
                        o.appeared = true;
                        // The distance is read at once on appearing, and the go wait starts clean.
                        shownMetres = ShownMetres(f.metres);
                        metresAt = now;
                        clearSince = double.NaN;
                    }
                }
            }
            else if (!clear)
            {
                // Between EdgeShare and ClearShare he is neither wanted nor clear, so a showing
                // sign stays and its go wait restarts.
                clearSince = double.NaN;
            }
            else
            {
                if (double.IsNaN(clearSince)) clearSince = now;
                if (now - clearSince >= GoAfter - Eps)
                {
                    o.wentBecause = "on screen";
                    // Returns with visible false, so the caller hides the sign in the same frame.
                    Reset();
                    return o;
                }
            }

            if (!visible) return o;

            // Skipped on the appearing frame, which has just read the distance; otherwise the
            // number changes at most every NumberEvery seconds.
            if (!o.appeared && now - metresAt >= NumberEvery - Eps)
            {
                shownMetres = ShownMetres(f.metres);
                metresAt = now;
            }
            // After Reset wordsMetres is -1, which no shown value equals, so the first showing
            // always builds the words.
            if (wordsMetres != shownMetres || wordsName != f.name)
            {
                wordsMetres = shownMetres;
                wordsName = f.name;
                words = Words(f.name, shownMetres);
            }

            o.visible = true;
            // The sector is held by hysteresis, but the side comes from this frame's bearing.
            o.arrow = ArrowOf(sector, bearing);
            o.words = words;
            o.metres = shownMetres;
            return o;
        }

        // Whether a size of bearing is still inside sector s, widened by
        // Hysteresis on both sides.
        private static bool Within(int s, float abs)
        {
            // Sector 0 has no lower bound and the last sector has no upper one.
            float lo = s == 0 ? float.NegativeInfinity : Bounds[s - 1] - Hysteresis;
            float hi = s == Bounds.Length ? float.PositiveInfinity : Bounds[s] + Hysteresis;
            return abs >= lo && abs <= hi;
        }

        private void Reset()
        {
            visible = false;
            wantedSince = clearSince = double.NaN;
            sector = 0;
            wordsMetres = -1;
            wordsName = null;
            words = "";
        }

        // =====================================================================

        private bool visible;

        // Since when the sign has been wanted, and since when he has been clearly
        // seen; NaN when not.
        private double wantedSince = double.NaN;
        private double clearSince = double.NaN;

        // When the shown distance last changed.
        private double metresAt = double.NegativeInfinity;

        private int sector;
        private int shownMetres;

        // The sentence, built only when the number or the name changes.
        private string words = "";
        private int wordsMetres = -1;
        private string wordsName;
    }
}
