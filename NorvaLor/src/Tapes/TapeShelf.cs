/*
 * Keeps a folder of recorded run tapes and runs one hidden background process at a time that turns
 * each tape into a film in its own folder under films. Refresh rebuilds Entries from the files on
 * disk. It decides each entry's state from FILM.json, FILM.mp4, FILM.error and progress.txt, trims
 * the shelf to the newest Keep tapes and raises Version when the summary changes. Added and
 * QueueWaiting put tape names on a queue. Tick is called repeatedly with a clock value: it starts
 * the next process when none is running, notices when a process exits, records the result and
 * refreshes. The static helpers build the text shown for an entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Tapes
{
    // The shelf of tapes and the one who cuts the film. A run hands over a tape;
    // a second, hidden process plays the run back and writes FILM.mp4 beside it.
    public sealed class TapeShelf
    {
        /// <summary>
        /// Nothing in this class assigns the shared instance; whoever creates the shelf sets it.
        /// </summary>
        public static TapeShelf Instance { get; set; }
        public string Folder { get; }
        /// <summary>
        /// Newest first, as Refresh leaves it; its content is replaced wholesale on each Refresh
        /// with newly built entry objects.
        /// </summary>
        public readonly List<ShelfEntry> Entries = new List<ShelfEntry>();
        /// <summary>
        /// Refresh deletes the tapes and films past this count, starting from the oldest.
        /// </summary>
        public const int Keep = 20;
        public const string FilmsFolder = "films";
        public const string Watched = "WATCHED";
        public const string TaskPolicy = "/usr/sbin/taskpolicy";
        public bool AutoCut { get; set; }
        public bool CanCut { get; set; }
        /// <summary>
        /// Change counter that rises when the shelf summary differs after a Refresh or an entry is
        /// marked watched, so a viewer can redraw only when it moves.
        /// </summary>
        public int Version { get; private set; }
        public string Executable { get; set; }
        public int Started { get; private set; }
        public int Finished { get; private set; }
        public int FailedCount { get; private set; }
        /// <summary>
        /// Name of the tape whose process is running, or null when idle.
        /// </summary>
        public string Running => job != null ? jobEntry : null;
        /// <summary>
        /// Tape names waiting their turn; Enqueue holds each name here at most once and never
        /// queues the one being cut.
        /// </summary>
        readonly Queue<string> queue = new Queue<string>();
        Process job;
        string jobEntry;
        DateTime jobStart;
        /// <summary>
        /// Earliest clock value at which Tick works again; it starts at 0, so the first Tick always
        /// looks.
        /// </summary>
        float nextLook;
        public string Build { get; set; }
        public static Action<string> Log = s => UnityEngine.Debug.Log("[Tapes] " + s);

        public TapeShelf(string folder) { Folder = folder; }

        // Reads the folder, newest tape first.
        public void Refresh()
        {
            var fresh = new List<ShelfEntry>();
            if (Directory.Exists(Folder))
            {
                // Ordinal order reversed gives descending names; with names built as
                // tape_<timestamp>_..., that puts the newest tape first.
                var paths = Directory.GetFiles(Folder, "*.tape");
                Array.Sort(paths, StringComparer.Ordinal);
                Array.Reverse(paths);
                foreach (var path in paths)
                {
                    var e = Read(path);
                    // Read returns null for a folder with a ticket but no mp4, so such a tape is
                    // left off the list and this trimming never reaches it.
                    if (e != null) fresh.Add(e);
                }
            }
            // Only the newest are kept; the tape that is being cut keeps its files.
            while (fresh.Count > Keep)
            {
                // The oldest is at the end. The tape being cut is still taken off the list, but
                // its files stay on disk: with 21 tapes where the oldest is cutting, the list
                // shows 20 and nothing is deleted.
                var drop = fresh[fresh.Count - 1];
                fresh.RemoveAt(fresh.Count - 1);
                if (drop.Name == jobEntry) continue;
                try
                {
                    File.Delete(drop.TapePath);
                    if (Directory.Exists(drop.FilmDir)) Directory.Delete(drop.FilmDir, true);
                    Log("kept the newest " + Keep + ": " + drop.Name + " and its film deleted");
                }
                catch (Exception e) { Log("could not delete " + drop.Name + ": " + e.Message); }
            }
            // Comparing summaries rather than lists means a new progress percentage or watched
            // flag also counts as a change.
            string was = Describe(Entries), now = Describe(fresh);
            Entries.Clear();
            Entries.AddRange(fresh);
            if (was != now) { Version++; Log("shelf: " + (now.Length > 0 ? now : "no tape")); }
        }

        /// <summary>
        /// Summary used for change detection and the log; an entry cutting at 40 percent reads as
        /// its name, then Cutting 40, then new.
        /// </summary>
        static string Describe(List<ShelfEntry> l)
        {
            var s = new StringBuilder();
            foreach (var e in l)
                s.Append(s.Length > 0 ? "; " : "").Append(e.Name).Append(' ')
                 .Append(e.State)
                 .Append(e.State == FilmState.Cutting ? " " + e.Cut : "")
                 .Append(e.Watched ? " watched" : " new");
            return s.ToString();
        }

        /// <summary>
        /// State precedence: a ready film, then a recorded failure, then the running job, then no
        /// cutter, else waiting.
        /// </summary>
        ShelfEntry Read(string tapePath)
        {
            string name = Path.GetFileNameWithoutExtension(tapePath);
            var e = new ShelfEntry { Name = name, TapePath = tapePath, FilmDir = Path.Combine(Folder, FilmsFolder, name) };
            ParseName(name, out e.Made, out e.Score);
            ReadTapeHead(tapePath, e);
            string filmJson = Path.Combine(e.FilmDir, "FILM.json");
            bool hasMp4 = File.Exists(e.FilmPath);
            if (File.Exists(filmJson))
            {
                // a ticket with no mp4 is not a film ready to watch
                if (!hasMp4) return null;
                e.State = FilmState.Ready;
                e.FilmSeconds = JsonNumber(File.ReadAllText(filmJson), "length");
                // Watched is a fact kept next to the film
                e.Watched = File.Exists(Path.Combine(e.FilmDir, Watched));
                return e;
            }
            string error = Path.Combine(e.FilmDir, "FILM.error");
            // A FILM.error in the running job's folder is ignored; the outcome of the cut in
            // progress is settled in Done.
            if (File.Exists(error) && name != jobEntry)
            {
                e.State = FilmState.Failed; try { e.Failure = File.ReadAllText(error).Trim(); } catch (Exception) { }
                return e;
            }
            if (name == jobEntry) { e.State = FilmState.Cutting; e.Cut = Progress(e.FilmDir); }
            else if (!CanCut) e.State = FilmState.NoCutter;
            else { e.State = FilmState.Waiting; e.Cut = Progress(e.FilmDir); }
            return e;
        }

        // The percentage the cutter wrote to progress.txt, 0 when there is none.
        public static int Progress(string dir)
        {
            try
            {
                string path = Path.Combine(dir, "progress.txt");
                if (!File.Exists(path)) return 0;
                int percent;
                return int.TryParse(File.ReadAllText(path).Split('\n')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out percent)
                    ? Mathf.Clamp(percent, 0, 100) : 0;
            }
            catch (Exception) { return 0; }
        }

        // tape_<yyyyMMdd-HHmmss>_..._<score>
        public static bool ParseName(string name, out DateTime made, out int score)
        {
            made = default(DateTime);
            score = 0;
            string[] parts = name.Split('_');
            if (parts.Length < 4 || parts[0] != "tape") return false;
            DateTime.TryParseExact(parts[1], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out made);
            int.TryParse(parts[parts.Length - 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out score);
            return true;
        }

        // Reads the header of the tape up to the first input line: its length, its
        // score and the best run of tricks landed on one tick.
        static void ReadTapeHead(string path, ShelfEntry e)
        {
            try
            {
                int ticks = 0;
                int best = -1;
                int lastTick = -1;
                int sum = 0;
                string words = "";
                // Used when the header has no dt line: 3000 ticks at 0.02 give 60 seconds.
                float dt = 0.02f;
                foreach (string line in File.ReadLines(path))
                {
                    if (line.StartsWith("input ", StringComparison.Ordinal)) break;
                    if (line.StartsWith("ticks ", StringComparison.Ordinal))
                        int.TryParse(line.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks);
                    else if (line.StartsWith("dt ", StringComparison.Ordinal))
                        float.TryParse(line.Substring(3), NumberStyles.Float, CultureInfo.InvariantCulture, out dt);
                    else if (line.StartsWith("score ", StringComparison.Ordinal))
                        int.TryParse(line.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Score);
                    else if (line.IndexOf(" TRICK ", StringComparison.Ordinal) > 0 && line.IndexOf('|') > 0)
                    {
                        // A trick line is read as tick, something, points, then text; only parts 0
                        // and 2 and the text after the first bar are used.
                        string[] parts = line.Split(' ');
                        int tick, points;
                        if (parts.Length > 2
                            && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out tick)
                            && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out points))
                        {
                            string word = line.Substring(line.IndexOf('|') + 1).Trim();
                            // Trick lines that follow each other on the same tick add up: tick 40
                            // for 100 points then tick 40 for 250 gives 350 with both words, and a
                            // later tick 41 worth 300 does not beat it. A tie keeps the earlier
                            // run.
                            if (tick == lastTick) { sum += points; words = words + " " + word; }
                            else { lastTick = tick; sum = points; words = word; }
                            if (sum > best) { best = sum; e.Best = words; }
                        }
                    }
                }
                // If reading throws, fields already parsed stay set and RunSeconds keeps its
                // previous value.
                e.RunSeconds = ticks * dt;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes the first occurrence of the quoted key and reads the number-like characters after
        /// the next colon: a length of 12.5 gives 12.5, and a missing key or unparsable text gives
        /// 0.
        /// </summary>
        static float JsonNumber(string json, string key)
        {
            int start = json.IndexOf("\"" + key + "\"", StringComparison.Ordinal);
            if (start < 0) return 0f;
            start = json.IndexOf(':', start) + 1;
            int end = start;
            while (end < json.Length && (char.IsDigit(json[end]) || json[end] == '.' || json[end] == '-' || json[end] == ' '
                   || json[end] == 'e' || json[end] == 'E' || json[end] == '+'))
                end++;
            float value;
            if (!float.TryParse(json.Substring(start, end - start).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return 0f;
            return value;
        }

        public static string Title(ShelfEntry e)
        {
            // The score uses invariant thousands separators, so 12345 shows as 12,345.
            return Short(BestWord(e), 22) + " — " + e.Score.ToString("#,0", CultureInfo.InvariantCulture);
        }

        public static string FilmTitle(ShelfEntry e)
        {
            return Short(BestWord(e), 20);
        }

        public static string BestWord(ShelfEntry e)
        {
            if (!string.IsNullOrEmpty(e.Best)) return e.Best.ToUpperInvariant();
            return "GOLDEN LINE";
        }

        /// <summary>
        /// Cuts at the last space within the first n characters, else hard at n-1, then adds an
        /// ellipsis: KICKFLIP HEELFLIP GRIND with n 20 becomes KICKFLIP HEELFLIP…
        /// </summary>
        public static string Short(string s, int n)
        {
            if (s.Length <= n) return s;
            int space = s.LastIndexOf(' ', n - 1);
            // Testing space > 0 means a space at index 0 takes the hard cut instead of leaving an
            // empty head; the result is never longer than n characters.
            return (space > 0 ? s.Substring(0, space) : s.Substring(0, n - 1)).TrimEnd() + "…";
        }

        /// <summary>
        /// With no timestamp in the name the date part is dropped, giving for example RUN 1:15.50 —
        /// FILM 1:30.
        /// </summary>
        public static string Line(ShelfEntry e)
        {
            var inv = CultureInfo.InvariantCulture;
            string run = "RUN " + Clock(e.RunSeconds, true);
            string made = e.Made != default(DateTime) ? e.Made.ToString("d MMM", inv).ToUpperInvariant() : "";
            string film;
            switch (e.State)
            {
                case FilmState.Ready: film = "FILM " + Clock(e.FilmSeconds, false); break;
                case FilmState.NoCutter: film = "NO CUTTER HERE — TAPE KEPT"; break;
                case FilmState.Failed: film = "NOT CUT — TAPE KEPT"; break;
                // Waiting and Cutting both land here.
                default: film = "ON THE BENCH"; break;
            }
            return run + (made.Length > 0 ? " — " + made : "") + " — " + film;
        }

        /// <summary>
        /// Minutes are truncated: 75.5 seconds with hundredths reads 1:15.50, and 90.4 seconds
        /// without reads 1:30.
        /// </summary>
        static string Clock(float s, bool hundredths)
        {
            int minutes = (int)(s / 60f);
            float seconds = s - minutes * 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":"
                + (hundredths ? seconds.ToString("00.00", CultureInfo.InvariantCulture)
                              : ((int)Math.Round((double)seconds)).ToString("00", CultureInfo.InvariantCulture));
        }

        public void MarkWatched(ShelfEntry e)
        {
            if (e == null || e.Watched) return;
            e.Watched = true;
            // The flag in memory is set first so the screen changes at once; Refresh reads watched
            // state only from this marker file.
            try { File.WriteAllText(Path.Combine(e.FilmDir, Watched), DateTime.Now.ToString("s", CultureInfo.InvariantCulture) + "\n"); }
            catch (Exception ex) { Log("could not mark " + e.Name + " watched: " + ex.Message); }
            // Version moves even when the write failed.
            Version++;
        }

        public const string Retried = "RETRIED.txt";
        public const string DoesNotHold = "the tape does not hold";

        /// <summary>
        /// Refresh runs first so the new tape is on the shelf, and older ones trimmed, before it is
        /// queued by name.
        /// </summary>
        public void Added(string tapePath)
        {
            Refresh();
            if (AutoCut && CanCut) Enqueue(Path.GetFileNameWithoutExtension(tapePath));
            else Log("tape " + Path.GetFileName(tapePath) + " kept; "
                + (!CanCut ? "the film's encoder does not load here: the film cannot be cut"
                   : "this session does not cut films (no window; -filmTapes asks)"));
        }

        // Queues every waiting tape, and once per build each tape whose film failed
        // because the tape did not hold; the builds tried are noted in RETRIED.txt.
        public void QueueWaiting()
        {
            if (!AutoCut || !CanCut) return;
            // Entries are newest first, so walking backwards queues the oldest waiting tape first.
            for (int i = Entries.Count - 1; i >= 0; i--)
                if (Entries[i].State == FilmState.Waiting) Enqueue(Entries[i].Name);
            if (string.IsNullOrEmpty(Build)) return; // a build that cannot be named cannot be tried

            string notePath = Path.Combine(Folder, FilmsFolder, Retried);
            var tried = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            try { if (File.Exists(notePath)) foreach (var line in File.ReadAllLines(notePath)) tried.Add(line.Trim()); }
            catch (Exception) { }

            foreach (var e in Entries)
            {
                // Only failures whose text contains DoesNotHold are retried; the fallback message
                // Done writes does not contain it.
                if (e.State != FilmState.Failed || e.Failure == null) continue;
                if (e.Failure.IndexOf(DoesNotHold, StringComparison.Ordinal) < 0) continue;
                string key = Build + " " + e.Name;
                if (tried.Contains(key)) continue;
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(notePath));
                    // The note is written before queuing, so each build retries a tape at most
                    // once even across sessions; if the note cannot be written the tape is not
                    // queued.
                    File.AppendAllText(notePath, key + "\n");
                }
                catch (Exception ex) { Log("could not note the retry of " + e.Name + ": " + ex.Message); continue; }
                Log("its film failed (the tape does not hold): queued again for this build, " + e.Name);
                Enqueue(e.Name);
            }
        }

        void Enqueue(string name)
        {
            if (name == jobEntry || queue.Contains(name)) return; // twice is not twice the film
            queue.Enqueue(name);
            Log("queued for its film: " + name + " (" + queue.Count + " waiting" + (job != null ? ", one cutting" : "") + ")");
        }

        /// <summary>
        /// Work is throttled to once per 0.5 units of the caller's clock. Done runs before
        /// StartNext, so a finished job frees its slot in the same Tick.
        /// </summary>
        public void Tick(float now)
        {
            if (now < nextLook) return;
            nextLook = now + 0.5f;
            if (job != null)
            {
                bool gone; try { gone = job.HasExited; } catch (Exception) { gone = true; }
                if (gone) Done();
            }
            if (job == null && queue.Count > 0) StartNext();
            long stamp = Stamp();
            // While a job runs every look refreshes, so its progress percentage moves; otherwise
            // only a changed folder stamp triggers a Refresh.
            if (stamp != lastStamp || job != null)
            {
                lastStamp = stamp;
                Refresh();
            }
        }

        long lastStamp;

        // A cheap watch on the folder: any change to it or to a film's folder moves this.
        long Stamp()
        {
            try
            {
                if (!Directory.Exists(Folder)) return 0;
                long s = Directory.GetLastWriteTimeUtc(Folder).Ticks;
                string films = Path.Combine(Folder, FilmsFolder);
                if (Directory.Exists(films))
                    foreach (var d in Directory.GetDirectories(films))
                        s ^= Directory.GetLastWriteTimeUtc(d).Ticks * 31 + d.Length;
                return s;
            }
            catch (Exception) { return 0; }
        }

        void StartNext()
        {
            // A name whose tape is gone is dropped, and the next one waits for a later Tick.
            string name = queue.Dequeue();
            string tape = Path.Combine(Folder, name + ".tape");
            if (!File.Exists(tape)) { Log("no tape " + tape + ": skipped"); return; }
            // Fresh, and BEFORE the run starts: a progress.txt left at 100 by the last
            // cut would otherwise paint a job already done while its process is still
            // replaying the whole run
            string filmDir = Path.Combine(Folder, FilmsFolder, name);
            try { if (Directory.Exists(filmDir)) Directory.Delete(filmDir, true); Directory.CreateDirectory(filmDir); }
            catch (Exception e) { Log("film folder " + filmDir + ": " + e.Message); return; }

            // This check comes after the folder reset, so the old film files are gone even when no
            // process starts.
            if (string.IsNullOrEmpty(Executable) || !File.Exists(Executable)) { Log("no program to cut with (" + Executable + ")"); return; }

            // The process is hidden and lives apart from the game's own window;
            // taskpolicy -b lets it lose every fight over CPU.
            var psi = new ProcessStartInfo
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = false, RedirectStandardError = false,
            };
            // Each path goes through Q; the arguments ask the same executable to replay the tape
            // headless, with audio and rumble off, writing into filmDir.
            string cmd = Q(Executable) + " -batchmode -audio off -rumble off -tape " + Q(tape)
                + " -film " + Q(filmDir) + " -logFile " + Q(Path.Combine(filmDir, "player.log"));
            // With taskpolicy the whole command, executable included, becomes its arguments;
            // without it the quoted executable and the space after it are cut off the front.
            if (File.Exists(TaskPolicy))
            {
                psi.FileName = TaskPolicy;
                psi.Arguments = "-b " + cmd;
            }
            else { psi.FileName = Executable; psi.Arguments = cmd.Substring(Q(Executable).Length + 1); }

            try
            {
                job = Process.Start(psi);
                // jobEntry is set only after Process.Start returns, and the Refresh below turns
                // this entry into Cutting.
                jobEntry = name; jobStart = DateTime.Now;
                Started++;
                Log("cutting " + name + " (film " + Started + " this session): " + psi.FileName + " " + psi.Arguments);
                Refresh();
            }
            catch (Exception e) { job = null; jobEntry = null; Log("the director did not start: " + e.Message); }
        }

        /// <summary>
        /// Doubles backslashes and escapes double quotes before wrapping the text in quotes, so
        /// spaces in a path stay one argument.
        /// </summary>
        static string Q(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        void Done()
        {
            // An unreadable exit code counts as -1 and so as a failure.
            int code; try { code = job.ExitCode; } catch (Exception) { code = -1; }
            // jobEntry still names the finished job here; it is cleared only at the end.
            string filmDir = Path.Combine(Folder, FilmsFolder, jobEntry);
            double took = (DateTime.Now - jobStart).TotalSeconds;
            // The mp4 AND its ticket: the film is finished when its numbers are
            // there, not when its picture starts arriving
            if (code == 0 && File.Exists(Path.Combine(filmDir, "FILM.mp4"))
                && File.Exists(Path.Combine(filmDir, "FILM.json")))
            {
                Finished++;
                Log("film ready: " + jobEntry + " in " + took.ToString("0.0", CultureInfo.InvariantCulture) + " s");
            }
            else
            {
                FailedCount++;
                string why = ""; try { why = File.ReadAllText(Path.Combine(filmDir, "FILM.error")).Trim(); } catch (Exception) { }
                // a failure that wrote no word of its own still gets a FILM.error,
                // so the screen says why it stopped
                if (why.Length == 0) try { File.WriteAllText(Path.Combine(filmDir, "FILM.error"), code + " the director ended with no film\n"); } catch (Exception) { }
                Log("film NOT made: " + jobEntry + " exit " + code + (why.Length > 0 ? " (" + why + ")" : ""));
            }
            // Clearing jobEntry before Refresh lets Read report the folder as Ready or Failed
            // instead of Cutting.
            try { job.Dispose(); } catch (Exception) { }
            job = null; jobEntry = null;
            Refresh();
        }

        // Quitting the game does not kill a film that has begun.
        public void Quit()
        {
            if (job != null) Log("quitting while " + jobEntry + " is cut: the director finishes it on its own");
            // Only the waiting names are dropped; the running process is not stopped.
            queue.Clear();
        }

        // Copies a fixture folder, leaving out .meta files and dot-files.
        // Returns how many files were copied.
        public static int CopyFixture(string from, string to)
        {
            int n = 0;
            foreach (var src in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path comes from cutting off the source folder's prefix; the
                // dot-file test looks at the file name only, so files inside dot-folders are still
                // copied.
                string rel = src.Substring(from.Length).TrimStart('/', '\\');
                string fn = Path.GetFileName(rel);
                if (rel.EndsWith(".meta", StringComparison.Ordinal) || fn.StartsWith(".", StringComparison.Ordinal)) continue;
                string dst = Path.Combine(to, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Existing destination files are overwritten, and missing folders are created just
                // before.
                File.Copy(src, dst, true);
                n++;
            }
            return n;
        }
    }
}
