using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor
{
    // A trick's inputs as DATA — "<condition> | <actions>" lines. A script's steps fire
    // in order; each waits until its condition comes true (a height, a time, a wait since
    // the previous step, a ride state, a spin, a hop):
    //
    //     z 12       | hold pop, lane -0.9
    //     wait 0.3   | release pop
    //     state Rail | hold rail
    //     z 90       | steer auto
    //     shot now   | drop chase side
    //
    // Unknown words, values and view names fail at parse time with the line number.
    public sealed class TrickScript
    {
        public static readonly string[] ShotViews = { "chase", "side", "front", "back", "heel", "board" };
        static readonly string[] DefaultViews = { "chase", "side", "front" };
        public static readonly string[] Spawns = { "main", "pad", "slope" };

        public enum Cond
        {
            Now,      // immediately after the previous step
            Z,        // rider has reached this ground height
            Time,     // this far into the segment (t, in seconds)
            Wait,     // this long since the previous step fired
            State,    // the controller reports this state
            AirYaw,       // airborne and spun at least this far (degrees)
            ButterYaw,    // spun at least this far (degrees) while buttering
            Hop,          // the rider is hopping
            NoHop         // the rider is not hopping
        }

        public struct Step
        {
            public int line;
            public string text;
            public Cond cond;
            public float value;
            public RideState state;
            public string[] actions;
        }

        // A shot: a named take and the views it records. It waits for the steps written
        // before it to fire, then for its own condition (the same conditions as steps).
        public struct Shot
        {
            public int line;
            public string name;
            public string[] views;
            public Cond cond;
            public float value;
            public RideState state;
            public int after;   // fires once this many steps have come in
        }

        public readonly List<Step> Steps = new List<Step>();
        public readonly List<Shot> Shots = new List<Shot>();

        // `push on|off` — whether the ride's own recovery runs on this segment. Defaults on.
        public bool PushRecovery = true;

        // The inputs the fired actions currently hold.
        public bool Pop;
        public bool Rail;
        public bool Grab;
        public bool Butter;
        public bool Brake;
        public float? Steer;
        public float? Lane;
        public Vector2 Stick;
        public bool Ended;

        // The first spawn an action names, or null.
        public string Spawn;

        public int Next { get; private set; }
        public bool Finished => Next >= Steps.Count;
        bool popRelease;
        float lastFire;   // when the previous step fired
        readonly List<float> fireTimes = new List<float>();
        readonly List<bool> shotDone = new List<bool>();

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Builds a script from text. The first bad line throws FormatException, so a script loads
        /// whole or not at all.
        /// </summary>
        public static TrickScript Parse(string text)
        {
            var s = new TrickScript();
            // Stripping CR makes CRLF and LF text split into the same lines.
            var lines = text.Replace("\r", "").Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                var raw = lines[li].Trim();
                // Skipped lines still count, so error line numbers match the file.
                if (raw.Length == 0 || raw.StartsWith("#", StringComparison.Ordinal)) continue;

                int bar = raw.IndexOf('|');
                if (bar < 0) throw new FormatException($"line {li + 1}: no '|' in \"{raw}\"");

                int sn = li + 1;
                var st = new Step { line = sn, text = raw };
                // The condition splits on spaces and tabs. Words after the value are ignored.
                var cParts = raw.Substring(0, bar).Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (cParts.Length == 0) throw new FormatException($"line {sn}: no condition");

                // A shot's left side starts with "shot": split that off, then read the
                // condition the same way every step does.
                bool isShot = cParts[0].Equals("shot", StringComparison.OrdinalIgnoreCase);
                if (isShot)
                {
                    if (cParts.Length < 2) throw new FormatException($"line {sn}: a shot needs a condition");
                    var rest = new string[cParts.Length - 1];
                    Array.Copy(cParts, 1, rest, 0, rest.Length);
                    cParts = rest;
                }

                string kw = cParts[0].ToLowerInvariant();
                switch (kw)
                {
                    case "now": st.cond = Cond.Now; break;
                    // Num gets the zero-based index and reports it one-based, like sn.
                    case "z": st.cond = Cond.Z; st.value = Num(cParts, li); break;
                    case "t": st.cond = Cond.Time; st.value = Num(cParts, li); break;
                    case "wait": st.cond = Cond.Wait; st.value = Num(cParts, li); break;
                    case "airyaw": st.cond = Cond.AirYaw; st.value = Num(cParts, li); break;
                    case "butteryaw": st.cond = Cond.ButterYaw; st.value = Num(cParts, li); break;
                    case "hop": st.cond = Cond.Hop; break;
                    case "nohop": st.cond = Cond.NoHop; break;
                    case "state":
                        st.cond = Cond.State;
                        // State names match case-insensitively. Enum.TryParse also accepts a
                        // number.
                        if (cParts.Length < 2 || !Enum.TryParse(cParts[1], true, out RideState rs))
                            throw new FormatException($"line {sn}: unknown state");
                        st.state = rs;
                        break;
                    default: throw new FormatException($"line {sn}: unknown condition \"{cParts[0]}\"");
                }

                if (isShot)
                {
                    var rhs = raw.Substring(bar + 1).Trim();
                    var parts = rhs.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0) throw new FormatException($"line {sn}: a shot needs a name");
                    // Shot names allow letters, digits, '_' and '-'. Case is kept.
                    kw = parts[0];
                    foreach (char c in kw)
                        if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                            throw new FormatException($"line {sn}: bad shot name \"{parts[0]}\"");
                    // The shared default array goes into every shot written without views, so it
                    // must not be changed through a Shot.
                    string[] views = DefaultViews;
                    if (parts.Length > 1)
                    {
                        views = new string[parts.Length - 1];
                        for (int i = 1; i < parts.Length; i++)
                        {
                            // Views are lowercased before the check. Repeats are allowed.
                            views[i - 1] = parts[i].ToLowerInvariant();
                            if (Array.IndexOf(ShotViews, views[i - 1]) < 0)
                                throw new FormatException($"line {sn}: unknown view \"{parts[i]}\"");
                        }
                    }
                    s.Shots.Add(new Shot { line = sn, name = parts[0], views = views,
                                           cond = st.cond, value = st.value, state = st.state,
                                           after = s.Steps.Count });
                    // shotDone runs parallel to Shots by index.
                    s.shotDone.Add(false);
                    continue;
                }

                // An empty action, such as one after a trailing comma, fails CheckAction and
                // throws.
                var actions = raw.Substring(bar + 1).Split(',');
                for (int i = 0; i < actions.Length; i++)
                {
                    actions[i] = actions[i].Trim();
                    CheckAction(actions[i], sn);
                    var p = actions[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Only the first spawn action is kept, lowercased.
                    if (p.Length > 1 && p[0].Equals("spawn", StringComparison.OrdinalIgnoreCase) && s.Spawn == null)
                        s.Spawn = p[1].ToLowerInvariant();
                }
                st.actions = actions;
                s.Steps.Add(st);
            }
            return s;
        }

        /// <summary>
        /// i is the zero-based line index. The message shows it one-based.
        /// </summary>
        static float Num(string[] c, int i)
        {
            if (c.Length < 2 || !Single.TryParse(c[1], NumberStyles.Float, Inv, out float v))
                throw new FormatException($"line {i + 1}: \"{c[0]}\" needs a number");
            return v;
        }

        // A scratch script for the grammar check, so an unknown word is caught at parse time.
        static void CheckAction(string a, int line)
        {
            // A fresh script, so checking leaves the parsed script's held inputs untouched.
            var probe = new TrickScript();
            if (!probe.Apply(a))
                throw new FormatException($"line {line}: unknown action \"{a}\"");
        }

        /// <summary>
        /// A step's Wait counts from the previous fired step, or from time 0 before any has fired.
        /// </summary>
        bool Holds(Step st, World w)
        {
            return Holds(st.cond, st.value, st.state, lastFire, w);
        }

        // One register of conditions, shared by steps and shots.
        static bool Holds(Cond cond, float value, RideState state, float since, World w)
        {
            switch (cond)
            {
                case Cond.Now: return true;
                case Cond.Z: return w.z >= value;
                // The tolerance lets float-summed time land a hair short and still match. For
                // example, wait 0.3 holds at 0.29995.
                case Cond.Time: return w.time >= value - 0.0001f;
                case Cond.Wait: return w.time - since >= value - 0.0001f;
                case Cond.State: return w.state == state;
                // Yaw is compared as an absolute value, so either spin direction counts. ButterYaw
                // does not check the ride state.
                case Cond.AirYaw: return w.state == RideState.Airborne && Mathf.Abs(w.airYaw) >= value;
                case Cond.ButterYaw: return Mathf.Abs(w.butterYaw) >= value;
                case Cond.Hop: return w.hopping;
                case Cond.NoHop: return !w.hopping;
            }
            return false;
        }

        // Call after Advance. A shot waits for the steps written before it; each fires at most once.
        public List<Shot> TakeShots(World w)
        {
            var fired = new List<Shot>();
            for (int i = 0; i < Shots.Count; i++)
            {
                if (shotDone[i]) continue;
                var sh = Shots[i];
                // The shot waits until every step written before it has fired.
                if (Next < sh.after) continue;
                // Wait is measured from the fire time of the step just above the shot. A shot
                // above all steps measures from 0.
                float since = sh.after > 0 && sh.after - 1 < fireTimes.Count ? fireTimes[sh.after - 1] : 0;
                if (!Holds(sh.cond, sh.value, sh.state, since, w)) continue;
                shotDone[i] = true;
                fired.Add(sh);
            }
            return fired;
        }

        // Every shot that never fired, in the order they were written.
        public List<string> MissedShots()
        {
            var missed = new List<string>();
            for (int i = 0; i < Shots.Count; i++)
                if (!shotDone[i]) missed.Add(Shots[i].name);
            return missed;
        }

        // Fires every step whose condition holds, in order. Returns a line per fired step.
        public List<string> Advance(World w)
        {
            var fired = new List<string>();
            // Several steps can fire in one call. lastFire moves with each, so a following wait
            // above 0 waits for a later call.
            while (Next < Steps.Count && Holds(Steps[Next], w))
            {
                var st = Steps[Next++];
                // Actions apply in written order, so a later one in the same step overrides an
                // earlier one.
                foreach (var a in st.actions) Apply(a);
                lastFire = w.time;
                fireTimes.Add(w.time);
                fired.Add($"step {st.line}: {st.text}");
            }
            return fired;
        }

        // True once after a pop release or tap.
        public bool TakePopRelease()
        {
            bool v = popRelease;
            popRelease = false;
            return v;
        }

        // The action's first two words, lowercased.
        static (string, string) Head(string action)
        {
            var t = action.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return t.Length == 0 ? ("", "") : (t[0].ToLowerInvariant(), t.Length > 1 ? t[1].ToLowerInvariant() : "");
        }

        // Returns false for a word it doesn't know; the load-time grammar check runs it on a scratch script.
        bool Apply(string action)
        {
            var (cmd, arg) = Head(action);
            // A blank action is unknown.
            if (cmd.Length == 0) return false;

            switch (cmd)
            {
                case "hold":
                case "release":
                    bool on = cmd == "hold";
                    switch (arg)
                    {
                        // Releasing pop also queues a pop release for TakePopRelease. Holding does
                        // not clear one already queued.
                        case "pop": if (!on) popRelease = true; Pop = on; return true;
                        case "rail": Rail = on; return true;
                        case "grab": Grab = on; return true;
                        case "butter": Butter = on; return true;
                        case "brake": Brake = on; return true;
                        default: return false;
                    }

                case "tap":
                    if (arg != "pop") return false;
                    // A tap queues a release without touching Pop.
                    popRelease = true;
                    return true;

                case "steer":
                    if (arg == "auto") { Steer = null; return true; }
                    if (!Single.TryParse(arg, NumberStyles.Float, Inv, out float s)) return false;
                    // Clamped to -1..1. "steer auto" clears Steer to null.
                    Steer = Mathf.Clamp(s, -1f, 1f);
                    return true;

                case "lane":
                    // "lane line" clears Lane. Numbers are not clamped, unlike steer.
                    if (arg == "line") { Lane = null; return true; }
                    if (!Single.TryParse(arg, NumberStyles.Float, Inv, out float l)) return false;
                    Lane = l;
                    return true;

                case "stick":
                    var words = action.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length < 3 || !Single.TryParse(words[1], NumberStyles.Float, Inv, out float sx) ||
                        !Single.TryParse(words[2], NumberStyles.Float, Inv, out float sy)) return false;
                    // Clamped to unit length. For example, (1, 1) becomes about (0.707, 0.707).
                    Stick = Vector2.ClampMagnitude(new Vector2(sx, sy), 1f);
                    return true;

                case "push":
                    if (arg != "on" && arg != "off") return false;
                    PushRecovery = arg == "on";
                    return true;

                case "end":
                    Ended = true;
                    return true;

                case "log":
                    // Accepted with no effect on inputs.
                    return true;   // names this moment

                case "spawn":
                    // Only validates the name. Parse records the spawn, not Apply.
                    return Array.IndexOf(Spawns, arg) >= 0;
            }

            return false;
        }

        // The ride's current facts, handed to a script so it can condition on them.
        public struct World
        {
            public float z;
            public float time;
            public float airYaw;
            public float butterYaw;
            public RideState state;
            public bool hopping;
        }
    }
}
