using System;
using System.Globalization;
using UnityEngine;
using NorvaLor.Online.Match;
using NorvaLor.Places;

namespace NorvaLor.Online
{
    // The rider of -onlineRide: the sled steers toward each stretch of its lane, pushes when it
    // slows, and presses the controls that pop, grind, butter and spin at fixed points of the run.
    // With -onlineRide=bypass it rides beside the lane instead.
    public sealed class OnlineRideBot
    {
        // "line" follows PlaceInfo.LaneAt and the fixed lane off the run; "bypass" keeps to the side.
        private readonly bool line;

        private RiderController rider;
        private bool popHeld;
        private bool popReleaseQueued;
        private bool firedSmallRail;
        private bool firedKicker;
        private bool firedSubwayRail;
        private float spinTarget;

        // One delegate for the rider's whole life: a method group converts to a fresh delegate
        // at every use - one that could never be compared and reset to null.
        private Func<RideInputFrame> drive;

        public OnlineRideBot(string mode)
        {
            // Any mode other than exactly "bypass", including null, rides the line.
            line = mode != "bypass";
        }

        public void Attach(RiderController r)
        {
            rider = r;
            // Every flag is cleared per attach, so a new rider goes through each trick again.
            popHeld = popReleaseQueued = firedSmallRail = firedKicker = firedSubwayRail = false;
            spinTarget = 0f;
            if (drive == null) drive = Drive;
            r.InputOverride = drive;
            Debug.Log("[Online] the test's rider rides the " + (line ? "line" : "bypass") + " (-onlineRide)");
        }

        public void Detach(RiderController r)
        {
            // Only an override that is still this bot's delegate is cleared, so a rider that has
            // since been handed other input keeps it.
            if (r != null && drive != null && r.InputOverride == drive) r.InputOverride = null;
        }

        // The lane at each stretch of the run, by distance along it.
        private static float LineLane(float z)
        {
            // These values are distances along the run in metres, with lateral lane offsets.
            if (z < 55f) return 0f;
            if (z < 100f) return -4f;
            if (z < 140f) return 0f;
            if (z < 200f) return -4.2f;
            if (z < 215f) return 0f;
            return -4f;
        }

        // Steer from the sled's flat direction of travel toward a point 9 m ahead at the lane,
        // full lock at 12 degrees off.
        private float SteerToward(Vector3 p, float laneX)
        {
            Vector3 v = rider.Velocity;
            Vector3 flat = new Vector3(v.x, 0f, v.z);
            // Below 1 m/s the velocity gives no useful direction, so the sled's heading is used.
            if (flat.magnitude < 1f) flat = new Vector3(rider.Heading.x, 0f, rider.Heading.z);
            // The aim point is always 9 m further along +z. For example, a lane 1 m to the side
            // gives atan(1/9) ≈ 6.3°, a steer of about 0.53. A lane 4 m off gives about 24°, which
            // clamps to full lock.
            Vector3 want = new Vector3(laneX - p.x, 0f, 9f);
            return Mathf.Clamp(Vector3.SignedAngle(flat.normalized, want.normalized, Vector3.up) / 12f, -1f, 1f);
        }

        private RideInputFrame Drive()
        {
            RideInputFrame f = default;
            Vector3 p = rider.transform.position;
            RideState st = rider.State;

            PlaceInfo place = PlaceBoot.Current;
            float lx = 0f;
            bool onRun = place != null && place.LaneAt(p.z, out lx);

            if (st == RideState.Rolling || st == RideState.Buttering)
                f.steer = SteerToward(p, onRun ? lx + (line ? 0f : 1.5f) : (line ? LineLane(p.z) : 4f));

            if (line && !onRun)
            {
                // Off the run: pop onto the first rail once.
                if (!firedSmallRail && p.z > 74.6f && st == RideState.Rolling)
                {
                    firedSmallRail = true;
                    // This queues a release without a hold, so exactly one frame carries
                    // popReleased.
                    popReleaseQueued = true;
                }
                f.railHeld = (p.z > 73f && p.z < 92f) || (p.z > 224f && p.z < 241f);

                // Butter between 112 and 124 m, then hold pop on the approach to the kicker.
                if (p.z > 112f && p.z < 124f && st != RideState.Airborne) f.butterHeld = true;
                // Pop is held only while Rolling in this window. If the rider is airborne or
                // buttering the whole time, the kicker trick never fires.
                if (p.z > 165f && p.z < 170.6f && st == RideState.Rolling) popHeld = true;

                // 360 off the kicker: release pop at the lip, spin during the flight.
                if (popHeld && p.z >= 170.6f && !firedKicker)
                {
                    firedKicker = true;
                    popHeld = false;
                    popReleaseQueued = true;
                    spinTarget = 360f;
                }

                // Pop onto the subway rail once.
                if (!firedSubwayRail && p.z > 225.6f && st == RideState.Rolling)
                {
                    firedSubwayRail = true;
                    popReleaseQueued = true;
                }
            }

            if (st == RideState.Airborne && spinTarget > 0f)
            {
                // This is what remains of the spin. For example, AirYaw 200 leaves 160: full
                // steer, and the grab is held. AirYaw 330 leaves 30: steer stops and the spin is
                // over.
                float target = spinTarget - Mathf.Abs(rider.AirYaw);
                f.steer = target > 40f ? 1f : 0f;
                f.grabHeld = Mathf.Abs(rider.AirYaw) > 60f && target > 30f;
                if (target <= 40f) spinTarget = 0f; // 320 of 360 counts; level over the landing
            }

            // Push while it is slow.
            if (rider.Speed < 3.5f && st == RideState.Rolling) f.pushPressed = true;

            f.popHeld = popHeld;
            if (popReleaseQueued)
            {
                // The release is sent for one frame only, then cleared.
                f.popReleased = true;
                popReleaseQueued = false;
            }
            return f;
        }
    }

    // The robot player of the online test: it readies, starts and runs rounds back by itself,
    // closes pause lists, drops back in, gives up when the rider stands still, and when the
    // session ends a joiner quits and a host hosts again, logging what it did.
    // DefaultExecutionOrder(240): after the online host. Only a command-line flag makes this exist.
    [DefaultExecutionOrder(240)]
    public sealed class OnlineRobot : MonoBehaviour
    {
        public const float ReadyAfter = 1.5f;   // a moment at the station, then ready
        public const float StartAfter = 1f;     // after the round can start
        public const float RunItBackAfter = 2f; // on the table
        public const float ClosePauseAfter = 0.5f; // a pause list left open has no timeout, so:
        public const float QuitAfter = 5f;      // after a joined session ends, quit the game
        public const float RehostAfter = 5f;    // after a hosted session ends, host again
        public const float StuckAfter = 8f;     // the rider at a standstill
        public const float NoSessionAfter = 120f; // -host/-join never arrived? say so once
        public const float DropInAfter = 1.5f;  // after dropping in becomes possible

        private float since;
        private OnlineSession seen;            // the session the current rules are counting from
        private bool hadSession;
        private bool endLogged;
        private bool wasJoiner;                // did this run host or join? (it outlives the session)
        private bool wasRelay;                 // -hostRelay runs hand out codes, they do not host ports
        private bool noSessionSaid;
        private int wasPort;                   // the port of this run's host
        private ResultsTable lastTable;        // the last results table logged
        private int tables;
        private float readySince = -1f;
        private float startSince = -1f;
        private float tableSince = -1f;
        private float pauseSince = -1f;
        private float stuckSince = -1f;
        private float dropSince = -1f;
        private float quitAt = -1f, rehostAt = -1f;
        private float endTestAt = -1f;
        private string lastCode = "";          // logs each hosting code once as it comes
        private float lastTickAt = -1f;        // the time value of the last step

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // This matches whole arguments only, so -onlineRobotLeaveAfter alone does not start
            // the robot.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-onlineRobot") < 0) return;
            // Inactive objects are searched as well, so a second boot never makes a second robot.
            if (UnityEngine.Object.FindObjectsByType<OnlineRobot>(FindObjectsInactive.Include).Length > 0) return;
            var go = new GameObject("Online robot");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<OnlineRobot>();
            Debug.Log("[Online] ROBOT is here (-onlineRobot): it readies, starts and runs it back by itself");
        }

        private static void Say(string s) { Debug.Log("[Online] ROBOT " + s); }

        private void Update() { Tick(); }

        // Both Update and LateUpdate tick; Tick takes one step per time value.
        private void LateUpdate() { Tick(); }

        private void Tick()
        {
            float now = Time.realtimeSinceStartup;
            // Update and LateUpdate both call this, and a call is dropped while the clock still
            // reads the same value as at the last step.
            if (now == lastTickAt) return;
            lastTickAt = now;
            // A throw is logged by message only, and the next tick tries again, so one bad step
            // never stops the robot.
            try { Step(now); } catch (Exception e) { Say("error: " + e.Message); }
        }

        private void Step(float now)
        {
            OnlineSession s = OnlineSession.Current;
            if (s != null)
            {
                if (s != seen) NewSession(s, now);
                seen = s;
                Rules(s, now);
            }
            else if (!hadSession)
            {
                // This is real time since the app started, so the 120 s include loading.
                if (now > NoSessionAfter && !noSessionSaid)
                {
                    noSessionSaid = true;
                    Say("no session came in " + NoSessionAfter.ToString("0", CultureInfo.InvariantCulture)
                        + " s (is -host or -join on the command line?)");
                }
            }
            else Ended(now);
        }

        private void NewSession(OnlineSession s, float now)
        {
            hadSession = true;
            endLogged = false;
            quitAt = rehostAt = -1f;        // a new session means whatever scheduled it is off
            readySince = startSince = tableSince = pauseSince = stuckSince = -1f;
            lastTable = null;
            lastCode = "";
            wasJoiner = !s.Hosting;
            Say("has a session: " + (s.Hosting ? "hosting" : "joining"));
            string a = OnlineSession.Arg(Environment.GetCommandLineArgs(), "-onlineRobotLeaveAfter");
            // A value that does not parse leaves endTestAt as it was. Each new session that passes
            // the flag starts its own countdown.
            if (a != null && float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                endTestAt = now + t;
        }

        private void Rules(OnlineSession s, float now)
        {
            OnlineMatch m = s.Match;
            RoundFlow flow = s.Flow;
            if (m == null || flow == null) return;
            // These are refreshed on every step because Ended runs after Current is gone and can
            // only use what was recorded here.
            wasJoiner = !s.Hosting;
            wasRelay = s.ViaRelay;
            wasPort = (s.Hosting && s.Transport != null) ? s.Transport.Port : 0;

            if (s.Hosting && s.JoinCode.Length > 0 && s.JoinCode != lastCode)
            {
                lastCode = s.JoinCode;
                Say("hosts with the code " + lastCode);
            }

            // -onlineRobotLeaveAfter N (seconds): this run leaves its own session N seconds in.
            if (endTestAt > 0f && now >= endTestAt)
            {
                // This is cleared before Leave so the leave fires once, and the return skips the
                // other rules for this step.
                endTestAt = -1f;
                Say("leaves its own session (-onlineRobotLeaveAfter)");
                s.Leave("the robot left (test)");
                return;
            }

            ResultsTable nt = s.Table;
            // A new table is detected by reference, so the same table object is logged once and a
            // fresh one counts as a new round.
            if (nt != null && !ReferenceEquals(nt, lastTable))
            {
                lastTable = nt;
                tables++;
                Say("round " + tables + ": " + TableWords(s, flow, nt));
            }

            if ((flow.State == FlowState.Riding || flow.State == FlowState.Watching) && flow.PauseOpen)
            {
                // On the first step only the start time is recorded. The press comes on a later
                // step, once the delay has passed, and the timer is then cleared, so a list that
                // stays open waits the full delay again.
                if (pauseSince < 0f) pauseSince = now;
                else if (now - pauseSince >= ClosePauseAfter)
                {
                    pauseSince = -1f;
                    Say("closes the pause list");
                    s.Press(FlowKey.Back);
                }
            }
            else pauseSince = -1f;

            // Ready is pressed only while the other player is present. A lone copy waits.
            bool atStation = flow.State == FlowState.Station && m.OtherPresent;
            if (atStation && !m.MyReady)
            {
                if (readySince < 0f) readySince = now;
                else if (now - readySince >= ReadyAfter)
                {
                    // Restarting the timer from now, rather than clearing it, makes the press
                    // repeat every ReadyAfter seconds until MyReady turns true.
                    readySince = now;   // a press that did not go through gets retried
                    Say("ready");
                    s.Press(FlowKey.Ready);
                }
            }
            else readySince = -1f;

            // Only the host presses start. A joiner waits for it.
            if (atStation && s.Hosting && flow.CanStart)
            {
                if (startSince < 0f) startSince = now;
                else if (now - startSince >= StartAfter)
                {
                    startSince = now;
                    Say("starts the round");
                    s.Press(FlowKey.Start);
                }
            }
            else startSince = -1f;

            if (flow.State == FlowState.Table && flow.TableKeys)
            {
                if (tableSince < 0f) tableSince = now;
                else if (now - tableSince >= RunItBackAfter)
                {
                    tableSince = now;
                    Say("runs it back");
                    s.Press(FlowKey.Confirm);   // the highlight starts on Run it back
                }
            }
            else tableSince = -1f;

            // Watching with dropping in possible and no pause list open: drop in. A press that
            // does not go through is not retried.
            if (flow.State == FlowState.Watching && flow.CanDropIn && !flow.PauseOpen)
            {
                if (dropSince < 0f) dropSince = now;
                else if (now - dropSince >= DropInAfter)
                {
                    dropSince = -1f;
                    Say("drops in again");
                    s.Press(FlowKey.Confirm);
                }
            }
            else dropSince = -1f;

            // The released rider at a standstill while riding, and not bailed: after a while
            // give up (or restart, in a sesh).
            RunManager rm = RunManager.Instance;
            RiderController rider = rm != null ? rm.rider : null;
            // A bailed rider is left alone. Only a slow upright rider counts as stuck, so a crash
            // never triggers a give-up.
            if (flow.State == FlowState.Riding && s.Released && rider != null
                && rider.State != RideState.Bailed && rider.Speed < 0.3f)
            {
                if (stuckSince < 0f) stuckSince = now;
                else if (now - stuckSince >= StuckAfter)
                {
                    stuckSince = -1f;
                    Say((m.IsSesh ? "restarts: the rider stands still" : "gives up: the rider stands still"));
                    s.Press(FlowKey.HoldLeave);
                }
            }
            else stuckSince = -1f;
        }

        // The table the way a person reads it: each place, then this copy's outcome.
        private static string TableWords(OnlineSession s, RoundFlow f, ResultsTable t)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var e in t.Entries)
            {
                if (sb.Length > 0) sb.Append(" | ");
                if (t.Sesh) sb.Append(f.SeshEntryWords(e).Replace("   ", " "));
                else sb.Append(s.NameOf(e.Place)).Append(' ').Append(RoundFlow.EndWords(e))
                    .Append(" score ").Append(e.Score.ToString(CultureInfo.InvariantCulture))
                    .Append(e.NoResult ? "" : " in " + (e.ElapsedMs / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " s");
            }
            sb.Append(" | ").Append(f.OutcomeWords(t));
            return sb.ToString();
        }

        private void Ended(float now)
        {
            if (!endLogged)
            {
                endLogged = true;
                // With no message, or no session ever seen, the log reads "no reason given".
                string why = !ReferenceEquals(seen, null) && !string.IsNullOrEmpty(seen.Message) ? seen.Message : "no reason given";
                Say("the session ended: " + why);
                // A joiner schedules a quit and a host schedules a rehost, never both, because
                // wasJoiner picks one.
                if (wasJoiner)
                {
                    quitAt = now + QuitAfter;
                    Say("quits in " + QuitAfter.ToString("0", CultureInfo.InvariantCulture) + " s");
                }
                else
                {
                    rehostAt = now + RehostAfter;
                    Say("stays; it hosts again in " + RehostAfter.ToString("0", CultureInfo.InvariantCulture) + " s");
                }
                stuckSince = pauseSince = tableSince = startSince = readySince = -1f;
            }
            if (quitAt > 0f && now >= quitAt)
            {
                quitAt = -1f;
                Say("quits the game");
                // Exit code 0. In the editor this call does nothing.
                Application.Quit(0);
            }
            else if (rehostAt > 0f && now >= rehostAt)
            {
                rehostAt = -1f;
                Say("hosts again");
                // the same kind of host the run had: a relay host for code play, else a port host
                if (wasRelay) OnlineSession.Begin(true, 0, null, false, true);
                else
                {
                    string[] launch = Environment.GetCommandLineArgs();
                    OnlineSession.Begin(true, wasPort, null,
                        Array.IndexOf(launch, "-hostLan") >= 0, false);
                }
            }
        }
    }
}
