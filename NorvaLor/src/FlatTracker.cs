/*
 * Connects one rider's events to a FlatLine and turns the line's results into combo tricks. Attach
 * or Start hooks the component once a rider exists: it registers the component in a per-rider map,
 * builds the line and subscribes to the rider's events, which reach the line only while Active.
 * Each FixedUpdate re-reads Active, feeds butter ticks, checks for skids and ticks the line with
 * whether the rider is plainly grounded. Scored moves and ride-outs go to the tracker's
 * ComboScorer as Butter-family tricks, and OnDestroy drops the subscriptions.
 */
using System.Collections.Generic;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor
{
    // The flatground layer: rides beside TrickTracker, feeds the rider's events into a FlatLine, and sends the
    // line's scored moves and ride-out bonuses to the tracker's ComboScorer as tricks of their own.
    [DefaultExecutionOrder(11)]
    public class FlatTracker : MonoBehaviour
    {
        public TrickTracker tracker;
        public FlatTuning flat = new FlatTuning();

        /// <summary>
        /// One entry per rider; the tracker hooked last for a rider replaces any earlier one, and
        /// the static lookups below read from this map.
        /// </summary>
        private static readonly Dictionary<RiderController, FlatTracker> byRider = new Dictionary<RiderController, FlatTracker>();
        private RiderController rider;
        /// <summary>
        /// moveCount and lineCount make trick ids unique within a run; OnReset sets both back to
        /// zero.
        /// </summary>
        private int moveCount;
        private int lineCount;
        private bool wasSpinning;
        /// <summary>
        /// readTape caches the tape last scanned, so its story is walked once per tape object
        /// rather than every physics step.
        /// </summary>
        private Tape readTape;
        private bool tapeHasFlat;

        public FlatLine Line { get; private set; }
        // True when the line scores this run: the setting is on and, under a replay, the tape holds flat moves
        public bool Active { get; private set; }

        /// <summary>
        /// Returns the existing component if there is one; otherwise adds one and hooks it at once,
        /// and if the tracker has no rider yet, Hook returns early and Start tries again.
        /// </summary>
        public static FlatTracker Attach(TrickTracker tracker)
        {
            if (tracker == null) return null;
            FlatTracker flat = tracker.GetComponent<FlatTracker>();
            if (flat == null)
            {
                flat = tracker.gameObject.AddComponent<FlatTracker>();
                flat.tracker = tracker;
                flat.Hook();
            }
            return flat;
        }

        public static bool ActiveFor(RiderController r) => r != null && byRider.TryGetValue(r, out var f) && f != null && f.Active;

        // The line is open and the rider is pressing or in the air
        public static bool HoldsCombo(RiderController r)
        {
            var f = For(r);
            // Besides an open line, the rider must be Buttering or Airborne; grounded or railing
            // riders hold no combo through this check.
            return f != null && f.Active && f.Line != null && f.Line.Open && (r.State == RideState.Buttering || r.State == RideState.Airborne);
        }

        public static FlatTracker For(RiderController r) => r != null && byRider.TryGetValue(r, out var f) ? f : null;

        private void Start() => Hook();

        private void Hook()
        {
            // Attach and Start both call Hook, so the Line check keeps the subscriptions from
            // being added twice.
            if (Line != null || tracker == null || tracker.rider == null) return;
            rider = tracker.rider;
            byRider[rider] = this;
            Line = new FlatLine(flat);
            Line.Scored += OnScored;
            Line.RodeOut += OnRodeOut;
            // A lost line only logs; it takes no points back from the scorer.
            Line.Lost += (links, why) => Debug.Log($"[Flat] line lost: {links} links ({why})");
            rider.ButterStarted += OnButterStarted;
            rider.ButterEnded += OnButterEnded;
            rider.AirEnded += OnAirEnded;
            rider.RailStarted += OnRailStarted;
            rider.Bailed += OnBailed;
            rider.Pushed += OnPushed;
            rider.ResetPerformed += OnReset;
            Active = ReadActive();
        }

        private void OnDestroy()
        {
            if (rider == null) return;
            // Removes the map entry only if it still points here, so a newer tracker for the same
            // rider stays registered.
            if (byRider.TryGetValue(rider, out var f) && f == this) byRider.Remove(rider);
            rider.ButterStarted -= OnButterStarted;
            rider.ButterEnded -= OnButterEnded;
            rider.AirEnded -= OnAirEnded;
            rider.RailStarted -= OnRailStarted;
            rider.Bailed -= OnBailed;
            rider.Pushed -= OnPushed;
            rider.ResetPerformed -= OnReset;
        }

        // Under a replay the tape decides; free ride (no player, no tape) follows the setting
        private bool ReadActive()
        {
            if (!flat.on) return false;
            TapePlayer player = TapePlayer.Instance;
            if (player == null || player.Tape == null) return true;
            // Compared by reference, so loading a different tape triggers a fresh scan even if it
            // has the same content.
            if (!ReferenceEquals(player.Tape, readTape))
            {
                readTape = player.Tape;
                tapeHasFlat = false;
                foreach (TapeEvent e in readTape.story)
                {
                    // A replay counts as flat only if some TRICK event carries a name IsFlatName
                    // accepts, such as "Switch Tail to Nose" or "4 Link Line".
                    if (e.kind == "TRICK" && FlatRules.IsFlatName(e.text)) { tapeHasFlat = true; break; }
                }
            }
            return tapeHasFlat;
        }

        /// <summary>
        /// Wrapped yaw beyond 90 degrees either way means riding switch: 150 gives switch, -60
        /// gives regular.
        /// </summary>
        private bool SwitchRiding => Mathf.Abs(TrickRules.Wrap180(rider.BoardYaw)) > 90f;

        private void OnButterStarted(bool nose)
        {
            if (Active) Line.ButterStarted(nose, SwitchRiding);
        }

        private void OnButterEnded(ButterResult b)
        {
            if (Active) Line.ButterEnded(b.nose, b.spinYaw, b.endedByPop);
        }

        private void OnAirEnded(AirResult r)
        {
            if (Active) Line.AirEnded(r.from, r.popped, r.netYaw, r.flightTime, r.landing == LandingQuality.Bail);
        }

        private void OnRailStarted(RailSlide r)
        {
            if (Active) Line.Rail(r.spot);
        }

        private void OnBailed(BailReason reason)
        {
            if (Active) Line.Bail();
        }

        private void OnPushed()
        {
            if (Active) Line.FootDown();
        }

        private void OnReset()
        {
            // Unlike the other handlers, a reset clears the line whether or not the layer is
            // Active.
            Line?.Reset();
            moveCount = lineCount = 0;
            wasSpinning = false;
        }

        private void FixedUpdate()
        {
            if (Line == null) return;
            // Re-reading Active each step lets a tape change or the setting take effect mid-run.
            Active = ReadActive();
            if (!Active) return;
            if (rider.State == RideState.Buttering) Line.ButterTick(rider.ButterSpinYaw, rider.ButterNose);
            // A skid: the spin stops away from a half-turn without a pop, and the line is lost
            bool spinning = rider.State == RideState.Buttering && Mathf.Abs(rider.Steer) > rider.tuning.butterSpinThreshold;
            // Fires on the step a spin stops while Grounded or Buttering. With ButterSpinYaw 100,
            // the nearest half-turn is 180, the gap is 80, and the line is lost if that exceeds
            // butterSettleWindow; at 175 the gap is only 5.
            if (wasSpinning && !spinning && (rider.State == RideState.Grounded || rider.State == RideState.Buttering))
            {
                float target = rider.ButterSpinYaw;
                if (Mathf.Abs(TrickRules.Wrap180(target - Mathf.Round(target / 180f) * 180f)) > rider.tuning.butterSettleWindow)
                    Line.Skid();
            }
            wasSpinning = spinning;
            // Only Grounded counts as riding flat, so pressing, flying or railing holds the beat
            // timer at zero.
            Line.Tick(Time.fixedDeltaTime, rider.State == RideState.Grounded);
        }

        private void OnScored(FlatMove m)
        {
            if (tracker == null) return;
            ComboScorer combo = tracker.Scorer;
            // Ids take the form RunId:flatN, and the move's own key goes in as the trick key.
            combo.AddTrick(new TrickEvent
            {
                id = $"{tracker.RunId}:flat{++moveCount}", family = TrickFamily.Butter, key = m.key,
                label = m.name, basePoints = m.points, withSpin = m.withSpin
            });
        }

        private void OnRodeOut(int links, int distinct, int points)
        {
            if (tracker == null) return;
            ComboScorer combo = tracker.Scorer;
            // The key carries lineCount, so each ride-out in a run has its own key.
            combo.AddTrick(new TrickEvent
            {
                id = $"{tracker.RunId}:line{++lineCount}", family = TrickFamily.Butter,
                key = $"flat:line:{lineCount}", label = FlatRules.LineName(links), basePoints = points
            });
            Debug.Log($"[Flat] line rode out: {links} links, {distinct} different, x{FlatRules.Multiplier(flat, distinct)}, +{points}");
        }
    }

    // The moves' own points and the line's shape.
    [System.Serializable]
    public class FlatTuning
    {
        [Tooltip("The flatground layer on. Off: nothing below scores and the ride is as it was.")]
        public bool on = true;

        [Header("The line")]
        [Tooltip("s the board may ride flat (not pressed, not in the air, not on a rail) before the line rides out and banks its bonus. 0.7: a thumb's time to find an end again after a landing, or the run-up to a rail's pop (0.55 until T01's tuning).")]
        public float beat = 0.7f;
        [Tooltip("A line needs this many links to pay its bonus (one butter alone is not a line).")]
        public int minLinks = 3;
        [Tooltip("Points per link, times the line's multiplier, paid at a clean ride-out.")]
        public int linkPoints = 30;
        /// <summary>
        /// Worked line: 4 links with 3 distinct moves pay 30 × 4 × min(3, 6) = 360.
        /// </summary>
        [Tooltip("The line's multiplier: one step for every different move in it, up to this.")]
        public int maxMultiplier = 6;

        /// <summary>
        /// Worked points: a Pretzel 360 is two steps, 100 + 25 = 125, plus 25 if switch; a Roll 540
        /// is three steps, 125 + 2 × 25 = 175.
        /// </summary>
        [Header("Moves")]
        public int switchUp = 75;
        public int pretzel = 100;
        public int pretzelPer180 = 25;
        public int roll = 125;
        public int rollPer180 = 25;
        public int popOut = 50;
        public int popIn = 50;
        [Tooltip("Added to a move done riding switch.")] public int switchBonus = 25;

        /// <summary>
        /// FlatLine.EndLeg compares the absolute turn of each leg with this value.
        /// </summary>
        [Header("Reading the board")]
        [Tooltip("deg: each leg of a pretzel (the spin one way, then back) turns at least this far.")]
        public float pretzelLeg = 150f;
        [Tooltip("s: a press started this soon after a landing links to the flight (a roll, a pop in).")]
        public float linkWindow = 0.6f;
        [Tooltip("s: a press let go and pressed again on the other end this quickly is a switch-up (the board passes flat between ends).")]
        public float switchUpGap = 0.4f;
        [Tooltip("s: a roll is a short flight over the tip; longer is an air trick of its own.")]
        public float rollMaxFlight = 0.9f;
        [Tooltip("s: a press held this long is a move of its own for the line's multiplier (\"held\"): slow, big, held, as Docs/AESTHETIC.md has it.")]
        public float heldPress = 1.5f;
        /// <summary>
        /// A ground takeoff this long or longer links only to a line that is already open; it never
        /// opens one.
        /// </summary>
        [Tooltip("s: a flight off the snow at least this long is a kicker's air: a link of the line (with a press in the line, it pays).")]
        public float bigAirFlight = 0.9f;
    }
}
