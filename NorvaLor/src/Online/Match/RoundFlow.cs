using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaLor.Online.Match
{
    /// <summary>
    /// The controller that decides what a live match's screen is.
    ///
    /// It is pure: it never touches the rig, the clock or the screen itself, so who goes down, and when, is
    /// testable without a scene or a second machine.
    ///
    /// How a round ends depends on what kind of match it is. A RACE ends for a rider when they cross the line,
    /// fall or give up. A SESH runs the clock out: a rider who falls logs a run and may drop back in, a rider
    /// may restart the run in hand, and when the time is up the session is finished.
    /// </summary>
    public sealed class RoundFlow
    {
        private readonly OnlineMatch m;

        /// <summary>
        /// Sentinel for "not set". Subtracting it from a clock value would overflow, so every
        /// elapsed-time check tests for Never before it subtracts.
        /// </summary>
        private const long Never = long.MinValue;

        private long now;
        private int lastScore;
        private int lastElapsed;
        private bool released, acked;
        private MatchPhase lastPhase;
        private RoundId lastRound;

        /// <summary>Which end the screen is following while watching: the other rider when true.</summary>
        public bool CameraOnOther;

        /// <summary>What the screen says when the partner has left.</summary>
        public string GoneWords = "YOUR FRIEND LEFT";

        /// <summary>What the screen should say about the partner in a line ("X WENT DOWNSTAIRS").</summary>
        public string Notice { get; private set; } = "";

        public RoundFlow(OnlineMatch match)
        {
            m = match ?? throw new ArgumentNullException(nameof(match));
        }

        /// <summary>Back to the station after the results.</summary>
        public event Action GoDown;
        /// <summary>I gave up a race.</summary>
        public event Action GaveUp;
        /// <summary>The rider asked to leave the session.</summary>
        public event Action LeaveAsked;

        /// <summary>My end report just went out: how it ended, the score and the elapsed time.</summary>
        public event Action<MyEnd, int, int> Reported;

        /// <summary>Back into a run after a fall or a restart in a Sesh.</summary>
        public event Action DropIn;

        /// <summary>The Sesh was finished.</summary>
        public event Action SeshDone;

        public FlowState State { get; private set; }

        /// <summary>My end in the current round. None until one happens.</summary>
        public MyEnd Mine { get; private set; }

        public TableChoice Choice { get; private set; }
        public bool PauseOpen { get; private set; }
        public int PauseFocus { get; private set; }

        // When a bail started, so it only counts once it has lasted (bailDelayMs).
        private long bailedAt = Never;

        // The results table and the hold at the station after it.
        private long tableAt = Never;
        private long holdUntil = Never;

        /// <summary>The results keys only answer after a beat, so input still held from the run reads as
        /// nothing at all.</summary>
        public bool TableKeys => (State == FlowState.Table || State == FlowState.Chosen) && tableAt != Never && now - tableAt >= 600;

        // When my run ended, for CanDropIn's beat.
        private long runEndedAt = Never;

        /// <summary>Seconds left while nothing is heard from the partner (-1 = no line).</summary>
        public int QuietSecondsLeft = -1;

        /// <summary>How long the host holds at the station after a run-it-back before going down.</summary>
        private const int holdMs = 1500;

        /// <summary>How long a non-host holds at the station after a run-it-back before going down.</summary>
        private const int staircaseMs = 2000;

        /// <summary>How long a bail must last before it counts as a fall (unless the rider is at rest).</summary>
        private const int bailDelayMs = 700;

        /// <summary>The pause menu's items: RESUME, GIVE UP and LEAVE while riding; RESUME and LEAVE
        /// otherwise.</summary>
        public PauseItem[] PauseItems => State == FlowState.Riding ? AllItems : WatchItems;

        private static readonly PauseItem[] AllItems = { PauseItem.Resume, PauseItem.GiveUp, PauseItem.Leave };
        private static readonly PauseItem[] WatchItems = { PauseItem.Resume, PauseItem.Leave };

        /// <summary>What the screen says for a pause item, for this match's kind: RESTART THIS RUN in a Sesh,
        /// the plain item words otherwise.</summary>
        public string PauseWords(PauseItem i) => i == PauseItem.GiveUp && m.IsSesh ? "RESTART THIS RUN" : ItemWords(i);

        /// <summary>The same item, the same words, whoever's screen it is drawn on.</summary>
        public static string ItemWords(PauseItem i) => i == PauseItem.GiveUp ? "GIVE UP THIS RUN"
            : i == PauseItem.Resume ? "RESUME" : "LEAVE THE SESSION";

        /// <summary>Into a new run while the Sesh is on: only when watching after my own run ended, and only
        /// once a beat has passed since that end.</summary>
        public bool CanDropIn => m.IsSesh && State == FlowState.Watching && Mine != MyEnd.None && m.SeshOn && (runEndedAt == Never || now - runEndedAt >= 600);

        /// <summary>The host may start once the partner is there, I am ready and the match allows a round.</summary>
        public bool CanStart => m.IsHost && m.Phase == MatchPhase.Station && m.OtherPresent && m.MyReady && m.CanStartRound;

        /// <summary>Whether the play scene has released the rider in the current round.</summary>
        public bool Released => released;

        /// <summary>Called every frame with the play scene's state. score / elapsedMs are my own run's,
        /// kept for a later report.</summary>
        public void Tick(long nowMs, bool released, bool bailed, bool atRest, int score, int elapsedMs)
        {
            now = nowMs;
            var was = m.Phase;
            var round = m.Round;
            // NewRound runs before the phase change is handled, so a phase entered in the same
            // tick (Results setting tableAt) acts on the fresh round's state and is not wiped by
            // the reset.
            if (!round.IsNone && round != lastRound) NewRound(round);
            if (was != lastPhase) { Phase(lastPhase, was); lastPhase = was; }
            // The play scene's release only counts in Countdown or Riding. In any other phase the
            // flag it passes is ignored.
            this.released = released && (was == MatchPhase.Riding || was == MatchPhase.Countdown);
            // Score and time are captured only while a live run is in hand. A Sesh give-up reports
            // these last values, not whatever the scene sends after the run has ended.
            if (this.released && Mine == MyEnd.None) { lastScore = score; lastElapsed = elapsedMs; }

            // A bail: once it has lasted, or the rider is at rest, it is a fall and is reported once.
            if (was == MatchPhase.Riding && Released && Mine == MyEnd.None && bailed && !m.MyResultGiven)
            {
                if (bailedAt == Never) bailedAt = now;
                if (now - bailedAt >= bailDelayMs || atRest)
                {
                    // Mine is set even if the match refuses the report. The run is over locally
                    // either way and the fall is never sent again.
                    Mine = MyEnd.Fell;
                    runEndedAt = now;    // the run's end in hand (CanDropIn's beat)
                    // Sesh: the fell run is logged as a lap; a race reports the finish
                    var quick = m.IsSesh ? m.ReportLap(false, false, Clamp(score, 100000000), Clamp(elapsedMs, 600000))
                                         : m.ReportFinish(false, false, Clamp(score, 100000000), Clamp(elapsedMs, 600000));
                    // Reported gets the raw score and time. Only the values sent to the match are
                    // clamped.
                    if (quick) Reported?.Invoke(MyEnd.Fell, score, elapsedMs);
                }
            }
            if (!bailed) bailedAt = Never;

            // A Sesh whose time is up: finished once my run is over or I am no longer released.
            if (was == MatchPhase.Riding && m.IsSesh && !m.MyResultGiven && m.SeshOver)
            {
                // While my run is still live and released, the session waits for that run to end
                // before it finishes.
                if (Mine != MyEnd.None || !this.released)
                    if (m.FinishSesh()) SeshDone?.Invoke();
            }

            // HoldStep runs before Compute, so a hold that ends this tick already reads as Station
            // or Countdown rather than Hold.
            if (holdUntil != Never) HoldStep(was);
            State = Compute();
            // The pause menu only exists while riding or watching. Any other state closes it.
            if (State != FlowState.Riding && State != FlowState.Watching) PauseOpen = false;
        }

        /// <summary>
        /// Limits to 0..max. Clamp(-5, 600000) is 0 and Clamp(700000, 600000) is 600000, which caps
        /// elapsed time at ten minutes.
        /// </summary>
        private static int Clamp(int v, int max) => v < 0 ? 0 : v > max ? max : v;

        /// <summary>A line crossed. Returns false when this one cannot be reported - my end is already in,
        /// or the match did not take the report.</summary>
        public bool LineCrossed(bool clean, int score, int elapsedMs)
        {
            // This stops a second crossing, or a crossing after a fall or give-up, from reporting
            // twice in one run.
            if (Mine != MyEnd.None) return false;
            if (!(m.IsSesh ? m.ReportLap(true, clean, Clamp(score, 100000000), Clamp(elapsedMs, 600000))
                           : m.ReportFinish(true, clean, Clamp(score, 100000000), Clamp(elapsedMs, 600000)))) return false;
            Mine = MyEnd.MadeIt;
            runEndedAt = now;
            Reported?.Invoke(MyEnd.MadeIt, score, elapsedMs);
            // State is recomputed at once so the screen shows Watching without waiting for the
            // next Tick.
            State = Compute();
            return true;
        }

        private void NewRound(RoundId r)
        {
            lastRound = r;
            Mine = MyEnd.None;
            Choice = TableChoice.None;
            acked = false;
            // One chained assignment resets all four timestamps to Never.
            bailedAt = tableAt = holdUntil = runEndedAt = Never;
            PauseOpen = false;
            PauseFocus = 0;
            Notice = "";
        }

        private void Phase(MatchPhase was, MatchPhase ph)
        {
            if (ph == MatchPhase.Results)
            {
                // TableKeys measures its 600 ms from here. Results entered at 10000 means the keys
                // answer from 10600.
                tableAt = now;
                PauseOpen = false;
            }
            if (ph == MatchPhase.Station && was == MatchPhase.Results)
            {
                // Run it back: ready at once and hold a beat for the partner to do the same
                if (Choice == TableChoice.RunItBack && m.OtherPresent)
                {
                    m.SetReady(true);
                    holdUntil = now + (m.IsHost ? holdMs : staircaseMs);
                    return;
                }
                if (!m.OtherPresent) Notice = GoneWords;
                GoDown?.Invoke();
            }
        }

        private void HoldStep(MatchPhase ph)
        {
            // Leaving Station, for example when the round has started, ends the hold.
            if (ph != MatchPhase.Station) { holdUntil = Never; return; }
            if (!m.OtherPresent)
            {
                holdUntil = Never;
                m.SetReady(false);
                Notice = GoneWords;
                GoDown?.Invoke();
                return;
            }
            // Only the host can start. A failed StartRound leaves the hold running until it times
            // out.
            if (m.IsHost && m.MyReady && m.AllReady && m.StartRound()) { holdUntil = Never; return; }
            if (now >= holdUntil)
            {
                holdUntil = Never;
                // The ready mark is withdrawn before going down, so it is not left standing at the
                // station.
                m.SetReady(false);
                Notice = m.OtherName + " WENT DOWNSTAIRS";
                GoDown?.Invoke();
            }
        }

        private FlowState Compute()
        {
            if (!m.InSession) return FlowState.Out;
            switch (m.Phase)
            {
                case MatchPhase.Disconnected:
                case MatchPhase.Connecting:
                    return FlowState.Joining;
                case MatchPhase.Station:
                    return holdUntil == Never ? FlowState.Station : FlowState.Hold;
                case MatchPhase.Countdown:
                    return FlowState.Countdown;
                case MatchPhase.Riding:
                    // A Sesh whose result is already given watches even when Mine is None.
                    return Mine != MyEnd.None || (m.IsSesh && m.MyResultGiven) ? FlowState.Watching : FlowState.Riding;
                case MatchPhase.Results:
                    return Choice != TableChoice.None ? FlowState.Chosen : FlowState.Table;
                default:
                    return FlowState.Out;
            }
        }

        /// <summary>A key press. nowMs is the caller's clock.</summary>
        public bool Press(FlowKey k, long nowMs)
        {
            now = nowMs;
            // The phase may have moved since the last Tick, so the key is judged against the
            // current state.
            State = Compute();
            switch (State)
            {
                case FlowState.Joining:
                    // connecting: Back or HOLD-LEAVE cancels
                    if (k != FlowKey.Back && k != FlowKey.HoldLeave) return false;
                    LeaveAsked?.Invoke();
                    return true;
                case FlowState.Station:
                    // READY toggles this rider's ready mark; the host may start
                    if (k == FlowKey.Ready) return m.SetReady(!m.MyReady);
                    if (k == FlowKey.Start && CanStart) return m.StartRound();
                    if (k == FlowKey.HoldLeave) { LeaveAsked?.Invoke(); return true; }
                    return false;
                case FlowState.Riding:
                case FlowState.Watching:
                    if (PauseOpen)
                    {
                        var items = PauseItems;
                        // Length is added before the modulo so the index never goes negative. Up
                        // from 0 with three items gives (0 + 3 - 1) % 3 = 2, the bottom row.
                        if (k == FlowKey.Up) { PauseFocus = (PauseFocus + items.Length - 1) % items.Length; return true; }
                        if (k == FlowKey.Down) { PauseFocus = (PauseFocus + 1) % items.Length; return true; }
                        if (k == FlowKey.Back || k == FlowKey.Pause) { PauseOpen = false; return true; }
                        // The item list shrinks from three to two when Riding turns into Watching
                        // while the menu is open. Focus 2 then picks index 1 (LEAVE) instead of
                        // running off the end.
                        return k == FlowKey.Confirm && PickPauseItem(items[Math.Min(PauseFocus, items.Length - 1)]);
                    }
                    // The menu always opens on RESUME.
                    if (k == FlowKey.Pause) { PauseOpen = true; PauseFocus = 0; return true; }
                    if (m.IsSesh)
                    {
                        // Riding: give up or restart the run in hand
                        if (State == FlowState.Riding && (k == FlowKey.HoldLeave || k == FlowKey.Restart)) return GiveUp();

                        // Watching: drop back in
                        if (State == FlowState.Watching && (k == FlowKey.Confirm || k == FlowKey.Restart)) return Drop();
                        return false;
                    }
                    // A race: giving up is the one way out while riding
                    return k == FlowKey.HoldLeave && State == FlowState.Riding && GiveUp();
                case FlowState.Table:
                {
                    // Input held over from the run is dropped until the table has been up for 600
                    // ms.
                    if (!TableKeys) return false;
                    if (k == FlowKey.Confirm) return Choose(TableChoice.RunItBack);
                    return k == FlowKey.Back && Choose(TableChoice.Station);
                }
                case FlowState.Chosen:
                    // Changing your mind while waiting for the partner
                    if (k == FlowKey.Confirm && Choice == TableChoice.Station) { Choice = TableChoice.RunItBack; return true; }
                    if (k == FlowKey.Back && Choice == TableChoice.RunItBack) { Choice = TableChoice.Station; return true; }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>A pause item, from the highlighted row. Resume closes the menu; GiveUp gives up the run;
        /// Leave asks to leave the session.</summary>
        private bool PickPauseItem(PauseItem i)
        {
            switch (i)
            {
                case PauseItem.Resume: PauseOpen = false; return true;
                case PauseItem.GiveUp: PauseOpen = false; return GiveUp();
                default: PauseOpen = false; LeaveAsked?.Invoke(); return true;
            }
        }

        /// <summary>Give up the current run. A Sesh logs it as a lap and restarts at once while the session
        /// is on; a race abandons. True when it went.</summary>
        private bool GiveUp()
        {
            if (Mine != MyEnd.None) return false;
            if (m.IsSesh)
            {
                // Sent with finished false and clean true, which EndWords reads as GAVE UP, not
                // FELL. A fall is sent with clean false. The score and time are the last ones
                // captured in Tick.
                if (m.MyResultGiven || !m.ReportLap(false, true, Clamp(lastScore, 100000000), Clamp(lastElapsed, 600000))) return false;
                Mine = MyEnd.GaveUp;
                // There is no beat after a give-up. The restart below goes through at once,
                // without CanDropIn.
                runEndedAt = Never;
                Reported?.Invoke(MyEnd.GaveUp, lastScore, lastElapsed);
                if (m.SeshOn) return Drop(true);
                State = Compute();
                return true;
            }
            Mine = MyEnd.GaveUp;
            // A race give-up abandons the match and reports zero score and time.
            m.Abandon();
            GaveUp?.Invoke();
            Reported?.Invoke(MyEnd.GaveUp, 0, 0);
            State = Compute();
            return true;
        }

        /// <summary>Back into a new run. A restart only needs the Sesh to be on; otherwise CanDropIn
        /// decides.</summary>
        private bool Drop(bool restart = false)
        {
            // A restart needs only the Sesh to be on. A drop-in from watching also needs my run
            // ended and 600 ms passed since that end.
            if (restart ? !m.SeshOn : !CanDropIn) return false;

            Mine = MyEnd.None;
            bailedAt = runEndedAt = Never;
            PauseOpen = false;
            DropIn?.Invoke();
            State = Compute();
            return true;
        }

        private bool Choose(TableChoice c)
        {
            Choice = c;
            // AcknowledgeResults is sent once per round. acked is cleared again in NewRound.
            if (!acked)
            {
                acked = true;
                m.AcknowledgeResults();
            }

            State = Compute();
            return true;
        }

        /// <summary>How one end's run went, for a race's results table. A run given up after more than
        /// 120 seconds reads as OUT OF TIME.</summary>
        public static string EndWords(ResultEntry e) =>
            e.NoResult ? "OUT OF TIME"
            : e.Finished ? (e.Clean ? "MADE IT" : "MADE IT, A FALL")
            : !e.Clean ? "FELL"
            : e.ElapsedMs <= 120_000 ? "GAVE UP" : "OUT OF TIME";

        /// <summary>A Sesh entry's words: who, their best (if any run reached the line) and how many runs.</summary>
        public string SeshEntryWords(ResultEntry e)
        {
            var laps = m.LapsOf(e.Place);
            // Singular only for exactly one, so 0 gives "0 RUNS" and 1 gives "1 RUN".
            var runs = laps + (laps == 1 ? " RUN" : " RUNS");
            return e.NoResult ? $"{NameOf(e.Place)}   LEFT   -   {runs}"
                : NameOf(e.Place) + "   " + (e.Finished ? "BEST   " + N(e.Score) : "NO RUN TO THE LINE   -") + $"   {runs}";
        }

        /// <summary>A time as "M:SS", rounded up to the second.</summary>
        public static string ClockWords(long ms)
        {
            // Rounds up to the whole second and treats a negative time as 0. 1 ms gives "0:01", 0
            // gives "0:00" and 61001 ms gives 62 s, shown as "1:02".
            var s = (Math.Max(0L, ms) + 999) / 1000;
            return ((s / 60).ToString(CultureInfo.InvariantCulture)) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Every present rider's best in one line, mine first.</summary>
        public string BestsLine()
        {
            var bests = new List<string>(8);
            bests.Add(Best(m.MyPlace));
            // Places 0 to 7. My place was added first and is skipped here.
            for (byte i = 0; i < 8; i++)
                if (i != m.MyPlace && m.PlayerPresent(i)) bests.Add(Best(i));
            return "BEST  " + string.Join("   ", bests);
        }

        private string Best(byte place)
        {
            // A place with no best shows "-".
            return NameOf(place) + " " + (m.BestOf(place, out int best, out _) ? N(best) : "-");
        }

        /// <summary>
        /// Invariant grouping, so 1234567 shows as "1,234,567" whatever the device's culture.
        /// </summary>
        private static string N(int v) => v.ToString("N0", CultureInfo.InvariantCulture);

        /// <summary>What my run reads as on the screen.</summary>
        private static string MineWords(MyEnd e) => e == MyEnd.GaveUp ? "YOU GAVE UP" : e == MyEnd.Fell ? "YOU FELL" : "YOU MADE IT";

        /// <summary>The words for this state - what the draw routine prints.</summary>
        public FlowScreen Screen()
        {
            var s = new FlowScreen();
            // The partner's score shows 0 until a preview has arrived.
            int other = m.HasOtherPreview ? m.OtherPreviewScore : 0;

            // The open pause menu replaces the whole riding or watching screen.
            if (PauseOpen && (State == FlowState.Riding || State == FlowState.Watching))
            {
                s.Title = m.IsSesh ? "PAUSED: THE CLOCK GOES ON" : "PAUSED: THE RACE GOES ON";
                var items = PauseItems;
                foreach (var i in items) s.Lines.Add(PauseWords(i));
                s.Focus = Math.Min(PauseFocus, items.Length - 1);
                s.Prompts.Add(new FlowPrompt(FlowKey.Down, "MOVE"));
                s.Prompts.Add(new FlowPrompt(FlowKey.Confirm, "CHOOSE"));
                s.Prompts.Add(new FlowPrompt(FlowKey.Back, "RESUME"));
                return s;
            }

            switch (State)
            {
                case FlowState.Joining:
                    s.Title = "PLAY WITH A FRIEND";
                    s.Prompts.Add(new FlowPrompt(FlowKey.Back, "CANCEL"));
                    break;
                case FlowState.Station:
                    s.Title = "PLAY WITH A FRIEND";
                    if (Notice.Length > 0) s.Lines.Add(Notice);
                    s.Prompts.Add(new FlowPrompt(FlowKey.Ready, m.MyReady ? "NOT READY" : "READY"));
                    if (CanStart) s.Prompts.Add(new FlowPrompt(FlowKey.Start, "START"));
                    s.Prompts.Add(new FlowPrompt(FlowKey.HoldLeave, "LEAVE THE SESSION"));
                    break;
                case FlowState.Countdown:
                    // Rounds up, so 2001 ms shows "3", exactly 1000 ms shows "1", and 0 or less
                    // shows GO.
                    s.Title = m.CountdownRemainingMs <= 0 ? "GO" : ((m.CountdownRemainingMs + 999) / 1000).ToString(CultureInfo.InvariantCulture);
                    break;
                case FlowState.Riding:
                    if (m.IsSesh)
                    {
                        // Once the clock has run out, the run still in hand is the last one.
                        s.Title = m.SeshOver ? "LAST RUN" : ClockWords(m.SeshLeftMs);
                        AddScoreLines(s, other);    // the score first, like a race's riding screen - the bests under it
                        s.Lines.Add(BestsLine());
                        s.Prompts.Add(new FlowPrompt(FlowKey.Pause, "MENU"));
                        s.Prompts.Add(new FlowPrompt(FlowKey.Restart, "RESTART"));
                        break;
                    }
                    AddScoreLines(s, other);
                    s.Prompts.Add(new FlowPrompt(FlowKey.Pause, "MENU"));
                    s.Prompts.Add(new FlowPrompt(FlowKey.HoldLeave, "GIVE UP"));
                    break;
                case FlowState.Watching:
                    if (m.IsSesh)
                    {
                        // My result already given: only waiting for the partner's last run
                        if (m.MyResultGiven) { s.Title = "TIME"; s.Lines.Add("WAITING FOR " + Other + ": LAST RUN"); }
                        else
                        {
                            s.Title = CameraOnOther ? $"WATCHING {Other}" : MineWords(Mine);
                            s.Lines.Add(ClockWords(m.SeshLeftMs) + " LEFT");
                            if (!CameraOnOther) s.Lines.Add($"WATCHING {Other}  {N(other)}");
                            else { AddScoreLines(s, other); s.Lines.Add(MineWords(Mine)); }
                            s.Prompts.Add(new FlowPrompt(FlowKey.Confirm, "DROP IN"));
                        }
                        s.Lines.Add(BestsLine());
                        s.Prompts.Add(new FlowPrompt(FlowKey.Pause, "MENU"));
                        break;
                    }
                    if (CameraOnOther)
                    {
                        s.Title = $"WATCHING {Other}";
                        AddScoreLines(s, other);
                        s.Lines.Add(MineWords(Mine));
                    }
                    else
                    {
                        s.Title = MineWords(Mine);
                        if (m.PlayerCount <= 2) s.Lines.Add($"WATCHING {Other}  {N(other)}");
                        else AddScoreLines(s, other);
                    }
                    s.Prompts.Add(new FlowPrompt(FlowKey.Pause, "MENU"));
                    break;
                case FlowState.Table:
                case FlowState.Chosen:
                case FlowState.Hold:
                {
                    s.Title = "RESULTS";
                    var t = m.Results;
                    if (t != null && t.Sesh)
                    {
                        foreach (var e in t.Entries)
                            s.Lines.Add(SeshEntryWords(e));
                        s.Lines.Add(OutcomeWords(t));
                    }
                    else if (t != null)
                    {
                        foreach (var e in t.Entries)
                            s.Lines.Add($"{NameOf(e.Place)}   {EndWords(e)}   {N(e.Score)}   {(e.NoResult ? "-" : (e.ElapsedMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " S")}");
                        s.Lines.Add(OutcomeWords(t));
                    }

                    if (State == FlowState.Table)
                    {
                        if (TableKeys)
                        {
                            s.Prompts.Add(new FlowPrompt(FlowKey.Confirm, "RUN IT BACK"));
                            s.Prompts.Add(new FlowPrompt(FlowKey.Back, "STATION"));
                        }
                    }
                    else if (State == FlowState.Chosen)
                    {
                        s.Lines.Add((Choice == TableChoice.RunItBack ? "RUN IT BACK: " : "STATION: ") + "WAITING FOR " + Other);
                        s.Prompts.Add(Choice == TableChoice.RunItBack
                            ? new FlowPrompt(FlowKey.Back, "STATION INSTEAD")
                            : new FlowPrompt(FlowKey.Confirm, "RUN IT BACK INSTEAD"));
                    }
                    else
                    {
                        s.Lines.Add("RUN IT BACK: TO THE TOP");
                    }

                    break;
                }
            }

            // This depends on FlowState's declared order. Only states at or after Station get the
            // waiting line.
            if (QuietSecondsLeft >= 0 && State >= FlowState.Station)
                s.Lines.Add(QuietLine(Other, QuietSecondsLeft));
            return s;
        }

        /// <summary>The score lines: with two in the match the partner's by name; with more, every other
        /// present rider's preview score in place order.</summary>
        private void AddScoreLines(FlowScreen s, int otherScore)
        {
            // With two in the match the partner gets one line by name. Otherwise each other
            // present place gets its own line.
            if (m.PlayerCount <= 2) s.Lines.Add($"{Other}  {N(otherScore)}");
            else for (byte i = 0; i < 8; i++)
                if (i != m.MyPlace && m.PlayerPresent(i)) s.Lines.Add($"{NameOf(i)}  {N(m.PreviewScoreOf(i))}");
        }

        /// <summary>The footer line while nothing is heard from the partner.</summary>
        public static string QuietLine(string other, int secondsLeft) => $"NOTHING FROM {other}: WAITING {secondsLeft} S";

        /// <summary>What the results table says about the outcome.</summary>
        public string OutcomeWords(ResultsTable t)
        {
            if (t.Outcome == MatchOutcome.Draw) return "A DRAW";
            if (t.Outcome == MatchOutcome.None) return "NOBODY MADE IT";
            return $"{NameOf(t.Winner)} WINS";
        }

        /// <summary>A name for one end's place: mine is my name, a present player's is theirs; an unclaimed
        /// place falls back to the partner's name, or FRIEND.</summary>
        public string NameOf(byte place)
        {
            if (place == m.MyPlace) return m.MyName;
            // A place with no present player takes the partner's name, or FRIEND once the partner
            // has gone too.
            return m.PlayerPresent(place) ? m.PlayerName(place)
                : !m.OtherPresent ? "FRIEND" : m.OtherName;
        }

        private string Other => m.OtherPresent ? m.OtherName : "FRIEND";
    }
}
