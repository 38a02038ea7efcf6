using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using NorvaLor.Look;
using NorvaLor.Menu;
using NorvaLor.Online;
using NorvaLor.Places;

namespace NorvaLor
{
    /// <summary>
    /// Keeps the lesson plan (saved to lessons.json) and shows the current lesson as a card: the keys as
    /// a row of symbols with the words under them, arriving when the lesson comes up and fading when it
    /// goes. Lessons are ticked off from the rider's measured acts.
    /// </summary>
    [DefaultExecutionOrder(12)]
    public sealed class LessonRider : MonoBehaviour
    {
        /// <summary>
        /// The same 0.3 serves as the card's fade-out time in seconds, the time steering must be
        /// held in seconds, and the stick deflection below which steering re-arms.
        /// </summary>
        public const float OutTime = 0.3f;

        public static LessonRider Instance { get; private set; }
        public LessonPlan Plan { get; private set; }
        /// <summary>the lesson on screen — null when none is.</summary>
        public Lesson Shown { get; private set; }
        /// <summary>where the plan is kept, or null when not — from -lessonsSave, else beside the game's save.</summary>
        public string SavePath { get; private set; }
        /// <summary>the lesson that just left, so its card can fade out.</summary>
        private Lesson leaving;
        /// <summary>when the shown lesson came up and when the last one went.</summary>
        private float shownAt = float.NegativeInfinity, goneAt = float.NegativeInfinity;

        /// <summary>on by default; switched with SetOn.</summary>
        public static bool On { get; private set; } = true;

        private RiderController rider;
        private FlatTracker flat;
        private ControlKeys ownKeys;
        private bool familyFixed;
        private LessonMark mark;

        /// <summary>
        /// Turns the lesson cards on or off; off clears the card on screen.
        /// </summary>
        public static void SetOn(bool on)
        {
            // Switching on draws nothing by itself. The card comes back on the next Update that
            // finds a current lesson.
            On = on;
            if (!on && Instance != null) Instance.Clear();
        }

        /// <summary>skip every lesson and dismiss the card.</summary>
        public static void SkipAll()
        {
            if (Instance == null) return;
            Instance.Plan.SkipAll();
            Instance.Clear();
        }

        /// <summary>start the lessons over.</summary>
        public static void RestartAll()
        {
            if (Instance != null) Instance.Plan.Restart();
        }

        /// <summary>Adds the rider to host unless the command line turns lessons off (-lessons off) or another driver runs (-autopilot / -tape / -film / -riglab) without -lessons on.</summary>
        public static void MaybeStart(GameObject host)
        {
            // An argument's value is read only when another argument follows it. A trailing
            // "-lessons" therefore counts as neither on nor off.
            string[] a = Environment.GetCommandLineArgs();
            int lesson = Array.IndexOf(a, "-lessons");
            string onOff = lesson >= 0 && lesson + 1 < a.Length ? a[lesson + 1] : null;
            bool other = false;
            foreach (string f in new[] { "-autopilot", "-tape", "-film", "-riglab" })
            {
                if (Array.IndexOf(a, f) >= 0) other = true;
            }
            // "off" always wins. When another driver runs, only an explicit "on" keeps the
            // lessons.
            if (onOff == "off" || (other && onOff != "on")) return;
            // AddComponent runs Awake at once, so Plan already exists when SavePath and the keys
            // are set just below.
            Instance = host.AddComponent<LessonRider>();
            int save = Array.IndexOf(a, "-lessonsSave");
            if (save >= 0 && save + 1 < a.Length) Instance.SavePath = Path.GetFullPath(a[save + 1]);
            int family = Array.IndexOf(a, "-lessonsFamily");
            Instance.ownKeys = new ControlKeys();
            // Any value other than "ps" or "xbox" selects the keyboard family.
            if (family >= 0 && family + 1 < a.Length) Instance.ownKeys.SetFamily(a[family + 1] == "ps" ? ControlFamily.PlayStation : a[family + 1] == "xbox" ? ControlFamily.Xbox : ControlFamily.Keyboard);
            // This is set whenever the flag is present, even without a value. In that case ownKeys
            // keeps its default family and the HUD binder's keys are ignored.
            Instance.familyFixed = family >= 0;
        }

        void Awake()
        {
            Plan = new LessonPlan(null);
            // Every change to the plan rewrites the save file.
            Plan.Changed += Save;
            Plan.LearnedNow += l => Debug.Log($"[Lessons] learned {l.id} ({Plan.NotLearned} to go)");
        }

        void OnEnable() => OffscreenCapture.OverlayTop += DrawOnStill;
        void OnDisable() => OffscreenCapture.OverlayTop -= DrawOnStill;
        void OnDestroy()
        {
            Unhook();
            if (Instance == this) Instance = null;
        }

        // load: lessons.json beside the game's save unless -lessonsSave names one; no save yet means from the start.
        private bool loaded;
        private void Load()
        {
            loaded = true;
            // The path is worked out on first use rather than at start, so the game's own save
            // path has a chance to be set. For example, a game save at saves/slot.sav puts the
            // plan at saves/lessons.json.
            if (SavePath == null && NorvaLor.Menu.GameFlow.Instance != null && !string.IsNullOrEmpty(NorvaLor.Menu.GameFlow.Instance.SavePath))
                SavePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(NorvaLor.Menu.GameFlow.Instance.SavePath)) ?? "", "lessons.json");
            string path = SavePath;
            if (path == null || !File.Exists(path)) { Debug.Log("[Lessons] no lessons kept yet: from the start" + (path == null ? " (not kept)" : "")); return; }
            try
            {
                // Save is unhooked during the load so that applying the saved plan does not write
                // the file back while it is being read.
                Plan.Changed -= Save;
                Plan.FromSaved(JsonUtility.FromJson<LessonPlan.Saved>(File.ReadAllText(path)));
                Debug.Log($"[Lessons] read {path}: {Plan.NotLearned} to learn" + (Plan.Skipped ? ", skipped" : ""));
            }
            catch (Exception e) { Debug.LogWarning($"[Lessons] {path} not read ({e.Message}): from the start"); }
            finally { Plan.Changed += Save; }
        }

        // save: written to a .tmp file, then moved over the old one.
        private void Save()
        {
            if (SavePath == null) return;
            try
            {
                string tmp = SavePath + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(Plan.ToSaved(), true));
                // File.Move throws when the target exists, so the old file is deleted first. The
                // new content is fully written to .tmp before that.
                if (File.Exists(SavePath)) File.Delete(SavePath);
                File.Move(tmp, SavePath);
            }
            catch (Exception e) { Debug.LogWarning("[Lessons] not kept: " + e.Message); }
        }

        // rider: hooked once it's around — the acts the lessons count.
        private void Hook()
        {
            // This is retried every FixedUpdate until a player rider exists.
            rider = NorvaLor.Online.RemoteRiderView.FindPlayer<RiderController>();
            if (rider == null) return;
            rider.Pushed += OnPushed;
            rider.AirEnded += OnAirEnded;
            rider.ButterEnded += OnButterEnded;
            rider.ResetPerformed += OnReset;
        }
        private void Unhook()
        {
            if (rider != null)
            {
                rider.Pushed -= OnPushed;
                rider.AirEnded -= OnAirEnded;
                rider.ButterEnded -= OnButterEnded;
                rider.ResetPerformed -= OnReset;
            }
            if (flat != null && flat.Line != null)
            {
                flat.Line.Scored -= OnFlatScored;
                flat.Line.RodeOut -= OnRodeOut;
            }
        }

        private void OnPushed() => Plan.Did("push");

        private void OnAirEnded(AirResult r)
        {
            // A bailed air ticks nothing, not even its takeoff.
            if (r.landing == LandingQuality.Bail) return;
            if (r.from == TakeoffFrom.Ground && r.popped) Plan.Did("pop");
            if (r.from == TakeoffFrom.Rail) Plan.Did("rail");
            // A grab counts for the lesson once it is held 0.15 s, whatever the scorer's minimum.
            if (r.bestGrabHold >= 0.15f) Plan.Did("grab");
        }
        private void OnButterEnded(ButterResult b)
        {
            float rot = b.spinYaw;
            // A butter is held when a pop ended it, or when its yaw settled within the tuning's
            // window of a whole half turn. For example, 190° is 10° off 180°, so it is held if the
            // window is at least 10.
            bool held = b.endedByPop || Mathf.Abs(TrickRules.Wrap180(rot - Mathf.Round(rot / 180f) * 180f)) <= rider.tuning.butterSettleWindow;
            // Butters under 0.25 s tick nothing.
            if (!held || b.duration < 0.25f) return;
            Plan.Did("press");
            if (FlatRules.Steps(rot) >= 1) Plan.Did("spin");
        }
        private void OnFlatScored(FlatMove m)
        {
            if (m.kind == FlatMoveKind.SwitchUp) Plan.Did("swap");
            else if (m.kind == FlatMoveKind.PopOut) Plan.Did("ollieout");
        }
        /// <summary>
        /// Every ridden-out line counts, whatever its links or points.
        /// </summary>
        private void OnRodeOut(int links, int distinct, int points) => Plan.Did("line");
        private void OnReset()
        {
            Clear();
            steerHeld = 0f;
            steerArmed = true;
        }

        private void Clear()
        {
            if (mark != null) { mark.Destroy(); mark = null; }
            // The card is kept as leaving so it can still fade after a clear.
            if (Shown != null) { leaving = Shown; goneAt = UiClock.Now; }
            Shown = null;
        }

        // held steering: ticks "steer" once held OutTime on the ground, armed again when the stick eases back.
        private float steerHeld;
        private bool steerArmed = true;

        void FixedUpdate()
        {
            // The load waits until a rider is hooked, by which time the game's save path can be
            // known.
            if (rider == null) { Hook(); if (rider == null) return; }
            if (!loaded) Load();
            // The flat tracker is looked up until found. Its line events are subscribed only if it
            // has a Line at that moment.
            if (flat == null && (flat = FlatTracker.For(rider)) != null && flat.Line != null)
            {
                flat.Line.Scored += OnFlatScored;
                flat.Line.RodeOut += OnRodeOut;
            }
            float deflected = Mathf.Abs(rider.Steer);
            // Steering needs 0.6 deflection on the ground. Re-arming needs the stick back under
            // 0.3. A stick between 0.3 and 0.6 resets the hold time but does not re-arm, so one
            // long lean ticks "steer" only once.
            if (rider.State == RideState.Grounded && deflected >= 0.6f)
            {
                steerHeld += Time.fixedDeltaTime;
                if (steerArmed && steerHeld >= OutTime) { Plan.Did("steer"); steerArmed = false; }
            }
            else
            {
                steerHeld = 0f;
                if (deflected < OutTime) steerArmed = true;
            }
        }

        void Update()
        {
            // No card while lessons are off, while a place is booted, or while the rider is bailed.
            if (rider == null) return;
            bool free = PlaceBoot.Current == null;
            // The current lesson depends on the rider's z position along the course.
            Lesson now = On && free && rider.State != RideState.Bailed ? Plan.Current(rider.transform.position.z) : null;
            // This compares references, so the same lesson object keeps its card and mark without
            // restarting the arrival.
            if (now != Shown)
            {
                if (Shown != null) { leaving = Shown; goneAt = UiClock.Now; }
                mark?.FadeOut(); // the old mark fades out as the card leaves
                mark = null;
                Shown = now;
                shownAt = UiClock.Now;
                if (now != null)
                {
                    mark = LessonMark.Spray(now, KeysNow(), rider);
                    Debug.Log($"[Lessons] {now.id} at z {rider.transform.position.z:F0} ({Plan.Count(now.id)} of {now.need})");
                }
            }
            // The mark is lit from the rider's position every frame it exists.
            if (mark != null) mark.Light(rider.transform.position);
        }

        /// <summary>The keys the cards show — the HUD binder's, or ownKeys when there is none or the command line fixed the family.</summary>
        private ControlKeys KeysNow()
        {
            var binder = StreetHudBinder.Current;
            // A family fixed on the command line wins over the HUD binder's keys.
            return familyFixed || binder == null ? ownKeys : binder.Keys;
        }

        // OnGUI: the card on screen, on repaint only; DrawOnStill puts it onto captured stills.
        private void OnGUI()
        {
            // IMGUI calls OnGUI for each event. Drawing only on Repaint paints the card once per
            // frame.
            if (Event.current.type != EventType.Repaint) return;
            // A lower GUI.depth draws on top of other OnGUI layers.
            GUI.depth = -891;
            PanelPainter.PaintGui(ListFor(new Vector2(Screen.width, Screen.height)));
        }
        private bool DrawOnStill(Texture2D still)
        {
            return PanelPainter.OntoStill(still, ListFor(new Vector2(still.width, still.height)));
        }

        /// <summary>The card's panel list for a screen or still of the given size — null when nothing shows.</summary>
        public PanelList ListFor(Vector2 size)
        {
            PanelFont font = PanelFont.Get();
            if (font == null) return null;
            var binder0 = StreetHudBinder.Current;
            // && binds tighter than ||. Any one of these hides the card: hidden prompts, the bare
            // online panel, or an open run menu.
            if (binder0 != null && binder0.PromptsHidden || OnlinePanel.Bare || RunManager.Instance != null && RunManager.Instance.Menu.IsOpen) return null;
            // A departing card still draws while it fades out.
            float now = UiClock.Now;
            Lesson card = Shown;
            float amt = 1f, since = now - shownAt;
            if (card == null)
            {
                card = leaving;
                // The fade is linear over OutTime. For example, 0.15 s after leaving gives amt =
                // 0.5, and at 0.3 s nothing draws.
                amt = 1f - (now - goneAt) / OutTime;
                since = 1f; // settled: no arrival
                if (card == null || amt <= 0f) return null;
            }
            var keys = KeysNow();
            var names = new string[card.keys.Length];
            for (int i = 0; i < names.Length; i++) names[i] = keys.Name(card.keys[i]).Value;
            // With no layout scale from the HUD, 1.2 is used. On a 720-pixel-tall screen that
            // gives scale 720 × 1.2 / 1080 = 0.8.
            float ui = StreetHudBinder.LayoutScale > 0f ? StreetHudBinder.LayoutScale : 1.2f;
            float scale = size.y * ui / 1080f;
            var list = new PanelList { State = "lesson" };
            // The card sits clear of the prompt line at the bottom.
            float detailsY = 141f * scale;
            // The row may use the width less a 96-unit margin on each side, and the height above
            // the bottom 141 units.
            var band = Rect.MinMaxRect(96f * scale, 0f, size.x - 96f * scale, size.y - detailsY);
            var row = PanelBuild.PromptRow(list, names, card.words, keys.Family, band, scale, 32.5f, 12.9f, 11f, font);
            if (row.width <= 0) return null;
            // The row is recentred horizontally on the screen, with the shift rounded to whole
            // pixels.
            float dx = Mathf.Round(size.x * 0.5f - row.center.x);
            for (int i = 0; i < list.Items.Count; i++)
            {
                var it = list.Items[i];
                it.R.x += dx; it.X += dx; it.Ink.x += dx;
                list.Items[i] = it;
            }
            // The card arrives after it comes up and fades with amt as it leaves.
            PromptRows.Arrive(list, 0, since, Mathf.Clamp01(amt), scale, true);
            return list;
        }
    }

    /// <summary>
    /// Gathers trick events for the current segment as provisional and commits them — with the
    /// clean-landing bonus — to the combo scorer only when the landing scores; bails drop them.
    /// </summary>
    public class TrickComposer
    {
        public int RunId { get; private set; }
        public IReadOnlyList<TrickEvent> Provisional => provisional;
        // the provisional tricks joined, for the banner's trick line.
        public string ProvisionalLabel { get; private set; } = "";
        public ComboScorer Scorer { get; }

        readonly TrickTuning t;
        readonly List<TrickEvent> provisional = new List<TrickEvent>();
        readonly HashSet<string> spotsRun = new HashSet<string>();
        // Spot bonuses earned this segment — handed to the bank with the trick events, only on commit.
        readonly HashSet<string> spotsPending = new HashSet<string>();
        // Objects bonked this combo — a second bonk on the same one doesn't count; cleared when the
        // combo is banked or lost.
        readonly HashSet<int> bonkedThisCombo = new HashSet<int>();
        bool segmentScored;
        bool havePendingSlide;
        RailSlide pendingSlide;

        public TrickComposer(TrickTuning tuning, ComboScorer scorer)
        {
            t = tuning;
            Scorer = scorer;
            // A bonked object counts again once the combo is banked or lost.
            scorer.PointsBanked += _ => bonkedThisCombo.Clear();
            scorer.PointsLost += _ => bonkedThisCombo.Clear();
        }

        /// <summary>
        /// The combo is open while the scorer holds a combo or tricks wait for a landing. Link
        /// bonuses need this.
        /// </summary>
        bool ComboOpen => Scorer.Active || provisional.Count > 0;

        /// <summary>A new run: the ids, the provisional tricks, the spots and the scorer start over.</summary>
        public void ResetRun(int runId)
        {
            RunId = runId;
            provisional.Clear();
            segmentScored = false;
            havePendingSlide = false;
            ProvisionalLabel = "";
            spotsRun.Clear();
            spotsPending.Clear();
            bonkedThisCombo.Clear();
            Scorer.ResetRun();
        }

        public void OnTakeoff()
        {
            // A takeoff with tricks still pending keeps segmentScored, so a clean landing later
            // can still earn its bonus.
            if (provisional.Count == 0) segmentScored = false;
        }

        /// <summary>
        /// A slide's end: a bail drops it, a hop-off scores it now, any other exit holds it pending
        /// for the landing to resolve.
        /// </summary>
        public void OnRailEnded(RailSlide s)
        {
            if (s.exit == RailExit.Bail)
            {
                // A bail drops any slide still waiting for its landing.
                havePendingSlide = false;
                return;
            }
            if (s.exit == RailExit.Hop)
            {
                AddSlide(s, 0);
                return;
            }
            pendingSlide = s;
            havePendingSlide = true;
        }

        public void OnAirEnded(AirResult r)
        {
            if (r.landing == LandingQuality.Bail)
            {
                havePendingSlide = false;
                return;
            }
            // A grab counts only with a valid id and at least grabMinHold seconds held.
            bool grabbed = r.grabId >= 0 && r.grabTime >= t.grabMinHold;
            // The id is clamped into GrabKind's range. A negative id becomes 0 but is already not
            // a grab.
            var grab = (GrabKind)Mathf.Clamp(r.grabId, 0, 6);
            if (havePendingSlide)
            {
                var s = pendingSlide;
                havePendingSlide = false;
                bool across = TrickRules.IsAcross(s.kind);
                if (grabbed && !r.endedOnRail)
                {
                    // A grabbed pop off a rail is both tricks: the slide as it was, the air with the spin.
                    AddSlide(s, 0);
                    int airSpin = TrickRules.RailSpinDegrees(r.netYaw, across);
                    AddAir(r, airSpin, true, grab, true);
                }
                else if (r.endedOnRail)
                {
                    AddSlide(s, 0);
                    // The grab scores as its own linked event.
                    if (grabbed) AddAir(r, 0, true, grab, true);
                }
                else
                {
                    // With no grab, the spin off the rail becomes the slide's Out spin.
                    AddSlide(s, TrickRules.RailSpinDegrees(r.netYaw, across));
                }
                return;
            }
            if (r.endedOnRail)
            {
                // An air ending on a rail scores only its grab with no spin, linked only when it
                // also took off from a rail.
                if (grabbed) AddAir(r, 0, true, grab, r.from == TakeoffFrom.Rail);
                return;
            }
            // Airs from a rail use the quarter-turn rail rule with the across read from the start
            // yaw. For example, 250° across gives 270. From the ground, 250° is 70° off 180°,
            // beyond 20°, so it floors to 180.
            int airDegrees = r.from == TakeoffFrom.Rail
                ? TrickRules.RailSpinDegrees(r.netYaw, TrickRules.IsAcross(r.startYaw))
                : TrickRules.AirSpinDegrees(r.netYaw);
            if (airDegrees > 0 || grabbed) AddAir(r, airDegrees, grabbed, grab, r.from == TakeoffFrom.Rail);
        }

        /// <summary>The landing scored: the provisional events go to the scorer, their spot bonuses
        /// count for the run, and a clean landing adds its bonus.</summary>
        public void OnLandingCommitted(LandingQuality q)
        {
            // Pending tricks reach the scorer in the order they happened.
            foreach (var e in provisional) Scorer.AddTrick(e);
            spotsRun.UnionWith(spotsPending);
            spotsPending.Clear();
            // The clean bonus needs at least one trick added this segment and an active combo.
            if (q == LandingQuality.Clean && segmentScored && Scorer.Active)
                Scorer.AddBonus(t.cleanLandingBonus, "Clean Landing");
            provisional.Clear();
            segmentScored = false;
            ProvisionalLabel = "";
        }

        public void OnButterEnded(ButterResult b)
        {
            // Butters go straight to the scorer, not the provisional list, so a later bail does
            // not drop them here.
            if (!b.eligible || b.duration < t.butterMinDuration) return;
            bool linked = b.sinceLanding <= t.linkWindow;
            bool fromAir = linked && b.lastFlightFrom == TakeoffFrom.Butter;
            bool fromRail = linked && b.lastFlightFrom == TakeoffFrom.Rail;
            bool transfer = (fromAir || fromRail) && ComboOpen;
            // Only the label carries "to "; the key is built without it, so transfer and plain
            // butters of one kind share a row.
            string name = TrickRules.ButterName(b.nose, b.spinSteps, fromAir);
            // The id is this run's butter ordinal, so a butter event stays its own row across combos.
            Scorer.AddTrick(new TrickEvent
            {
                id = $"{RunId}:butter{b.index}",
                family = TrickFamily.Butter,
                key = "butter:" + TrickRules.ButterName(b.nose, b.spinSteps, false),
                label = name,
                basePoints = TrickRules.ButterPoints(t, b.nose, b.duration, b.spinSteps),
                withSpin = b.spinSteps > 0,
                linkBonus = transfer ? t.linkBonus : 0,
            });
        }

        public void OnBonk(BonkResult b)
        {
            // HashSet.Add returns false on a repeat, so the second bonk on the same object is
            // ignored.
            if (!bonkedThisCombo.Add(b.objectId)) return;
            string tag = TrickRules.SpotTag(b.kind);
            Add(new TrickEvent
            {
                id = $"{RunId}:bonk{b.index}",
                family = TrickFamily.Bonk,
                // The key follows the kind, so each kind of bonk is its own row.
                key = "bonk:" + b.kind,
                label = TrickRules.BonkName(b.kind),
                basePoints = t.bonk,
                spotBonus = SpotBonus(b.kind),
                spot = tag,
            });
        }

        // Earned the first time a spot kind shows up this run; pending until the landing commits.
        int SpotBonus(string kind)
        {
            // The check has a side effect: the first call for a kind in a segment claims the
            // bonus. Later calls in the same segment get 0.
            if (t.newSpot <= 0 || !TrickRules.CountsAsSpot(kind) || spotsRun.Contains(kind) || spotsPending.Contains(kind)) return 0;
            spotsPending.Add(kind);
            return t.newSpot;
        }

        public void OnBailed()
        {
            provisional.Clear();
            spotsPending.Clear();
            segmentScored = false;
            havePendingSlide = false;
            ProvisionalLabel = "";
            // A bail drops pending spot bonuses, but spots already committed this run stay used.
            Scorer.Bail();
        }

        public void OnPushed() => Scorer.Bank();

        void AddSlide(RailSlide s, int spinOut)
        {
            // Slides shorter than railMinDuration score nothing, even after a pending slide has
            // been cleared for them.
            if (s.duration < t.railMinDuration) return;
            bool linked = (s.viaHop || s.from == TakeoffFrom.Rail || s.from == TakeoffFrom.Butter) && ComboOpen;
            string tag = TrickRules.SpotTag(s.spot);
            // The key leaves out the "to " prefix so a hopped-on slide shares a row with the same
            // slide entered any other way.
            string key = TrickRules.WithSpot(TrickRules.SlideName(s.kind, s.spinOnDegrees, spinOut, false), tag);
            Add(new TrickEvent
            {
                id = $"{RunId}:slide{s.index}",
                family = TrickFamily.Rail,
                key = "slide:" + key,
                label = TrickRules.WithSpot(TrickRules.SlideName(s.kind, s.spinOnDegrees, spinOut, s.viaHop), tag),
                spotBonus = SpotBonus(s.spot),
                spot = tag,
                basePoints = TrickRules.SlidePoints(t, s.kind, s.duration, s.spinOnDegrees, spinOut),
                withSpin = s.spinOnDegrees > 0 || spinOut > 0,
                linkBonus = linked ? t.linkBonus : 0,
            });
        }

        void AddAir(AirResult r, int spinDegrees, bool grabbed, GrabKind grab, bool linked)
        {
            string label = TrickRules.AirName(spinDegrees, grabbed, grab);
            if (label == null) return;
            bool linkNow = linked && ComboOpen;
            Add(new TrickEvent
            {
                id = $"{RunId}:{r.segmentId}:air",
                family = grabbed ? TrickFamily.Trick : TrickFamily.Spin,
                key = "air:" + label,
                label = label,
                basePoints = TrickRules.AirPoints(t, spinDegrees, grabbed, r.grabTime, r.grabSpinTime, r.flightTime),
                withSpin = grabbed && spinDegrees > 0,
                linkBonus = linkNow ? t.linkBonus : 0,
            });
        }

        // The event joins the segment and the banner's trick line is rebuilt.
        void Add(TrickEvent e)
        {
            provisional.Add(e);
            segmentScored = true;
            var sb = new System.Text.StringBuilder();
            foreach (var p in provisional)
            {
                if (sb.Length > 0) sb.Append("  ›  ");
                sb.Append(p.label);
            }
            ProvisionalLabel = sb.ToString();
        }
    }
}
