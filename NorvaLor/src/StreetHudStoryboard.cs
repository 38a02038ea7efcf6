using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NorvaLor
{
    /// <summary>
    /// A scripted, headless run for recording the street HUD.
    ///
    /// It drives the real <see cref="ComboScorer"/> and the real
    /// <see cref="StreetHudModel"/> frame by frame through a fixed beat sheet:
    /// bank a line under the clock, wipe out, then start a fresh run straight
    /// to the results.
    /// </summary>
    public sealed class StreetHudStoryboard
    {
        /// <summary>Frames per second the script is sampled at.</summary>
        public const int Rate = 60;
        /// <summary>Script duration in seconds.</summary>
        public const float Length = 22.5f;
        /// <summary>Par time the run is judged against.</summary>
        public const float Par = 45f;
        /// <summary>Speed limit reported to the push display.</summary>
        public const float PushLimit = 12f;
        /// <summary>Push charges a run starts with.</summary>
        public const int PushMax = 3;
        /// <summary>Ticking grace the storyboard scorer is configured with.</summary>
        public const float Grace = 2.6f;
        /// <summary>Run id the first scripted run gets.</summary>
        public const int FirstRunId = 3;
        public const float LowSkipTo = 9.9f;

        public ComboScorer Scorer { get; }
        public StreetHudModel Model { get; } = new StreetHudModel();
        public ControlKeys Keys { get; } = new ControlKeys();
        public PauseMenu Menu { get; } = new PauseMenu();

        int runId;
        int carried;
        int finalScore;
        int sessionBest;
        int beat;
        int ids;
        RunMode mode;
        float runTime;
        bool bailed;
        bool madeTrain;
        BailReason bailReason;
        int pushCharges = PushMax;
        float pushAt = -9f;
        string provisional = "";
        readonly ScorerLink link;

        public StreetHudStoryboard()
        {
            Scorer = new ComboScorer(new TrickTuning { graceTime = Grace });
            // The model link reads the run id and time through lambdas, so each callback sees the
            // values current when it fires, not those at construction.
            link = new ScorerLink(Model, () => runId, () => Now);
            link.Bind(Scorer);
        }

        /// <summary>
        /// Starts at -1 so the first Step lands on frame 0; Now reads 0 until then.
        /// </summary>
        public int FrameIndex { get; private set; } = -1;
        public float Now => FrameIndex < 0 ? 0f : FrameIndex / (float)Rate;
        /// <summary>
        /// Done once frame 1350 (22.5 s × 60) is reached, so frames 0 through 1350 are recorded,
        /// 1351 in all.
        /// </summary>
        public bool Done => FrameIndex >= LastFrame;
        /// <summary>Frame at which the script ends.</summary>
        public static int LastFrame => (int)Math.Round(Length * Rate * 1.0);

        /// <summary>Advances one frame and records the model's draw for it.</summary>
        public void Step()
        {
            if (Done) return;
            FrameIndex++;
            // Frame 0 takes no time, so beats at t = 0 see an unaged scorer and a run clock at its
            // seeded value.
            float dt = FrameIndex == 0 ? 0f : 1f / Rate;
            // The run clock advances only while Riding, so it freezes once the results show.
            if (mode == RunMode.Riding) runTime += dt;
            // Ticks before this frame's beats, so a trick or bank landing on this frame is not
            // aged by the frame's own dt.
            Scorer.Tick(dt);
            // Beat times round to frames (3.1 s is frame 186). Several beats due on one frame all
            // fire, in sheet order. The sheet must stay sorted by t, because the loop stops at the
            // first beat not yet due.
            while (beat < Script.Length
                   && (int)Math.Round(Script[beat].t * Rate) <= FrameIndex)
                Happen(Script[beat++]);
            // Drawn after the beats, so a frame shows what happened on it.
            Model.Frame(Facts(), Now);
        }

        /// <summary>
        /// Banked adds the score carried into the run to what the scorer has banked. Speed goes
        /// back to metres per second from the pump's whole km/h.
        /// </summary>
        public HudFacts Facts() => new HudFacts
        {
            mode = mode,
            runId = runId,
            runTime = runTime,
            parTime = Par,
            banked = carried + Scorer.Banked,
            pending = Scorer.PendingTotal,
            multiplier = Scorer.Multiplier,
            comboActive = Scorer.Active,
            grace01 = Scorer.Grace01,
            suspended = Scorer.Suspended,
            labels = Scorer.Labels,
            provisional = provisional,
            pushCharges = pushCharges,
            pushMax = PushMax,
            pushTooFast = false,
            pushLimit = PushLimit,
            speed = SpeedKmh(Now) / 3.6f,
            bailed = bailed,
            bailReason = bailReason,
            finalScore = finalScore,
            madeTrain = madeTrain,
            sessionBest = sessionBest,
            menuFocus = Menu.Focus,
            menuControls = Menu.ControlsOpen,
            menuFocusMoves = Menu.FocusMoves,
            controlsHeld = false,
        };

        // A pump around 38 km/h, plus a push's 9 km/h fading out over 1.5 s.
        int SpeedKmh(float t) => (int)Math.Round(
            38 + 7 * Math.Sin(t * 0.9) + (pushAt > 0f && t - pushAt < 1.5f ? 9 * (1 - (t - pushAt) / 1.5) : 0),
            MidpointRounding.AwayFromZero);

        void Happen(Beat b)
        {
            switch (b.kind)
            {
                case Kind.Start:
                    // The first run gets id 3, the same as FirstRunId, and later starts count up
                    // from there, so the second run is 4.
                    runId = runId == 0 ? 3 : runId + 1;
                    Scorer.ResetRun();
                    Scorer.Suspended = false;
                    // A start can seed the run part-way: the second run begins with 3720 carried
                    // and 33.7 s on the clock.
                    carried = b.banked;
                    runTime = b.runTime;
                    mode = RunMode.Riding;
                    // Cleared here, so a bail in one run does not block madeTrain in the next.
                    bailed = false;
                    bailReason = BailReason.None;
                    provisional = "";
                    pushCharges = PushMax;
                    pushAt = -9f;
                    finalScore = 0;
                    madeTrain = false;
                    break;
                // The provisional label shows while the trick is under way, and the scorer stays
                // suspended until the trick lands or the rider bails.
                case Kind.Prov: provisional = b.label; Scorer.Suspended = true; break;
                case Kind.Trick:
                    provisional = "";
                    Scorer.Suspended = false;
                    // ids is never reset by Start, so trick ids stay unique across runs.
                    Scorer.AddTrick(new TrickEvent
                    {
                        id = (++ids).ToString(CultureInfo.InvariantCulture),
                        family = b.family,
                        key = b.label,
                        label = b.label,
                        basePoints = b.basePoints,
                        linkBonus = b.link,
                        spotBonus = b.spotBonus,
                        spot = b.spot ?? "",
                    });
                    break;
                case Kind.Push:
                    // A push with no charge left does nothing. pushAt starts the 9 km/h boost that
                    // SpeedKmh fades out.
                    if (pushCharges > 0) { pushCharges--; pushAt = Now; }
                    break;
                case Kind.Bank: Scorer.Bank(); break;
                // Jumps the clock to 35.1 s, leaving 9.9 s to the 45 s par.
                case Kind.Low: runTime = 35.1f; break;
                case Kind.Bail:
                    // Any suspension from a provisional trick is lifted before the scorer bails.
                    Scorer.Suspended = false;
                    Scorer.Bail();
                    provisional = "";
                    bailed = true;
                    bailReason = BailReason.SidewaysLanding;
                    break;
                case Kind.Results:
                    // Pending points are banked first so the final score includes them.
                    Scorer.Bank();
                    finalScore = carried + Scorer.Banked;
                    // sessionBest only ever rises across runs.
                    sessionBest = Math.Max(sessionBest, finalScore);
                    // Needs both no bail this run and a run time within par. The second run
                    // reaches the results about 0.3 s after starting at 33.7 s.
                    madeTrain = !bailed && runTime <= Par;
                    mode = RunMode.Results;
                    break;
            }
        }

        /// <summary>Records the whole script into <paramref name="sink"/>.</summary>
        public static StreetHudStoryboard Record(HudRecordingSink sink)
        {
            var sb = new StreetHudStoryboard();
            var binder = new StreetHudBinder(sb.Model, sb.Keys, sink);
            while (!sb.Done)
            {
                sb.Step();
                // The sink's time and frame are set after Step, so what the binder records this
                // pass is stamped with the frame just stepped.
                sink.Now = sb.Now;
                sink.Frame = sb.FrameIndex;
                binder.Frame(sb.Now, 0f);
            }
            return sb;
        }

        enum Kind { Start, Prov, Trick, Push, Bank, Low, Bail, Results }

        /// <summary>
        /// Which fields are used depends on kind; t is seconds into the script.
        /// </summary>
        struct Beat
        {
            public float t;
            public Kind kind;
            public string label, spot;
            public TrickFamily family;
            public int basePoints, link, spotBonus, banked;
            public float runTime;
        }

        /// <summary>
        /// The beat sheet: a scored line with a push and a bank, a late trick
        /// and a bail, then a fresh run that goes straight to the results.
        /// </summary>
        static readonly Beat[] Script =
        {
            new Beat { t = 0.0f, kind = Kind.Start, banked = 1200, runTime = 4f },
            new Beat { t = 3.1f, kind = Kind.Prov, label = "50-50" },
            new Beat { t = 3.9f, kind = Kind.Trick, label = "50-50 · Kerb", spot = "Kerb",
                       family = TrickFamily.Rail, basePoints = 100, spotBonus = 20 },
            new Beat { t = 4.9f, kind = Kind.Prov, label = "BS 180" },
            new Beat { t = 5.4f, kind = Kind.Trick, label = "BS 180 Out",
                       family = TrickFamily.Spin, basePoints = 150, link = 30 },
            new Beat { t = 6.2f, kind = Kind.Push },
            new Beat { t = 7.0f, kind = Kind.Prov, label = "360 Indy" },
            new Beat { t = 7.9f, kind = Kind.Trick, label = "360 Indy",
                       family = TrickFamily.Grab, basePoints = 490, link = 50 },
            new Beat { t = 9.7f, kind = Kind.Bank },
            new Beat { t = 11.6f, kind = Kind.Low },
            new Beat { t = 12.3f, kind = Kind.Prov, label = "Tail Butter" },
            new Beat { t = 12.9f, kind = Kind.Trick, label = "Tail Butter 180",
                       family = TrickFamily.Butter, basePoints = 150 },
            new Beat { t = 14.3f, kind = Kind.Bail },
            new Beat { t = 17.4f, kind = Kind.Start, banked = 3720, runTime = 33.7f },
            new Beat { t = 17.7f, kind = Kind.Results },
        };
    }

    /// <summary>
    /// The words the scene says, in one place the test can grep against.
    /// </summary>
    public static class StreetHudText
    {
        public const string Score = "SCORE";
        public const string Time = "TIME";
        public const string Push = "PUSH";
        public const string Kmh = "KM/H";
        public const string Lost = "LOST";
        public const string Banked = "BANKED";
        public const string Bailed = "BAILED";
        public const string RunItBack = "RUN IT BACK";
        public const string Paused = "PAUSED";
        public const string ReRun = "RE-RUN";
        public const string NewBest = "NEW BEST";
        public const string BestThisSession = "BEST THIS SESSION";
        public const string Link = "+ LINK";
        public const string NewSpot = "NEW SPOT";
        public const string Place = "GOLDEN LINE";
        public const string PlaceSmall = "GOUGH ST. — SAN FRANCISCO, CA";
        public const string Brief = "GOLDEN LINE — RIDE DOWN GOUGH ST. TO THE SUBWAY ON TIME";
        /// <summary>The current place's title, or <see cref="PlaceSmall"/> when no place is loaded.</summary>
        public static string PlaceSmallNow => NorvaLor.Places.PlaceBoot.Current != null
            && !string.IsNullOrEmpty(NorvaLor.Places.PlaceBoot.Current.title)
            ? NorvaLor.Places.PlaceBoot.Current.title + " — SAN FRANCISCO, CA" : PlaceSmall;
        /// <summary>The brief under the same rule, naming the current place.</summary>
        public static string BriefNow => NorvaLor.Places.PlaceBoot.Current != null
            && !string.IsNullOrEmpty(NorvaLor.Places.PlaceBoot.Current.title)
            ? "GOLDEN LINE — RIDE DOWN " + NorvaLor.Places.PlaceBoot.Current.title
              + " TO THE SUBWAY ON TIME" : Brief;
        /// <summary>
        /// This join differs from TrickCallout.ChainJoin; the two chains are formatted separately.
        /// </summary>
        public const string ChainJoin = " / ";
        public const string Ellipsis = "…";
        public const string ParPrefix = "PAR ";
        /// <summary>Right edge of the chain row, as a fraction of the artboard width.</summary>
        public const float ChainRight = 0.45f;
        /// <summary>Left edge of the chain row, in artboard units.</summary>
        public const float ChainLeft = 96f;
        /// <summary>Padding kept free at the chain row's end, in artboard units.</summary>
        public const float ChainPad = 28f;
        /// <summary>Artboard units one character of the chain takes.</summary>
        public const float ChainCharUnits = 10f;

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Any other value gives an empty string.
        /// </summary>
        public static string Headline(HudHeadline h) => h switch
        {
            HudHeadline.MadeTheTrain => "MADE THE TRAIN",
            HudHeadline.MissedTheTrain => "MISSED THE TRAIN",
            HudHeadline.BailedAtTheFinish => "BAILED AT THE FINISH",
            _ => "",
        };

        /// <summary>The run's number, padded to three digits.</summary>
        public static string RunLabel(int runId) =>
            "RUN " + runId.ToString("000", Inv);

        /// <summary>
        /// Reasons not listed, None included, give an empty string.
        /// </summary>
        public static string BailReasonText(BailReason r) => r switch
        {
            BailReason.SidewaysLanding => "SIDEWAYS LANDING — LINE THE BOARD UP WITH YOUR TRAVEL",
            BailReason.HardImpact => "HARD IMPACT — TOO MUCH DROP, LAND ON THE SLOPE",
            BailReason.Crash => "CRASHED INTO AN OBSTACLE",
            BailReason.OutOfBounds => "OUT OF BOUNDS",
            _ => "",
        };

        /// <summary>
        /// Invariant grouping: 1234567 gives "1,234,567" whatever the machine's locale.
        /// </summary>
        public static string Number(int n) => n.ToString("N0", Inv);

        /// <summary>
        /// The counting line's digits, with comma grouping and the minus sign
        /// first, into a reused buffer so no per-frame allocation is made.
        /// Returns the number of characters written.
        /// </summary>
        public static int WriteNumber(int n, char[] buffer)
        {
            // Through a long so MinValue's magnitude does not overflow.
            long v = n;
            bool neg = v < 0;
            if (neg) v = -v;
            // The buffer must hold up to 14 characters, as int.MinValue writes "-2,147,483,648".
            int k = 0, digits = 0;
            // Digits are written lowest first, with a comma before every fourth, then the run is
            // reversed: -1234 writes "432,1-" and reads back "-1,234". The do-while writes "0" for
            // zero.
            do
            {
                if (digits > 0 && digits % 3 == 0) buffer[k++] = ',';
                buffer[k++] = (char)('0' + (int)(v % 10));
                v /= 10;
                digits++;
            } while (v > 0);
            if (neg) buffer[k++] = '-';
            Array.Reverse(buffer, 0, k);
            return k;
        }

        /// <summary>
        /// Shared with the callout so the HUD and the moment line format points and multipliers
        /// alike.
        /// </summary>
        public static string Points(int points) => TrickCallout.PointsText(points);
        public static string Multiplier(int m) => TrickCallout.MultiplierText(m);
        public static string Upper(string s) => string.IsNullOrEmpty(s) ? "" : s.ToUpperInvariant();
        public static string Spot(string spot) => string.IsNullOrEmpty(spot) ? "" : spot.ToUpperInvariant();
        /// <summary>The pad's caption for a speed limit, in the pad's own integer rounding.</summary>
        public static string Under(float limitMetresPerSecond)
            => "UNDER " + Kmh0(limitMetresPerSecond).ToString(Inv);
        /// <summary>Metres per second to the scene's whole km/h (1 m/s = 3.6 km/h).</summary>
        public static int Kmh0(float metresPerSecond)
            => (int)Math.Round(metresPerSecond * 3.6, MidpointRounding.AwayFromZero);

        /// <summary>Seconds to whole tenths, the SS.s arithmetic the scene's timer uses.</summary>
        public static int Tenths(float seconds)
            => seconds <= 0f ? 0 : (int)Math.Round(seconds * 10.0, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Whole tenths to a timer string.  One arithmetic for the scene;
        /// <see cref="Clock"/> composes it, and the scene uses it through a
        /// <see cref="TimeCache"/>.
        /// </summary>
        public static string ClockFromTenths(int tenths)
        {
            // Negative tenths clamp to "0:00.0".
            if (tenths < 0) tenths = 0;
            // Minutes are unpadded and seconds padded to two: 754 tenths gives "1:15.4".
            int secs = tenths / 10;
            int m = secs / 60;
            int s = secs - m * 60;
            int t = tenths - secs * 10;
            return m.ToString(Inv) + ":" + (s < 10 ? "0" : "") + s.ToString(Inv) + "."
                   + t.ToString(Inv);
        }

        public static string Clock(float seconds) => ClockFromTenths(Tenths(seconds));

        /// <summary>
        /// How many characters the chain row holds on an artboard of the given
        /// width; unlimited when the width is not a positive finite number.
        /// </summary>
        public static int ChainBudget(float artboardWidth, float leftInset = 0f)
        {
            // NaN fails the positive test, so NaN, infinity and non-positive widths all mean no
            // limit.
            if (!(artboardWidth > 0f) || float.IsInfinity(artboardWidth)) return int.MaxValue;
            // A negative inset counts as zero. At width 1920: 864 − 96 − 28 = 740 units, which is
            // 74 characters.
            float room = ChainRight * artboardWidth - ChainLeft - Math.Max(0f, leftInset) - ChainPad;
            return room <= 0f ? 0 : (int)Math.Floor(room / ChainCharUnits);
        }

        /// <summary>
        /// The chain row: labels oldest-first in upper case, joined by
        /// <see cref="ChainJoin"/>, at most <paramref name="max"/> of them, and
        /// older ones folded behind <see cref="Ellipsis"/> until the row fits
        /// <paramref name="budget"/> characters (the newest label always stays).
        /// </summary>
        public static string Chain(IReadOnlyList<string> labels, int max = 4, int budget = int.MaxValue)
        {
            if (labels == null || labels.Count == 0 || max <= 0) return "";
            // The count limit applies first. Then the oldest labels fold one by one until the row
            // fits, but the newest never folds, so one over-long label can still exceed the
            // budget.
            int from = Math.Max(0, labels.Count - max);
            while (from < labels.Count - 1 && ChainLength(labels, from) > budget) from++;
            var sb = new StringBuilder();
            // The ellipsis appears only when something was folded.
            if (from > 0) sb.Append(Ellipsis).Append(ChainJoin);
            for (int i = from; i < labels.Count; i++)
            {
                if (i > from) sb.Append(ChainJoin);
                sb.Append(Upper(labels[i]));
            }
            return sb.ToString();
        }

        static int ChainLength(IReadOnlyList<string> labels, int from)
        {
            // Counts exactly what Chain emits, the ellipsis and its join included. A null label
            // counts as empty, as Upper turns it into "".
            int length = from > 0 ? Ellipsis.Length + ChainJoin.Length : 0;
            for (int i = from; i < labels.Count; i++)
                length += (labels[i]?.Length ?? 0) + (i > from ? ChainJoin.Length : 0);
            return length;
        }

        /// <summary>
        /// Caches a timer string per whole-tenth value, filled on demand, so
        /// steady readings do not allocate.
        /// </summary>
        public sealed class TimeCache
        {
            string[] byTenths = new string[0];
            public string Get(int tenths)
            {
                if (tenths < 0) tenths = 0;
                // Grows by doubling, to at least ten minutes' worth of tenths,
                // so a climbing timer rarely copies the array.
                if (tenths >= byTenths.Length)
                    Array.Resize(ref byTenths,
                                 Math.Max(tenths + 1, Math.Max(600, byTenths.Length * 2)));
                // Negative values share the zero entry; each string is formatted once and then
                // reused.
                return byTenths[tenths] ?? (byTenths[tenths] = ClockFromTenths(tenths));
            }
        }

        /// <summary>
        /// Caches a string per non-negative value below a fixed ceiling, filled
        /// on demand, so per-frame counters do not allocate.  Values outside
        /// the range are formatted each time.
        /// </summary>
        public sealed class IntCache
        {
            /// <summary>
            /// Holds 0 through max inclusive: IntCache(99) caches "0" to "99".
            /// </summary>
            public IntCache(int max) { values = new string[max + 1]; }
            public string Get(int n)
                => n >= 0 && n < values.Length
                   ? values[n] ?? (values[n] = n.ToString(Inv))
                   : n.ToString(Inv);
            readonly string[] values;
        }
    }
}
