using System;
using System.Collections.Generic;

namespace NorvaLor
{
    /// <summary>
    /// The street HUD's model: a plain-data view of the current run, with states, events and
    /// timing kept here so those can be replayed deterministically. No Unity types, and nothing
    /// here draws.
    /// </summary>
    /// <remarks>
    /// The <b>scorer</b> is the only authority on points: it speaks in events (points banked,
    /// points lost, always with the run they were earned in), and the derived facts – grace,
    /// the provisional trick, the label chain, the bail flag, the push charges – are re-read
    /// every frame by <see cref="Frame"/>.
    /// </remarks>
    public sealed class StreetHudModel
    {
        // --- Timing, in seconds, on the stamped run clock -----------------------------------

        /// <summary>
        /// How long a trick stays after it lands: lit for <see cref="TrickHold"/>, faded over
        /// <see cref="TrickFade"/>.
        /// </summary>
        public const float TrickHold = 2f;
        public const float TrickFade = 0.35f;
        public const float BriefTime = 2.3f;
        public const float PromptTime = 5f;
        public const float FlyTime = 0.28f;
        public const float CountTime = 0.4f;
        public const float UnderlineHold = 1.7f;
        public const float StampTime = 1.33f;
        public const float LossTime = 1f;

        /// <summary>Remaining time, in seconds, under which the clock runs low.</summary>
        public const float LowTime = 10f;

        public const int LogSize = 16;

        /// <summary>
        /// A far-past sentinel: a time set to it is never inside any hold window, and Counting
        /// treats it as no count-up.
        /// </summary>
        public const float Never = -1000000f;

        /// <summary>The character budget handed to <see cref="StreetHudText.Chain"/>.</summary>
        public int ChainBudget { get; set; } = int.MaxValue;

        /// <summary>Delay before the next run's brief; taken by the run that shows it.</summary>
        public static float HoldNextBrief;

        private int pending, multiplier = 1;
        private readonly StreetHudText.TimeCache times = new StreetHudText.TimeCache();
        private readonly StreetHudText.IntCache speeds = new StreetHudText.IntCache(400);
        private readonly HudOneShot[] oneShots;

        private bool sawRun;
        private bool pushesSeen;
        private bool menuSeen;
        private RunMode lastFrameMode;
        private int bestBefore;

        // The chain line is rebuilt only when its labels or its budget change.
        private readonly string[] chainSeen = new string[4];
        /// <summary>
        /// -1 never equals a real label count, so the first SetChain always rebuilds.
        /// </summary>
        private int chainCount = -1, chainBudgetSeen = int.MaxValue;

        // The last shown values, so their texts are reshaped only when they change.
        private string underWayRaw = "";
        /// <summary>
        /// Sentinels that no real value matches, so the first frame always shapes these texts.
        /// </summary>
        private int underKmh = int.MinValue;
        private int timeTenths = -1, speedKmh = -1;

        public HudValueGroup Values { get; } = new HudValueGroup();

        public HudText Time { get; }
        public HudNumber Remaining { get; }
        public HudText Score { get; }
        public HudNumber ScoreValue { get; }
        public HudText Pending { get; }
        public HudNumber PendingValue { get; }
        public HudText Multiplier { get; }
        public HudNumber MultiplierValue { get; }
        public HudText Chain { get; }
        public HudNumber Grace { get; }
        public HudText TrickName { get; }
        public HudText TrickSpot { get; }
        public HudText TrickPoints { get; }
        public HudText UnderWay { get; }
        public HudText EndPoints { get; }
        public HudText EndTotal { get; }
        public HudText EndMultiplier { get; }
        public HudNumber EndMultiplierValue { get; }
        public HudText Under { get; }
        public HudText Speed { get; }
        public HudNumber SpeedValue { get; }
        public HudText BailReasonText { get; }
        public HudText Headline { get; }
        public HudText FinalScore { get; }
        public HudNumber FinalScoreValue { get; }
        public HudText ResultTime { get; }
        public HudText Par { get; }
        public HudText Best { get; }
        public HudText RunLabel { get; }

        public HudOneShot RunStarted { get; } = new HudOneShot();
        public HudOneShot BriefStarted { get; } = new HudOneShot();
        public HudOneShot TrickAdded { get; } = new HudOneShot();
        public HudOneShot PendingGrew { get; } = new HudOneShot();
        public HudOneShot MultiplierUp { get; } = new HudOneShot();
        public HudOneShot Banked { get; } = new HudOneShot();
        public HudOneShot Lost { get; } = new HudOneShot();
        public HudOneShot StampCleared { get; } = new HudOneShot();
        public HudOneShot PushUsed { get; } = new HudOneShot();
        public HudOneShot PushBack { get; } = new HudOneShot();
        public HudOneShot Bailed { get; } = new HudOneShot();
        public HudOneShot ResultsUp { get; } = new HudOneShot();
        public HudOneShot NewBest { get; } = new HudOneShot();
        public HudOneShot PauseOpened { get; } = new HudOneShot();
        public HudOneShot PauseClosed { get; } = new HudOneShot();
        public HudOneShot FocusMoved { get; } = new HudOneShot();
        public HudOneShot LowSecond { get; } = new HudOneShot();

        /// <summary>Which run the HUD is showing. Zero until the first one is seen.</summary>
        public int RunId { get; private set; }
        public bool HasBrief { get; private set; }
        public RunMode Mode { get; private set; }
        public bool InResults => Mode == RunMode.Results;
        public bool Hidden { get; private set; }

        public float RunStartedAt { get; private set; } = Never;
        public float ModeChangedAt { get; private set; } = Never;

        // --- Tricks -------------------------------------------------------------------------

        public bool HasTrick { get; private set; }
        public bool TrickLink { get; private set; }
        public bool TrickNewSpot { get; private set; }
        public int TrickPointsValue { get; private set; }
        public float TrickAt { get; private set; } = Never;
        public float TrickHoldUntil { get; private set; } = Never;
        public bool TrickCut { get; private set; }
        public float UnderWaySince { get; private set; } = Never;
        public float ComboStartedAt { get; private set; } = Never;
        public bool ComboActive { get; private set; }
        public bool Suspended { get; private set; }

        // --- End of a combo ------------------------------------------------------------------

        public HudEventKind? End { get; private set; }
        public int EndAmount { get; private set; }

        public float EndAt { get; private set; } = Never;

        /// <summary>
        /// When the end line was cleared early, by a new combo or the results; MaxValue while it
        /// stands.
        /// </summary>
        public float EndClearedAt { get; private set; } = float.MaxValue;
        public int BankedValue { get; private set; }
        public float BankAt { get; private set; } = Never;

        /// <summary>
        /// The score count-up: from <see cref="CountFrom"/> to <see cref="CountTo"/> over
        /// <see cref="CountTime"/>, starting at <see cref="CountStartAt"/>.
        /// </summary>
        public int CountFrom { get; private set; }
        public int CountTo { get; private set; }
        public float CountStartAt { get; private set; } = Never;

        // --- Rider state and session facts ----------------------------------------------------

        public int PushCharges { get; private set; }
        public int PushMax { get; private set; }
        public bool PushTooFast { get; private set; }
        public bool Low { get; private set; }
        public float LowSince { get; private set; } = Never;
        public bool IsBailed { get; private set; }
        public BailReason BailReason { get; private set; }
        public int PushUsedIndex { get; private set; } = -1;
        public int PushBackIndex { get; private set; } = -1;
        public float BailedAt { get; private set; } = Never;

        // --- The result ------------------------------------------------------------------------

        public float ResultsAt { get; private set; } = Never;
        public HudHeadline HeadlineKind { get; private set; }
        public bool IsNewBest { get; private set; }

        // --- Pause -----------------------------------------------------------------------------

        public bool Paused => Mode == RunMode.Paused;
        public PauseMenu.Item MenuFocus { get; private set; }
        public bool HasMainMenu { get; private set; }
        public bool StationOffered { get; private set; }

        public bool MenuControls { get; private set; }
        public bool ControlsHeld { get; private set; }
        private int lastMenuMoves;

        // --- Events ------------------------------------------------------------------------

        public int EventCount { get; private set; }

        public StreetHudModel()
        {
            var values = Values;
            Time = new HudText(values, "0:00.0");
            Remaining = new HudNumber(values, 0f);
            Score = new HudText(values, "0");
            ScoreValue = new HudNumber(values, 0f);
            Pending = new HudText(values, "0");
            PendingValue = new HudNumber(values, 0f);
            Multiplier = new HudText(values, StreetHudText.Multiplier(1));
            MultiplierValue = new HudNumber(values, 1f);
            Chain = new HudText(values, "");
            Grace = new HudNumber(values, 0f);
            TrickName = new HudText(values, "");
            TrickSpot = new HudText(values, "");
            TrickPoints = new HudText(values, "");
            UnderWay = new HudText(values, "");
            EndPoints = new HudText(values, "");
            EndTotal = new HudText(values, "");
            EndMultiplier = new HudText(values, StreetHudText.Multiplier(1));
            EndMultiplierValue = new HudNumber(values, 1f);
            Under = new HudText(values, "");
            Speed = new HudText(values, "0");
            SpeedValue = new HudNumber(values, 0f);
            BailReasonText = new HudText(values, "");
            Headline = new HudText(values, "");
            FinalScore = new HudText(values, "0");
            FinalScoreValue = new HudNumber(values, 0f);
            ResultTime = new HudText(values, "");
            Par = new HudText(values, "");
            Best = new HudText(values, "0");
            RunLabel = new HudText(values, "");

            // A one-shot missing from this list is not marked when a new run begins.
            oneShots = new[]
            {
                RunStarted, BriefStarted, TrickAdded, PendingGrew, MultiplierUp, Banked, Lost,
                StampCleared, PushUsed, PushBack, Bailed, ResultsUp, NewBest, PauseOpened,
                PauseClosed, FocusMoved, LowSecond,
            };
        }

        /// <summary>Events oldest first, bounded to <see cref="LogSize"/>.</summary>
        public HudEvent GetEvent(int i)
        {
            // The log is a ring. With EventCount 20 and LogSize 16, kept is 16, and i = 0 reads
            // slot (20 - 16 + 0) % 16 = 4, the oldest event still held.
            int kept = Math.Min(EventCount, LogSize), k = i;
            if (k < 0 || k >= kept) throw new ArgumentOutOfRangeException(nameof(i));
            return log[(EventCount - kept + k) % LogSize];
        }

        private readonly HudEvent[] log = new HudEvent[LogSize];

        // --- The scorer's broadcast --------------------------------------------------------

        /// <summary>A trick landed, just before <see cref="Frame"/> re-reads the snapshot.</summary>
        public void OnTrick(int runId, in TrickEvent e, int points, int multiplierNow,
            int pendingNow, float now)
        {
            // A broadcast from an older run is dropped; one from a newer run resets the HUD before
            // it is logged.
            if (!TakeRun(runId, now)) return;
            Log(HudEventKind.Trick, runId, points, e.label, now);

            // A trick always belongs to a combo: open one if none is showing.
            if (!ComboActive) StartCombo(now);

            string trick = TrickCallout.SplitTag(e.label, e.spot).Item1;
            HasTrick = true;
            TrickName.Set(StreetHudText.Upper(trick));
            TrickSpot.Set(StreetHudText.Spot(e.spot));
            TrickPointsValue = points;
            TrickPoints.Set(StreetHudText.Points(points));
            TrickLink = e.linkBonus > 0;
            TrickNewSpot = e.spotBonus > 0;
            TrickAt = now;
            TrickHoldUntil = now + TrickHold;
            TrickCut = false;
            TrickAdded.Fire(now);

            // These cues fire from the broadcast, so when Frame sees the same values it fires
            // nothing again.
            SetPending(pendingNow, now);
            SetMultiplier(multiplierNow, now);
        }

        /// <summary>
        /// Points banked – the only thing that pays. The score counts from its shown value up to
        /// the new over <see cref="CountTime"/>, starting <see cref="FlyTime"/> in, once the
        /// flight has landed.
        /// </summary>
        public void OnBanked(int runId, int points, float now)
        {
            if (!TakeRun(runId, now)) return;
            Log(HudEventKind.Banked, runId, points, "", now);
            // This ends the combo whether or not one is showing, and captures its multiplier
            // before the reset.
            EndCombo(HudEventKind.Banked, points, now);

            // The count-up starts from what is on screen, so a bank during a count-up does not
            // jump. Showing 500 with 1000 banked, a bank of 300 counts from 500 to 1300.
            int showing = ScoreShown(now);
            SetBanked(BankedValue + points);
            BankAt = now;
            CountFrom = showing;
            CountTo = BankedValue;
            // The count waits for the flight, so the digits move only once the points land.
            CountStartAt = now + FlyTime;
            Banked.Fire(now);
        }

        /// <summary>
        /// Points lost. Only logged when no combo is showing.
        /// </summary>
        public void OnLost(int runId, int points, float now)
        {
            if (!TakeRun(runId, now)) return;
            Log(HudEventKind.Lost, runId, points, "", now);

            // A combo that already ended is not ended again.
            if (!ComboActive) return;
            // The loss is logged either way; only an active combo gets the end line and the Lost
            // cue.
            EndCombo(HudEventKind.Lost, points, now);
            Lost.Fire(now);
        }

        /// <summary>Hide or show the HUD.</summary>
        public void ToggleHidden() => Hidden = !Hidden;

        // --- The frame -------------------------------------------------------------------------

        /// <summary>
        /// Settle everything, in order: the run handover, the results take-over, the pause,
        /// the scorer's snapshot, the rider, the game timer. Idempotent within a frame, so a
        /// frame that missed some broadcast loses nothing.
        /// </summary>
        public void Frame(in HudFacts f, float now)
        {
            if (f.runId <= 0) return;                 // no run stamp: nothing to attribute a thing to

            // A later run's first sighting switches the whole HUD over together, reset included,
            // so one frame never holds the two runs' facts against each other.
            if (!TakeRun(f.runId, now)) return;

            bool freshResults = false;
            if (f.mode != Mode)
            {
                // Going from pause straight to results fires PauseClosed.
                var previous = Mode;
                Mode = f.mode;
                ModeChangedAt = now;
                if (f.mode == RunMode.Paused) PauseOpened.Fire(now);
                else if (previous == RunMode.Paused) PauseClosed.Fire(now);

                if (f.mode == RunMode.Results)
                {
                    // This runs before bestBefore is updated below, so the new-best check uses the
                    // best from the last frame before the results.
                    EnterResults(f, now);
                    freshResults = true;
                }
            }

            // The session best from before the results, so a new best can be told apart.
            if (f.mode != RunMode.Results) bestBefore = f.sessionBest;
            // BeginRun reads this to decide whether the next run shows a brief.
            lastFrameMode = f.mode;

            MenuFocus = f.menuFocus;
            MenuControls = f.menuControls;
            ControlsHeld = f.controlsHeld;
            HasMainMenu = f.mainMenu;
            StationOffered = f.stationOffered;
            // The first frame fires no focus cues for moves made earlier. A counter that went down
            // fires nothing.
            if (menuSeen)
            {
                for (int i = lastMenuMoves; i < f.menuFocusMoves; i++) FocusMoved.Fire(now);
            }
            lastMenuMoves = f.menuFocusMoves;
            menuSeen = true;

            // No combo opens during the results.
            if (f.comboActive && !ComboActive && !InResults)
            {
                // The scorer opened a combo without a trick broadcast: open it here too.
                StartCombo(now);
            }

            // The scorer ended the combo without a bank or loss broadcast: the combo closes with
            // no end line, and the trick's hold is cut.
            if (!f.comboActive && ComboActive)
            {
                ComboActive = false;
                CutTrick(now);
            }
            // Pending and multiplier are tracked only inside a combo, so the scorer's values
            // between combos fire no cues.
            if (ComboActive)
            {
                SetPending(f.pending, now);
                SetMultiplier(f.multiplier, now);
            }
            Suspended = f.suspended;
            // A suspended combo shows full grace; with no combo, grace is zero.
            Grace.Set(ComboActive ? (f.suspended ? 1f : Clamp01(f.grace01)) : 0f);

            SetChain(ComboActive ? f.labels : null);

            // A banked total that changed without a broadcast is taken as-is, with no count-up.
            if (f.banked != BankedValue)
            {
                SetBanked(f.banked);
                // Equal ends drop any running count-up, so the score shows the new total at once.
                CountFrom = CountTo = f.banked;
                CountStartAt = Never;
            }

            SetUnderWay(f.provisional, now);
            SetPushes(f, now);
            SetTime(f, now, freshResults);
            SetBail(f, now);
        }

        // --- Read ------------------------------------------------------------------------------

        /// <summary>The HUD's display states at <paramref name="now"/>.</summary>
        public HudStates States(float now)
        {
            bool live = !InResults;
            var line = LineAt(now);
            bool lineLit = line == HudTrickLine.Trick || line == HudTrickLine.Fading;
            bool combo = live && ComboActive;
            return new HudStates
            {
                Live = live,
                Brief = BriefShown(now),
                Place = live && (!HasBrief || RunAge(now) >= BriefDelay + BriefTime),
                Prompts = PromptsShown(now),
                Line = line,
                Trick = line == HudTrickLine.Trick,
                TrickLink = lineLit && TrickLink,
                TrickNewSpot = lineLit && TrickNewSpot,
                UnderWay = line == HudTrickLine.UnderWay,
                Combo = combo,
                Multiplier = combo && multiplier > 1,
                Low = live && Low,
                TooFast = live && PushTooFast,
                Bailed = BailShown,
                Stamp = StampShown(now),
                Loss = LossShown(now),
                Counting = live && Counting(now),
                Results = InResults,
                Headline = InResults ? HeadlineKind : HudHeadline.None,
                NewBest = InResults && IsNewBest,
                Hidden = Hidden,
                Paused = Paused,
                MenuFocus = MenuFocus,
                Controls = (Paused && MenuControls) || (Mode == RunMode.Riding && ControlsHeld),
                PushCharges = PushCharges,
                PushMax = PushMax,
            };
        }

        public float RunAge(float now) => now - RunStartedAt;

        /// <summary>
        /// With BriefDelay 0.5, the brief shows from 0.5 s to 2.8 s of run age, and the prompts
        /// until 5.5 s.
        /// </summary>
        public bool BriefShown(float now) =>
            HasBrief && !InResults && RunAge(now) >= BriefDelay && RunAge(now) < BriefDelay + BriefTime;

        public bool PromptsShown(float now) =>
            HasBrief && !InResults && RunAge(now) < BriefDelay + PromptTime;

        public float BriefDelay { get; private set; }

        /// <summary>Which trick line shows: the landed trick, its fade, the trick under way, or none.</summary>
        public HudTrickLine LineAt(float now)
        {
            if (InResults) return HudTrickLine.None;
            if (HasTrick && now >= TrickAt)
            {
                if (now < TrickHoldUntil) return HudTrickLine.Trick;
                // A cut trick skips the fade and falls through to the under-way line.
                if (!TrickCut && now < TrickHoldUntil + TrickFade) return HudTrickLine.Fading;
            }
            // The under-way line is hidden while a bail is showing.
            if (UnderWay.Value.Length > 0 && !BailShown) return HudTrickLine.UnderWay;
            return HudTrickLine.None;
        }

        public float TrickAlpha(float now)
        {
            if (!HasTrick || InResults || now < TrickAt) return 0f;
            if (now < TrickHoldUntil) return 1f;
            if (TrickCut) return 0f;
            // Linear fade. With the hold ending at 10 s, alpha is 0.5 at 10.175 s.
            return Clamp01(1f - (now - TrickHoldUntil) / TrickFade);
        }

        public bool StampShown(float now) =>
            End == HudEventKind.Banked && !InResults && now >= EndAt && now < EndAt + StampTime
            && now < EndClearedAt;

        public bool LossShown(float now) =>
            End == HudEventKind.Lost && !InResults && now >= EndAt && now < EndAt + LossTime
            && now < EndClearedAt;

        /// <summary>The banked points' flight, 0 to 1, or -1 when nothing is flying.</summary>
        public float Flight(float now)
        {
            if (End != HudEventKind.Banked || InResults || now < BankAt) return -1f;
            float t = (now - BankAt) / FlyTime;
            // Once the flight is over, this reads as nothing flying, not as 1.
            return t < 1f ? t : -1f;
        }

        /// <summary>The score as shown, eased from <see cref="CountFrom"/> to <see cref="CountTo"/>.</summary>
        public int ScoreShown(float now)
        {
            if (now < CountStartAt) return CountFrom;
            float t = (now - CountStartAt) / CountTime;
            if (t >= 1f) return CountTo;
            // Cubic ease-out. At t = 0.5, eased is 0.875, so a count from 500 to 1300 shows 1200.
            float eased = 1f - (1f - t) * (1f - t) * (1f - t);
            return CountFrom + (int)Math.Round((CountTo - CountFrom) * (double)eased);
        }

        public bool Counting(float now) =>
            CountStartAt > Never && now >= BankAt && now < CountStartAt + CountTime;

        public bool BailShown => IsBailed && Mode == RunMode.Riding;

        // --- Internals ----------------------------------------------------------------------

        private bool TakeRun(int runId, float now)
        {
            if (sawRun && runId == RunId) return true;
            // A higher id, or the very first run, begins a run; equal ids continue the current
            // one.
            if (sawRun && runId < RunId) return false;   // a stray from a run that has left the scene
            BeginRun(runId, now);
            return true;
        }

        private void BeginRun(int runId, float now)
        {
            // The brief shows on the first run and on a run that follows a results screen.
            bool afterResults = lastFrameMode == RunMode.Results;
            HasBrief = !sawRun || afterResults;
            BriefDelay = HasBrief ? Math.Max(0f, HoldNextBrief) : 0f;
            HoldNextBrief = 0f;
            sawRun = true;
            RunId = runId;
            RunStartedAt = now;
            // The mode starts as Riding, so a run first seen paused or in results still gets its
            // transition cues and EnterResults in the same Frame.
            Mode = RunMode.Riding;
            lastFrameMode = RunMode.Riding;
            ModeChangedAt = now;

            HasTrick = false;
            TrickLink = TrickNewSpot = false;
            TrickPointsValue = 0;
            TrickName.Set("");
            TrickSpot.Set("");
            TrickPoints.Set("");
            TrickAt = TrickHoldUntil = Never;
            TrickCut = false;
            underWayRaw = "";
            UnderWay.Set("");
            UnderWaySince = Never;

            ComboActive = false;
            ComboStartedAt = Never;
            Suspended = false;
            ResetCombo();
            chainCount = -1;
            Chain.Set("");
            Grace.Set(0f);

            End = null;
            EndAmount = 0;
            EndAt = Never;
            EndClearedAt = float.MaxValue;
            EndPoints.Set("");
            EndTotal.Set("");
            EndMultiplier.Set(StreetHudText.Multiplier(1));
            EndMultiplierValue.Set(1);

            SetBanked(0);
            BankAt = Never;
            CountTo = CountFrom = 0;
            CountStartAt = Never;

            pushesSeen = false;
            PushBackIndex = PushUsedIndex = -1;
            PushTooFast = false;
            Low = false;
            LowSince = Never;
            timeTenths = -1;

            IsBailed = false;
            BailedAt = Never;
            BailReason = BailReason.None;
            BailReasonText.Set("");

            ResultsAt = Never;
            HeadlineKind = HudHeadline.None;
            IsNewBest = false;
            Headline.Set("");
            FinalScore.Set("0");
            FinalScoreValue.Set(0);
            ResultTime.Set("");
            Par.Set("");
            RunLabel.Set("");

            MenuControls = false;
            MenuFocus = PauseMenu.Item.Resume;

            // The log restarts per run; earlier entries can no longer be read through GetEvent.
            EventCount = 0;
            // Every one-shot is marked before this run's own RunStarted and BriefStarted fire.
            foreach (var o in oneShots) o.MarkRunStart();
            RunStarted.Fire(now);
            if (HasBrief) BriefStarted.Fire(now);
        }

        private void Log(HudEventKind kind, int runId, int points, string label, float now)
        {
            log[EventCount % LogSize] = new HudEvent
            {
                kind = kind, runId = runId, at = now, points = points, label = label ?? "",
            };
            EventCount++;
        }

        private void ResetCombo()
        {
            pending = 0;
            Pending.Set("0");
            PendingValue.Set(0);
            multiplier = 1;
            Multiplier.Set(StreetHudText.Multiplier(1));
            MultiplierValue.Set(1);
        }

        private void StartCombo(float now)
        {
            if (StampShown(now)) StampCleared.Fire(now);     // the old round's End line gives way
            // The end line clears at once, unless it was already cleared.
            if (End != null && EndClearedAt > now) EndClearedAt = now;   // and clears now
            ComboActive = true;
            ComboStartedAt = now;
            ResetCombo();
            chainCount = -1;
            Chain.Set("");
        }

        private void EndCombo(HudEventKind how, int amount, float now)
        {
            End = how;
            EndAmount = amount;
            EndTotal.Set(StreetHudText.Number(amount));
            EndPoints.Set(StreetHudText.Points(amount));
            // This must come before ResetCombo below, which sets the multiplier back to 1.
            EndMultiplier.Set(Multiplier.Value);
            EndMultiplierValue.Set(multiplier);
            EndAt = now;
            EndClearedAt = float.MaxValue;

            ComboActive = false;
            CutTrick(now);
            ResetCombo();
            chainCount = -1;
            Chain.Set("");
            Grace.Set(0f);
        }

        /// <summary>
        /// Cuts a trick's hold short at <paramref name="now"/>; a cut trick vanishes without a fade.
        /// </summary>
        private void CutTrick(float now)
        {
            // A trick whose hold already ended is left alone, so its fade runs on.
            if (!HasTrick || TrickHoldUntil < now) return;
            TrickHoldUntil = now;
            TrickCut = true;
        }

        private void EnterResults(in HudFacts f, float now)
        {
            ResultsAt = now;
            CutTrick(now);
            if (End != null && EndClearedAt > now) EndClearedAt = now;   // the end line gives way to the results

            // Making the train outranks a bail.
            HeadlineKind = f.madeTrain ? HudHeadline.MadeTrain
                : f.bailed ? HudHeadline.Wiped
                : HudHeadline.Complete;
            Headline.Set(StreetHudText.Headline(HeadlineKind));
            FinalScore.Set(StreetHudText.Number(f.finalScore));
            FinalScoreValue.Set(f.finalScore);
            ResultTime.Set(StreetHudText.Clock(f.runTime));
            Par.Set("PAR " + StreetHudText.Clock(f.parTime));
            Best.Set(StreetHudText.Number(f.sessionBest));
            RunLabel.Set(StreetHudText.RunLabel(RunId));

            // A tie with the earlier best is not a new best.
            IsNewBest = f.finalScore > bestBefore;
            ResultsUp.Fire(now);
            if (IsNewBest) NewBest.Fire(now);
        }

        private void SetBanked(int banked)
        {
            BankedValue = banked;
            Score.Set(StreetHudText.Number(banked));
            ScoreValue.Set(banked);
        }

        private void SetPending(int value, float now)
        {
            if (value == pending) return;
            // A drop in pending changes the text but fires no cue.
            if (value > pending) PendingGrew.Fire(now);
            pending = value;
            Pending.Set(StreetHudText.Number(value));
            PendingValue.Set(value);
        }

        private void SetMultiplier(int m, float now)
        {
            if (m == multiplier) return;
            if (m > multiplier) MultiplierUp.Fire(now);
            multiplier = m;
            Multiplier.Set(StreetHudText.Multiplier(m));
            MultiplierValue.Set(m);
        }

        /// <summary>
        /// The chain of the newest labels, rebuilt only when the labels or the budget changed.
        /// </summary>
        private void SetChain(IReadOnlyList<string> labels)
        {
            int count = labels?.Count ?? 0;
            // Only the newest labels, up to the four kept in chainSeen, are compared, because only
            // those are passed to the chain text.
            if (count == chainCount && ChainBudget == chainBudgetSeen)
            {
                int from = Math.Max(0, count - chainSeen.Length);
                bool same = true;
                for (int i = from, j = 0; i < count; i++, j++)
                    if (!string.Equals(chainSeen[j], labels[i], StringComparison.Ordinal)) { same = false; break; }
                if (same) return;
            }

            chainCount = count;
            chainBudgetSeen = ChainBudget;
            int start = Math.Max(0, count - chainSeen.Length);
            int k = 0;
            for (int i = start; i < count; i++) chainSeen[k++] = labels[i];
            // Clearing the tail keeps a shorter list from matching stale labels.
            for (; k < chainSeen.Length; k++) chainSeen[k] = null;

            Chain.Set(StreetHudText.Chain(labels, 4, ChainBudget));
        }

        private void SetUnderWay(string label, float now)
        {
            if (label == null) label = "";
            if (string.Equals(label, underWayRaw, StringComparison.Ordinal)) return;
            // The start time is set only when the line goes from empty to filled; a change from
            // one label to another keeps it.
            if (underWayRaw.Length == 0 && label.Length > 0) UnderWaySince = now;
            underWayRaw = label;
            UnderWay.Set(StreetHudText.Upper(label));
        }

        private void SetPushes(in HudFacts f, float now)
        {
            if (pushesSeen)
            {
                // Spent charges fire from the highest index down.
                for (int i = PushCharges - 1; i >= f.pushCharges && i >= 0; i--)
                {
                    PushUsedIndex = i;
                    PushUsed.Fire(now);
                }
                // Refilled charges fire from the lowest index up.
                for (int i = PushCharges; i < f.pushCharges; i++)
                {
                    PushBackIndex = i;
                    PushBack.Fire(now);
                }
            }
            // The first frame of a run only records the charges and fires no cues.
            pushesSeen = true;
            PushCharges = f.pushCharges;
            PushMax = f.pushMax;
            PushTooFast = f.pushTooFast;

            int limit = StreetHudText.Kmh0(f.pushLimit);
            // The limit and speed texts are reshaped only when the rounded value returned by Kmh0
            // changes.
            if (limit != underKmh)
            {
                underKmh = limit;
                Under.Set(StreetHudText.Under(f.pushLimit));
            }
            int speed = StreetHudText.Kmh0(f.speed);
            if (speed != speedKmh)
            {
                speedKmh = speed;
                Speed.Set(speeds.Get(speed));
                SpeedValue.Set(speed);
            }
        }

        /// <summary>Remaining par clamped at zero, shaped only when the tenth changes.</summary>
        private void SetTime(in HudFacts f, float now, bool resultsNow)
        {
            if (InResults && !resultsNow) return;     // the results keep the time the run ended on
            float remaining = f.parTime - f.runTime;
            if (remaining < 0f) remaining = 0f;
            Remaining.Set(remaining);

            int tenths = StreetHudText.Tenths(remaining);
            if (tenths == timeTenths) return;

            int before = timeTenths;
            timeTenths = tenths;
            Time.Set(times.Get(tenths));

            // Below 100 tenths the clock runs low; LowSince marks only the frame it turned low.
            bool low = tenths < 100;
            if (low && !Low) LowSince = now;
            Low = low;

            // One beat per whole second crossed within the last ten.
            if (before >= 0)
            {
                // From 123 tenths to 87, s runs from 11 down to 8, and only 9 and 8 beat. The
                // first shaping in a run, with before at -1, never beats.
                for (int s = before / 10 - 1; s >= tenths / 10; s--)
                    if (s < 10) LowSecond.Fire(now);
            }
        }

        private void SetBail(in HudFacts f, float now)
        {
            // The bail cue fires once per bail and not in the results, though IsBailed still
            // follows the rider there.
            if (f.bailed && !IsBailed && !InResults)
            {
                BailedAt = now;
                Bailed.Fire(now);
            }
            IsBailed = f.bailed;
            if (f.bailReason != BailReason)
            {
                BailReason = f.bailReason;
                BailReasonText.Set(StreetHudText.BailReasonText(f.bailReason));
            }
        }

        private static float Clamp01(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);
    }
}
