using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace NorvaLor.Services.Boards
{
    /// <summary>
    /// What the boards show, per view. Lane LB01.
    ///
    /// A surface asks for a view while it is showing; the cache fetches it on its cadence
    /// while it stays wanted. Without a transport the cache never fetches.
    ///
    /// Fakes (-boardsFake &lt;dir|on|guest&gt;): the answers are made up from fixtures and say
    /// so. `on` and `guest` read Docs/lanes/boards/fixtures (walked up from the game's data
    /// folder); a directory reads home.json, week.json, all.json, friends.json and feed.json
    /// from there. A fake never fetches.
    /// </summary>
    public sealed class BoardsCache : MonoBehaviour
    {
        public const string FakeFlag = "-boardsFake";

        /// The 60 s home / 30 s page cadences.
        public const float HomeEvery = 60f;
        /// <summary>
        /// Seconds of unscaled time, so a paused or slowed game still refreshes.
        /// </summary>
        public const float PageEvery = 30f;

        /// How long a view stays wanted after its last show.
        public const float WantedFor = 5f;

        /// <summary>
        /// One cache per process. Boot and BootFake both return early when one exists.
        /// </summary>
        public static BoardsCache Current { get; private set; }

        public int Revision { get; private set; }
        public BoardsState State { get; private set; } = BoardsState.Loading;
        public string Course { get; private set; } = "course.gough";

        // The newest answer of each view, NULL until one has come in.
        public BoardsHome Home { get; private set; }
        public BoardsPage Week { get; private set; }
        public BoardsPage AllTime { get; private set; }
        public BoardsPage Friends { get; private set; }
        public BoardsFeed Feed { get; private set; }

        /// True when this session answers from made-up fixtures instead of the backend (it
        /// never fetches).
        public bool Fake { get; private set; }

        readonly Dictionary<BoardsView, float> wantedUntil = new Dictionary<BoardsView, float>();
        readonly Dictionary<BoardsView, float> fetchedAt = new Dictionary<BoardsView, float>();
        readonly HashSet<BoardsView> inFlight = new HashSet<BoardsView>();
        /// <summary>
        /// Takes method, path and body, and returns the status and body. Null means no transport,
        /// and the cache never fetches.
        /// </summary>
        Func<string, string, string, Task<(int status, string body)>> call;

        /// Starts the cache for this process, on its own object with the station driver.
        /// Idempotent.
        public static BoardsCache Boot(Func<string, string, string, Task<(int status, string body)>> transport)
        {
            // A later Boot returns the live cache without setting its transport, so a fake booted
            // first stays without one.
            if (Current != null)
                return Current;
            var go = new GameObject("Boards (LB01)");
            DontDestroyOnLoad(go);
            Current = go.AddComponent<BoardsCache>();
            go.AddComponent<BoardsOnStationDriver>();
            Current.call = transport;
            Debug.Log("[Boards] on");
            return Current;
        }

        /// -boardsFake reads the flag off the launch arguments before the first scene, so a
        /// fake booted before the services' boot call is the one kept: the boot that follows
        /// sees a live cache and changes nothing.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void BootFake()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, FakeFlag);
            // The flag given last, with no value, does nothing.
            if (i < 0 || i + 1 >= args.Length || Current != null)
                return;
            var dir = FakeDir(args[i + 1], Application.dataPath);
            if (dir == null)
            {
                Debug.LogWarning("[Boards] " + FakeFlag + " " + args[i + 1] + ": no fixtures found");
                return;
            }
            var go = new GameObject("Boards (LB01, made-up)");
            DontDestroyOnLoad(go);
            Current = go.AddComponent<BoardsCache>();
            go.AddComponent<BoardsOnStationDriver>();
            Current.LoadFake(dir, args[i + 1] == "guest");
        }

        /// on / guest -> the repository's Docs/lanes/boards/fixtures, walked up from the
        /// data folder. a directory -> itself. null when nothing is there.
        public static string FakeDir(string arg, string dataPath)
        {
            // Any value other than on or guest is taken as a directory path.
            if (arg != "on" && arg != "guest")
                return Directory.Exists(arg) ? arg : null;
            // Walks up from the data folder to the root, and the first fixtures folder found wins.
            for (var d = new DirectoryInfo(dataPath); d != null; d = d.Parent)
            {
                var c = Path.Combine(d.FullName, "Docs", "lanes", "boards", "fixtures");
                if (Directory.Exists(c))
                    return c;
            }
            return null;
        }

        public void LoadFake(string dir, bool guest)
        {
            string Read(string n) { return File.ReadAllText(Path.Combine(dir, n + ".json")); }
            Fake = true;
            try
            {
                // Guest reads home-guest.json in place of home.json.
                Home = BoardsJson.Home(Read(guest ? "home-guest" : "home"));
                Week = BoardsJson.Page(Read("week"));
                AllTime = BoardsJson.Page(Read("all"));
                Friends = BoardsJson.Page(Read("friends"));
                Feed = BoardsJson.Feed(Read("feed"));
                Set(guest ? BoardsState.Guest : BoardsState.Ok);
                Debug.Log("[Boards] made-up answers from " + dir + (guest ? " (as a guest)" : ""));
            }
            catch (Exception e)
            {
                // Views read before the failure stay set, while the state shows offline.
                Debug.LogWarning("[Boards] made-up answers did not read: " + e.Message);
                Set(BoardsState.Offline);
            }
        }

        /// A surface shows this view now: keeps it wanted, and fetches it at once the first time.
        public void Want(BoardsView view)
        {
            // Each show extends the wanted window. For example, shown at 12.0 s, the view stays
            // wanted until 17.0 s.
            wantedUntil[view] = Time.unscaledTime + WantedFor;
            if (!fetchedAt.ContainsKey(view))
                Fetch(view);
        }

        /// A different course is a different board set, fetched fresh.
        public void SetCourse(string courseId)
        {
            if (string.IsNullOrEmpty(courseId) || courseId == Course)
                return;
            Course = courseId;
            // Clearing fetch times makes the next Want fetch at once. Feed is kept because its
            // path does not name a course.
            fetchedAt.Clear();
            Home = null;
            Week = AllTime = Friends = null;
            Set(BoardsState.Loading);
        }

        /// A run BANKED on this service: the home view changes without waiting a cadence.
        public void RunAnswered(bool accepted)
        {
            if (!accepted)
                return;
            // Without a fetch time, Update fetches Home on its next frame while wanted. A Home
            // already shown is refetched now even if no surface wants it.
            fetchedAt.Remove(BoardsView.Home);
            if (Wanted(BoardsView.Home) || Home != null)
                Fetch(BoardsView.Home);
        }

        /// The player gave their name (POST /v1/name). Never sent while fake.
        public async void SendName(string name)
        {
            // Names that are empty or only whitespace are not sent. Others are sent trimmed.
            if (Fake || call == null || string.IsNullOrWhiteSpace(name))
                return;
            try
            {
                var r = await call("POST", "/v1/name", BoardsJson.NameBody(name.Trim()));
                if (r.status != 200)
                    Debug.Log("[Boards] name not kept: HTTP " + r.status);
            }
            catch (Exception e)
            {
                Debug.Log("[Boards] name not sent: " + e.Message);
            }
        }

        /// Reports this client's same-device players as a party.
        public async void ReportParty(string matchId, IEnumerable<string> playerIds)
        {
            if (Fake || call == null)
                return;
            try
            {
                var r = await call("POST", "/v1/boards/party", BoardsJson.PartyBody(matchId, playerIds));
                if (r.status != 200)
                    Debug.Log("[Boards] party not kept: HTTP " + r.status);
            }
            catch (Exception e)
            {
                Debug.Log("[Boards] party not sent: " + e.Message);
            }
        }

        bool Wanted(BoardsView v)
        {
            float until;
            // Strictly before the deadline, so at exactly the deadline the view is no longer
            // wanted.
            return wantedUntil.TryGetValue(v, out until) && Time.unscaledTime < until;
        }

        void Update()
        {
            if (Fake || call == null)
                return;
            foreach (BoardsView v in (BoardsView[])Enum.GetValues(typeof(BoardsView)))
            {
                // A view with a request in flight is skipped, so each view has at most one request
                // at a time.
                if (!Wanted(v) || inFlight.Contains(v)) continue;
                var cadence = v == BoardsView.Home ? HomeEvery : PageEvery;
                float at;
                // For example, Home fetched at 100 s is fetched again at 160 s if still wanted.
                if (!fetchedAt.TryGetValue(v, out at) || Time.unscaledTime - at >= cadence)
                    Fetch(v);
            }
        }

        /// The contract's paths, with the course id escaped.
        public static string PathOf(BoardsView v, string course)
        {
            var c = Uri.EscapeDataString(course ?? "");
            switch (v)
            {
                case BoardsView.Home: return "/v1/boards/home?course=" + c;
                case BoardsView.Week: return "/v1/boards/page?course=" + c + "&view=week&count=50";
                case BoardsView.AllTime: return "/v1/boards/page?course=" + c + "&view=all&count=50";
                case BoardsView.Friends: return "/v1/boards/page?course=" + c + "&view=friends&count=50";
                // The feed ignores the course and asks for 20 items. Pages ask for 50.
                default: return "/v1/boards/feed?count=20";
            }
        }

        async void Fetch(BoardsView v)
        {
            if (Fake || call == null || inFlight.Contains(v))
                return;
            inFlight.Add(v);
            // Stamped before the await, so a failed fetch also waits a full cadence.
            fetchedAt[v] = Time.unscaledTime;   // one try a cadence: an offline answer is retried when next wanted
            var course = Course;
            try
            {
                var r = await call("GET", PathOf(v, course), null);
                // The stale answer is dropped, but finally still clears the in-flight mark.
                if (course != Course)   // the course changed mid-fetch: this answer is for another board set
                    return;
                if (r.status != 200)
                {
                    Debug.Log("[Boards] " + v + ": HTTP " + r.status);
                    Set(BoardsState.Offline);
                    return;
                }
                switch (v)
                {
                    case BoardsView.Home: Home = BoardsJson.Home(r.body); break;
                    case BoardsView.Week: Week = BoardsJson.Page(r.body); break;
                    case BoardsView.AllTime: AllTime = BoardsJson.Page(r.body); break;
                    case BoardsView.Friends: Friends = BoardsJson.Page(r.body); break;
                    default: Feed = BoardsJson.Feed(r.body); break;
                }
                // A guest standing stays guest until an answer says otherwise.
                var you = v == BoardsView.Home ? Home.YouState
                    : v == BoardsView.Feed ? null
                    : (v == BoardsView.Week ? Week : v == BoardsView.AllTime ? AllTime : Friends).YouState;
                // newAnswer bumps Revision even when the state is unchanged, so surfaces redraw on
                // every answer.
                Set(you == "guest" || (you == null && State == BoardsState.Guest)
                    ? BoardsState.Guest : BoardsState.Ok, newAnswer: true);
                if (v == BoardsView.Home) Debug.Log("[Boards] the home board: " + Home.Top.Count + " on top, you " + Home.YouState);
            }
            catch (Exception e)
            {
                Debug.Log("[Boards] " + v + " not fetched: " + e.Message);
                Set(BoardsState.Offline);
            }
            finally
            {
                inFlight.Remove(v);
            }
        }

        void Set(BoardsState s, bool newAnswer = false)
        {
            // Repeating a state without a new answer leaves Revision alone.
            if (s == State && !newAnswer)
                return;
            State = s;
            Revision++;
        }

        void OnDestroy()
        {
            // A cache that is not the current one leaves Current untouched.
            if (Current == this)
                Current = null;
        }
    }

    // The wire rows, parsed by BoardsJson: plain records on purpose, so this file holds
    // only the contract's shapes.

    public sealed class BoardsRow
    {
        public int Rank;
        public int Score;
        public int TimeMs;
        public long AtMs;
        public bool You;
        public string PlayerId = "";
        public string Name = "";
    }

    /// /v1/boards/home.
    public sealed class BoardsHome
    {
        public string Course = "", WeekStart = "";
        public long WeekEndsAtMs;
        public long ServiceTimeMs;
        public int Players, Online;
        public List<BoardsRow> Top = new List<BoardsRow>();
        public string YouState = "";
        public BoardsRow YouWeek, YouAll;
    }

    /// /v1/boards/page (week/all/friends).
    public sealed class BoardsPage
    {
        public string Course = "", View = "", WeekStart = "";
        public long WeekEndsAtMs;
        public long ServiceTimeMs;
        public int Players, Online;
        public List<BoardsRow> Rows = new List<BoardsRow>();
        public string YouState = "";
        public BoardsRow You;
        public List<string> FriendsOnline = new List<string>();
    }

    public sealed class BoardsFeedItem
    {
        public string Kind = "";
        public string PlayerId = "", Name = "";
        public int Score;
        public int? PreviousScore;
        public int TimeMs;
        public string Course = "";
        public long AtMs;
    }

    /// /v1/boards/feed.
    public sealed class BoardsFeed
    {
        public long ServiceTimeMs;
        public List<BoardsFeedItem> Items = new List<BoardsFeedItem>();
    }
}
