/*
 * Turns a recorded run into a line-based text format and reads it back. Write emits a
 * magic-and-version header, then key-value lines in a fixed order, then three counted sections
 * (story events, input changes and checks), and closes with "end". Parse reads the same order
 * strictly: each Value call demands its expected key, and the input lines are expanded back into
 * one frame per tick. Floats pass through F and P so they return with the same bits, which matters
 * because TapeCheck.Same and SameFrame compare raw bits. Version 1 tapes have no rotation line, so
 * their rotation stays identity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Tapes
{
    /// <summary>
    /// One observation of the rider at a tick: position, velocity and ride state, and, where
    /// recorded, heading and yaw rate. Two checks agree only when they are the same bit for bit;
    /// heading and yaw rate are compared only when both checks carry them.
    /// </summary>
    public struct TapeCheck
    {
        public int tick;
        public Vector3 position, velocity;
        public RideState state;
        /// <summary>
        /// Parse sets this when a check line has at least 12 fields. It decides whether heading and
        /// yaw rate are written, compared and measured.
        /// </summary>
        public bool hasTurn;
        public Vector3 heading;

        /// <summary>Yaw rate at the check tick.</summary>
        public float yawRate;

        /// <summary>Bit for bit.</summary>
        public bool Same(TapeCheck o) =>
            tick == o.tick && state == o.state && Bits(position, o.position) && Bits(velocity, o.velocity) &&
            (!hasTurn || !o.hasTurn ||
             Bits(heading, o.heading) && BitConverter.SingleToInt32Bits(yawRate) == BitConverter.SingleToInt32Bits(o.yawRate));

        /// <summary>
        /// Compares the raw bits of each component, so 0f and -0f count as different, and a NaN
        /// matches another NaN with the same bits, unlike ==.
        /// </summary>
        static bool Bits(Vector3 a, Vector3 b) =>
            BitConverter.SingleToInt32Bits(a.x) == BitConverter.SingleToInt32Bits(b.x) &&
            BitConverter.SingleToInt32Bits(a.y) == BitConverter.SingleToInt32Bits(b.y) &&
            BitConverter.SingleToInt32Bits(a.z) == BitConverter.SingleToInt32Bits(b.z);

        /// <summary>The largest gap, per channel, for a report that has to say where a tape went wrong.</summary>
        public void Distance(TapeCheck o, out float position, out float velocity, out float heading, out float yawRate)
        {
            // Each channel's gap is its largest absolute component difference. For example,
            // (1,2,3) against (1,2.5,1) gives max(0, 0.5, 2) = 2.
            position = Max(this.position - o.position);
            velocity = Max(this.velocity - o.velocity);
            // If either check lacks turn data, heading and yaw rate report 0, in line with Same
            // skipping them.
            bool both = hasTurn && o.hasTurn;
            heading = both ? Max(this.heading - o.heading) : 0f;
            yawRate = both ? Mathf.Abs(this.yawRate - o.yawRate) : 0f;
        }

        static float Max(Vector3 d) =>
            Mathf.Max(Mathf.Abs(d.x), Mathf.Max(Mathf.Abs(d.y), Mathf.Abs(d.z)));

        public override string ToString()
        {
            // Field order matches what Parse reads: tick, position xyz, velocity xyz and the state
            // name, which makes 8 fields; turn data adds 4 more, and Parse detects those 12.
            string s = string.Join(" ",
                tick.ToString(CultureInfo.InvariantCulture),
                Tape.F(position.x), Tape.F(position.y), Tape.F(position.z),
                Tape.F(velocity.x), Tape.F(velocity.y), Tape.F(velocity.z),
                state.ToString());

            if (!hasTurn)
                return s;

            return s + " " +
                Tape.F(heading.x) + " " + Tape.F(heading.y) + " " + Tape.F(heading.z) + " " +
                Tape.F(yawRate);
        }
    }

    /// <summary>
    /// A recorded run: the build, the scene setup, the step the run began on, the spawn, the
    /// story of events, one input frame per tick and the checks taken along the way.
    /// </summary>
    public sealed class Tape
    {
        /// <summary>
        /// Magic and Version make up the first line; Parse accepts any version from 1 up to
        /// Version.
        /// </summary>
        public const string Magic = "NKTAPE";
        public const int Version = 2;
        /// <summary>
        /// Only written into the check header; Parse skips everything after the count.
        /// </summary>
        public const int CheckEvery = 10;
        public const string Extension = ".tape";
        public string build = "", made = "", end = "finish";
        public float dt = 0.02f;
        public int startStep;
        public string spawn = "main";
        public Vector3 spawnPosition, spawnForward = Vector3.forward;

        /// <summary>The spawn's full orientation, not only its planar heading.</summary>
        public Quaternion rotation = Quaternion.identity;

        /// <summary>
        /// Parse sets this to the file's version, but Write always writes the constant Version.
        /// </summary>
        public int version = Version;

        public string rider = "";

        public string wearing = "", mood = "";
        public string rideTuning = "", trickTuning = "";

        public readonly List<TapeEvent> story = new List<TapeEvent>();

        /// <summary>
        /// One frame per tick, always the whole run; written as the ticks where the frame changes.
        /// </summary>
        public RideInputFrame[] inputs = new RideInputFrame[0];
        public readonly List<TapeCheck> checks = new List<TapeCheck>();
        /// <summary>
        /// ticks sets how many frames Parse allocates, and Write reads inputs[0..ticks), so inputs
        /// must hold at least ticks frames.
        /// </summary>
        public int ticks, score;

        /// <summary>
        /// For example, 626 ticks at 0.02 s gives about 12.52 seconds.
        /// </summary>
        public float Seconds => ticks * dt;

        // "G9" round-trips a float through text; negative zero is written as "-0".
        internal static string F(float v) =>
            (v == 0f && BitConverter.SingleToInt32Bits(v) != 0)
                ? "-0"
                : v.ToString("G9", CultureInfo.InvariantCulture);

        /// <summary>
        /// The inverse of F; "-0" is mapped to negative zero explicitly so the sign survives.
        /// </summary>
        static float P(string s) =>
            s == "-0"
                ? -0f
                : float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Packs seven flags into bits 1 to 64; popHeld plus grabHeld gives 1|8 = 9. Frame decodes
        /// the same layout.
        /// </summary>
        public static int Bits(in RideInputFrame f) =>
            (f.popHeld ? 1 : 0) | (f.popPressed ? 2 : 0) | (f.popReleased ? 4 : 0) |
            (f.grabHeld ? 8 : 0) | (f.railHeld ? 16 : 0) | (f.butterHeld ? 32 : 0) |
            (f.pushPressed ? 64 : 0);

        /// <summary>
        /// Bits above 64 are ignored when decoding.
        /// </summary>
        public static RideInputFrame Frame(int bits, float steer, float brake, float tx, float ty) => new RideInputFrame
        {
            popHeld = (bits & 1) != 0, popPressed = (bits & 2) != 0, popReleased = (bits & 4) != 0,
            grabHeld = (bits & 8) != 0, railHeld = (bits & 16) != 0, butterHeld = (bits & 32) != 0, pushPressed = (bits & 64) != 0,
            steer = steer, brake = brake, trick = new Vector2(tx, ty),
        };

        // Bit for bit rather than ==.
        public static bool SameFrame(in RideInputFrame a, in RideInputFrame b) =>
            Bits(in a) == Bits(in b) && Same(a.steer, b.steer) && Same(a.brake, b.brake) &&
            Same(a.trick.x, b.trick.x) && Same(a.trick.y, b.trick.y);

        static bool Same(float a, float b) =>
            BitConverter.SingleToInt32Bits(a) == BitConverter.SingleToInt32Bits(b);

        // --- writing ---------------------------------------------------------

        public string Write()
        {
            var sb = new StringBuilder(1 << 16);
            // An empty value is written as "key " with a trailing space, and Value reads that back
            // as "".
            void L(string k, string v) => sb.Append(k).Append(' ').Append(v).Append('\n');

            sb.Append(Magic).Append(' ').Append(Version).Append('\n');
            L("build", build);
            L("made", made);
            L("end", end);
            L("startStep", startStep.ToString(CultureInfo.InvariantCulture));
            L("dt", F(dt));
            L("spawn", spawn + " " + F(spawnPosition.x) + " " + F(spawnPosition.y) + " " + F(spawnPosition.z)
                + " " + F(spawnForward.x) + " " + F(spawnForward.y) + " " + F(spawnForward.z));
            L("rotation", F(rotation.x) + " " + F(rotation.y) + " " + F(rotation.z) + " " + F(rotation.w));
            L("rider", rider);
            L("wearing", wearing);
            L("mood", mood);
            L("ticks", ticks.ToString(CultureInfo.InvariantCulture));
            // Only for people reading the file; Parse reads this line and discards it.
            L("seconds", Seconds.ToString("0.00", CultureInfo.InvariantCulture));
            L("score", score.ToString(CultureInfo.InvariantCulture));
            L("rideTuning", rideTuning);
            L("trickTuning", trickTuning);

            sb.Append("story ").Append(story.Count).Append('\n');
            foreach (var e in story) sb.Append(e).Append('\n');

            // A first pass counts the frames that change, because the count has to appear before
            // the lines. Frames A A B B A over 5 ticks give lines at ticks 0, 2 and 4, so n = 3.
            int n = 0;
            for (int t = 0; t < ticks; t++)
                if (t == 0 || !SameFrame(inputs[t], inputs[t - 1])) n++;
            sb.Append("input ").Append(n).Append('\n');
            for (int t = 0; t < ticks; t++)
            {
                // Tick 0 is always written; a later tick is skipped when its frame matches the one
                // before.
                if (t > 0 && SameFrame(inputs[t], inputs[t - 1])) continue;
                var f = inputs[t];
                sb.Append(t).Append(' ').Append(Bits(in f)).Append(' ')
                    .Append(F(f.steer)).Append(' ').Append(F(f.brake)).Append(' ')
                    .Append(F(f.trick.x)).Append(' ').Append(F(f.trick.y)).Append('\n');
            }

            sb.Append("check ").Append(checks.Count).Append(" every ").Append(CheckEvery).Append('\n');
            foreach (var c in checks) sb.Append(c).Append('\n');
            sb.Append("end\n");
            return sb.ToString();
        }

        // --- reading ---------------------------------------------------------

        /// <summary>Reads a whole tape file in the format Write produces.</summary>
        public static Tape Read(string path) => Parse(File.ReadAllText(path));

        public static Tape Parse(string text)
        {
            var t = new Tape();
            // Normalizing CRLF lets Windows-edited files parse. A trailing newline leaves an empty
            // last element after "end", which is never read.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int at = 0;

            // Reading past the last line throws a FormatException rather than an index error.
            string Next()
            {
                if (at >= lines.Length) throw new FormatException("the tape ends early");
                return lines[at++];
            }

            // "seconds 12.53" for a line someone scrolling the file would like to read.
            string Value(string key)
            {
                string line = Next();
                if (line != key && !line.StartsWith(key + " ", StringComparison.Ordinal))
                    throw new FormatException("expected '" + key + "' on line " + at + ", found: " + line);
                // Returns the text after the key and one space, or "" for a bare key.
                return line.Length > key.Length ? line.Substring(key.Length + 1) : "";
            }

            string head = Next();
            var m = head.Split(' ');
            // The header must be exactly two space-separated tokens, the first being Magic.
            if (m.Length != 2 || m[0] != Magic) throw new FormatException("not a tape (first line: " + head + ")");
            int version = int.Parse(m[1], CultureInfo.InvariantCulture);
            if (version < 1 || version > Version)
                throw new FormatException("tape version " + version + "; this build reads versions 1 to " + Version);
            t.version = version;

            t.build = Value("build");
            t.made = Value("made");
            t.end = Value("end");
            t.startStep = int.Parse(Value("startStep"), CultureInfo.InvariantCulture);
            t.dt = P(Value("dt"));
            // The spawn name is the first token, so it cannot contain spaces; seven tokens are
            // expected.
            var spawn = Value("spawn").Split(' ');
            t.spawn = spawn[0];
            t.spawnPosition = new Vector3(P(spawn[1]), P(spawn[2]), P(spawn[3]));
            t.spawnForward = new Vector3(P(spawn[4]), P(spawn[5]), P(spawn[6]));
            if (version >= 2)
            {
                var rotation = Value("rotation").Split(' ');
                t.rotation = new Quaternion(P(rotation[0]), P(rotation[1]), P(rotation[2]), P(rotation[3]));
            }
            t.rider = Value("rider");
            t.wearing = Value("wearing");
            t.mood = Value("mood");
            t.ticks = int.Parse(Value("ticks"), CultureInfo.InvariantCulture);
            Value("seconds"); // For a reader; t.Seconds computes the answer.
            t.score = int.Parse(Value("score"), CultureInfo.InvariantCulture);
            t.rideTuning = Value("rideTuning");
            t.trickTuning = Value("trickTuning");

            int nStory = int.Parse(Value("story"), CultureInfo.InvariantCulture);
            for (int i = 0; i < nStory; i++)
                t.story.Add(TapeEvent.Parse(Next()));

            int n = int.Parse(Value("input"), CultureInfo.InvariantCulture);
            // Sized from ticks, which must be read before this section.
            t.inputs = new RideInputFrame[t.ticks];
            int until = -1;
            var current = default(RideInputFrame);
            for (int i = 0; i < n; i++)
            {
                var r = Next().Split(' ');
                int from = int.Parse(r[0], CultureInfo.InvariantCulture);
                // The first line must be tick 0; each later line must be strictly greater than the
                // one before, and every line must be below ticks.
                if ((i == 0 ? from != 0 : from <= until) || from >= t.ticks)
                    throw new FormatException("input line out of order at tick " + from);
                // Fills ticks from the previous change up to, but not including, from with the
                // previous frame. On the first line until is -1, so nothing is filled. With lines
                // at ticks 0 and 3, ticks 0 to 2 get the tick-0 frame.
                for (int k = Math.Max(until, 0); until >= 0 && k < from; k++) t.inputs[k] = current;
                current = Frame(int.Parse(r[1], CultureInfo.InvariantCulture),
                    P(r[2]), P(r[3]), P(r[4]), P(r[5]));
                until = from;
            }

            // A run with ticks must have at least one input line; with zero ticks and no lines,
            // the fill below does nothing.
            if (t.ticks > 0 && n == 0) throw new FormatException("no input lines");
            // Carries the last frame from its tick to the end; with ticks = 5 and a last line at
            // 3, ticks 3 and 4 are filled.
            for (int k = Math.Max(until, 0); k < t.ticks; k++) t.inputs[k] = current;

            // Only the count is used; the "every N" text after it is ignored.
            int nChecks = int.Parse(Value("check").Split(' ')[0], CultureInfo.InvariantCulture);
            for (int i = 0; i < nChecks; i++)
            {
                var r = Next().Split(' ');
                // A line with 12 or more fields carries heading and yaw rate; shorter lines leave
                // them zeroed and hasTurn false.
                var c = new TapeCheck
                {
                    tick = int.Parse(r[0], CultureInfo.InvariantCulture),
                    position = new Vector3(P(r[1]), P(r[2]), P(r[3])),
                    velocity = new Vector3(P(r[4]), P(r[5]), P(r[6])),
                    state = (RideState)Enum.Parse(typeof(RideState), r[7]),
                    hasTurn = r.Length >= 12,
                    heading = r.Length >= 12 ? new Vector3(P(r[8]), P(r[9]), P(r[10])) : Vector3.zero,
                    yawRate = r.Length >= 12 ? P(r[11]) : 0f,
                };
                t.checks.Add(c);
            }

            // Anything after the "end" line is not checked.
            if (Next() != "end") throw new FormatException("no 'end' line");
            return t;
        }

        /// <summary>The tick of the next TRICK event in the story at or after tick, or -1.</summary>
        public int NextTrickTick(int tick)
        {
            // Returns the first qualifying event in list order, which is the earliest only if the
            // story is sorted by tick.
            foreach (var ev in story)
                if (ev.kind == "TRICK" && ev.tick >= tick)
                    return ev.tick;
            return -1;
        }
    }
}
