/*
 * Turns a named scenario or a single held pose into a precomputed 240 Hz table of RigInput rows,
 * then replays that table by clock through Sample and Peek. Scenario and Hold build a list of
 * Phase records. Each phase is a span of 30 Hz frames with per-time functions. Bake walks the
 * phases in order: it integrates position and yaw, writes one row per step, and queues one-shot
 * events, markers and props. It then post-filters acceleration, surface normals and ride signals
 * over the whole table. Nothing in the class changes the table, events, markers, props or info
 * after construction; Sample moves Clock and Restart rewinds it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A deterministic rig input program, exposed exactly like the human input.
    /// A scenario is generated data: phases are baked into a per-step table of
    /// complete <see cref="RigInput"/> rows, plus one-shot events (takeoff, pop,
    /// landing, bail), named markers and render-only props.
    /// </summary>
    public sealed class ScriptedRigInput : IRigInputSource
    {
        // === Catalog =========================================================

        /// <summary>The seven core scenario names.</summary>
        public static readonly string[] ScenarioNames = new[]
        {
            "carve_sweep", "pop_air_land", "spin360_indy", "butter_tail",
            "rail_boardslide", "switch_ride", "landing_hard",
        };

        /// <summary>Extended scenarios (flat landings, kickers, bails, carve rows),
        /// authored through the same table contract and carrying ride signals.</summary>
        public static readonly string[] V12ScenarioNames = new[]
        {
            "traverse_slope", "carve_sweep_v2", "s_turns", "speed_check", "kicker",
            "spin180_fs_flat", "spin180_bs_flat", "spin360_fs_kicker",
            "spin360_bs_kicker", "spin360_flat_grab", "spin_max",
            "air_indy_tailbone", "air_shifty",
            "land_flat_4ms", "land_slope_4ms", "land_kicker_v2", "land_kicker_v1",
            "rail_5050", "butter_nose", "press_tail", "bail_heel", "bail_toe",
            "steady_wind",
        };

        /// <summary>Probe scenarios: a steady glide, a crouch sweep and a head sweep.</summary>
        public static readonly string[] ProbeScenarioNames = new[]
        {
            "glide", "crouch_sweep", "head_sweep",
        };

        /// <summary>Air grabs and their 360 combinations.</summary>
        public static readonly string[] GrabScenarioNames = new[]
        {
            "air_mute", "air_method", "air_melon", "air_stalefish",
            "air_tail", "air_nose",
            "spin360_mute", "spin360_method", "spin360_melon",
            "spin360_stalefish", "spin360_tail", "spin360_nose",
            "spin360_kicker_indy",
        };

        /// <summary>Garment arrival scenarios.</summary>
        public static readonly string[] GarmentScenarioNames = new[]
        {
            "steady_wind_9", "s_turns_out", "land_flat_4ms_long",
        };

        /// <summary>A light flat landing for ride feedback.</summary>
        public static readonly string[] FeedbackScenarioNames = new[]
        {
            "land_flat_light",
        };

        /// <summary>
        /// Cache for AllScenarioNames, built on first read; the order is core, extended, probe,
        /// then grab names.
        /// </summary>
        private static string[] allNames;

        /// <summary>Core, extended, probe and grab names; the garment and feedback
        /// names are accepted by <see cref="IsScenario"/> but not listed here.</summary>
        public static string[] AllScenarioNames
        {
            get
            {
                // Built only once; later reads return the same array instance.
                if (allNames == null)
                {
                    var all = new List<string>(ScenarioNames);
                    all.AddRange(V12ScenarioNames);
                    all.AddRange(ProbeScenarioNames);
                    all.AddRange(GrabScenarioNames);
                    allNames = all.ToArray();
                }
                return allNames;
            }
        }

        /// <summary>
        /// Case-insensitive lookup: the name is lowered with the invariant culture and matched
        /// against the lowercase catalogs, including the garment and feedback names that
        /// AllScenarioNames leaves out. Null or empty gives false. Example: "Kicker" becomes
        /// "kicker" and is found in the extended list.
        /// </summary>
        public static bool IsScenario(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string key = name.ToLowerInvariant();
            return Array.IndexOf(AllScenarioNames, key) >= 0
                   || Array.IndexOf(GarmentScenarioNames, key) >= 0
                   || Array.IndexOf(FeedbackScenarioNames, key) >= 0;
        }

        /// <summary>True for the seven core names.</summary>
        public static bool IsCoreScenario(string name)
        {
            // Case-insensitive like IsScenario, but checks only the seven entries of
            // ScenarioNames.
            if (string.IsNullOrEmpty(name)) return false;
            return Array.IndexOf(ScenarioNames, name.ToLowerInvariant()) >= 0;
        }

        // === Public surface ==================================================

        public const float HoverHeight = 1.4f;
        public const float RailHeight = 0.5f;

        /// <summary>The fixed bake step, seconds (240 Hz).</summary>
        private const float Step = 1f / 240f;
        /// <summary>
        /// Each authored 30 Hz frame is baked as eight 240 Hz steps, so a phase of N frames spans
        /// N/30 seconds and N*8 table steps; 30 frames give 240 steps and one second.
        /// </summary>
        private const int StepsPerFrame = 8;
        private const float Gravity = 9.81f;
        /// <summary>
        /// Time constant of the low-pass on finite-difference acceleration in Bake: the per-step
        /// alpha is 1 - exp(-(1/240)/0.08), about 0.051. A velocity jump therefore reaches about 63
        /// percent of its change after 0.08 s rather than showing as a one-step spike.
        /// </summary>
        private const float AccelTau = 0.08f;
        private const float AccelClamp = 40f;
        private const float InclinationTau = 0.02f;
        /// <summary>
        /// Tolerance on event times in Peek, so an event lying exactly on a step boundary is
        /// flagged in the step that ends on it, despite float rounding of the clock.
        /// </summary>
        private const double EventEps = 1e-06;
        private const float LeanRate = 220f;
        /// <summary>
        /// Edge angle is clamped at BootOutAngle minus BootOutMargin, 46 degrees; the part of the
        /// raw angle beyond that, over the next 5 degrees, is mapped to bootDrag 0..1.
        /// </summary>
        private const float BootOutAngle = 48f;
        private const float BootOutMargin = 2f;
        /// <summary>
        /// Used in s_turns: the yaw rate in rad/s divided by this gives the sine of the skid angle,
        /// clamped to ±0.5, so the skid is at most 30 degrees.
        /// </summary>
        private const float GripStiffness = 20f;
        /// <summary>
        /// Spin shaping constants used by SpinTable and FlatSpin. SpinRateMax scales both the
        /// flat-spin rate (SpinRateMax times s_bar) and the trim. AirSpinAccel limits how fast the
        /// rate moves toward its target after SpinOnsetTime, and the settle constants govern the
        /// final SpinSettleTime seconds of the air.
        /// </summary>
        private const float SpinRateMax = 420f;
        private const float AirTrim = 0.35f;
        private const float AirSpinAccel = 600f;
        private const float TuckGain = 1.2f;
        private const float SpinOnsetTime = 0.12f;
        private const float SpinSettleTime = 0.25f;
        private const float SpinSettleAccel = 400f;
        /// <summary>
        /// Tail bend at full pop charge on grounded rows in FillSignals, before the landing ring is
        /// added and the result clamped to -4..12.
        /// </summary>
        private const float FlexTailMax = 8f;
        /// <summary>
        /// Sloped landing phases pitch the ground by minus this angle, and the kicker-v2 ramp rises
        /// to it.
        /// </summary>
        private const float SlopeLandingDeg = 17f;

        public string Name { get; private set; }
        public float Duration { get; private set; }
        /// <summary>
        /// Added to every baked rootPosition; Bake works in positions relative to it, and autoFloor
        /// measures heights against its y.
        /// </summary>
        public Vector3 Origin { get; private set; }

        /// <summary>Render-only props (rail, box). Not part of the rig contract.</summary>
        public struct Prop
        {
            public string name;
            public Vector3 center;   // world space
            public Vector3 size;     // local box size
            public float yaw;
            public Color color;
        }
        /// <summary>
        /// A named time in seconds from the start of the table, found by TryMarker.
        /// </summary>
        public struct Marker
        {
            public string name;
            public float time;
        }
        /// <summary>
        /// These return the internal collections themselves rather than copies.
        /// </summary>
        public IList<Prop> Props { get { return props; } }
        public IList<Marker> Markers { get { return markers; } }
        public IDictionary<string, float> Info { get { return info; } }

        /// <summary>True when any phase of the scenario authored ride signal
        /// fields (inclination, load, slip, flex, contact, bail…).</summary>
        public bool HasSignals { get; private set; }

        /// <summary>
        /// The row returned by the most recent Sample, or default before any sample and after
        /// Restart.
        /// </summary>
        public RigInput Last { get; private set; }
        /// <summary>
        /// Seconds of playback; it stays 0 through the first Sample and then advances by each dt
        /// passed to Sample.
        /// </summary>
        public double Clock { get; private set; }
        public int SampleCount { get; private set; }
        /// <summary>
        /// True once a sample has been taken and the clock is within 0.0001 s of Duration; the
        /// tolerance absorbs float drift from summing many dt values.
        /// </summary>
        public bool Finished { get { return started && Clock >= Duration - 0.0001; } }

        /// <summary>
        /// Linear scan with ordinal, case-sensitive comparison that returns the first marker with
        /// that name. AddMarker keeps a name at two different times, so such a name yields the
        /// earlier-added one. Time is 0 when nothing matches.
        /// </summary>
        public bool TryMarker(string markerName, out float time)
        {
            for (int i = 0; i < markers.Count; i++)
                if (string.Equals(markers[i].name, markerName,
                                  StringComparison.Ordinal))
                {
                    time = markers[i].time;
                    return true;
                }
            time = 0f;
            return false;
        }

        /// <summary>
        /// Reads a value written by Scenario or Bake, or returns fallback when that key was never
        /// set.
        /// </summary>
        public float InfoOr(string key, float fallback)
        {
            float v;
            return info.TryGetValue(key, out v) ? v : fallback;
        }

        /// <summary>
        /// Nearest-row lookup that leaves the clock alone: t is rounded to the closest step and
        /// clamped to the table. So t = 0.01 picks row 2 (0.01*240 = 2.4), and any t past Duration
        /// returns the last row.
        /// </summary>
        public RigInput At(float t)
        {
            int i = Mathf.Clamp(Mathf.RoundToInt(t / Step), 0, table.Length - 1);
            return table[i];
        }

        /// <summary>The row the next sample would return, with the events that
        /// fall inside the step flagged on it. Does not advance the clock.</summary>
        public RigInput Peek(float dt)
        {
            // Before the first sample the event window is (-1, 0], so row 0 is returned whatever
            // dt is. Every event at time 0 is flagged, such as the takeoff of a Hold in the
            // Airborne state. After that the window is (Clock, Clock + dt].
            double now = started ? Clock + dt : 0d;
            double prev = started ? Clock : -1d;
            // The row is the one nearest the end of the window, not its start; with dt = 1/60 the
            // second sample reads row 4.
            int i = Mathf.Clamp(Mathf.RoundToInt((float)(now / Step)), 0, table.Length - 1);
            RigInput r = table[i];
            // evReset marks only the first row after construction or Restart.
            if (!started) r.evReset = true;
            for (int k = 0; k < events.Count; k++)
            {
                Evt ev = events[k];
                // An event is flagged in the single step whose window contains its time. If
                // several fall in one window their flags are merged, and the landing fields come
                // from the last landed event in list order.
                if (ev.time > prev + EventEps && ev.time <= now + EventEps)
                {
                    if (ev.takeoff) r.evTakeoff = true;
                    if (ev.popped) r.evPopped = true;
                    if (ev.bailed) r.evBailed = true;
                    if (ev.landed)
                    {
                        r.evLanded = true;
                        r.landingImpact = ev.impact;
                        r.landingSketchy = ev.sketchy;
                        r.landingVPerp = ev.vPerp;
                        r.landingYawError = ev.yawErr;
                    }
                }
            }
            return r;
        }

        /// <summary>
        /// Peek runs first so events are checked against the old clock, then the clock advances.
        /// The very first call leaves Clock at 0 whatever dt is, which is why Peek treats that call
        /// as a window ending at 0.
        /// </summary>
        public RigInput Sample(float dt)
        {
            RigInput r = Peek(dt);
            Clock = started ? Clock + dt : 0d;
            started = true;
            SampleCount++;
            Last = r;
            return r;
        }

        /// <summary>
        /// Rewinds playback only: the baked table, events, markers, props and info stay as built,
        /// so the next Sample replays from row 0 with evReset set.
        /// </summary>
        public void Restart()
        {
            started = false;
            Clock = 0d;
            SampleCount = 0;
            Last = default(RigInput);
        }

        // === Generation ======================================================

        private readonly List<Prop> props = new List<Prop>();

        /// <summary>
        /// One row per bake step plus a closing row, so a scenario of S steps has S + 1 rows
        /// spanning 0..Duration.
        /// </summary>
        private RigInput[] table;
        /// <summary>
        /// False until the first Sample after construction or Restart; it selects the special first
        /// window in Peek.
        /// </summary>
        private bool started;
        /// <summary>
        /// One-shot takeoff, pop, bail and landing records with absolute times. Bake adds them,
        /// Peek reads them, and so does the landing flex ring in FillSignals.
        /// </summary>
        private readonly List<Evt> events = new List<Evt>();
        private readonly List<Marker> markers = new List<Marker>();
        private readonly Dictionary<string, float> info = new Dictionary<string, float>();

        /// <summary>Grab id for a scenario key: the index of its grab pose in
        /// PoseLibrary.GrabPoses, 0 for the kicker indy or when none matches.</summary>
        private static int GrabIdOf(string key)
        {
            // The asset is everything after the first underscore: "air_melon" gives "melon",
            // "spin360_mute" gives "mute" and "spin360_kicker_indy" gives "kicker_indy". A key
            // without an underscore keeps all its text, since IndexOf returns -1.
            string asset = key.Substring(key.IndexOf('_') + 1);   // "kicker_indy" | atom key
            if (asset == "kicker_indy") return 0;
            // Matches "Grab_" plus the asset against PoseLibrary.GrabPoses ignoring case, and
            // returns the first matching index; no match falls through to 0.
            for (int i = 0; i < PoseLibrary.GrabPoses.Length; i++)
                if (string.Equals(PoseLibrary.GrabPoses[i], "Grab_" + asset,
                                  StringComparison.OrdinalIgnoreCase))
                    return i;
            return 0;
        }

        /// <summary>
        /// Ground and Rail rows move by their own velocity. Air follows a closed-form parabola from
        /// the phase's launch speed. Hover keeps a constant height and moves at the phase's start
        /// speed along the heading.
        /// </summary>
        private enum Kind { Ground, Air, Hover, Rail }

        /// <summary>
        /// Runs last on a signal row in FillSignals, after every default signal field is set, so it
        /// can overwrite any of them.
        /// </summary>
        private delegate void SignalFill(float tau, ref RigInput e);

        /// <summary>
        /// A one-shot flag set at an absolute table time; impact, vPerp and yawErr are read only
        /// when landed is set.
        /// </summary>
        private struct Evt
        {
            public float time;
            public bool takeoff;
            public bool popped;
            public bool landed;
            public bool sketchy;
            public bool bailed;
            public float impact;
            public float vPerp;
            public float yawErr;
        }

        /// <summary>
        /// One authored span of a scenario. The float fields holding NaN (vy0, snapY, landY,
        /// airHSpeed) mean unset. Optional Func fields are null when unused, and Entry then falls
        /// back to the speed0..speed1 ramp and to steer times yawRateMax.
        /// </summary>
        private sealed class Phase
        {
            public Kind kind;
            public RigState state;
            public string name;
            public int frames;
            public float speed0, speed1;
            public Func<float, float> steer;        // phase time t -> steer
            public Func<float, float> charge;       // phase time t -> popCharge
            public Func<float, float> airYawRate;   // phase time t -> deg/s
            public Func<float, bool> grab;          // phase time t -> grab down
            public int grabId;                      // grab id written on every row
            public float brake;                     // brake column (default 0)
            public float vy0 = float.NaN;           // parabolic launch velocity
            public float snapY = float.NaN;         // exact elevation at phase start
            public float landY = float.NaN;         // solve vy0 so a parabola ends here
            public float airHSpeed = float.NaN;     // horizontal speed in the air
            public bool popped, landed, sketchy;
            public Func<float, float> speedFn;      // phase time t -> speed
            public Func<float, float> yawRateFn;    // phase time t -> deg/s (replaces yawRateMax form)
            public Func<float, float> headingYaw;   // phase time t -> heading delta (deg, absolute)
            public float yawJump;                   // exact heading discontinuity at phase start
            public Func<float, float> velOffset;    // phase time t -> skid rotation added on top of heading (deg)
            public Func<float, float> pitchOfDist;  // distance along the phase (m) -> slope angle (deg)
            public float slopeRollDeg;              // lateral incline (deg) applied with pitchOfDist
            public Func<float, float> brakeFn;      // phase time t -> brake column (carve rows)
            public float yawRateMax = 50f;          // ground yaw rate at full steer
            public readonly List<KeyValuePair<string, float>> marks =
                new List<KeyValuePair<string, float>>();
            public bool signals;                    // authors the ride signal fields
            public SignalFill fill;                 // carve rows: skid/edge column overrides
            public bool lipAtEnd;                   // lip marker and time-to-lip at its end
            public float landYawError = 0f;         // yaw_error at a landing in this phase
            public bool bailAtStart;                // emit a bailed flag at phase start
            public int bailReason;
            public Func<float, float> bailTumble;   // tumble rate (deg/s) at phase time
            public float bailAxisSign;
            public bool hasContact;                 // explicit contact posture (TAIL_ONLY / NOSE_ONLY)
            public ContactState contact;
            public float railEntryYaw;              // rail entry yaw offset (deg) for a rail phase
            public float flexNose, flexTail;        // board bend targets
        }

        private ScriptedRigInput(string name, Vector3 origin)
        {
            Name = name;
            Origin = origin;
        }

        // === Catalog builder =================================================

        /// <summary>A single held input for the given state and duration.</summary>
        public static ScriptedRigInput Hold(string name, RigState state, float speed,
                                            float steer, float brake, float popCharge,
                                            bool grab, int grabId, Vector3 origin,
                                            float seconds)
        {
            // Example: seconds = 0.5 gives 15 frames, 120 steps and a 0.5 s Duration. Seconds =
            // 0.01 rounds up to one frame but is raised to the two-frame minimum, 1/15 s.
            var s = new ScriptedRigInput(name, origin);
            var phase = new Phase
            {
                frames = Mathf.Max(2, Mathf.CeilToInt(seconds * 30f)),
                speed0 = speed,
                speed1 = speed,
                brake = brake,
                grabId = grabId,
            };
            // Near-zero steer and a zero or negative charge leave these functions null, so Entry
            // writes 0 for those columns.
            if (Mathf.Abs(steer) > 0.0001f) phase.steer = tau => steer;
            if (popCharge > 0f) phase.charge = tau => popCharge;
            if (grab) phase.grab = tau => true;

            float startY = 0f;
            // Airborne becomes a Hover phase starting at HoverHeight, and Grinding a Rail phase
            // snapped to RailHeight. Buttering and Bailed stay ground-kind phases with only the
            // state changed; any other state is treated as Grounded.
            switch (state)
            {
                case RigState.Airborne:
                    phase.kind = Kind.Hover;
                    phase.state = RigState.Airborne;
                    startY = HoverHeight;
                    break;
                case RigState.Grinding:
                    phase.kind = Kind.Rail;
                    phase.state = RigState.Grinding;
                    startY = RailHeight;
                    phase.snapY = startY;
                    break;
                case RigState.Buttering:
                    phase.state = RigState.Buttering;
                    break;
                case RigState.Bailed:
                    phase.state = RigState.Bailed;
                    break;
                default:
                    phase.state = RigState.Grounded;
                    break;
            }
            // Hold is baked at heading 0 with neither autoFloor nor ledge.
            s.Bake(new List<Phase> { phase }, startY, 0f, false, false);
            return s;
        }

        /// <summary>Builds a named scenario; null for an unknown name.</summary>
        public static ScriptedRigInput Scenario(string name, Vector3 origin)
        {
            // Unknown or empty names return null before anything is built; the lowered key serves
            // both as Name and for every case below.
            if (!IsScenario(name)) return null;
            string key = name.ToLowerInvariant();
            var s = new ScriptedRigInput(key, origin);
            var phases = new List<Phase>();
            float startY = 0f;
            // autoFloor lifts or lowers the whole table so its lowest root sits at Origin.y; ledge
            // then adds a box under the approach when that lift exceeds 5 cm.
            bool autoFloor = false;
            bool ledge = false;

            switch (key)
            {
                case "carve_sweep":
                {
                    Phase carve = GroundPhase(120, 10f, 10f);
                    // 120 frames is 4 s, one full cosine period: steer starts at -1, passes 0 at 1
                    // s, reaches +1 at 2 s and returns to -1.
                    carve.steer = tau => -Mathf.Cos(2f * Mathf.PI * tau / 4f);
                    phases.Add(carve);
                    break;
                }
                case "pop_air_land":
                {
                    phases.Add(GroundPhase(24, 8f, 8f));
                    Phase charge = GroundPhase(18, 8f, 8f);
                    // The charge phase is 18 frames, 0.6 s, so the eased pop charge reaches 1
                    // exactly at takeoff.
                    charge.charge = tau => Smooth(tau / 0.6f);
                    phases.Add(charge);
                    // A launch at 0.45 g over 27 frames (0.9 s) puts the apex at vy/g = 0.45 s,
                    // the middle of the air time, so the parabola returns to its start height.
                    phases.Add(AirPhase(27, Gravity * 0.45f, true, true, false));
                    Phase land = GroundPhase(27, 8f, 8f);
                    // Landing rows start exactly at y = 0 rather than at the rounded height of the
                    // last parabola step.
                    land.snapY = 0f;
                    phases.Add(land);
                    break;
                }
                case "spin360_indy":
                {
                    phases.Add(GroundPhase(21, 8f, 8f));
                    Phase charge = GroundPhase(15, 8f, 8f);
                    charge.charge = tau => Smooth(tau / 0.5f);
                    charge.steer = tau => 0.6f;
                    phases.Add(charge);
                    // 36 frames is 1.2 s; at 0.6 g the apex falls at 0.6 s, again mid-air, so the
                    // board lands at launch height.
                    Phase air = AirPhase(36, Gravity * 0.6f, true, true, false);
                    air.steer = tau => 1f;
                    air.airYawRate = tau =>
                    {
                        // 600 sin² over one 1.2 s half period averages 300 deg/s, so the air yaw
                        // totals 300 * 1.2 = 360 degrees.
                        float h = Mathf.Sin(Mathf.PI * tau / 1.2f);
                        return 600f * h * h;
                    };
                    // OnAt puts the edges just before frames 6 and 30, so the grab is down from
                    // 0.2 s until just before 1.0 s of the air phase.
                    air.grab = tau => tau > OnAt(6) && tau < OnAt(30);
                    air.grabId = 0;
                    phases.Add(air);
                    Phase land = GroundPhase(24, 8f, 8f);
                    land.snapY = 0f;
                    phases.Add(land);
                    break;
                }
                case "butter_tail":
                {
                    phases.Add(GroundPhase(18, 6f, 6f));
                    // Speed falls linearly from 6 to 4 m/s across the 1.6 s butter; the state
                    // change alone makes these rows Buttering and gives them butterTime.
                    Phase butter = GroundPhase(48, 6f, 4f);
                    butter.state = RigState.Buttering;
                    phases.Add(butter);
                    phases.Add(GroundPhase(18, 4f, 4f));
                    break;
                }
                case "rail_boardslide":
                {
                    phases.Add(Sg(GroundPhase(24, 7f, 7f)));
                    // HopSpeed(0.5, 0.4) is (0.5 + 0.5*9.81*0.16)/0.4, about 3.21 m/s, so the
                    // 12-frame hop ends 0.5 m up at the rail's snapY.
                    Phase hop = Sg(AirPhase(12, HopSpeed(0.5f, 0.4f), true, false, false));
                    // 300 sin² over the 0.4 s hop averages 150 deg/s and turns the heading about
                    // 60 degrees; the rail's yawJump of -60 removes that turn at rail start.
                    hop.airYawRate = tau =>
                    {
                        float lp = Mathf.Sin(Mathf.PI * Mathf.Clamp01(tau / 0.4f));
                        return 300f * lp * lp;
                    };
                    phases.Add(hop);
                    Phase rail = Sg(new Phase
                    {
                        kind = Kind.Rail, state = RigState.Grinding, frames = 48,
                        speed0 = 7f, speed1 = 6f, snapY = 0.5f,
                    });
                    // railEntryYaw only reaches the signal rows and info; the actual heading
                    // change comes from yawJump.
                    rail.railEntryYaw = 60f;
                    rail.yawJump = -60f;
                    phases.Add(rail);
                    // HopSpeed(-0.5, 0.4) is about 0.71 m/s upward, so the exit hop drops the 0.5
                    // m back to the snow in 0.4 s. It is not popped but does land.
                    phases.Add(Sg(AirPhase(12, HopSpeed(-0.5f, 0.4f), false, true, false)));
                    Phase land = Sg(GroundPhase(24, 6f, 6f));
                    land.snapY = 0f;
                    phases.Add(land);
                    s.info["rail_entry_yaw"] = 60f;
                    break;
                }
                case "switch_ride":
                {
                    // A negative speed makes Entry's velocity, heading * speed, point backwards,
                    // so the rider travels against the heading for the whole 3 s. Steer is one 3 s
                    // sine period of amplitude 0.6.
                    Phase ride = GroundPhase(90, -7f, -7f);
                    ride.steer = tau => 0.6f * Mathf.Sin(2f * Mathf.PI * tau / 3f);
                    phases.Add(ride);
                    break;
                }
                case "landing_hard":
                {
                    // Solves the drop so the 43-frame fall ends at y = 0 with a vertical speed of
                    // -11 m/s. vy = g*T - 11 is about 3.06 m/s upward, and startY = 0.5*g*T² -
                    // vy*T is about 5.69 m, the height the run starts from.
                    float airT = 43 / 30f;
                    float vy = Gravity * airT - 11f;
                    startY = 0.5f * Gravity * airT * airT - vy * airT;
                    phases.Add(GroundPhase(18, 6f, 6f));
                    phases.Add(AirPhase(43, vy, false, true, true));
                    Phase land = GroundPhase(30, 6f, 6f);
                    land.snapY = 0f;
                    phases.Add(land);
                    // len is the 18-frame approach at 6 m/s, 3.6 m. The ledge box spans z from -3
                    // to len, and its top sits 2 cm below the start height.
                    float len = 18 / 30f * 6f;
                    s.props.Add(new Prop
                    {
                        name = "ledge",
                        center = new Vector3(0f, startY * 0.5f - 0.02f, (len - 3f) * 0.5f),
                        size = new Vector3(4f, startY, len + 3f),
                        yaw = 0f,
                        color = new Color(0.3f, 0.34f, 0.4f),
                    });
                    break;
                }
                case "glide":
                    phases.Add(GroundPhase(90, 6f, 6f));
                    break;
                case "crouch_sweep":
                {
                    Phase crouch = GroundPhase(240, 6f, 6f);
                    // Over 8 s the charge is 0 for the first second, eases up to 1 by 4 s, holds
                    // until 5 s, then eases back down to 0 at 8 s.
                    crouch.charge = tau => tau < 1f ? 0f
                                         : tau < 4f ? Smooth((tau - 1f) / 3f)
                                         : tau < 5f ? 1f
                                         : Smooth(1f - (tau - 5f) / 3f);
                    phases.Add(crouch);
                    break;
                }
                case "head_sweep":
                {
                    Phase head = GroundPhase(165, 6f, 6f);
                    // velOffset turns the velocity about the surface normal while the heading
                    // stays fixed. This sweeps the travel direction from -60 to +60 degrees over 5
                    // s, then holds +60 for the last 0.5 s.
                    head.velOffset = tau => -60f + 120f * Smooth(tau / 5f);
                    phases.Add(head);
                    break;
                }
                case "traverse_slope":
                {
                    Phase traverse = Sg(GroundPhase(120, 8f, 8f));
                    traverse.name = "traverse";
                    // A 10-degree roll with no pitch tilts the surface normal sideways; the small
                    // constant offset keeps the velocity 0.6 degrees off the heading.
                    traverse.slopeRollDeg = 10f;
                    traverse.velOffset = tau => -0.6f;
                    // Edge angle follows the inclination with no toe or heel extra.
                    traverse.fill = (float tau, ref RigInput e) => ApplyEdge(ref e, 0f, 0f);
                    phases.Add(traverse);
                    s.info["slope_deg"] = 10f;
                    break;
                }
                case "carve_sweep_v2":
                {
                    // Eight 3 s rows with alternating sign. Each row's speed, yaw rate, steer and
                    // skid come from these lists and are blended from the previous row over its
                    // first 0.5 s.
                    float[] rowSpeed = { 3f, 5f, 8f, 10f, 15f, 5f, 10f, 15f };
                    float[] rowYaw = { 78.9f, 90.3f, 73.4f, 58.7f, 39.2f, 50.1f, 25f, 16.7f };
                    float[] rowSteer = { 1f, 1f, 1f, 1f, 1f, 0.5f, 0.5f, 0.5f };
                    float[] rowSlip = { 4f, 4.5f, 3.7f, 2.9f, 2f, 2.5f, 1.3f, 0.8f };
                    float[] yawRates = new float[8];
                    float[] steers = new float[8];
                    float[] slips = new float[8];
                    for (int row = 0; row < 8; row++)
                    {
                        float sign = row % 2 == 0 ? 1f : -1f;
                        yawRates[row] = sign * rowYaw[row];
                        steers[row] = sign * rowSteer[row];
                        // The skid carries the opposite sign of the row's yaw rate.
                        slips[row] = -sign * rowSlip[row];
                    }
                    // 720 frames is 24 s, exactly eight 3 s rows; speed0 and speed1 are ignored
                    // because speedFn is set.
                    Phase rows = Sg(GroundPhase(720, 3f, 3f));
                    rows.name = "carve_rows";
                    rows.speedFn = RowBlend(3f, 0.5f, rowSpeed);
                    rows.yawRateFn = RowBlend(3f, 0.5f, yawRates);
                    rows.steer = RowBlend(3f, 0.5f, steers);
                    rows.velOffset = RowBlend(3f, 0.5f, slips);
                    rows.fill = CarveRowFill;
                    // row1..row7 mark the start of each row after the first, at 3, 6, ... 21 s.
                    for (int row = 1; row < 8; row++)
                        rows.marks.Add(new KeyValuePair<string, float>("row" + row, row * 3f));
                    phases.Add(rows);
                    s.info["rows"] = 8f;
                    s.info["row_seconds"] = 3f;
                    s.info["flip_row"] = 3f;
                    break;
                }
                case "s_turns":
                case "s_turns_out":
                {
                    bool tail = key == "s_turns_out";
                    // The lean just before 5.4 s, the end of the ninth half-period, is +46.3. From
                    // there the tail variant eases the lean back to zero at LeanRate, in about
                    // 0.21 s.
                    float leanEnd = SquareLean(5.3999f, 0.6f, 46.3f, LeanRate);
                    Func<float, float> lean = tau => !tail || tau < 5.4f
                        ? SquareLean(tau, 0.6f, 46.3f, LeanRate)
                        : Mathf.Sign(leanEnd)
                          * Mathf.Max(0f, Mathf.Abs(leanEnd) - LeanRate * (tau - 5.4f));
                    // Coordinated-turn yaw rate g*tan(lean)/v at v = 9 m/s, converted to deg/s; a
                    // full 46.3-degree lean gives about 65 deg/s.
                    Func<float, float> yawR = tau =>
                        Gravity * Mathf.Rad2Deg * Mathf.Tan(lean(tau) * Mathf.Deg2Rad) / 9f;
                    // 162 frames is 5.4 s, nine 0.6 s half-periods; the tail variant adds 3 s, for
                    // 8.4 s in all.
                    Phase turns = Sg(GroundPhase(tail ? 252 : 162, 9f, 9f));
                    turns.name = "s_turns";
                    turns.yawRateFn = yawR;
                    turns.steer = tau => tail && tau >= 5.4f ? 0f
                                       : (int)(tau / 0.6f) % 2 == 0 ? 1f : -1f;
                    if (tail)
                        turns.marks.Add(new KeyValuePair<string, float>("turns_end", 5.4f));
                    // Skid angle from the yaw rate over GripStiffness: 65 deg/s is 1.14 rad/s,
                    // which gives asin(0.057), about 3.3 degrees, opposite in sign to the turn.
                    turns.velOffset = tau => -Mathf.Rad2Deg * Mathf.Asin(Mathf.Clamp(
                        yawR(tau) * Mathf.Deg2Rad / GripStiffness, -0.5f, 0.5f));
                    turns.fill = (float tau, ref RigInput e) =>
                    {
                        // Leans steeper than 25 degrees count as sliding. ApplyEdge then adds up
                        // to 4 degrees on the positive side and 1 on the negative side.
                        e.skidState = Mathf.Abs(e.inclination) > 25f
                            ? SkidState.Slide : SkidState.Carve;
                        ApplyEdge(ref e, 4f, 1f);
                    };
                    for (int flip = 1; flip < 9; flip++)
                        turns.marks.Add(new KeyValuePair<string, float>("flip" + flip, flip * 0.6f));
                    phases.Add(turns);
                    s.info["half_period"] = 0.6f;
                    break;
                }
                case "speed_check":
                {
                    // The heading swings 70 degrees across over 7 frames (about 0.233 s) starting
                    // at 0.6 s, and swings back starting at 1.4 s.
                    float ramp = 7 / 30f;
                    Func<float, float> heading = tau =>
                        -70f * (Mathf.Clamp01((tau - 0.6f) / ramp)
                              - Mathf.Clamp01((tau - 1.4f) / ramp));
                    // across integrates the fraction of the full 70 degrees held so far. Two ramps
                    // of about 0.117 s each plus the 0.567 s plateau give 0.8, so speed ends near
                    // 10 - 4.84*0.8 = 6.13 m/s; it never drops below 1.
                    Func<float, float> across = Cumul(tau => Mathf.Abs(heading(tau)) / 70f, 3f);
                    Phase check = Sg(GroundPhase(90, 10f, 10f));
                    check.name = "speed_check";
                    check.headingYaw = heading;
                    // velOffset cancels the heading change, so the velocity stays on its original
                    // line while the board turns across it.
                    check.velOffset = tau => -heading(tau);
                    check.speedFn = tau => Mathf.Max(1f, 10f - 4.84f * across(tau));
                    // Brake is 1 on rows from 0.6 s until just before 1.4 s of the phase.
                    check.brakeFn = tau => tau > OnAt(18) && tau < OnAt(42) ? 1f : 0f;
                    check.fill = (float tau, ref RigInput e) =>
                    {
                        if (e.brake > 0.5f) e.skidState = SkidState.Brake;
                        else e.skidState = Mathf.Abs(e.slipAngle) > 3f
                            ? SkidState.Skid : SkidState.Carve;
                        bool held = e.skidState == SkidState.Skid
                            || e.skidState == SkidState.Brake;
                        if (!held)
                        {
                            ApplyEdge(ref e, 0f, 0f);
                            return;
                        }
                        // Braking or skidding rows bypass ApplyEdge and add a flat 10 degrees
                        // beyond the inclination. So a 40-degree inclination gives raw 50, clamped
                        // to 46, with bootDrag (50 - 46)/5 = 0.8.
                        float raw = e.inclination + (e.inclination >= 0f ? 10f : -10f);
                        float limit = BootOutAngle - BootOutMargin;
                        e.edgeAngle = Mathf.Clamp(raw, -limit, limit);
                        e.bootDrag = Mathf.Clamp01((Mathf.Abs(raw) - limit) / 5f);
                    };
                    check.marks.Add(new KeyValuePair<string, float>("brake_on", 0.6f));
                    check.marks.Add(new KeyValuePair<string, float>("brake_off", 1.4f));
                    phases.Add(check);
                    s.info["board_across_deg"] = 70f;
                    break;
                }
                case "kicker":
                {
                    // A 1 s approach at 10 m/s, then a ramp curving up to 25 degrees on an 8 m
                    // radius while speed falls to 9 m/s. The return value is the lip's horizontal
                    // speed, 9*cos 25, about 8.16 m/s.
                    float landSpeed = AddKicker(phases, 30, 10f, 25f, 8f, 6f, 9f);
                    Phase air = Sg(AirPhase(42, 0f, true, true, false));
                    // landY = 0 makes Bake solve the launch speed so the 1.4 s parabola ends at y
                    // = 0, replacing the zero vy0.
                    air.landY = 0f;
                    phases.Add(air);
                    Phase land = Sg(GroundPhase(30, landSpeed, landSpeed));
                    land.name = "land";
                    phases.Add(land);
                    s.info["ramp_deg"] = 25f;
                    break;
                }
                case "spin180_fs_flat":
                case "spin180_bs_flat":
                {
                    // The sign picks the spin direction. The 180s land switch because FlatSpin
                    // negates the landing speed for an odd number of half turns.
                    float sign = key == "spin180_fs_flat" ? -1f : 1f;
                    FlatSpin(s, phases, sign, 0.66f, 20, 180f, false, 24, 8f);
                    break;
                }
                case "spin360_fs_kicker":
                case "spin360_bs_kicker":
                {
                    float sign = key == "spin360_fs_kicker" ? -1f : 1f;
                    Phase air, land;
                    AddKickerV2(phases, out air, out land, 8.4f, 48);
                    // The rate scale is fitted so the 1.6 s air yaw totals 360 degrees from a
                    // nominal 225 deg/s, with no trim, no grab and a 40-degree settle window.
                    float[] spin = FitSpin(1.6f, 225f, 0f, 0f, null, 360f, 40f);
                    air.airYawRate = TableFn(spin, sign);
                    s.info["spin_sign"] = sign;
                    s.info["spin_target"] = 360f;
                    s.info["travel0"] = 1f;
                    s.info["peak_rate"] = PeakAbs(spin);
                    land.name = "land";
                    break;
                }
                case "spin360_flat_grab":
                    FlatSpin(s, phases, 1f, 1f, 20, 360f, true, 24, 8f);
                    break;
                case "spin_max":
                {
                    Phase air, land;
                    AddKickerV2(phases, out air, out land, 8.4f, 51);
                    // The grab is down from 0.1 s until just before frame 41 (about 1.37 s) of the
                    // 1.7 s air, so the tuck gain raises the spin rate for most of the flight.
                    Func<float, bool> grab = tau => tau > OnAt(3) && tau < OnAt(41);
                    air.grab = grab;
                    air.grabId = 0;
                    // Full trim lifts the post-onset target to 1.35 times the fitted rate; the fit
                    // aims for 1080 degrees with a 70-degree settle window.
                    float[] spin = FitSpin(1.7f, SpinRateMax, 0f, 1f, grab, 1080f, 70f);
                    air.airYawRate = TableFn(spin, 1f);
                    s.info["spin_sign"] = 1f;
                    s.info["spin_target"] = 1080f;
                    s.info["travel0"] = 1f;
                    s.info["peak_rate"] = PeakAbs(spin);
                    land.name = "land";
                    break;
                }
                case "air_indy_tailbone":
                case "air_shifty":
                {
                    phases.Add(Sg(GroundPhase(24, 8f, 8f)));
                    Phase charge = Sg(GroundPhase(15, 8f, 8f));
                    charge.charge = tau => Smooth(tau / 0.5f);
                    phases.Add(charge);
                    Phase air = Sg(AirPhase(30, 0f, true, true, false));
                    // The 30-frame air with landY = 0 launches at 0.5*g*1 s, about 4.9 m/s upward,
                    // and comes back to ground height.
                    air.landY = 0f;
                    if (key == "air_indy_tailbone")
                    {
                        // The grab goes down at 0.1 s and stays down for the rest of the air
                        // phase.
                        air.grab = tau => tau > OnAt(3);
                        air.grabId = 0;
                    }
                    else
                    {
                        // shifty window 0.05 -> 0.2 s, released from 0.65 s
                        air.fill = (float tau, ref RigInput e) =>
                        {
                            // Two eased edges: shifty rises from 0 at 0.05 s to 1 at 0.2 s, then
                            // falls from 1 at 0.65 s to 0 at 0.8 s.
                            e.shifty = Smooth((tau - 0.05f) / 0.15f)
                                     * (1f - Smooth((tau - 0.65f) / 0.15f));
                        };
                    }
                    phases.Add(air);
                    Phase land = Sg(GroundPhase(30, 8f, 8f));
                    land.name = "land";
                    phases.Add(land);
                    break;
                }
                case "air_mute":
                case "air_method":
                case "air_melon":
                case "air_stalefish":
                case "air_tail":
                case "air_nose":
                {
                    phases.Add(Sg(GroundPhase(24, 8f, 8f)));
                    Phase charge = Sg(GroundPhase(15, 8f, 8f));
                    charge.charge = tau => Smooth(tau / 0.5f);
                    phases.Add(charge);
                    Phase air = Sg(AirPhase(30, 0f, true, true, false));
                    air.landY = 0f;
                    air.grab = tau => tau > OnAt(3);
                    // The grab id comes from the trick name in the key and is echoed into info as
                    // grab_id.
                    air.grabId = GrabIdOf(key);
                    phases.Add(air);
                    Phase land = Sg(GroundPhase(30, 8f, 8f));
                    land.name = "land";
                    phases.Add(land);
                    s.info["grab_id"] = air.grabId;
                    break;
                }
                case "spin360_mute":
                case "spin360_method":
                case "spin360_melon":
                case "spin360_stalefish":
                case "spin360_tail":
                case "spin360_nose":
                case "spin360_kicker_indy":
                {
                    Phase air, land;
                    AddKickerV2(phases, out air, out land, 8.4f, 48);
                    // The grab is down from 0.1 s until just before frame 38, about 1.26 s, of the
                    // 1.6 s air.
                    Func<float, bool> grab = tau => tau > OnAt(3) && tau < OnAt(38);
                    air.grab = grab;
                    air.grabId = GrabIdOf(key);
                    float[] spin = FitSpin(1.6f, 225f, 0f, 1f, grab, 360f, 40f);
                    air.airYawRate = TableFn(spin, 1f);
                    s.info["spin_sign"] = 1f;
                    s.info["spin_target"] = 360f;
                    s.info["travel0"] = 1f;
                    s.info["peak_rate"] = PeakAbs(spin);
                    s.info["grab_id"] = air.grabId;
                    land.name = "land";
                    break;
                }
                case "land_flat_4ms":
                case "land_slope_4ms":
                case "land_flat_4ms_long":
                {
                    // vy = g*T - 4 makes the vertical speed at landing exactly -4 m/s after 14
                    // frames. The launch is about 0.58 m/s upward, and the drop ends about 0.80 m
                    // below the start; in the flat variant autoFloor lifts the table by that
                    // amount.
                    float airT = 14 / 30f;
                    float vy = Gravity * airT - 4f;
                    bool slope = key == "land_slope_4ms";
                    phases.Add(Sg(GroundPhase(18, 6f, 6f)));
                    Phase air = Sg(AirPhase(14, vy, false, true, false));
                    air.airHSpeed = 6f;
                    phases.Add(air);
                    float cos = Mathf.Cos(SlopeLandingDeg * Mathf.Deg2Rad);
                    float sin = Mathf.Sin(SlopeLandingDeg * Mathf.Deg2Rad);
                    // The 6 m/s horizontal and 4 m/s vertical impact is resolved into the
                    // 17-degree slope's frame. Along the slope that is 6 cos17 + 4 sin17, about
                    // 6.91 m/s; into the slope it is 4 cos17 - 6 sin17, about 2.07 m/s.
                    float landSpeed = slope ? 6f * cos + 4f * sin : 6f;
                    Phase land = Sg(GroundPhase(key == "land_flat_4ms_long" ? 72 : 36,
                                                landSpeed, landSpeed));
                    land.name = "land";
                    if (slope) land.pitchOfDist = d => -SlopeLandingDeg;
                    phases.Add(land);
                    autoFloor = true;
                    ledge = true;
                    s.info["slope_deg"] = slope ? SlopeLandingDeg : 0f;
                    s.info["v_perp_nominal"] = slope ? 4f * cos - 6f * sin : 4f;
                    break;
                }
                case "land_flat_light":
                {
                    float airT = 8 / 30f;
                    phases.Add(Sg(GroundPhase(18, 6f, 6f)));
                    // 8 frames of air that end at 1.5 m/s downward, the value recorded as the
                    // nominal impact.
                    Phase air = Sg(AirPhase(8, Gravity * airT - 1.5f, false, true, false));
                    air.airHSpeed = 6f;
                    phases.Add(air);
                    Phase land = Sg(GroundPhase(36, 6f, 6f));
                    land.name = "land";
                    phases.Add(land);
                    autoFloor = true;
                    ledge = true;
                    s.info["slope_deg"] = 0f;
                    s.info["v_perp_nominal"] = 1.5f;
                    break;
                }
                case "land_kicker_v2":
                {
                    Phase air, land;
                    // Same kicker-v2 geometry as the spin scenarios but with no spin function, so
                    // the air yaw rate stays zero.
                    AddKickerV2(phases, out air, out land, 8.4f, 48);
                    land.name = "land";
                    autoFloor = true;
                    ledge = true;
                    break;
                }
                case "land_kicker_v1":
                {
                    float cos = Mathf.Cos(SlopeLandingDeg * Mathf.Deg2Rad);
                    float sin = Mathf.Sin(SlopeLandingDeg * Mathf.Deg2Rad);
                    // A 22-degree, 8 m radius ramp from 8 m/s to 7.6 m/s. The returned horizontal
                    // lip speed, 7.6 cos22, about 7.05 m/s, is stored in info.
                    float lipSpeed = AddKicker(phases, 30, 8f, 22f, 8f, 4f, 7.6f);
                    float airT = 56 / 30f;
                    float vPerp = 9.1f;
                    float vAlong = 10f;
                    // The target impact is 10 m/s along and 9.1 m/s into the 17-degree slope. In
                    // world axes that is about 6.90 m/s horizontal and 11.63 m/s downward, so the
                    // launch vy = g*T - vDown is about 6.69 m/s.
                    float hSpeed = vAlong * cos - vPerp * sin;
                    float vDown = vPerp * cos + vAlong * sin;
                    Phase air = Sg(AirPhase(56, Gravity * airT - vDown, true, true, true));
                    air.airHSpeed = hSpeed;
                    // The landing event carries this yaw error and the sketchy flag.
                    air.landYawError = 12f;
                    phases.Add(air);
                    Phase land = Sg(GroundPhase(36, vAlong, vAlong * 0.96f));
                    land.name = "land";
                    land.pitchOfDist = d => -SlopeLandingDeg;
                    phases.Add(land);
                    autoFloor = true;
                    ledge = true;
                    s.info["slope_deg"] = SlopeLandingDeg;
                    s.info["v_perp_nominal"] = vPerp;
                    s.info["lip_h_speed"] = lipSpeed;
                    break;
                }
                case "rail_5050":
                {
                    phases.Add(Sg(GroundPhase(24, 7f, 7f)));
                    phases.Add(Sg(AirPhase(12, HopSpeed(0.5f, 0.4f), true, false, false)));
                    Phase rail = Sg(new Phase
                    {
                        kind = Kind.Rail, state = RigState.Grinding, frames = 48,
                        speed0 = 7f, speed1 = 6f, snapY = 0.5f,
                    });
                    // A straight entry with no hop spin and no yawJump, so 4 degrees is only the
                    // value written to signal rows and info.
                    rail.railEntryYaw = 4f;
                    phases.Add(rail);
                    phases.Add(Sg(AirPhase(12, HopSpeed(-0.5f, 0.4f), false, true, false)));
                    Phase land = Sg(GroundPhase(24, 6f, 6f));
                    land.snapY = 0f;
                    land.name = "land";
                    phases.Add(land);
                    s.info["rail_entry_yaw"] = 4f;
                    break;
                }
                case "butter_nose":
                {
                    phases.Add(Sg(GroundPhase(18, 6f, 6f)));
                    Phase butter = Sg(GroundPhase(48, 6f, 5f));
                    butter.state = RigState.Buttering;
                    butter.name = "butter";
                    // The heading turns 240 degrees between 0.3 s and 1.3 s, while velOffset turns
                    // the velocity back by the same angle, so travel stays on its line as the
                    // board spins.
                    butter.headingYaw = tau => 240f * Smooth((tau - 0.3f) / 1f);
                    butter.velOffset = tau => -240f * Smooth((tau - 0.3f) / 1f);
                    // Steer is 0.8 from 0.3 s until just before 1.3 s of the butter.
                    butter.steer = tau => tau > OnAt(9) && tau < OnAt(39) ? 0.8f : 0f;
                    butter.hasContact = true;
                    butter.contact = ContactState.NoseOnly;
                    butter.flexNose = 3f;
                    phases.Add(butter);
                    Phase exit = Sg(GroundPhase(18, 4f, 4f));
                    // The exit inherits the full 240-degree heading, so a constant -240 offset
                    // keeps the velocity on the original line.
                    exit.velOffset = tau => -240f;
                    phases.Add(exit);
                    s.info["press_end"] = 1f;
                    break;
                }
                case "press_tail":
                {
                    phases.Add(Sg(GroundPhase(18, 6f, 6f)));
                    Phase press = Sg(GroundPhase(45, 5f, 4f));
                    press.state = RigState.Buttering;
                    press.name = "press";
                    press.hasContact = true;
                    press.contact = ContactState.TailOnly;
                    press.flexTail = 3f;
                    phases.Add(press);
                    phases.Add(Sg(GroundPhase(18, 4f, 4f)));
                    s.info["press_end"] = -1f;
                    break;
                }
                case "bail_heel":
                case "bail_toe":
                {
                    bool heel = key == "bail_heel";
                    float side = heel ? -1f : 1f;
                    Phase lean = Sg(GroundPhase(18, 7f, 7f));
                    // Steer ramps to 0.6 toward the fall side over 0.3 s before the bail.
                    lean.steer = tau => side * 0.6f * Smooth(tau / 0.3f);
                    phases.Add(lean);
                    Phase bail = Sg(GroundPhase(48, 7f, 0f));
                    bail.state = RigState.Bailed;
                    bail.name = "bail";
                    bail.bailAtStart = true;
                    bail.bailReason = 3;
                    bail.bailTumble = tau => 383f * (1f - RigMath.Smoothstep(0.3f, 0.6f, tau));
                    // The tumble axis is the heading times this sign: positive for heel, negative
                    // for toe.
                    bail.bailAxisSign = heel ? 1f : -1f;
                    // Speed starts at 13 - 6 = 7 m/s, matching the lean phase. It reaches 0 at tau
                    // = ln(13/6), about 0.77 s, and stays 0 for the rest of the 1.6 s phase.
                    bail.speedFn = tau => Mathf.Max(0f, 13f * Mathf.Exp(-tau) - 6f);
                    phases.Add(bail);
                    s.info["fall_side"] = heel ? -1f : 1f;
                    break;
                }
                case "steady_wind_9":
                    phases.Add(Sg(GroundPhase(120, 9f, 9f)));
                    s.info["speed_a"] = 9f;
                    break;
                case "steady_wind":
                {
                    phases.Add(Sg(GroundPhase(90, 10f, 10f)));
                    Phase gust = Sg(GroundPhase(30, 10f, 15f));
                    // Speed eases from 10 to 15 m/s over the 1 s gust and meets the 15 m/s phase
                    // that follows without a jump.
                    gust.speedFn = tau => Mathf.Lerp(10f, 15f, Smooth(tau / 1f));
                    phases.Add(gust);
                    phases.Add(Sg(GroundPhase(90, 15f, 15f)));
                    s.info["speed_a"] = 10f;
                    s.info["speed_b"] = 15f;
                    break;
                }
            }
            s.Bake(phases, startY, 0f, autoFloor, ledge);
            return s;
        }

        // === Phase helpers ===================================================

        private static Phase GroundPhase(int frames, float s0, float s1)
        {
            return new Phase
            {
                kind = Kind.Ground, state = RigState.Grounded,
                frames = frames, speed0 = s0, speed1 = s1,
            };
        }

        /// <summary>
        /// vy0 is the vertical launch speed; Bake replaces it when landY is set.
        /// </summary>
        private static Phase AirPhase(int frames, float vy0, bool popped, bool landed, bool sketchy)
        {
            return new Phase
            {
                kind = Kind.Air, state = RigState.Airborne, frames = frames, vy0 = vy0,
                popped = popped, landed = landed, sketchy = sketchy,
            };
        }

        /// <summary>
        /// Marks a phase as authoring ride signals; FillSignals skips every row of phases without
        /// it.
        /// </summary>
        private static Phase Sg(Phase p)
        {
            p.signals = true;
            return p;
        }

        /// <summary>Launch velocity that rises dy over a hop of T seconds.</summary>
        private static float HopSpeed(float dy, float T)
        {
            // From dy = v*T - 0.5*g*T²: rising 0.5 m in 0.4 s needs about 3.21 m/s, and dropping
            // 0.5 m in 0.4 s needs about 0.71 m/s upward.
            return (dy + 0.5f * Gravity * T * T) / T;
        }

        private static float Smooth(float x)
        {
            // Clamped cubic ease 3x² - 2x³: 0 below 0, 1 above 1, 0.5 at x = 0.5, with zero slope
            // at both ends.
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>Phase time just before a 30 Hz frame boundary.</summary>
        private static float OnAt(int frame)
        {
            // One 32nd of a frame early, so a strict tau > OnAt(n) turns on exactly at the step of
            // frame n without relying on float equality. For n = 6 the edge lies between 0.19583 s
            // and 0.2 s.
            return (frame - 0.03125f) / 30f;
        }

        private static Vector3 HeadingOf(float yawDeg)
        {
            // Yaw 0 faces +z and yaw 90 faces +x; the result has unit length and no vertical part.
            float r = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r));
        }

        /// <summary>Heading pitched by pitchDeg about the lateral, and the surface
        /// normal rolled by rollDeg about the pitched heading.</summary>
        private static void SurfaceFrame(Vector3 fwdFlat, float pitchDeg, float rollDeg,
                                         out Vector3 heading, out Vector3 normal)
        {
            // A flat frame returns the inputs exactly rather than passing them through
            // trigonometry.
            if (pitchDeg == 0f && rollDeg == 0f)
            {
                heading = fwdFlat;
                normal = Vector3.up;
                return;
            }
            float p = pitchDeg * Mathf.Deg2Rad;
            // Positive pitch raises the heading, and the pitched normal tilts by the same angle to
            // stay perpendicular. At -17 degrees the heading points 17 degrees downhill and the
            // normal leans 17 degrees forward.
            heading = fwdFlat * Mathf.Cos(p) + Vector3.up * Mathf.Sin(p);
            Vector3 pitched = Vector3.up * Mathf.Cos(p) - fwdFlat * Mathf.Sin(p);
            if (rollDeg == 0f)
            {
                normal = pitched;
                return;
            }
            // Roll turns the normal about the pitched heading, using the lateral axis pitched ×
            // heading; the heading itself is unchanged.
            Vector3 lateral = Vector3.Cross(pitched, heading);
            float r = rollDeg * Mathf.Deg2Rad;
            normal = pitched * Mathf.Cos(r) - lateral * Mathf.Sin(r);
        }

        /// <summary>Per-row values of seg seconds each, blended from the previous
        /// row over the first blend seconds.</summary>
        private static Func<float, float> RowBlend(float seg, float blend, float[] v)
        {
            return tau =>
            {
                // Example in the carve rows at tau = 3.25: row 1, 0.25 s in, Smooth(0.5) = 0.5, so
                // speed is halfway between 3 and 5, 4 m/s. Times past the last row stay on its
                // value.
                int row = Mathf.Clamp((int)(tau / seg), 0, v.Length - 1);
                float into = tau - row * seg;
                if (row == 0 || into >= blend) return v[row];
                return Mathf.Lerp(v[row - 1], v[row], Smooth(into / blend));
            };
        }

        /// <summary>Square-wave lean (deg): the sign flips each half-period and the
        /// lean slews toward the new target at rate deg/s.</summary>
        private static float SquareLean(float tau, float half, float amp, float rate)
        {
            // Example with half 0.6, amp 46.3 and rate 220 at tau = 0.7: segment 1 targets -46.3
            // from +46.3 and has slewed 220*0.1 = 22 degrees, giving 24.3. Only segment 0 starts
            // from 0, and it reaches 46.3 after about 0.21 s.
            int seg = Mathf.Max(0, (int)(tau / half));
            float target = (seg % 2 == 0 ? amp : -amp);
            float prev = (seg == 0 ? 0f : -target);
            float slew = Mathf.Min(Mathf.Abs(target - prev), rate * (tau - seg * half));
            return prev + Mathf.Sign(target - prev) * slew;
        }

        /// <summary>Trapezoid cumulative integral of f over [0, T] at the bake step.</summary>
        private static Func<float, float> Cumul(Func<float, float> f, float T)
        {
            // The table is built once when Cumul is called, each entry adding the trapezoid over
            // one 1/240 s step; lookups past T return the total over [0, T].
            int n = Mathf.Max(1, Mathf.RoundToInt(T / Step));
            float[] c = new float[n + 1];
            float prev = f(0f);
            for (int k = 1; k <= n; k++)
            {
                float cur = f(k * Step);
                c[k] = c[k - 1] + 0.5f * (prev + cur) * Step;
                prev = cur;
            }
            return delegate (float tau) { return TableAt(c, tau); };
        }

        /// <summary>Linear lookup in a table sampled at the bake step.</summary>
        private static float TableAt(float[] tab, float tau)
        {
            // The fractional index is clamped to the table, and i is held one short of the end so
            // i + 1 stays valid. A one-entry table returns its entry and an empty one returns 0.
            float x = Mathf.Clamp(tau / Step, 0f, tab.Length - 1f);
            int i = Mathf.Min((int)x, tab.Length - 2);
            if (i < 0) return tab.Length == 0 ? 0f : tab[0];
            return Mathf.Lerp(tab[i], tab[i + 1], x - i);
        }

        private static Func<float, float> TableFn(float[] tab, float sign)
        {
            return tau => sign * TableAt(tab, tau);
        }

        /// <summary>
        /// Largest magnitude in the spin table, stored as peak_rate; 0 for an empty table.
        /// </summary>
        private static float PeakAbs(float[] tab)
        {
            float peak = 0f;
            for (int i = 0; i < tab.Length; i++)
                peak = Mathf.Max(peak, Mathf.Abs(tab[i]));
            return peak;
        }

        /// <summary>Edge angle from inclination plus a toe/heel extra, clamped at the
        /// boot-out envelope; the overshoot beyond it becomes boot drag.</summary>
        private static void ApplyEdge(ref RigInput e, float toeExtra, float heelExtra)
        {
            float incl = e.inclination;
            // The extra fades in with lean: none at 0 and full beyond 10 degrees of inclination.
            // With toeExtra 4, an inclination of 5 adds 4*Smooth(0.5) = 2; at 44 the raw 48 clamps
            // to 46 with bootDrag 0.4.
            float weight = Smooth(Mathf.Abs(incl) / 10f);
            float raw = incl + (incl >= 0f ? toeExtra : -heelExtra) * weight;
            float limit = BootOutAngle - BootOutMargin;
            e.edgeAngle = Mathf.Clamp(raw, -limit, limit);
            e.bootDrag = Mathf.Clamp01((Mathf.Abs(raw) - limit) / 5f);
        }

        private static void CarveRowFill(float tau, ref RigInput e)
        {
            // Rows 0 and 1 brake, row 5 carves and the other five rows slide.
            int row = Mathf.Clamp((int)(tau / 3f), 0, 7);
            e.skidState = row <= 1 ? SkidState.Brake
                        : row == 5 ? SkidState.Carve
                        : SkidState.Slide;
            ApplyEdge(ref e, 4f, 1f);
        }

        /// <summary>Approach and curved ramp up to a lip; returns the horizontal
        /// speed at the lip.</summary>
        private static float AddKicker(List<Phase> ph, int approachFrames, float approachSpeed,
                                       float alphaDeg, float radius, float rampLen, float lipSpeed)
        {
            Phase approach = Sg(GroundPhase(approachFrames, approachSpeed, approachSpeed));
            approach.name = "approach";
            ph.Add(approach);
            // Ramp duration is its length over the mean of entry and lip speeds, rounded up to
            // whole frames: 6 m at 10 and 9 m/s takes ceil(18.9) = 19 frames.
            int rampFrames = Mathf.Max(1, Mathf.CeilToInt(
                rampLen / (0.5f * (approachSpeed + lipSpeed)) * 30f));
            Phase ramp = Sg(GroundPhase(rampFrames, approachSpeed, lipSpeed));
            ramp.name = "ramp";
            // Pitch grows with distance as an arc of the given radius until it reaches alphaDeg;
            // for 8 m and 25 degrees the cap is reached after about 3.49 m.
            ramp.pitchOfDist = d => Mathf.Min(alphaDeg, d / radius * Mathf.Rad2Deg);
            ramp.lipAtEnd = true;
            ph.Add(ramp);
            // Horizontal part of the lip speed, computed from the arguments rather than from the
            // baked rows.
            return lipSpeed * Mathf.Cos(alphaDeg * Mathf.Deg2Rad);
        }

        private static void AddKickerV2(List<Phase> ph, out Phase air, out Phase land,
                                        float lipSpeed, int airFrames)
        {
            // A 17-degree ramp of 3.9 m on an 8 m radius, with speed falling from lipSpeed to
            // lipSpeed - 0.4.
            AddKicker(ph, 30, lipSpeed, SlopeLandingDeg, 8f, 3.9f, lipSpeed - 0.4f);
            // The launch vy = g*T - 10.47 makes the vertical speed at landing -10.47 m/s for any
            // airFrames; for 48 frames the launch is about 5.23 m/s upward. Horizontal air speed
            // is fixed at 7.225 m/s, and the landing ground pitches down by SlopeLandingDeg.
            air = Sg(AirPhase(airFrames, Gravity * (airFrames / 30f) - 10.47f, true, true, false));
            air.airHSpeed = 7.225f;
            ph.Add(air);
            land = Sg(GroundPhase(36, 9.97f, 9.6f));
            land.pitchOfDist = d => -SlopeLandingDeg;
            ph.Add(land);
        }

        /// <summary>A flat-ground spin: approach, charge with steer, a fitted spin
        /// clock in the air and a landing (switch for odd half turns).</summary>
        private static void FlatSpin(ScriptedRigInput s, List<Phase> ph, float sign, float sBar,
                                     int airFrames, float target, bool grab,
                                     int approachFrames, float speed)
        {
            ph.Add(Sg(GroundPhase(approachFrames, speed, speed)));
            Phase charge = Sg(GroundPhase(12, speed, speed));
            charge.name = "charge";
            charge.charge = tau => Smooth(tau / 0.4f);
            charge.steer = tau => sign * sBar;
            ph.Add(charge);
            float airT = airFrames / 30f;
            // The launch speed is solved for landY = 0, so 20 frames give 0.5*g*0.667 s, about
            // 3.27 m/s upward.
            Phase air = Sg(AirPhase(airFrames, 0f, true, true, false));
            air.landY = 0f;
            Func<float, bool> grabFn = null;
            if (grab)
            {
                grabFn = tau => tau > OnAt(3) && tau < OnAt(airFrames - 8);
                air.grab = grabFn;
                air.grabId = 0;
            }
            // Grabbed spins get full trim. omega0 is SpinRateMax times s_bar (0.66 gives about 277
            // deg/s), and the onset starts from 50*s_bar.
            float trim = grab ? 1f : 0f;
            float omega0 = SpinRateMax * sBar;
            // The settle window is wider for targets above 200 degrees.
            float[] spin = FitSpin(airT, omega0, 50f * sBar, trim, grabFn, target,
                                   target > 200f ? 70f : 40f);
            air.airYawRate = TableFn(spin, sign);
            ph.Add(air);
            // Odd half turns land switch: 180/180 = 1 gives a negative landing speed, while
            // 360/180 = 2 keeps it forward.
            float landSpeed = Mathf.RoundToInt(target / 180f) % 2 == 1 ? -speed : speed;
            Phase land = Sg(GroundPhase(24, landSpeed, landSpeed));
            land.name = "land";
            ph.Add(land);
            s.info["spin_sign"] = sign;
            s.info["spin_target"] = target;
            s.info["travel0"] = 1f;
            s.info["s_bar"] = sBar;
            s.info["peak_rate"] = PeakAbs(spin);
        }

        /// <summary>Spin clock table at the bake step: an onset ramp to omega0, then
        /// an approach to the trimmed rate, tuck gain while grabbing, and a settle
        /// toward the target total in the last moments of the air.</summary>
        private static float[] SpinTable(float T, float omega0, float onsetFrom,
                                         float trim, Func<float, bool> grab,
                                         float settleTarget, float settleWindow,
                                         out float finalYaw)
        {
            // n + 1 samples at the bake step cover 0..T inclusive, matching how Air rows read the
            // table by phase time.
            int n = Mathf.RoundToInt(T / Step);
            float[] c = new float[n + 1];
            float yawTotal = 0f;
            float omega = onsetFrom;
            float tuckLp = 0f;
            float prevCmd = onsetFrom;
            // This equals omega0 * (1 + AirTrim * trim), so full trim raises the cruise target 35
            // percent above omega0.
            float omegaTarget = omega0 + trim * AirTrim * SpinRateMax
                                       * (omega0 / SpinRateMax);
            for (int k = 0; k <= n; k++)
            {
                float t = k * Step;
                // Linear onset over the first 0.12 s; after that the base rate moves toward
                // omegaTarget by at most AirSpinAccel*Step, 2.5 deg/s per step.
                if (t < SpinOnsetTime) omega = Mathf.Lerp(onsetFrom, omega0, t / SpinOnsetTime);
                else omega = Mathf.MoveTowards(omega, omegaTarget, AirSpinAccel * Step);
                float tgt = (grab != null && grab(t)) ? 1f : 0f;
                // Tuck follows the grab through a 0.15 s low-pass and scales the command up to
                // TuckGain, 1.2 times, at full tuck.
                tuckLp += (tgt - tuckLp) * (1f - Mathf.Exp(-Step / 0.15f));
                float cmd = omega * Mathf.Lerp(1f, TuckGain, tuckLp);
                float remaining = T - t;
                // The settle applies only in the last 0.25 s and never on the final sample; with
                // no target it aims for the nearest multiple of 180.
                if (remaining < SpinSettleTime && remaining > Step)
                {
                    float settle = float.IsNaN(settleTarget)
                        ? 180f * Mathf.Round(yawTotal / 180f) : settleTarget;
                    if (Mathf.Abs(yawTotal - settle) < settleWindow)
                    {
                        // The rate that would close the remaining gap exactly by landing. The
                        // command slews toward it at 400 deg/s², and only once the total is
                        // already within the window, so a spin far off target is left unchanged.
                        float settleRate = (settle - yawTotal) / remaining;
                        cmd = Mathf.MoveTowards(prevCmd, settleRate, SpinSettleAccel * Step);
                    }
                }
                c[k] = cmd;
                prevCmd = cmd;
                // The total is a rectangle sum over the first n samples, the same sum Bake's air
                // loop applies to airYawRate, so finalYaw closely predicts the baked air yaw.
                if (k < n) yawTotal += cmd * Step;
            }
            finalYaw = yawTotal;
            return c;
        }

        /// <summary>The spin clock whose final yaw total is the target: bisect the
        /// rate scale when the bracket holds, otherwise keep the nominal rate.</summary>
        private static float[] FitSpin(float T, float omega0, float onsetFrom,
                                       float trim, Func<float, bool> grab,
                                       float target, float window)
        {
            // The final yaw is evaluated at 0.2 and 3 times omega0. The bracket holds when the low
            // scale falls short of the target and the high scale overshoots it.
            float lo = 0.2f, hi = 3f, g;
            SpinTable(T, omega0 * lo, onsetFrom, trim, grab, target, window, out g);
            float gLo = g - target;
            SpinTable(T, omega0 * hi, onsetFrom, trim, grab, target, window, out g);
            float gHi = g - target;
            // Scale 1 is used whenever the target is not bracketed.
            float bestRate = 1f;
            if (gLo < 0f && gHi > 0f)
            {
                // still bracketing: bisect the rate scale
                for (int i = 0; i < 32; i++)
                {
                    // 32 halvings shrink the 2.8-wide scale bracket far below float resolution;
                    // the midpoint of the last bracket is kept.
                    bestRate = 0.5f * (lo + hi);
                    SpinTable(T, omega0 * bestRate, onsetFrom, trim, grab, target, window, out g);
                    if (g - target > 0f) hi = bestRate; else lo = bestRate;
                }
                bestRate = 0.5f * (lo + hi);
            }
            // Rebuilds the table at the chosen scale, since the fit's last evaluation is not kept.
            return SpinTable(T, omega0 * bestRate, onsetFrom, trim, grab, target, window, out g);
        }

        // === Bake ============================================================

        private void Bake(List<Phase> phases, float startY, float startYaw, bool autoFloor, bool ledge)
        {
            // Every phase contributes frames*8 steps. Adjacent phases share a boundary row, which
            // belongs to the later phase, and only the last phase writes its end row, giving total
            // + 1 rows.
            int total = 0;
            for (int p = 0; p < phases.Count; p++)
                total += phases[p].frames * StepsPerFrame;
            table = new RigInput[total + 1];
            // Per-row velocity, phase index and phase time are kept for the post passes below,
            // which refilter the whole table once all phases are laid down.
            var vel = new Vector3[total + 1];
            var phaseIdx = new int[total + 1];
            var phaseTau = new float[total + 1];
            Duration = total * Step;

            Vector3 pos = new Vector3(0f, startY, 0f);
            float yaw = startYaw;
            Vector3 lastVel = Vector3.zero;
            int idx = 0;
            bool anySignals = false;
            bool tookOff = false;
            Vector3 takeoffPos = Vector3.zero;

            for (int p = 0; p < phases.Count; p++)
            {
                Phase ph = phases[p];
                int steps = ph.frames * StepsPerFrame;
                float T = ph.frames / 30f;
                bool last = p == phases.Count - 1;
                float t0 = idx * Step;
                // snapY overrides only the height at phase start; x and z carry on from the
                // previous phase.
                if (!float.IsNaN(ph.snapY)) pos.y = ph.snapY;
                float y0 = pos.y;
                float airYaw = 0f;
                float yaw0 = yaw;
                float dist = 0f;
                // The horizontal velocity of the previous phase's last row starts an Air phase's
                // horizontal motion, unless airHSpeed or a Hover phase replaces it.
                Vector3 hvel = new Vector3(lastVel.x, 0f, lastVel.z);
                Vector3 startPos = pos;
                anySignals |= ph.signals;

                float vy = ph.vy0;
                // With landY, the launch speed is solved from y0 + vy*T - 0.5*g*T² = landY; from
                // y0 = 0 over 1 s that is 4.905 m/s.
                if (ph.kind == Kind.Air && !float.IsNaN(ph.landY))
                    vy = (ph.landY - pos.y + 0.5f * Gravity * T * T) / T;
                if (ph.kind == Kind.Air && !float.IsNaN(ph.airHSpeed))
                    hvel = (hvel.sqrMagnitude > 1e-06f ? hvel.normalized : HeadingOf(yaw)) * ph.airHSpeed;
                if (ph.kind == Kind.Air || ph.kind == Kind.Hover)
                {
                    // Every Air and Hover phase records a takeoff at its start time, flagged as
                    // popped when the phase says so.
                    events.Add(new Evt { time = t0, takeoff = true, popped = ph.popped });
                    if (ph.kind == Kind.Hover) hvel = HeadingOf(yaw) * ph.speed0;
                }
                if (ph.bailAtStart)
                    events.Add(new Evt { time = t0, bailed = true });

                // Markers are added in absolute table seconds. AddMarker drops an exact repeat,
                // such as the bail phase's name and its Bailed-state marker, both "bail" at the
                // same time.
                if (!string.IsNullOrEmpty(ph.name)) AddMarker(ph.name, t0);
                for (int m = 0; m < ph.marks.Count; m++)
                    AddMarker(ph.marks[m].Key, t0 + ph.marks[m].Value);
                if (ph.kind == Kind.Air)
                {
                    AddMarker("takeoff", t0);
                    if (ph.popped) AddMarker("pop", t0);
                    // The apex marker appears only when the launch is upward and peaks before the
                    // phase ends.
                    float apex = vy / Gravity;
                    if (apex > 0f && apex < T) AddMarker("apex", t0 + apex);
                    if (ph.landed) AddMarker("landing", t0 + T);
                    // takeoffPos records only the start of the first Air phase; the autoFloor
                    // ledge ends 0.6 m past its z.
                    if (!tookOff)
                    {
                        tookOff = true;
                        takeoffPos = pos;
                    }
                }
                else if (ph.kind == Kind.Rail)
                {
                    AddMarker("rail_start", t0);
                    AddMarker("rail_end", t0 + T);
                }
                else
                {
                    if (ph.charge != null)
                    {
                        AddMarker("charge_start", t0);
                        AddMarker("charge_end", t0 + T);
                    }
                    if (ph.state == RigState.Buttering) AddMarker("butter_start", t0);
                    if (ph.state == RigState.Bailed) AddMarker("bail", t0);
                    if (ph.lipAtEnd) AddMarker("lip", t0 + T);
                }

                // A heading discontinuity applied before the phase's first row, so the rows and
                // the rail props already use the new yaw.
                yaw += ph.yawJump;
                int first = idx;
                // k runs up to steps so the last phase writes the closing row; earlier phases stop
                // before it because the next phase's first row takes that index.
                for (int k = 0; k <= steps; k++)
                {
                    if (k == steps && !last) break;
                    float tau = k * Step;
                    // headingYaw sets the heading absolutely from the phase's start yaw instead of
                    // integrating a yaw rate.
                    if (ph.kind == Kind.Ground && ph.headingYaw != null)
                        yaw = yaw0 + ph.headingYaw(tau);
                    RigInput row = Entry(ph, tau, T, pos, yaw, hvel, airYaw, dist, vy);
                    table[idx] = row;
                    vel[idx] = row.velocity;
                    phaseIdx[idx] = p;
                    phaseTau[idx] = tau;
                    idx++;
                    // The closing row is written, but nothing is integrated past the end.
                    if (k == steps) break;

                    switch (ph.kind)
                    {
                        case Kind.Ground:
                            // Ground moves by the row's velocity as pitched and offset by Entry,
                            // and accumulates path length for pitchOfDist.
                            if (ph.headingYaw == null) yaw += row.yawRate * Step;
                            pos += row.velocity * Step;
                            dist += row.velocity.magnitude * Step;
                            break;
                        case Kind.Rail:
                            // Rail rows move along their own velocity with no yaw change.
                            pos += row.velocity * Step;
                            break;
                        case Kind.Hover:
                            // Hover keeps its height and the speed0 velocity set at phase start,
                            // and turns only by the air yaw rate.
                            yaw += row.yawRate * Step;
                            pos += hvel * Step;
                            break;
                        case Kind.Air:
                        {
                            float next = tau + Step;
                            yaw += row.airYawRate * Step;
                            airYaw += row.airYawRate * Step;
                            pos.x += hvel.x * Step;
                            pos.z += hvel.z * Step;
                            // Height is evaluated in closed form at the next step's time rather
                            // than integrated, so the end height matches y0 + vy*T - 0.5*g*T² up
                            // to rounding.
                            pos.y = y0 + vy * next - 0.5f * Gravity * next * next;
                            break;
                        }
                    }
                }
                // Sets the heading exactly to its end value for the next phase, since the loop
                // stops before tau = T; butter_nose's exit therefore starts 240 degrees turned.
                if (ph.kind == Kind.Ground && ph.headingYaw != null)
                    yaw = yaw0 + ph.headingYaw(T);
                // The last row this phase wrote, which lies one step before its end.
                lastVel = vel[idx - 1];

                if (ph.kind == Kind.Air && ph.landed)
                {
                    // Landing velocity combines the carried horizontal speed with vy - g*T. The
                    // landing normal comes from the next ground phase's pitch at distance 0 and
                    // its roll, or is straight up otherwise.
                    float vyLand = vy - Gravity * T;
                    Vector3 impactVel = new Vector3(hvel.x, vyLand, hvel.z);
                    Vector3 landNormal = Vector3.up;
                    if (p + 1 < phases.Count && phases[p + 1].kind == Kind.Ground)
                    {
                        Phase next = phases[p + 1];
                        Vector3 landHeading;
                        SurfaceFrame(HeadingOf(yaw),
                                     next.pitchOfDist != null ? next.pitchOfDist(0f) : 0f,
                                     next.slopeRollDeg, out landHeading, out landNormal);
                    }
                    // Every row of the air phase carries that landing normal.
                    for (int k = first; k < idx; k++)
                        table[k].landingNormal = landNormal;
                    // Speed into the landing surface, never negative; on the 17-degree slope with
                    // 6 m/s across and 4 m/s down it is about 2.07 m/s.
                    float vPerp = Mathf.Max(0f, -Vector3.Dot(impactVel, landNormal));
                    // The landing event sits at the first row of the following phase. vPerp and
                    // yaw error are kept only for signal phases, while impact is always the
                    // vertical speed.
                    events.Add(new Evt
                    {
                        time = idx * Step,
                        landed = true,
                        impact = Mathf.Abs(vyLand),
                        vPerp = ph.signals ? vPerp : 0f,
                        yawErr = ph.signals ? ph.landYawError : 0f,
                        sketchy = ph.sketchy,
                    });
                    // Each landed Air phase overwrites these info values, so the last landing in
                    // phase order wins.
                    info["v_perp"] = vPerp;
                    info["v_vertical_landing"] = Mathf.Abs(vyLand);
                    info["air_time"] = T;
                    info["air_yaw_total"] = airYaw;
                }
                // The rail bar is laid from the snapped start to the end position at the phase's
                // final yaw.
                if (ph.kind == Kind.Rail) AddRailProps(startPos, pos, yaw);
            }
            HasSignals = anySignals;

            // in the air the surface normal relaxes from the last ground normal to up
            Vector3 lastNormal = Vector3.up;
            // Rows on snow or rail update the last normal. Rows of Air phases blend from it toward
            // up by 1 - exp(-4*airTime), 63 percent at 0.25 s. Hover rows, and air that leaves a
            // flat normal, stay as baked.
            for (int k = 0; k <= total; k++)
            {
                if (table[k].state != RigState.Airborne)
                    lastNormal = table[k].surfaceNormal;
                else if (phases[phaseIdx[k]].kind == Kind.Air
                         && (lastNormal - Vector3.up).sqrMagnitude >= 1e-10f)
                    table[k].surfaceNormal = Vector3.Slerp(lastNormal, Vector3.up,
                        1f - Mathf.Exp(-4f * table[k].airTime));
            }

            // Acceleration is the finite difference of row velocities, low-pass filtered with
            // AccelTau and clamped per axis to ±40 m/s². The filter is seeded with the first
            // difference so row 0 has no start-up lag.
            float alpha = 1f - Mathf.Exp(-Step / AccelTau);
            Vector3 acc = total >= 1 ? (vel[1] - vel[0]) / Step : Vector3.zero;
            for (int k = 0; k <= total; k++)
            {
                Vector3 raw = k == 0 ? acc : (vel[k] - vel[k - 1]) / Step;
                acc += (raw - acc) * alpha;
                table[k].acceleration = new Vector3(
                    Mathf.Clamp(acc.x, -AccelClamp, AccelClamp),
                    Mathf.Clamp(acc.y, -AccelClamp, AccelClamp),
                    Mathf.Clamp(acc.z, -AccelClamp, AccelClamp));
            }

            // Runs after the acceleration pass, but keeps its own faster filter over the same
            // velocities.
            if (anySignals) FillSignals(phases, phaseIdx, phaseTau, vel);

            if (autoFloor)
            {
                // The lowest root is measured relative to Origin.y, and every row is shifted by
                // that amount so the lowest root sits at Origin.y. The shift is stored in info
                // even when it falls below the 0.0001 threshold and is not applied.
                float minY = float.MaxValue;
                for (int k = 0; k <= total; k++)
                    minY = Mathf.Min(minY, table[k].rootPosition.y - Origin.y);
                float shift = -minY;
                if (Mathf.Abs(shift) > 0.0001f)
                {
                    for (int k = 0; k <= total; k++)
                    {
                        Vector3 rp = table[k].rootPosition;
                        rp.y += shift;
                        table[k].rootPosition = rp;
                    }
                }
                info["floor_shift"] = shift;
                // The ledge fills the lifted height under the approach: from z = -3 to 0.6 m past
                // the first takeoff, with its top 2 cm below the raised start height.
                if (ledge && shift > 0.05f)
                {
                    float len = takeoffPos.z + 0.6f;
                    props.Add(new Prop
                    {
                        name = "ledge",
                        center = new Vector3(0f, shift * 0.5f - 0.02f, (len - 3f) * 0.5f),
                        size = new Vector3(4f, shift, len + 3f),
                        yaw = 0f,
                        color = new Color(0.3f, 0.34f, 0.4f),
                    });
                }
            }
        }

        /// <summary>
        /// Linear duplicate check on name and on time within 1e-6 s; the same name at a different
        /// time is kept as a second marker.
        /// </summary>
        private void AddMarker(string markerName, float time)
        {
            for (int i = 0; i < markers.Count; i++)
                if (markers[i].name == markerName && Mathf.Abs(markers[i].time - time) < 1e-06f)
                    return;
            markers.Add(new Marker { name = markerName, time = time });
        }

        /// <summary>Ride signal fields for the rows of signal phases: inclination
        /// and load from the smoothed specific force, slip, contact, tuck, board
        /// flex with a damped ring after landings, bail fields and phase fills.</summary>
        private void FillSignals(List<Phase> phases, int[] phaseIdx, float[] phaseTau, Vector3[] vel)
        {
            int last = table.Length - 1;
            // InclinationTau gives a per-step alpha of 1 - exp(-(1/240)/0.02), about 0.19, a
            // faster follow than the 0.08 s acceleration column.
            float accAlpha = 1f - Mathf.Exp(-Step / InclinationTau);
            Vector3 acc = last >= 1 ? (vel[1] - vel[0]) / Step : Vector3.zero;
            float tuck = 0f;
            float tuckAlpha = 1f - Mathf.Exp(-Step / 0.15f);
            Vector3 gravityUp = new Vector3(0f, Gravity, 0f);
            // The landing ring is a damped 8 Hz oscillation with damping ratio 0.3. tPeak is the
            // time of its first maximum, about 0.026 s, and peak its value there; dividing by peak
            // makes the first crest equal the chosen amplitude.
            float omegaN = 2f * Mathf.PI * 8f;
            float omegaD = omegaN * Mathf.Sqrt(1f - 0.3f * 0.3f);
            float tPeak = Mathf.Atan(Mathf.Sqrt(1f - 0.3f * 0.3f) / 0.3f) / omegaD;
            float peak = Mathf.Exp(-0.3f * omegaN * tPeak) * Mathf.Sin(omegaD * tPeak);

            for (int k = 0; k <= last; k++)
            {
                // The filter runs over every row, signal or not, so its state stays continuous
                // across phases that skip the rest of the loop body.
                Vector3 raw = k == 0 ? acc : (vel[k] - vel[k - 1]) / Step;
                acc += (raw - acc) * accAlpha;
                RigInput e = table[k];
                Phase ph = phases[phaseIdx[k]];
                if (!ph.signals) continue;

                float tau = phaseTau[k];
                e.hasRideSignals = true;
                bool air = e.state == RigState.Airborne;
                Vector3 normal = e.surfaceNormal;
                Vector3 heading = e.heading;
                // Lateral is normal × heading, normalized, with +x as a fallback when heading and
                // normal are nearly parallel.
                Vector3 lateral = Vector3.Cross(normal, heading);
                lateral = lateral.sqrMagnitude > 1e-08f ? lateral.normalized : Vector3.right;
                // Specific force is the filtered acceleration plus g upward; a steady run on flat
                // snow reads (0, 9.81, 0), which gives inclination 0 and load factor 1.
                Vector3 specific = new Vector3(
                    Mathf.Clamp(acc.x, -AccelClamp, AccelClamp),
                    Mathf.Clamp(acc.y, -AccelClamp, AccelClamp),
                    Mathf.Clamp(acc.z, -AccelClamp, AccelClamp)) + gravityUp;
                // Inclination is the angle of the specific force away from the normal toward the
                // lateral axis; airborne rows read 0.
                e.inclination = air ? 0f
                    : Mathf.Atan2(Vector3.Dot(specific, lateral), Vector3.Dot(specific, normal)) * Mathf.Rad2Deg;
                e.loadFactor = specific.magnitude / Gravity;

                Vector3 planar = e.velocity - normal * Vector3.Dot(e.velocity, normal);
                float side = Vector3.Dot(planar, lateral);
                float along = Vector3.Dot(planar, heading);
                bool onSnow = e.state == RigState.Grounded || e.state == RigState.Buttering
                              || e.state == RigState.Bailed;
                // Slip compares the sideways part of the in-plane velocity with its forward part
                // taken without sign, so riding backwards reads a small angle; below 0.3 m/s it is
                // 0.
                e.slipAngle = onSnow && planar.magnitude > 0.3f
                    ? Mathf.Atan2(side, Mathf.Abs(along)) * Mathf.Rad2Deg : 0f;
                e.sideSlipSpeed = onSnow ? Mathf.Abs(side) : 0f;
                // These are defaults that fills may overwrite: edge equals inclination on snow,
                // skid state is carve, contact follows the rig state, and wind is opposite to
                // velocity.
                e.edgeAngle = onSnow ? e.inclination : 0f;
                e.skidState = SkidState.Carve;
                e.contactState = air ? ContactState.Airborne
                               : e.state == RigState.Grinding ? ContactState.Rail
                               : ContactState.Base;
                e.relativeWind = -e.velocity;

                float tuckTarget = air && e.grab ? 1f : 0f;
                // In the air, tuck follows the grab through a 0.15 s low-pass and resets to 0 on
                // the ground. Grounded rows instead get a speed-based crouch between 13 and 20
                // m/s, cut by pop charge.
                tuck += (tuckTarget - tuck) * tuckAlpha;
                if (!air) tuck = 0f;
                float speed = e.velocity.magnitude;
                e.tuck01 = air ? tuck : RigMath.Smoothstep(13f, 20f, speed) * (1f - e.popCharge);

                float flexNose = ph.flexNose;
                // Tail bend is the larger of the phase's press target and the pop-charge bend on
                // grounded rows, which reaches 8 at full charge.
                float flexTail = Mathf.Max(ph.flexTail,
                    onSnow && e.state == RigState.Grounded ? FlexTailMax * e.popCharge : 0f);
                float t = k * Step;
                // Each landing within the last 0.6 s adds a ring to both ends whose first crest is
                // 1.2*vPerp, capped at 10; a 2.07 m/s slope landing gives about 2.5.
                for (int i = 0; i < events.Count; i++)
                {
                    Evt ev = events[i];
                    if (!ev.landed) continue;
                    float since = t - ev.time;
                    if (since >= 0f && since <= 0.6f)
                    {
                        float ring = Mathf.Min(10f, 1.2f * ev.vPerp)
                                   * Mathf.Exp(-0.3f * omegaN * since)
                                   * Mathf.Sin(omegaD * since) / peak;
                        flexNose += ring;
                        flexTail += ring;
                    }
                }
                // The summed bend is clamped to -4..12 on each end.
                e.boardFlexNose = Mathf.Clamp(flexNose, -4f, 12f);
                e.boardFlexTail = Mathf.Clamp(flexTail, -4f, 12f);

                // Explicit contact and rail entry yaw override the defaults. Bail fields are
                // written only for phases with a tumble function, and bailReason is zeroed on rows
                // not in the Bailed state.
                if (ph.hasContact) e.contactState = ph.contact;
                if (ph.kind == Kind.Rail) e.railEntryYaw = ph.railEntryYaw;
                if (ph.bailTumble != null)
                {
                    e.bailTumbleRate = ph.bailTumble(tau);
                    e.bailAxis = heading * ph.bailAxisSign;
                }
                e.bailReason = e.state == RigState.Bailed ? ph.bailReason : 0;
                // The phase fill runs last and sees the defaults above, so ApplyEdge reads the
                // freshly computed inclination.
                if (ph.fill != null) ph.fill(tau, ref e);
                table[k] = e;
            }
        }

        /// <summary>One table row for phase time tau.</summary>
        private RigInput Entry(Phase p, float tau, float T, Vector3 pos, float yaw,
                               Vector3 hvel, float airYaw, float dist, float vyLaunch)
        {
            // Builds one row from the phase's functions at phase time tau; Bake does the
            // integration of position and yaw and passes the results in.
            RigInput r = default(RigInput);
            Vector3 heading = HeadingOf(yaw);
            Vector3 normal = Vector3.up;
            r.rootPosition = Origin + pos;
            r.heading = heading;
            r.surfaceNormal = normal;
            // Infinity means no impact or lip is pending; only Air rows and the last 0.5 s of a
            // lip phase set finite values.
            r.timeToImpact = float.PositiveInfinity;
            r.timeToLip = float.PositiveInfinity;
            r.brake = p.brakeFn != null ? p.brakeFn(tau) : p.brake;
            r.grabId = p.grabId;
            r.grab = p.grab != null && p.grab(tau);
            float steer = p.steer != null ? p.steer(tau) : 0f;
            r.steer = steer;
            r.popCharge = p.charge != null ? p.charge(tau) : 0f;

            switch (p.kind)
            {
                case Kind.Ground:
                case Kind.Rail:
                {
                    // speedFn takes precedence over the linear speed0-to-speed1 ramp across the
                    // phase.
                    float speed = p.speedFn != null ? p.speedFn(tau)
                        : Mathf.Lerp(p.speed0, p.speed1, T > 0f ? tau / T : 0f);
                    r.state = p.kind == Kind.Rail ? RigState.Grinding : p.state;
                    if (p.kind == Kind.Ground)
                    {
                        Vector3 surfHeading, surfNormal;
                        // Only ground phases are pitched and rolled; rail rows keep the flat
                        // heading and the up normal.
                        SurfaceFrame(heading, p.pitchOfDist != null ? p.pitchOfDist(dist) : 0f,
                                     p.slopeRollDeg, out surfHeading, out surfNormal);
                        heading = surfHeading;
                        normal = surfNormal;
                        r.heading = heading;
                        r.surfaceNormal = normal;
                    }
                    // Rail phases ignore velOffset. With an offset the velocity is turned about
                    // the normal, and forwardSpeed is its projection on the heading, so a
                    // 60-degree offset at 6 m/s gives 3 m/s forward.
                    float offset = p.kind == Kind.Ground && p.velOffset != null ? p.velOffset(tau) : 0f;
                    if (offset == 0f)
                    {
                        r.velocity = heading * speed;
                        r.forwardSpeed = speed;
                    }
                    else
                    {
                        r.velocity = Quaternion.AngleAxis(offset, normal) * heading * speed;
                        r.forwardSpeed = Vector3.Dot(r.velocity, heading);
                    }
                    if (p.kind == Kind.Ground)
                    {
                        if (p.headingYaw != null)
                        {
                            // Yaw rate comes from a centered difference of headingYaw one step
                            // wide, with the lower point held at 0 at phase start, matching the
                            // heading Bake sets absolutely. With no yaw function, the rate is
                            // steer times yawRateMax, 50 deg/s at full steer.
                            float a = Mathf.Max(0f, tau - 0.5f * Step);
                            float b = tau + 0.5f * Step;
                            r.yawRate = (p.headingYaw(b) - p.headingYaw(a)) / (b - a);
                        }
                        else if (p.yawRateFn != null)
                            r.yawRate = p.yawRateFn(tau);
                        else
                            r.yawRate = steer * p.yawRateMax;
                    }
                    if (p.state == RigState.Buttering) r.butterTime = tau;
                    if (p.kind == Kind.Rail) r.railDirection = heading;
                    // timeToLip counts down only in the final 0.5 s before a lip phase ends and
                    // stays infinite before that.
                    if (p.lipAtEnd)
                    {
                        float left = T - tau;
                        if (left <= 0.5f) r.timeToLip = Mathf.Max(0f, left);
                    }
                    break;
                }
                case Kind.Hover:
                {
                    // Hover rows keep the velocity set at phase start and report the air yaw rate
                    // as the yaw rate as well; their height is not changed.
                    float rate = p.airYawRate != null ? p.airYawRate(tau) : 0f;
                    r.state = RigState.Airborne;
                    r.velocity = hvel;
                    r.forwardSpeed = Vector3.Dot(hvel, heading);
                    r.yawRate = rate;
                    r.airYawRate = rate;
                    r.airYaw = airYaw;
                    r.airTime = tau;
                    break;
                }
                case Kind.Air:
                {
                    float rate = p.airYawRate != null ? p.airYawRate(tau) : 0f;
                    r.state = RigState.Airborne;
                    // Vertical velocity is the launch speed minus g*tau, the derivative of the
                    // height Bake evaluates; timeToImpact counts down to the phase end.
                    r.velocity = new Vector3(hvel.x, vyLaunch - Gravity * tau, hvel.z);
                    r.forwardSpeed = Vector3.Dot(r.velocity, heading);
                    r.yawRate = rate;
                    r.airYawRate = rate;
                    r.airYaw = airYaw;
                    r.airTime = tau;
                    r.timeToImpact = Mathf.Max(0f, T - tau);
                    break;
                }
            }
            return r;
        }

        /// <summary>A rail bar between the rail phase's start and end, on two posts.</summary>
        private void AddRailProps(Vector3 start, Vector3 end, float yaw)
        {
            // The bar is the phase's travel plus 3 m, centered on its midpoint. Its 7 cm section
            // is centered 4 cm below the ride height, so its top lies 0.5 cm under the root.
            Vector3 dir = HeadingOf(yaw);
            float length = Vector3.Distance(start, end);
            Vector3 mid = (start + end) * 0.5f;
            float top = start.y;
            Color color = new Color(0.72f, 0.74f, 0.78f);
            props.Add(new Prop
            {
                name = "rail",
                center = new Vector3(mid.x, top - 0.04f, mid.z),
                size = new Vector3(0.07f, 0.07f, length + 3f),
                yaw = yaw,
                color = color,
            });
            // Posts stand 0.4 m inside each end and rise from the ground to the bar's underside at
            // top - 0.075 m, with a 5 cm minimum height.
            Vector3 postA = start + dir * 0.4f;
            Vector3 postB = end - dir * 0.4f;
            float postH = Mathf.Max(0.05f, top - 0.075f);
            props.Add(new Prop
            {
                name = "post_a",
                center = new Vector3(postA.x, postH * 0.5f, postA.z),
                size = new Vector3(0.08f, postH, 0.08f),
                yaw = yaw,
                color = color,
            });
            props.Add(new Prop
            {
                name = "post_b",
                center = new Vector3(postB.x, postH * 0.5f, postB.z),
                size = new Vector3(0.08f, postH, 0.08f),
                yaw = yaw,
                color = color,
            });
        }
    }
}
