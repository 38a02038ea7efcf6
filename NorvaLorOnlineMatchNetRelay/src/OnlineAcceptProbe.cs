/*
 * A flag-gated MonoBehaviour that drives several host and guest sides inside one process and
 * grades the relay connection they share. Boot creates the component only when the flag is
 * present, Awake reads the case name and out path, and Start steps through one case coroutine
 * before calling Finish. Update pumps every registered side each frame. The case coroutines change
 * only the state they share: the sides list, the Blackout predicates, Frozen flags, and the
 * per-side timestamps that Update and the transport and match events fill in. Each check goes
 * through Fact, which counts it and rewrites the out file, and Finish turns the fail count into
 * the exit code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Online.Match;
using Unity.Services.Authentication;
using UnityEngine;

namespace NorvaLor.Online.Match.Net.Relay
{
    // <summary>Acceptance run of the relay connection, started by a command-line flag. The "relay" case puts a host
    // and its guests on their own relay transports and matches: a guest by the host's code, short silences in the
    // station and while riding, a round, a long silence, a new guest by the same code, a third copy turned away,
    // rematches, a side that vanishes while riding, and the host's own silences. The "long" case has the host wait
    // alone, both sides idle, then a soak of rounds. Every check is a FACT line in the log and the out file, and the
    // exit code tells whether any failed.</summary>
    public sealed class OnlineAcceptProbe : MonoBehaviour
    {
        // <summary>The one compatibility the probe offers, the way the game's record would say it.</summary>
        private sealed class Compat : ICompatibilitySource
        {
            /// <summary>
            /// Every side builds its own Compat with these same fixed values, so the host and its
            /// guests in the one process always present matching records; only BuildId varies, and
            /// only with Application.version.
            /// </summary>
            public CompatRecord Current { get; } = new CompatRecord
            {
                BuildId = "accept-" + Application.version, CourseHash = 1, RulesHash = 2, RigSchemaHash = 3,
                CatalogueHash = 4
            };
        }

        /// <summary>
        /// Runs once after the first scene loads, so an ordinary launch without the flag creates
        /// nothing.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-onlineAcceptProbe") < 0) { return; }
            // The object survives scene loads, so a scene change cannot end the run partway.
            var g = new GameObject("OnlineAcceptProbe");
            DontDestroyOnLoad(g);
            g.AddComponent<OnlineAcceptProbe>();
        }

        /// <summary>
        /// A single stopwatch serves as the one clock for every side, so timestamps and skews taken
        /// from different sides can be compared directly.
        /// </summary>
        private readonly Stopwatch sw = Stopwatch.StartNew();
        private long Now => sw.ElapsedMilliseconds;
        /// <summary>
        /// Each new side takes the current value and then increments it, so no two matches in a run
        /// get the same SeededRoundIds seed.
        /// </summary>
        private ulong seed = (ulong)DateTime.UtcNow.Ticks;
        private string outFile;
        private string cases;
        /// <summary>
        /// Only sides in this list are ticked by Update; Linger removes a dropped side three
        /// seconds after Drop.
        /// </summary>
        private readonly List<Side> sides = new List<Side>();
        private int fails, passes;
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        /// <summary>
        /// Stamped by Ready at the start of each round; the wait for MayRide in Silence, Round and
        /// Vanish is measured from it with a 20 s limit.
        /// </summary>
        private long roundAt;
        /// <summary>
        /// Guards Finish so that closing the sides and writing the DONE line happen only once.
        /// </summary>
        private bool done;
        /// <summary>
        /// Holds every FACT line so far, so each write to the out file contains the whole history.
        /// </summary>
        private readonly StringBuilder facts = new StringBuilder();

        // <summary>One machine of the pair: its own relay transport, its own match, its own tables received.</summary>
        private sealed class Side
        {
            public string Name;
            public RelayTransport T;
            public OnlineMatch M;
            public bool Host, Joined, Frozen;
            public RelayReason LostWhy, FailedWhy;
            public DisconnectReason DisconnectWhy;
            public bool WasPresent;
            /// <summary>
            /// A value of -1 means the event has not happened yet; the event handlers keep only the
            /// first occurrence, and the case steps reset the ones they measure.
            /// </summary>
            public long LostAt = -1, FailedAt = -1, DisconnectedAt = -1, OtherGoneAt = -1, MayRideAt = -1;
            public readonly List<string> Tables = new List<string>();
            public string Words = "";
        }

        /// <summary>
        /// Byte counters and the clock reading taken at one moment; Traffic later turns the
        /// difference into a rate.
        /// </summary>
        private struct TrafficSnap
        {
            public long sent;
            public long recv;
            public long t;
        }

        private void Awake()
        {
            // Keeps frames, and therefore the pumps in Update, running while the window is
            // unfocused or in the background.
            Application.runInBackground = true;
            Application.targetFrameRate = 60;
            var args = Environment.GetCommandLineArgs();
            // Arg takes the word after the flag. With no word after it the case is "relay", and
            // any word other than "long", even a following flag such as "-onlineAcceptOut", also
            // selects Relay.
            cases = Arg(args, "-onlineAcceptProbe") ?? "relay";
            outFile = Arg(args, "-onlineAcceptOut");
            Log("start: cases " + cases + ", silence limit " + 12000 + " ms, cloud project "
                + Application.cloudProjectId);
        }

        private static string Arg(string[] a, string flag)
        {
            int i = Array.IndexOf(a, flag);
            // Returns null when the flag is absent or is the last argument, for example
            // "-onlineAcceptOut" given with nothing after it.
            return i < 0 || i + 1 >= a.Length ? null : a[i + 1];
        }

        private static int ArgInt(string flag, int fallback)
        {
            string v = Arg(Environment.GetCommandLineArgs(), flag);
            // Text that does not parse, or a negative number, falls back; for example
            // "-acceptRounds -3" gives the default of 10.
            return v != null && int.TryParse(v, NumberStyles.Integer, Ci, out var n) && n >= 0 ? n : fallback;
        }

        private IEnumerator Start()
        {
            // The case is stepped by hand rather than yielded whole, so an exception thrown by one
            // of its steps becomes a FAIL fact and the run still reaches Finish.
            IEnumerator body = cases == "long" ? Long() : Relay();
            while (true)
            {
                bool more;
                try { more = body.MoveNext(); }
                catch (Exception e) { Fact("the probe ran without an exception", false, e.GetType().Name + ": " + e.Message); more = false; }
                if (!more) { break; }
                // Nested IEnumerators such as HostUp or Round are handed to Unity from here and
                // run as sub-coroutines before the case resumes.
                yield return body.Current;
            }
            Finish();
        }

        // <summary>Both pumps run here: each side that is not frozen ticks its transport and match once a frame, and
        // a guest's match joins as soon as its relay is ready.</summary>
        private void Update()
        {
            long t = Now;
            foreach (var s in sides)
            {
                // A frozen side gets no ticks at all, neither transport nor match, which is how
                // Vanish makes a side stop without closing anything.
                if (s.Frozen) { continue; }
                s.T?.Tick(t);
                // A guest's match is joined at most once, and only after its relay reports Ready
                // or ReadyAttention; until then its match is not ticked.
                if (s.T != null && !s.Host && !s.Joined && (s.T.State == RelayState.Ready
                    || s.T.State == RelayState.ReadyAttention))
                {
                    s.Joined = true;
                    s.M.Join(s.T, t);
                }
                if (s.Host || s.Joined) { s.M.Tick(t); }
                // Records the first frame a side may ride in Prematch; Ready resets it to -1, so
                // the host and guest values give each round's start skew.
                if (s.M.Phase == MatchPhase.Prematch && s.M.MayRide && s.MayRideAt < 0) { s.MayRideAt = t; }
                // OtherGoneAt is set on the frame the other side goes from present to absent, and
                // only if it was -1, so the first departure after a reset is the one kept.
                if (s.WasPresent && !s.M.OtherPresent && s.OtherGoneAt < 0) { s.OtherGoneAt = t; }
                s.WasPresent = s.M.OtherPresent;
            }
        }

        private IEnumerator Relay()
        {
            var h = NewSide("nkaccepthost", true);
            yield return HostUp(h);
            // With no join code nothing else can be tested; HostUp has already logged the failed
            // fact.
            if (h.T.JoinCode.Length == 0) { yield break; }
            string code = h.T.JoinCode;
            var g = NewSide("nkacceptguest", false);
            yield return JoinUp(g, code, "the guest");
            if (!Both(h, g)) { yield break; }
            // Each length is run twice, once in the station and once while riding, giving four
            // silences of the guest: 3 s, 3 s riding, 8 s, 8 s riding.
            foreach (int secs in new[] { 3, 8 })
            {
                yield return Silence(h, g, g, secs, false);
                yield return Silence(h, g, g, secs, true);
            }
            yield return Round(h, g, "after the short silences");
            // The 25 s guest silence is expected to end the session, so that guest is dropped
            // afterwards and a fresh side joins with the unchanged code.
            yield return LongSilence(h, g, g, 25);
            Drop(g);

            var g2 = NewSide("nkacceptguest", false);
            yield return JoinUp(g2, code, "a new guest by THE SAME CODE after the 25 s silence");
            if (Both(h, g2)) { yield return Round(h, g2, "the new guest's round"); }

            var third = NewSide("nkacceptthird", false);
            long t3 = Now;
            // Only the relay join is started here; Update joins the third side's match once its
            // relay is ready, and the loop below waits up to 30 s for any disconnect, failure or
            // loss.
            third.T.StartJoin(code, Now);
            while (Now - t3 < 30000 && third.DisconnectedAt < 0 && third.FailedAt < 0 && third.LostAt < 0)
            {
                yield return null;
            }
            // Passes only when the match disconnects as Rejected and also reports SessionFull as
            // the reject reason; a relay failure or loss alone does not pass.
            Fact("a third copy on the full session's live code is turned away",
                third.DisconnectWhy == DisconnectReason.Rejected && third.M.RejectReason == RejectReason.SessionFull,
                "after " + Ms((third.DisconnectedAt >= 0 ? third.DisconnectedAt : Now) - t3) + ": " + third.DisconnectWhy
                + " " + third.M.RejectReason + " (relay " + third.T.State + " " + third.T.LastWords + ")");
            Drop(third);
            yield return Wait(500);
            Fact("the two are still together after the third was turned away", Both(h, g2), State(h) + " / " + State(g2));

            // The number of rematches comes from "-acceptRounds" and defaults to 10.
            yield return Rematches(h, g2, ArgInt("-acceptRounds", 10));
            yield return Vanish(h, g2, g2);
            Drop(g2);

            var g3 = NewSide("nkacceptguest", false);
            yield return JoinUp(g3, code, "a guest before the host's own silence");
            if (Both(h, g3))
            {
                // In these silences the blacked-out side is the host rather than the guest; both
                // take place in the station.
                yield return Silence(h, g3, h, 3, false);
                yield return Silence(h, g3, h, 8, false);
                Fact("after the host's own 8 s silence its relay still hosts",
                    h.FailedAt < 0 && h.T.State == RelayState.Hosting,
                    "relay " + h.T.State + (h.FailedAt >= 0 ? " failed " + h.FailedWhy : ""));
            }
            if (Both(h, g3))
            {
                yield return LongSilence(h, g3, h, 25);
                yield return Wait(3000);
                bool hosting = h.T.State == RelayState.Hosting && h.FailedAt < 0;
                Fact("after its own 25 s silence the host's relay is still hosting (the code lives)", hosting,
                    "relay " + h.T.State + (h.FailedAt >= 0 ? ", failed " + h.FailedWhy + " (" + h.T.LastDetail + ")" : "")
                    + ", match " + h.M.Phase);
                Drop(g3);
                // A new guest is tried only if the host's relay survived its own long silence,
                // since only then is the same code expected to work.
                if (hosting)
                {
                    var g4 = NewSide("nkacceptguest", false);
                    yield return JoinUp(g4, code, "a guest by the same code after the host's own 25 s silence");
                    if (Both(h, g4)) { yield return Vanish(h, g4, h); }
                    Drop(g4);
                }
            }
            Drop(h);
            // Leaves time for the closes before the count of open relay links is checked.
            yield return Wait(2500);
            Fact("every relay link released at the end", RelayTransport.OpenLinks == 0, RelayTransport.OpenLinks + " open");
        }

        private IEnumerator Long()
        {
            // Durations are in seconds and default to 720, 600 and 1500; a bad or negative value
            // keeps the default.
            int waitS = ArgInt("-acceptWaitS", 720);
            int idleS = ArgInt("-acceptIdleS", 600);
            int soakS = ArgInt("-acceptSoakS", 1500);
            var h = NewSide("nkaccepthost", true);
            yield return HostUp(h);
            if (h.T.JoinCode.Length == 0) { yield break; }
            string code = h.T.JoinCode;
            long heap0 = Heap();
            var s0 = Snap(h);
            Log("the host waits alone " + waitS + " s with the code " + code + "; heap " + Kb(heap0));
            // Multiplying by 1000L keeps the product in long. A progress line is written once a
            // minute, and nextNote advances by a fixed 60 s so slow frames do not shift the later
            // notes.
            long until = Now + waitS * 1000L;
            long nextNote = Now + 60000;
            while (Now < until && h.FailedAt < 0)
            {
                if (Now >= nextNote)
                {
                    nextNote += 60000;
                    Log("waiting: " + (until - Now) / 1000 + " s to go; relay " + h.T.State + ", code " + h.T.JoinCode);
                }
                yield return null;
            }
            Fact("the host waited " + waitS + " s alone and still hosts with the first code",
                h.FailedAt < 0 && h.T.State == RelayState.Hosting && h.T.JoinCode == code,
                "relay " + h.T.State + (h.FailedAt >= 0 ? " failed " + h.FailedWhy + " (" + h.T.LastDetail + ")" : "")
                + "; traffic while alone " + Traffic(h, s0));

            var g = NewSide("nkacceptguest", false);
            yield return JoinUp(g, code, "a guest by the FIRST code after the host's " + waitS + " s alone");
            if (!Both(h, g)) { yield break; }

            var s1 = Snap(h);
            Log("both idle " + idleS + " s in the station");
            until = Now + idleS * 1000L;
            nextNote = Now + 60000;
            while (Now < until && Both(h, g))
            {
                if (Now >= nextNote)
                {
                    nextNote += 60000;
                    Log("idle: " + (until - Now) / 1000 + " s to go");
                }
                yield return null;
            }
            Fact("both idle " + idleS + " s in the station: still connected", Both(h, g),
                State(h) + " / " + State(g) + "; host traffic " + Traffic(h, s1));
            if (!Both(h, g)) { yield break; }

            yield return Round(h, g, "the round after the idle wait");
            long heapA = Heap();
            var s2 = Snap(h);
            int n = 0, agreed = 0;
            long soakEnd = Now + soakS * 1000L;
            var skews = new List<long>();
            while (Now < soakEnd && Both(h, g))
            {
                // Table counts are taken before each round, so a round counts as agreed only if it
                // added a table on both sides and the two newest lines are equal strings.
                int before = h.Tables.Count, gBefore = g.Tables.Count;
                yield return Round(h, g, null);
                n++;
                if (h.Tables.Count > before && g.Tables.Count > gBefore
                    && h.Tables[h.Tables.Count - 1] == g.Tables[g.Tables.Count - 1])
                {
                    agreed++;
                }
                skews.Add(Math.Abs(h.MayRideAt - g.MayRideAt));
                if (n % 10 == 0)
                {
                    Log("soak: " + n + " rounds, heap " + Kb(Heap()) + ", " + (soakEnd - Now) / 1000 + " s to go");
                }
            }
            long heapEnd = Heap();
            // After sorting, the median is the element at Count/2, so with 5 skews it is the third
            // smallest; -1 is printed when no round ran.
            skews.Sort();
            Fact("the soak: " + n + " rounds in " + soakS + " s, every table the same both sides, no disconnect",
                Both(h, g) && n > 0 && agreed == n,
                agreed + " of " + n + " tables agreed; start skew median "
                + (skews.Count > 0 ? skews[skews.Count / 2] : -1) + " ms, worst "
                + (skews.Count > 0 ? skews[skews.Count - 1] : -1) + " ms (one clock); heap at the soak's start "
                + Kb(heapA) + ", at its end " + Kb(heapEnd) + " (the probe's start " + Kb(heap0) + "); host traffic "
                + Traffic(h, s2) + "; stored rounds host " + h.M.StoredRounds + " guest " + g.M.StoredRounds
                + "; queued " + h.T.Stats.ReliableQueued + "/" + g.T.Stats.ReliableQueued + ", max queued bytes "
                + h.T.Stats.MaxQueuedBytes + "/" + g.T.Stats.MaxQueuedBytes);
            Drop(g);
            Drop(h);
            yield return Wait(2500);
            Fact("every relay link released at the end", RelayTransport.OpenLinks == 0, RelayTransport.OpenLinks + " open");
        }

        private Side NewSide(string profile, bool host)
        {
            // The display name drops the "nkaccept" prefix, so "nkacceptguest" becomes "guest" and
            // "nkacceptthird" becomes "third".
            var s = new Side { Name = host ? "host" : profile.Replace("nkaccept", ""), Host = host };
            // With "-acceptOneProfile" every transport uses the host's profile, while the display
            // name computed above stays unchanged.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-acceptOneProfile") >= 0) { profile = "nkaccepthost"; }
            s.T = RelayBackend.NewTransport(new RelaySettings { Profile = profile });
            s.M = new OnlineMatch(new Compat(), new SeededRoundIds(seed++));
            s.M.SetPlayer(host ? "HOST" : s.Name.ToUpperInvariant(), "rider.01", new string[0]);
            // Each handler stores only the first time and reason since the last reset, but logs
            // every event.
            s.T.PeerLost += (p, r, d) =>
            {
                if (s.LostAt < 0) { s.LostAt = Now; s.LostWhy = r; }
                Log(s.Name + ": peer " + p + " lost: " + r + " (" + d + ")");
            };
            s.T.Failed += (r, d) =>
            {
                if (s.FailedAt < 0) { s.FailedAt = Now; s.FailedWhy = r; }
                // A null detail is logged as empty, and "Exception" in it is shortened to "
                // error".
                Log(s.Name + ": the relay failed: " + r + " (" + (d ?? "").Replace("Exception", " error") + ")");
            };
            s.M.Disconnected += why =>
            {
                if (s.DisconnectedAt < 0) { s.DisconnectedAt = Now; s.DisconnectWhy = why; }
                Log(s.Name + ": match disconnected: " + why);
            };
            // Results are stored as one formatted line per table, so comparing the two sides'
            // tables is a string comparison.
            s.M.ResultsReady += tb => s.Tables.Add(TableLine(tb));
            sides.Add(s);
            return s;
        }

        private IEnumerator HostUp(Side h)
        {
            long t0 = Now;
            // Either refusal ends the step with a failed fact and an empty join code, which the
            // caller checks.
            if (!h.T.StartHost(Now))
            {
                Fact("the host gets a code", false, h.T.LastWords);
                yield break;
            }
            if (!h.M.Host(h.T, Now))
            {
                Fact("the host's match hosts", false, "Host() refused");
                yield break;
            }
            // Waits at most 60 s for the relay to publish a code, and stops early if the host's
            // relay fails.
            while (h.T.JoinCode.Length == 0 && h.FailedAt < 0 && Now - t0 < 60000) { yield return null; }
            Fact("the host gets a code", h.T.JoinCode.Length > 0,
                h.T.JoinCode + " in " + Ms(Now - t0) + ", region " + h.T.Region
                + (h.FailedAt >= 0 ? " FAILED " + h.T.LastWords + " " + h.T.LastDetail : ""));
        }

        private IEnumerator JoinUp(Side g, string code, string what)
        {
            long t0 = Now;
            // The host is taken as the first side in the list, which holds because each case
            // creates the host before any guest and drops it only at the end.
            var h = sides[0];
            if (!g.T.StartJoin(code, Now))
            {
                Fact(what + " joins", false, g.T.LastWords);
                yield break;
            }
            long note = Now + 1000;
            // Joining counts as complete once the guest's match is in Station, both sides see each
            // other and the guest's clock is synced; a relay failure or match disconnect stops the
            // wait early, and 40 s is the limit.
            while (Now - t0 < 40000
                && (g.M.Phase != MatchPhase.Station || !g.M.OtherPresent || !h.M.OtherPresent || !g.M.ClockSynced)
                && g.FailedAt < 0 && g.DisconnectedAt < 0)
            {
                if (Now >= note)
                {
                    note += 1000;
                    Log(what + ": " + (Now - t0) + " ms: guest relay " + g.T.State + " (sent " + g.T.Stats.ReliableSent
                        + "/" + g.T.Stats.UnreliableSent + ", received " + g.T.Stats.ReliableReceived + "/"
                        + g.T.Stats.UnreliableReceived + "), match " + g.M.Phase + "; host relay " + h.T.State
                        + ", peers " + h.T.PeerCount + " (received " + h.T.Stats.ReliableReceived + "), match " + h.M.Phase);
                }
                yield return null;
            }
            Fact(what + " joins", g.M.Phase == MatchPhase.Station && g.M.OtherPresent && h.M.OtherPresent,
                "in " + Ms(Now - t0) + "; " + State(g)
                + (g.FailedAt >= 0 ? " relay failed " + g.FailedWhy + " (" + g.T.LastDetail + ")" : "")
                + (g.DisconnectedAt >= 0 ? " match " + g.DisconnectWhy : ""));
        }

        private static bool Both(Side h, Side g)
        {
            // Compares the enum values, so any phase at or above Station counts as in session,
            // provided both sides also see the other.
            return h.M.OtherPresent && g.M.OtherPresent && h.M.Phase >= MatchPhase.Station && g.M.Phase >= MatchPhase.Station;
        }

        private IEnumerator Silence(Side h, Side g, Side who, int secs, bool riding)
        {
            string what = "a " + secs + " s silence of the " + (who == g ? "guest" : "host")
                + (riding ? " while riding" : " in the station");
            // Losses are cleared first so that only losses during this silence decide the result.
            h.LostAt = g.LostAt = -1;
            if (riding)
            {
                yield return Ready(h, g);
                while ((!h.M.MayRide || !g.M.MayRide) && Now - roundAt < 20000) { yield return null; }
            }
            long b0 = Now;
            // The predicate is given clock times. With b0 = 50000 and 8 s, the blackout covers
            // 50000 through 57999, and it is removed once that window has passed.
            who.T.Blackout = t => t >= b0 && t < b0 + secs * 1000L;
            while (Now < b0 + secs * 1000L) { yield return null; }
            who.T.Blackout = null;
            long back = Now;
            // After the silence the sides get up to 3 s to see each other again before the result
            // is judged.
            while (Now - back < 3000 && (!h.M.OtherPresent || !g.M.OtherPresent)) { yield return null; }
            // The verdict is taken before the riding round is finished, so a problem while
            // finishing the round shows up only in the table fact.
            bool survived = h.LostAt < 0 && g.LostAt < 0 && h.M.OtherPresent && g.M.OtherPresent;
            if (riding)
            {
                // Finish values include the silence length, so the tables from the 3 s and 8 s
                // riding silences differ from each other.
                h.M.ReportFinish(true, true, 1000 + secs, 30000 + secs);
                g.M.ReportFinish(true, true, 900 + secs, 31000 + secs);
                yield return Table(h, g, what);
            }
            Fact(what + " is survived", survived,
                "lost: host " + (h.LostAt >= 0 ? h.LostWhy.ToString() : "no") + ", guest "
                + (g.LostAt >= 0 ? g.LostWhy.ToString() : "no") + "; " + State(h) + " / " + State(g) + "; queued "
                + h.T.Stats.ReliableQueued + "/" + g.T.Stats.ReliableQueued);
        }

        private IEnumerator Ready(Side h, Side g)
        {
            roundAt = Now;
            h.MayRideAt = g.MayRideAt = -1;
            while (Now - roundAt < 10000 && (h.M.Phase != MatchPhase.Station || g.M.Phase != MatchPhase.Station))
            {
                yield return null;
            }
            h.M.SetReady(true);
            g.M.SetReady(true);
            // Only the host's view of readiness is awaited, with a 15 s limit from roundAt, before
            // the host alone starts the round.
            while (Now - roundAt < 15000 && (!h.M.OtherReady || !h.M.MyReady)) { yield return null; }
            h.M.StartRound();
        }

        private IEnumerator Table(Side h, Side g, string what)
        {
            int hb = h.Tables.Count, gb = g.Tables.Count;
            long t0 = Now;
            // Waits up to 30 s for each side to gain a new table, then compares the newest of
            // each.
            while (Now - t0 < 30000 && (h.Tables.Count <= hb || g.Tables.Count <= gb)) { yield return null; }
            bool same = h.Tables.Count > hb && g.Tables.Count > gb
                && h.Tables[h.Tables.Count - 1] == g.Tables[g.Tables.Count - 1];
            // With a null label no fact is written here; Rematches and the soak do their own
            // counting.
            if (what != null)
            {
                Fact(what + ": the same table on both sides", same, same ? h.Tables[h.Tables.Count - 1]
                    : "host " + (h.Tables.Count > hb ? h.Tables[h.Tables.Count - 1] : "none") + " / guest "
                    + (g.Tables.Count > gb ? g.Tables[g.Tables.Count - 1] : "none"));
            }
            // Both sides acknowledge even when the tables are missing or differ, and the wait for
            // Station ends early if the pair is no longer together.
            h.M.AcknowledgeResults();
            g.M.AcknowledgeResults();
            while (Now - t0 < 40000 && (h.M.Phase != MatchPhase.Station || g.M.Phase != MatchPhase.Station) && Both(h, g))
            {
                yield return null;
            }
        }

        private IEnumerator Round(Side h, Side g, string what)
        {
            yield return Ready(h, g);
            while ((!h.M.MayRide || !g.M.MayRide) && Now - roundAt < 20000) { yield return null; }
            // The riders wait 400 ms after both may ride before finishing.
            yield return Wait(400);
            // Times vary with the table count, so rounds differ: with 3 tables each, the host
            // reports 1203 and the guest 1103.
            h.M.ReportFinish(true, true, 1200 + h.Tables.Count, 30000);
            g.M.ReportFinish(true, true, 1100 + g.Tables.Count, 30500);
            yield return Table(h, g, what);
        }

        private IEnumerator LongSilence(Side h, Side g, Side who, int secs)
        {
            string what = "a " + secs + " s silence of the " + (who == g ? "guest" : "host") + " in the station";
            // OtherGoneAt is reset as well, because the host's verdict depends on seeing the guest
            // go.
            h.LostAt = g.LostAt = h.OtherGoneAt = -1;
            long b0 = Now;
            who.T.Blackout = t => t >= b0 && t < b0 + secs * 1000L;
            // The wait lasts 2 s past the end of the blackout window; by then the predicate is
            // already false, so lifting it changes nothing on the clock.
            while (Now < b0 + secs * 1000L + 2000) { yield return null; }
            who.T.Blackout = null;
            yield return Wait(2000);
            bool guestTold = g.LostAt >= 0 || g.DisconnectedAt >= 0;
            bool hostTold = h.OtherGoneAt >= 0;
            // Passes only when the guest has been told and has left the session, and the host has
            // seen the guest go, is back in Station and is alone.
            Fact(what + " ends it for both",
                guestTold && hostTold && !g.M.InSession && h.M.Phase == MatchPhase.Station && !h.M.OtherPresent,
                "the guest told after " + Ms((g.LostAt >= 0 ? g.LostAt : g.DisconnectedAt) - b0) + " (" + g.LostWhy
                + ", match " + g.DisconnectWhy + " -> \"" + GuestWords(g) + "\"), the host after "
                + Ms(h.OtherGoneAt - b0) + " (" + h.LostWhy + "); host " + State(h) + ", relay " + h.T.State
                + "; guest match " + g.M.Phase + ", relay " + g.T.State);
        }

        private static string GuestWords(Side g)
        {
            // A loss whose reason is anything other than Closed is reported as a lost connection
            // before the disconnect reason is looked at.
            if (g.LostAt >= 0 && g.LostWhy != RelayReason.Closed) { return "THE CONNECTION WAS LOST"; }
            if (g.DisconnectWhy == DisconnectReason.HostLeft) { return "THE HOST LEFT"; }
            return g.DisconnectWhy.ToString();
        }

        private IEnumerator Vanish(Side h, Side g, Side who)
        {
            var other = who == h ? g : h;
            string what = "the " + (who == h ? "host" : "guest")
                + " vanishes while riding (a killed process, through the relay)";
            yield return Ready(h, g);
            while ((!h.M.MayRide || !g.M.MayRide) && Now - roundAt < 20000) { yield return null; }
            yield return Wait(1000);
            // Only the surviving side's timestamps are reset; the frozen side's do not matter for
            // this check.
            other.LostAt = other.OtherGoneAt = other.DisconnectedAt = -1;
            long k = Now;
            who.Frozen = true;
            // A surviving host waits to see the other leave; a surviving guest waits for a
            // disconnect or a relay loss. The limit is 30 s.
            while (Now - k < 30000 && (other.Host ? other.OtherGoneAt < 0 : other.DisconnectedAt < 0 && other.LostAt < 0))
            {
                yield return null;
            }
            long took = (other.Host ? other.OtherGoneAt : other.LostAt >= 0 ? other.LostAt : other.DisconnectedAt) - k;
            // The host passes only if it is back in Station, alone, with its relay still Hosting,
            // so the code stays usable; the guest passes only if it is out of the session.
            bool told = other.Host
                ? other.M.Phase == MatchPhase.Station && !other.M.OtherPresent && other.T.State == RelayState.Hosting
                : !other.M.InSession;
            // If nothing arrived in time, took is negative, so the check fails even if the state
            // looks right.
            Fact(what + ": the other is told", told && took > 0,
                "after " + Ms(took) + "; " + (other.Host
                    ? "host " + State(other) + ", relay " + other.T.State
                    : "guest \"" + GuestWords(other) + "\", match " + other.M.Phase + ", relay " + other.T.State));
            // Unfreezing lets the side be ticked again; the caller drops it next.
            who.Frozen = false;
        }

        private IEnumerator Rematches(Side h, Side g, int n)
        {
            var heaps = new List<long>();
            var skews = new List<long>();
            int agreed = 0;
            string counts0 = null;
            bool sameCounts = true;
            // The loop stops early if the pair falls apart, and then agreed cannot reach n.
            for (int i = 0; i < n && Both(h, g); i++)
            {
                int before = h.Tables.Count, gBefore = g.Tables.Count;
                yield return Round(h, g, null);
                yield return Wait(300);
                if (h.Tables.Count > before && g.Tables.Count > gBefore
                    && h.Tables[h.Tables.Count - 1] == g.Tables[g.Tables.Count - 1])
                {
                    agreed++;
                }
                skews.Add(Math.Abs(h.MayRideAt - g.MayRideAt));
                heaps.Add(Heap());
                // These counts form a fingerprint of the pair after a round; any growth in stored
                // rounds, queued bytes, links or sides makes the next round's string differ.
                string counts = "peers " + h.T.PeerCount + "/" + g.T.PeerCount
                    + ", other " + (h.M.OtherPresent ? 1 : 0) + "/" + (g.M.OtherPresent ? 1 : 0)
                    + ", stored rounds " + h.M.StoredRounds + "/" + g.M.StoredRounds
                    + ", the guest's queued bytes " + g.T.QueuedBytes(1)
                    + ", links " + RelayTransport.OpenLinks
                    + ", sides " + sides.Count;
                Log("rematch " + (i + 1) + ": " + counts + "; heap " + Kb(heaps[heaps.Count - 1]) + "; skew "
                    + skews[skews.Count - 1] + " ms");
                // The second round, index 1, is the baseline; the first round is left out of the
                // comparison.
                if (i == 1) { counts0 = counts; }
                else if (i > 1 && counts != counts0) { sameCounts = false; }
            }
            // The heap trend is measured from the third round, index 2, to the last, and must stay
            // under 2 MiB (2097152 bytes); with fewer than four samples the check fails.
            long heapFrom = heaps.Count > 2 ? heaps[2] : 0;
            long heapLast = heaps.Count > 0 ? heaps[heaps.Count - 1] : 0;
            Fact(n + " rematches: the same table both sides every round", agreed == n,
                agreed + " of " + n + "; start skew (one clock) " + string.Join(", ", skews) + " ms");
            Fact(n + " rematches: the same counts after every round from the second", sameCounts && counts0 != null,
                counts0 ?? "none");
            Fact(n + " rematches: the heap does not climb round over round", heaps.Count > 3 && heapLast - heapFrom < 2097152,
                "after each round (KB, collected): " + string.Join(", ", heaps.ConvertAll(x => (x / 1024).ToString(Ci)))
                + "; from round 3 to the last " + Kb(heapLast - heapFrom));
        }

        private void Drop(Side s)
        {
            if (s == null) { return; }
            // Errors from leaving or closing are ignored so that one broken side cannot stop the
            // run.
            try { s.M.Leave(); } catch { }
            try { s.T.Close(); } catch { }
            s.Frozen = false;
            // The side stays in the list, so Update keeps ticking its transport and match for
            // three more seconds after leaving and closing.
            StartCoroutine(Linger(s));
        }

        private IEnumerator Linger(Side s)
        {
            long t0 = Now;
            while (Now - t0 < 3000) { yield return null; }
            sides.Remove(s);
        }

        private IEnumerator Wait(long ms)
        {
            long t0 = Now;
            // Counts time on the probe's own clock one frame at a time, so waits line up with the
            // Now stamps used everywhere else.
            while (Now - t0 < ms) { yield return null; }
        }

        private static long Heap()
        {
            // Collects, runs finalizers, then collects again before reading, so the number
            // reflects retained memory rather than garbage waiting to be collected.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return GC.GetTotalMemory(true);
        }

        /// <summary>
        /// Integer division truncates, so 1536 bytes prints as "1 KB".
        /// </summary>
        private static string Kb(long b) => (b / 1024).ToString(Ci) + " KB";

        /// <summary>
        /// Negative spans, which come from events that never happened (-1 stamps), print as "-".
        /// </summary>
        private static string Ms(long v) => v >= 0 ? v.ToString(Ci) + " ms" : "-";

        private static string State(Side s)
        {
            return s.Name + " " + s.M.Phase + (s.M.OtherPresent ? " with " + s.M.OtherName : " alone");
        }

        private TrafficSnap Snap(Side s)
        {
            return new TrafficSnap { sent = s.T.Stats.BytesSent, recv = s.T.Stats.BytesReceived, t = Now };
        }

        private string Traffic(Side s, TrafficSnap a)
        {
            // The minimum of 1 ms keeps a snapshot taken the same instant from dividing by zero.
            double secs = Math.Max(0.001, (Now - a.t) / 1000d);
            return string.Format(Ci, "{0:0} B/s out, {1:0} B/s in over {2:0} s (relay payload)",
                (s.T.Stats.BytesSent - a.sent) / secs, (s.T.Stats.BytesReceived - a.recv) / secs, secs);
        }

        private static string TableLine(ResultsTable tb)
        {
            var sb = new StringBuilder();
            // The line holds the round, outcome, winner and each entry's place, finished and clean
            // flags, score and time; two tables agree only if every part matches.
            sb.Append(tb.Round.ToString()).Append(' ').Append(tb.Outcome).Append(" winner ").Append(tb.Winner);
            foreach (var e in tb.Entries)
            {
                sb.Append(" [").Append(e.Place).Append(' ').Append(e.Finished ? "F" : "-").Append(e.Clean ? "C" : "-")
                    .Append(' ').Append(e.Score).Append(' ').Append(e.ElapsedMs).Append(']');
            }
            return sb.ToString();
        }

        private void Fact(string name, bool pass, string value)
        {
            if (pass) { passes++; } else { fails++; }
            string line = "FACT " + name + " | " + (pass ? "PASS" : "FAIL") + " | " + value;
            facts.AppendLine(line);
            Log(line);
            if (!string.IsNullOrEmpty(outFile))
            {
                // The whole fact list is rewritten after each fact, so the out file stays complete
                // even if the process dies later; write errors are ignored.
                try { File.WriteAllText(outFile, facts.ToString()); } catch { }
            }
        }

        private static void Log(string s)
        {
            UnityEngine.Debug.Log("[Accept] " + s);
        }

        private void Finish()
        {
            // Returns at once on a second call, so the sides are closed and the summary written
            // only once.
            if (done) { return; }
            done = true;
            foreach (var s in sides)
            {
                try
                {
                    s.M.Leave();
                    s.T.Close();
                }
                catch { }
            }
            // A run that produced no facts at all is recorded as a failure, so it cannot exit with
            // code 0.
            if (passes + fails == 0) { Fact("the probe made any fact", false, "none"); }
            if (!string.IsNullOrEmpty(outFile))
            {
                // Replaces the file with all facts plus a DONE line, which appears only when
                // Finish is reached.
                try { File.WriteAllText(outFile, facts + "DONE " + passes + " passed, " + fails + " failed\n"); } catch { }
            }
            Log("done, " + passes + " passed, " + fails + " failed");
            // Exit code 1 if any fact failed, otherwise 0.
            Application.Quit(fails != 0 ? 1 : 0);
        }
    }
}
