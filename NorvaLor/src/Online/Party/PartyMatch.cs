using System;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Party
{
    /// <summary>The settled party's riders, for the party's standings.</summary>
    public static class PartyMatch
    {
        /// <summary>Invoked once a settled party match ends. The string is
        /// the match's id, the array the riders' ids.</summary>
        public static event Action<string, string[]> Ended;

        /// <summary>Tells a party match's end on.</summary>
        internal static void Raise(string matchId, string[] ids)
        {
            // The handler list is copied once, so the null check and the call see the same
            // delegate even if a handler is removed in between.
            var fn = Ended;
            if (fn == null) return;
            // A throwing handler is logged by exception type only and never reaches the code that
            // ended the match.
            try { fn(matchId, ids); }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Online] a party match's report failed: "
                    + e.GetType().Name);
            }
        }

        /// <summary>Which riders the match's ending concerns: the match's own
        /// keeper ids, us first, nothing twice, nothing blank.</summary>
        public static string[] Riders(OnlineMatch m, ResultsTable t)
        {
            var ids = new System.Collections.Generic.List<string>();
            void Take(string id)
            {
                if (MatchCodec.KeeperIdOk(id) && !ids.Contains(id)) ids.Add(id);
            }
            // Our own id is taken first, so it leads whenever it passes KeeperIdOk; Contains drops
            // it when the table lists us again.
            Take(m.PlayerKeeperId(m.MyPlace));
            if (t != null)
                foreach (var e in t.Entries) Take(m.PlayerKeeperId(e.Place));
            return ids.ToArray();
        }

        /// <summary>The id a settled party match is reported by. The account's
        /// player id, else this session's unity id, else nothing to report to.
        /// A mock wires <see cref="TestId"/>.</summary>
        public static string MyId()
        {
            // A set TestId wins even over a signed-in session.
            if (!string.IsNullOrEmpty(TestId)) return TestId;
            if (Services.KeeperSession.SignedIn
                && !string.IsNullOrEmpty(Services.KeeperSession.Current.PlayerId))
                return Services.KeeperSession.Current.PlayerId;
            // A missing id source, a null result or any exception from it all give an empty
            // string.
            try { return OnlineSession.UnityPlayerId?.Invoke() ?? ""; }
            catch (Exception) { return ""; }
        }

        public static string TestId;
    }
}
