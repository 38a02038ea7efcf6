using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace NorvaLor.Career
{
    /// <summary>
    /// The run log reader: turns the log's prefixed lines into career events
    /// for a watcher - rail starts, bonks and takeoffs as touches, landed
    /// tricks, banked and lost points - and says when a run has ended.
    /// </summary>
    public static class CareerLog
    {
        /// <summary>
        /// Each line starts with the clock, then z, then a v that is matched but not kept. The rest
        /// of the line is the event.
        /// </summary>
        static readonly Regex Head = new Regex(@"^\s*(-?[0-9.]+)\s+z=\s*(-?[0-9.]+)\s+v=\s*-?[0-9.]+\s+(.*)$");
        static readonly Regex Rail = new Regex(@"^RAIL_START .*\bslide=(\S+) .*\bspot=(\S*)");
        /// <summary>
        /// The bonk carries its own position: the first and third numbers become x and z, and the
        /// middle one is unused.
        /// </summary>
        static readonly Regex Bonk = new Regex(@"^BONK (\S+) id=\S+ at=\((-?[0-9.]+),(-?[0-9.]+),(-?[0-9.]+)\)");
        /// <summary>
        /// The label is taken lazily, up to the first " +N" that is followed by the optional link
        /// and new markers and then a family.
        /// </summary>
        static readonly Regex Trick = new Regex(@"^TRICK (.+?) \+(-?[0-9]+)(?: link)?(?: new)? family=(\w+)");

        /// <summary>
        /// Feeds the lines to the watcher and says whether the run reached its
        /// END line; nothing after it is read. Every line opens with the clock
        /// and z stamp; lines without it are skipped.
        /// </summary>
        public static bool Feed(CareerWatcher w, IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                Match head = Head.Match(line);
                if (!head.Success) continue;
                float time = F(head.Groups[1].Value), z = F(head.Groups[2].Value);
                // Trailing space is trimmed so the takeoff line can be compared whole. END needs
                // text after it to match; a bare END is ignored. A BANKED value that is not an
                // integer banks 0.
                string rest = head.Groups[3].Value.TrimEnd();

                Match m;
                // Tests run in this order and the first match wins. Slides and takeoffs carry no
                // x, so it is NaN, and they take z from the stamp.
                if ((m = Rail.Match(rest)).Success)
                    w.OnTouch(new Touch { kind = TouchKind.Slide, slide = m.Groups[1].Value,
                        tag = m.Groups[2].Value, x = float.NaN, z = z, time = time });
                else if ((m = Bonk.Match(rest)).Success)
                    w.OnTouch(new Touch { kind = TouchKind.Bonk, tag = m.Groups[1].Value,
                        x = F(m.Groups[2].Value), z = F(m.Groups[4].Value), time = time });
                else if (rest == "STATE Grounded -> Airborne")
                    w.OnTouch(new Touch { kind = TouchKind.Takeoff, tag = "", x = float.NaN,
                        z = z, time = time });
                else if ((m = Trick.Match(rest)).Success)
                {
                    string label = m.Groups[1].Value;
                    TrickFamily fam;
                    // An unknown or differently cased family leaves fam at the enum's default
                    // instead of skipping the line.
                    Enum.TryParse(m.Groups[3].Value, out fam);
                    w.OnTrick(new CareerTrick { label = label, family = fam,
                        spot = CareerText.LabelTag(label), time = time });
                }
                else if (rest.StartsWith("BANKED ", StringComparison.Ordinal))
                    w.OnBanked(int.TryParse(rest.Substring(7).Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out int bk) ? bk : 0);
                else if (rest.StartsWith("LOST ", StringComparison.Ordinal))
                    w.OnLost();
                else if (rest.StartsWith("END ", StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>The challenges one log meets, through a fresh watcher.</summary>
        public static IReadOnlyList<string> Check(CareerBook book, IEnumerable<string> lines, out bool ended)
        {
            // A fresh watcher per call, so nothing carries over from one log to the next.
            var w = new CareerWatcher(book, null);
            ended = Feed(w, lines);
            return w.Met;
        }

        /// <summary>
        /// Invariant culture, so '.' is the decimal point whatever the machine's locale.
        /// </summary>
        static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        /// <summary>
        /// Checks the book's challenges against every run folder under the
        /// -careerLogs argument: each folder's events.log, in name order, as a
        /// fresh run. Writes career.txt there and logs the same report.
        /// </summary>
        public static void CheckFolders()
        {
            string[] args = Environment.GetCommandLineArgs();
            string root = null;
            // The last -careerLogs wins. If the flag has nothing after it, root stays null and the
            // check below throws.
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "-careerLogs") root = args[i + 1];
            if (root == null || !Directory.Exists(root))
                throw new ArgumentException("-careerLogs DIR: no such folder: " + root);
            var book = CareerBook.Gough;
            // Distinct ids across all logs, so a challenge met by several runs counts once in the
            // total.
            var union = new HashSet<string>();
            var report = new System.Text.StringBuilder();
            var runs = new List<string>(Directory.GetDirectories(root));
            // Ordinal sorting keeps the report in the same order on every machine.
            runs.Sort(StringComparer.Ordinal);
            foreach (string dir in runs)
            {
                string file = Path.Combine(dir, "events.log");
                // Folders with no events.log are left out of the report entirely.
                if (!File.Exists(file)) continue;
                bool ended;
                var met = Check(book, File.ReadAllLines(file), out ended);
                report.Append(Path.GetFileName(dir)).Append(ended ? "" : " (no END)").Append(':');
                foreach (string id in met) { report.Append(' ').Append(id); union.Add(id); }
                report.AppendLine();
            }
            report.AppendLine();
            report.Append("met by some log: ").Append(union.Count).Append(" of ")
                .Append(book.Challenges.Count).AppendLine();
            foreach (var ct in book.Challenges)
                if (!union.Contains(ct.Id))
                    report.Append("not met: ").Append(ct.Id).Append(' ').AppendLine(ct.Words);
            // Any earlier career.txt is overwritten.
            File.WriteAllText(Path.Combine(root, "career.txt"), report.ToString());
            UnityEngine.Debug.Log("[Career]\n" + report);
        }

        /// <summary>-careerLogs DIR: the check, then quit (2 when the folder is not there).</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod]
        static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-careerLogs") < 0) return;
            try { CheckFolders(); UnityEngine.Application.Quit(); }
            catch (ArgumentException e) { UnityEngine.Debug.LogError("[Career] " + e.Message); UnityEngine.Application.Quit(2); }
        }
    }
}
