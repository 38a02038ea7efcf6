using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace NorvaLor
{
    // The flatground line: moves done on the flat snow, linked into one line. Every move is a link; some also score
    // on their own. Once the board has ridden flat for the beat, a line of at least minLinks links that holds a press
    // rides out and banks linkPoints per link, times its multiplier (one step per distinct move).
    //
    // Driven by the rider's own events (the press, its ticks, its end, the landing) and the ground reading each step.
    public sealed class FlatLine
    {
        private readonly FlatTuning t;
        private readonly HashSet<string> keys = new HashSet<string>();
        private float now;
        private float flatTime;
        /// <summary>
        /// Negative infinity makes every press before the first landing stale for linking.
        /// </summary>
        private float landTime = float.NegativeInfinity;
        private bool hasPress;
        // pressed right now: set on a fresh press only, so a tick or a landing's own leftovers can't start one
        private bool inPress;
        private bool pressNose;
        private bool pressSwitch;
        private float pressStart;
        private float lastSpin;
        private float legStart;
        private int legDir;
        private bool haveLeg;     // the first leg of a direction change stays in the spin (one flick, not a pretzel)
        private bool havePendingSpin;
        private bool havePendingIn;   // a ground pop, looking for a press to link
        private float pendingYaw;
        private float pendingFlight;
        private bool pendingNose;
        private bool pendingSwitch;
        private int pendingInSteps;     // the ground pop's turn that now awaits a press
        private bool popNose;
        private bool popSwitch;
        private bool haveLetGo;
        private bool letGoNose;
        private float letGoTime;

        public bool Open { get; private set; }
        public int Links { get; private set; }
        public int Distinct => keys.Count;
        public int Multiplier => FlatRules.Multiplier(t, keys.Count);
        // 1 right as the flat beat starts, sliding to 0 at its end
        public float Beat01 => Open ? Mathf.Clamp01(1f - flatTime / Mathf.Max(0.001f, t.beat)) : 0f;
        /// <summary>
        /// What a ride-out would pay right now. Example: 3 links with 2 distinct moves gives 30 × 3
        /// × 2 = 180.
        /// </summary>
        public int Pending => Open && hasPress && Links >= t.minLinks ? FlatRules.LinePoints(t, Links, keys.Count) : 0;
        public string LastName { get; private set; } = "";

        public event Action<FlatMove> Scored;                 // each move that scores on its own
        public event Action<FlatMove> Linked;                 // every link of the line
        public event Action<int, int, int> RodeOut;           // links, distinct, line points
        public event Action<int, string> Lost;                // links, why

        public FlatLine(FlatTuning tuning) { t = tuning; }

        public void Reset()
        {
            Close();
            inPress = havePendingSpin = havePendingIn = haveLetGo = false;
            landTime = float.NegativeInfinity;
            now = 0f;
        }

        public void ButterStarted(bool nose, bool switchRiding)
        {
            // Fresh: the press starts within linkWindow of the last landing.
            bool fresh = now - landTime <= t.linkWindow;
            if (havePendingSpin)
            {
                havePendingSpin = false;
                // A roll needs the press on the same end the pop left from, and a short flight. A
                // fresh press that fails either test links the spin plainly. A stale press drops
                // it, since Tick links it once the window runs out.
                if (fresh && nose == pendingNose && pendingFlight <= t.rollMaxFlight)
                    Score(FlatRules.Roll(t, nose, pendingYaw, pendingSwitch));
                else if (fresh)
                    Link(FlatRules.PopSpin(pendingYaw));
            }
            if (havePendingIn)
            {
                havePendingIn = false;
                // Only a straight ground pop pays a pop-in. A turned one was already linked as a
                // pop-spin when it landed.
                if (fresh && pendingInSteps == 0)
                    Score(FlatRules.PopIn(t, nose, switchRiding));
            }
            // A let-go from one end and a press on the other within switchUpGap. Clearing
            // haveLetGo lets one let-go give at most one switch-up.
            bool switchUp = haveLetGo && nose != letGoNose && now - letGoTime <= t.switchUpGap;
            haveLetGo = false;
            hasPress = true;
            inPress = true;
            pressStart = now;
            pressNose = nose;
            pressSwitch = switchRiding;
            // Spin legs are measured afresh for each press.
            lastSpin = legStart = 0f;
            legDir = 0;
            haveLeg = false;
            // A quick change of ends is a switch-up; any other press is a link
            if (switchUp) Score(FlatRules.SwitchUp(t, nose, switchRiding));
            else Link(FlatRules.Press(nose, switchRiding));
        }

        public void ButterTick(float spinYaw, bool nose)
        {
            if (!inPress) return;
            // Changing ends without letting go also scores a switch-up, under the switch state
            // read at the press's start.
            if (nose != pressNose)   // the press moved to the other end
            {
                pressNose = nose;
                Score(FlatRules.SwitchUp(t, nose, pressSwitch));
            }
            // A leg closes when the spin turns back the other way
            float dSpin = spinYaw - lastSpin;
            // Changes under 0.001 are ignored, so noise cannot flip the direction and close a leg.
            if (Mathf.Abs(dSpin) > 1e-3f)
            {
                int dir = dSpin > 0 ? 1 : -1;
                if (legDir != 0 && dir != legDir) EndLeg();
                if (legDir != dir)
                {
                    legStart = lastSpin;
                    legDir = dir;
                }
            }
            lastSpin = spinYaw;
        }

        public void ButterEnded(bool nose, float spinYaw, bool byPop)
        {
            if (!inPress) return;
            // A last tick with the end values, then the open leg is closed, so a pretzel finished
            // on release still counts.
            ButterTick(spinYaw, nose);
            EndLeg();
            if (FlatRules.Steps(spinYaw) >= 1) Link(FlatRules.Spin(nose, spinYaw));
            // A press held long enough counts as a distinct move for the multiplier
            if (Open && now - pressStart >= t.heldPress) keys.Add(FlatRules.HeldKey);
            inPress = false;
            // Letting go starts the flat beat from zero.
            flatTime = 0f;
            popNose = pressNose;
            popSwitch = pressSwitch;
            haveLetGo = !byPop;   // a pop ending the press is not a let-go
            letGoNose = pressNose;
            letGoTime = now;
        }

        public void Rail(string spot)
        {
            haveLetGo = false;
            havePendingIn = false;
            if (Open) Link(FlatRules.Rail(spot));
        }

        public void AirEnded(TakeoffFrom from, bool popped, float netYaw, float flight, bool bail)
        {
            if (bail)
            {
                // A bailed landing loses the line and leaves landTime alone, so nothing links to
                // it.
                LoseLine("bail");
                return;
            }
            haveLetGo = false;
            landTime = now;
            int steps = FlatRules.Steps(netYaw);
            if (from == TakeoffFrom.Butter)
            {
                // From a press, a straight pop scores at once from the end and the switch state at
                // release. A spun pop waits for a press that may make it a roll.
                if (steps == 0) Score(FlatRules.PopOut(t, popNose, popSwitch));   // a straight pop off the press
                else { havePendingSpin = true; pendingYaw = netYaw; pendingFlight = flight; pendingNose = popNose; pendingSwitch = popSwitch; }
                return;
            }
            // A long ground flight only links into an open line; it never starts one.
            if (from == TakeoffFrom.Ground && flight >= t.bigAirFlight)
            {
                if (Open) Link(FlatRules.Air(netYaw));
            }
            else if (from == TakeoffFrom.Ground && popped)
            {
                // A ground pop waits up to linkWindow for a press to pay a pop-in.
                havePendingIn = true;
                pendingInSteps = steps;
                if (steps >= 1 && Open) Link(FlatRules.PopSpin(netYaw));   // the approach spin links as it lands
            }
        }

        public void Skid() => LoseLine("skid");
        public void Bail() => LoseLine("bail");
        public void FootDown() => LoseLine("foot down");

        // dt: the FixedUpdate step. flat: the board rides flat on the ground right now.
        public void Tick(float dt, bool flat)
        {
            now += dt;
            // A spin with no press in time links on its own. Since Link opens the line, this can
            // start one.
            if (havePendingSpin && now - landTime > t.linkWindow)
            {
                havePendingSpin = false;
                Link(FlatRules.PopSpin(pendingYaw));   // no press followed in time: the spin links on its own
            }
            if (havePendingIn && now - landTime > t.linkWindow) havePendingIn = false;
            if (!Open) return;
            if (!flat)
            {
                flatTime = 0f;
                return;
            }
            flatTime += dt;
            // Once the beat is reached the line closes, paid or not. It pays only with a press in
            // it and at least minLinks links.
            if (flatTime < t.beat) return;
            if (hasPress && Links >= t.minLinks) RodeOut?.Invoke(Links, keys.Count, FlatRules.LinePoints(t, Links, keys.Count));
            Close();
        }

        private void EndLeg()
        {
            // The angle the closing leg swept. Example: a turn from 0 to 160 is 160, a leg when
            // pretzelLeg is 150.
            float back = Mathf.Abs(lastSpin - legStart);
            if (back >= t.pretzelLeg)
            {
                if (haveLeg) Score(FlatRules.Pretzel(t, pressNose, back, pressSwitch));   // what came before was the flick that read the direction
                haveLeg = true;
            }
            legStart = lastSpin;
        }

        private void Score(FlatMove m)
        {
            Link(m);
            LastName = m.name;
            Scored?.Invoke(m);
        }

        private void Link(FlatMove m)
        {
            Open = true;
            Links++;
            keys.Add(m.key);
            // Any link restarts the flat beat.
            flatTime = 0f;
            Linked?.Invoke(m);
        }

        private void LoseLine(string why)
        {
            // Lost is reported only for lines that would have paid, but every loss closes the
            // line.
            if (Open && hasPress && Links >= t.minLinks) Lost?.Invoke(Links, why);
            Close();
            // A lost line also drops pops waiting for a press, so none links into the next line.
            havePendingSpin = havePendingIn = false;
        }

        private void Close()
        {
            Open = false;
            hasPress = false;
            Links = 0;
            keys.Clear();
            flatTime = 0f;
            LastName = "";
        }
    }

    public enum FlatMoveKind { SwitchUp, Pretzel, Roll, PopOut, PopIn, Press, Spin, Rail, Air, PopSpin }

    // A move out of the rules below: a scored trick (name set) or a plain link of the running line (name null).
    public struct FlatMove
    {
        public FlatMoveKind kind;
        public string name;       // null: not a scores-now move
        public string key;        // distinctness key for the line's multiplier
        public int points;
        public bool withSpin;
        public bool Scores => name != null;
    }

    // The flatground layer's moves: switch-ups, pretzels, rolls and pops as scored tricks, the rest as links.
    public static class FlatRules
    {
        // The distinctness key of a held press (FlatLine.ButterEnded)
        public const string HeldKey = "held";

        private static string End(bool nose) => nose ? "Nose" : "Tail";

        public static int Steps(float yaw) => TrickRules.ButterSpinSteps(yaw, 45f);

        public static string Prefix(bool switchRiding, string name) => switchRiding ? "Switch " + name : name;

        public static FlatMove SwitchUp(FlatTuning t, bool toNose, bool switchRiding) => new FlatMove
        {
            kind = FlatMoveKind.SwitchUp, name = Prefix(switchRiding, End(!toNose) + " to " + End(toNose)),
            key = "flat:switchup:" + End(toNose), points = t.switchUp + (switchRiding ? t.switchBonus : 0)
        };

        public static FlatMove Pretzel(FlatTuning t, bool nose, float backLeg, bool switchRiding)
        {
            // At least one half-turn in the name and the points. Example: 2 steps is "Pretzel 360"
            // for 100 + 25 = 125, plus 25 when riding switch.
            int steps = Mathf.Max(1, Steps(backLeg));
            return new FlatMove
            {
                kind = FlatMoveKind.Pretzel, name = Prefix(switchRiding, (nose ? "Nose " : "") + "Pretzel " + (steps * 180)),
                key = "flat:pretzel:" + End(nose) + ":" + steps, withSpin = true,
                points = t.pretzel + t.pretzelPer180 * (steps - 1) + (switchRiding ? t.switchBonus : 0)
            };
        }

        public static FlatMove Roll(FlatTuning t, bool nose, float yaw, bool switchRiding)
        {
            int steps = Mathf.Max(1, Steps(yaw));
            return new FlatMove
            {
                kind = FlatMoveKind.Roll, name = Prefix(switchRiding, End(nose) + " Roll " + (steps * 180)),
                key = "flat:roll:" + End(nose) + ":" + steps, withSpin = true,
                points = t.roll + t.rollPer180 * (steps - 1) + (switchRiding ? t.switchBonus : 0)
            };
        }

        public static FlatMove PopOut(FlatTuning t, bool nose, bool switchRiding) => new FlatMove
        {
            kind = FlatMoveKind.PopOut, name = Prefix(switchRiding, (nose ? "Nollie" : "Ollie") + " Out"),
            key = "flat:out:" + End(nose), points = t.popOut + (switchRiding ? t.switchBonus : 0)
        };

        public static FlatMove PopIn(FlatTuning t, bool nose, bool switchRiding) => new FlatMove
        {
            kind = FlatMoveKind.PopIn, name = Prefix(switchRiding, "Ollie In to " + End(nose)),
            key = "flat:in:" + End(nose), points = t.popIn + (switchRiding ? t.switchBonus : 0)
        };

        public static FlatMove Press(bool nose, bool switchRiding) => new FlatMove { kind = FlatMoveKind.Press, key = "press:" + End(nose) + (switchRiding ? ":sw" : "") };

        public static FlatMove Spin(bool nose, float yaw) => new FlatMove { kind = FlatMoveKind.Spin, key = "spin:" + End(nose) + ":" + (yaw >= 0 ? "cw" : "ccw") + ":" + Steps(yaw) };

        public static FlatMove Rail(string spot) => new FlatMove { kind = FlatMoveKind.Rail, key = "rail:" + (string.IsNullOrEmpty(spot) ? "rail" : spot) };

        public static FlatMove Air(float yaw) => new FlatMove { kind = FlatMoveKind.Air, key = "air:" + Steps(yaw) };

        public static FlatMove PopSpin(float yaw) => new FlatMove { kind = FlatMoveKind.PopSpin, key = "popspin:" + (yaw >= 0 ? "cw" : "ccw") + ":" + Steps(yaw) };

        /// <summary>
        /// Clamped to 1 to maxMultiplier, so zero distinct moves still gives 1. Example: 8 distinct
        /// with a max of 6 gives 6. A max of 0 or below counts as 1.
        /// </summary>
        public static int Multiplier(FlatTuning t, int distinct) => Mathf.Clamp(distinct, 1, Mathf.Max(1, t.maxMultiplier));

        public static int LinePoints(FlatTuning t, int links, int distinct) => t.linkPoints * links * Multiplier(t, distinct);

        public static string LineName(int links) => links + " Link Line";

        // Every name the flat layer scores under; a new move's name goes here with the move.
        public static bool IsFlatName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Strips the 7 characters of "Switch ", so switch variants match too.
            string n = name.StartsWith("Switch ", StringComparison.Ordinal) ? name.Substring(7) : name;
            // These must match the names built above. A name missing here leaves a tape holding
            // only that move replaying with the layer off.
            return n == "Tail to Nose" || n == "Nose to Tail" || n == "Ollie Out" || n == "Nollie Out"
                || n.StartsWith("Ollie In to ", StringComparison.Ordinal)
                || Regex.IsMatch(n, @"^(Nose )?Pretzel \d+$")
                || Regex.IsMatch(n, @"^(Nose|Tail) Roll \d+$")
                || Regex.IsMatch(n, @"^\d+ Link Line$");
        }

        public static bool SwitchUpsOn(RiderController rider) => FlatTracker.ActiveFor(rider);
    }
}
