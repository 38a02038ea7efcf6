using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Station
{
    /// <summary>
    /// One run on the board: the rider's name, the score, the time in seconds, the date, and whether it
    /// was clean. The house rows are <see cref="StationRecords.House"/>.
    /// </summary>
    [Serializable]
    public sealed class RunRecord
    {
        public string name;
        public int score;
        public float time;
        public string date; // "2026-11-04"
        public bool clean;
        public bool house;  // one of the station's own rows: never saved
        public bool latest; // the run this session put on the board

        public RunRecord()
        {
        }
    }

    /// <summary>The run records, at <c>persistentDataPath/station/records.json</c>, written all at once
    /// through a temporary file (<see cref="Save"/>; a failed write is logged with the path).
    /// The station's own eight are <see cref="House"/> and are never written.</summary>
    public sealed class StationRecords
    {
        /// <summary>The board keeps this many of the rider's own runs.</summary>
        public const int Keep = 20;

        /// <summary>The record book's file name, under <c>persistentDataPath/station/</c>.</summary>
        public const string FileName = "records.json";

        static StationRecords shared;

        /// <summary>Says to the book's holders that the records have changed.</summary>
        public static event Action Changed;

        /// <summary>
        /// The book is read from DefaultPath on first access and kept for the session; UsePath
        /// replaces it with a fresh load.
        /// </summary>
        public static StationRecords Shared => shared ?? (shared = Load(DefaultPath));
        public static string DefaultPath => Path.Combine(Application.persistentDataPath, "station", FileName);

        /// <summary>Starts the shared book afresh over another file: a run, and a test.</summary>
        public static void UsePath(string path) => shared = Load(path);

        /// <summary>Puts a run on the board, saves the book and tells the station; returns the run's
        /// rank (0 when it did not stay on the board).</summary>
        public static int RecordRun(string riderName, int score, float timeSeconds, bool clean)
        {
            // Out-of-range input is clamped rather than refused: a negative score is stored as 0
            // and a negative time as 0 seconds. The date uses the invariant culture so its form
            // does not change with the player's locale.
            var run = new RunRecord
            {
                name = Clean(riderName),
                score = Mathf.Max(0, score),
                time = Mathf.Max(0f, timeSeconds),
                date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                clean = clean,
            };
            var book = Shared;
            // Clearing every flag first keeps at most one run marked latest. The flag is a public
            // field, so it is saved with the book and read back by Load.
            foreach (var x in book.runs) x.latest = false;
            run.latest = true;
            // Add may trim this run straight off the board. The book is saved either way, and the
            // rank below is then 0.
            book.Add(run);
            book.Save();
            // The rank counts the house rows as well as the rider's own runs.
            var rank = book.RankOf(run);
            Debug.Log("[Station] run recorded: " + run.name + " " + run.score + " in "
                      + run.time.ToString("0.0", CultureInfo.InvariantCulture) + " s"
                      + (clean ? ", clean" : "") + "; rank " + rank);
            // Listeners are told only after the save, so anything they read already holds the new
            // run.
            Changed?.Invoke();
            return rank;
        }

        readonly List<RunRecord> runs = new List<RunRecord>();

        StationRecords(string path)
        {
            this.path = path;
        }

        public IReadOnlyList<RunRecord> Runs => runs;

        public static StationRecords Load(string path)
        {
            var book = new StationRecords(path);
            try
            {
                if (path != null && File.Exists(path))
                {
                    // A malformed file makes the parser throw, which lands in the catch below.
                    // Load does not trim to Keep; the next Add does.
                    var file = JsonUtility.FromJson<File_>(File.ReadAllText(path));
                    if (file != null && file.runs != null)
                        foreach (var r in file.runs)
                            if (r != null) { r.house = false; r.name = Clean(r.name); book.runs.Add(r); }
                    book.Sort();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Station] the records at " + path + " were not read (" + e.Message +
                                 "): the board starts with the house");
                // Rows added before the failure are dropped, so the book starts with the rider's
                // runs empty rather than half read.
                book.runs.Clear();
            }
            return book;
        }

        public bool Add(RunRecord r)
        {
            if (r == null) return false;
            r.house = false; // whoever asks, a run added here is the rider's own
            runs.Add(r);
            Sort();
            // After the sort the worst rows are cut. Own runs that tie on both score and time have
            // no fixed order, so either of them may be the one removed.
            if (runs.Count > Keep) runs.RemoveRange(Keep, runs.Count - Keep);
            return runs.Contains(r);
        }

        /// <summary>Writes the whole book at once through a temporary file; a write that fails is
        /// logged with the path and the book stays as it is in memory.</summary>
        public void Save()
        {
            // With no path the book lives only in memory and nothing is written.
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var file = new File_ { runs = new List<RunRecord>(runs) };
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonUtility.ToJson(file, true));
                // File.Move here does not overwrite an existing file, so the old one is deleted
                // first. Between the delete and the move, only the .tmp file holds the data.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Station] the records were not saved to " + path + ": " + e.Message);
            }
        }

        /// <summary>Every row of the board: the rider's own runs and the house's eight, best first,
        /// at most <paramref name="count"/> of them.</summary>
        public List<RunRecord> Rows(int count)
        {
            var all = new List<RunRecord>(runs);
            // House rows are merged in on every call and never stored in runs. With a full book
            // that is at most 20 + 8 = 28 rows.
            all.AddRange(House);
            all.Sort(Better);
            if (all.Count > count) all.RemoveRange(count, all.Count - count);
            return all;
        }

        /// <summary>The run this session put on the board — looked up, not stored.</summary>
        public RunRecord Latest => runs.Find(x => x.latest);

        /// <summary>The board as the station prints it: the first <paramref name="count"/> rows, and
        /// where this session's run lands outside those rows, it takes the last row — with the place
        /// each one really holds from the top.</summary>
        public List<RunRecord> BoardRows(int count, out int[] ranks)
        {
            // Ranks come from the whole merged board, not only the rows that are shown. For
            // example, with count 10 and the latest run 14th, the tenth row shows that run with
            // rank 14.
            var rows = Rows(int.MaxValue);
            var shown = rows.GetRange(0, Math.Min(count, rows.Count));
            ranks = new int[shown.Count];
            for (int i = 0; i < shown.Count; i++) ranks[i] = i + 1;
            var latest = Latest;
            if (latest != null && shown.Count > 0 && !shown.Contains(latest))
            {
                shown[shown.Count - 1] = latest;               // the last row gives way to the latest run
                ranks[shown.Count - 1] = rows.IndexOf(latest) + 1;
            }
            return shown;
        }

        /// <summary>The place a run holds on the whole board — 0 when it is not on it.</summary>
        public int RankOf(RunRecord r)
        {
            var all = Rows(int.MaxValue);
            // RunRecord does not override Equals, so this lookup matches by reference.
            int i = all.IndexOf(r);
            return i >= 0 ? i + 1 : 0;
        }

        void Sort() => runs.Sort(Better);

        static int Better(RunRecord a, RunRecord b)
        {
            // Higher score comes first, then shorter time. On a full tie the rider's run sorts
            // above a house row, because false is less than true.
            int c = b.score.CompareTo(a.score);
            if (c != 0) return c;
            c = a.time.CompareTo(b.time);
            if (c != 0) return c;
            return a.house.CompareTo(b.house);
        }

        /// <summary>A rider's name in capitals, kept to the letters the board can print and to twelve
        /// characters; a blank name comes back <c>RIDER</c>.</summary>
        public static string Clean(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "RIDER";
            var sb = new StringBuilder();
            foreach (char ch in name.Trim().ToUpperInvariant())
            {
                // Characters without a glyph become spaces. Leading spaces and runs of spaces are
                // dropped.
                char c = StationBoard.HasGlyph(ch) ? ch : ' ';
                if (c != ' ' || (sb.Length > 0 && sb[sb.Length - 1] != ' '))
                {
                    sb.Append(c);
                    // The 12-character cap counts spaces. Because of the trim that follows, a cut
                    // name may end up 11 characters long. If every letter has a glyph, "  big
                    // wheel " becomes "BIG WHEEL".
                    if (sb.Length >= 12) break;
                }
            }
            string s = sb.ToString().Trim();
            return s.Length > 0 ? s : "RIDER";
        }

        /// <summary>The station's own rows, on the board from the first morning so a rider never opens
        /// on an empty board.</summary>
        public static readonly RunRecord[] House =
        {
            new RunRecord { name = "MOTH",        score = 9400, time = 51.8f, date = "2026-11-02", clean = true,  house = true },
            new RunRecord { name = "DEE FROST",   score = 8150, time = 49.6f, date = "2026-11-07", clean = false, house = true },
            new RunRecord { name = "NOODLE",      score = 7300, time = 55.1f, date = "2026-10-29", clean = true,  house = true },
            new RunRecord { name = "K. VARGA",    score = 6200, time = 53.4f, date = "2026-11-11", clean = true,  house = true },
            new RunRecord { name = "SLUSHPUPPY",  score = 5050, time = 58.9f, date = "2026-11-01", clean = false, house = true },
            new RunRecord { name = "OKAFOR",      score = 4100, time = 57.0f, date = "2026-10-24", clean = true,  house = true },
            new RunRecord { name = "LITTLE BEAR", score = 3000, time = 61.7f, date = "2026-11-13", clean = true,  house = true },
            new RunRecord { name = "GUS",         score = 1900, time = 64.2f, date = "2026-11-05", clean = false, house = true },
        };

        /// <summary>The JSON root: a list at a file's root is not JSON the utility reads, so the book is
        /// kept in a list object.</summary>
        [Serializable]
        sealed class File_
        {
            public int version = 1;
            public List<RunRecord> runs = new List<RunRecord>();
        }

        public readonly string path;
    }
}
