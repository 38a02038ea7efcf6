using System;
using System.Collections.Generic;
using System.Globalization;

namespace NorvaLor.Online.Match.Net
{
    /// <summary>A test shim read from a launch argument: the delay and jitter
    /// it adds, and where blackouts fall.</summary>
    public sealed class ShimSpec
    {
        /// <summary>
        /// ShimTransport runs a seed of 0 as 1.
        /// </summary>
        public ulong Seed = 1;

        /// <summary>Every blackout, as milliseconds since the connection resolved.</summary>
        public readonly System.Collections.Generic.List<(long From, long To)> Blackouts =
            new System.Collections.Generic.List<(long, long)>();

        /// <summary>Blackouts tied to a game state: the state's name, how long
        /// the blackout lasts in milliseconds, and the round it belongs to.</summary>
        public readonly List<(string State, long Ms, int Round)> OnState =
            new List<(string, long, int)>();

        /// <summary>
        /// Parse keeps both within 0 to 5000 ms.
        /// </summary>
        public int DelayMs, JitterMs;
        /// <summary>
        /// Parse stores percentages divided by 100, so loss=5 becomes 0.05.
        /// </summary>
        public double Loss, Dup, Reorder;        // fractions, 0..1
        /// <summary>
        /// Set by at=start. Then the transport starts the blackout schedule at its first pump
        /// instead of at the first connection.
        /// </summary>
        public bool FromStart;
        /// <summary>
        /// The raw spec text as given, kept for reporting.
        /// </summary>
        public string Text = "";

        public const string Flag = "-onlineShim";

        /// <summary>The spec given after the flag, or null when the flag is absent or empty.</summary>
        public static ShimSpec FromArgs(string[] args) => FromArgs(args, out _);

        /// <summary>As <see cref="FromArgs(string[])"/>, but says why a spec that
        /// is there could not be read: the launcher must not fall back to running
        /// unshimmed when the operator's flag is the thing that is wrong, which a
        /// human would not notice from a log line alone.</summary>
        public static ShimSpec FromArgs(string[] args, out string error)
        {
            error = null;
            if (args == null) return null;
            // Only the first occurrence of the flag counts.
            int i = Array.IndexOf(args, Flag);
            if (i < 0) return null;
            // A flag with nothing after it is an error, not an absent shim.
            if (i + 1 >= args.Length) { error = "no spec after " + Flag; return null; }
            // The next argument is taken as the spec even if it starts with a dash.
            return Parse(args[i + 1], out error);
        }

        /// <summary>Parses delay, jitter, loss, dup, reorder, at, seed, on, and any
        /// number of blackout=FROM-TO, joined by +, where times are seconds since
        /// the connection resolved.
        /// Anything it does not know, or a value it cannot read, says exactly
        /// that: a blackout test that silently ran without its blackouts would
        /// pass for the wrong reason.</summary>
        public static ShimSpec Parse(string text, out string error)
        {
            error = null;
            var s = new ShimSpec { Text = text ?? "" };
            if (string.IsNullOrWhiteSpace(text)) { error = "empty"; return null; }

            // Blank items are skipped, so a trailing comma or ",," is harmless. A repeated scalar
            // key overwrites the earlier one, while blackout and on lists grow.
            foreach (string w in text.Split(','))
            {
                string item = w.Trim();
                if (item.Length == 0) continue;
                int eq = item.IndexOf('=');
                // This catches both a missing '=' and an empty key such as "=5".
                if (eq <= 0) { error = "\"" + item + "\" is not key=value"; return null; }
                // Keys are case-insensitive, values are not: "at=Start" fails.
                string key = item.Substring(0, eq).Trim().ToLowerInvariant();
                string value = item.Substring(eq + 1).Trim();
                switch (key)
                {
                    // The bounds are inclusive: delay=5000 is allowed, delay=5001 fails.
                    case "delay":   if (!Int(value, 0, 5000, out s.DelayMs))  { error = "delay"; return null; } break;
                    case "jitter":  if (!Int(value, 0, 5000, out s.JitterMs)) { error = "jitter"; return null; } break;
                    case "loss":    if (!Pct(value, out s.Loss))    { error = "loss"; return null; } break;
                    case "dup":     if (!Pct(value, out s.Dup))     { error = "dup"; return null; } break;
                    case "reorder": if (!Pct(value, out s.Reorder)) { error = "reorder"; return null; } break;
                    case "at":
                        if (value == "start") s.FromStart = true;
                        else if (value == "connect") s.FromStart = false;
                        else { error = "at is start or connect"; return null; }
                        break;
                    case "seed":
                        if (!ulong.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out s.Seed))
                        { error = "seed"; return null; }
                        break;
                    case "blackout":
                        foreach (string range in value.Split('+'))
                        {
                            // The split is at the first dash, so a negative FROM cannot be
                            // written.
                            int dash = range.IndexOf('-');
                            if (dash <= 0 ||
                                !double.TryParse(range.Substring(0, dash), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double a) ||
                                !double.TryParse(range.Substring(dash + 1), NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out double b) ||
                                a < 0 || b <= a)
                            { error = "blackout \"" + range + "\" is not FROM-TO seconds"; return null; }
                            // Seconds become whole milliseconds, truncated: "2.5-4" adds (2500,
                            // 4000), and 0.0005 s becomes 0.
                            s.Blackouts.Add(((long)(a * 1000), (long)(b * 1000)));
                        }
                        break;
                    case "on":
                        // on=STATE:SECS[:ROUND], joined by +. The round is 1 when
                        // none is given.
                        foreach (string ev in value.Split('+'))
                        {
                            string[] f = ev.Split(':');
                            // State names match case-sensitively, Title is refused, and SECS must
                            // lie in (0, 600].
                            if (f.Length < 2 || f.Length > 3 ||
                                !Enum.TryParse<FlowState>(f[0], false, out FlowState st) ||
                                st == FlowState.Title ||
                                !double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double secs) ||
                                secs <= 0 || secs > 600)
                            { error = "on \"" + ev + "\" is not STATE:SECS[:ROUND]"; return null; }
                            int round = 1;
                            if (f.Length == 3 && (!int.TryParse(f[2], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out round) || round < 1))
                            { error = "on \"" + ev + "\": round"; return null; }
                            // This stores the enum's own name, not the text as typed.
                            s.OnState.Add((st.ToString(), (long)(secs * 1000), round));
                        }
                        break;
                    // One unknown key fails the whole spec rather than being skipped.
                    default: error = "unknown key \"" + key + "\""; return null;
                }
            }
            return s;
        }

        private static bool Int(string v, int lo, int hi, out int r)
            => int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) && r >= lo && r <= hi;

        /// <summary>
        /// Takes a percentage from 0 to 100 inclusive and returns it as a fraction. r is 0 on
        /// failure.
        /// </summary>
        private static bool Pct(string v, out double r)
        {
            bool ok = double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double p)
                && p >= 0 && p <= 100;
            r = ok ? p / 100.0 : 0;
            return ok;
        }

        /// <summary>True when the connection is inside any blackout: no datagram
        /// and no stream byte moves through it, and it stays open until it ends.</summary>
        public bool InBlackout(long sinceConnectMs)
        {
            // Each range is half-open: traffic moves again at exactly To. Overlapping ranges
            // simply merge.
            foreach (var b in Blackouts)
                if (sinceConnectMs >= b.From && sinceConnectMs < b.To) return true;
            return false;
        }

        public override string ToString()
        {
            string b = string.Join(" ", Blackouts.ConvertAll(x => (x.From / 1000.0).ToString("0.#", CultureInfo.InvariantCulture)
                + "-" + (x.To / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s"));
            string states = string.Join("", OnState.ConvertAll(
                x => "; on " + x.State + " of round " + x.Round + " for "
                    + (x.Ms / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s"));
            // Reads like "delay 100 ms, jitter 30 ms, loss 5%, ... blackouts [from the connection
            // 2.5-4 s; on Play of round 1 for 3 s]".
            return string.Format(CultureInfo.InvariantCulture,
                "delay {0} ms, jitter {1} ms, loss {2:0.#}%, dup {3:0.#}%, reorder {4:0.#}%, seed {5}, blackouts [{6}]",
                DelayMs, JitterMs, Loss * 100, Dup * 100, Reorder * 100, Seed,
                (FromStart ? "from the start " : "from the connection ") + b + states);
        }
    }
}
