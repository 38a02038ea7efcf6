/*
 * Runs one find-match attempt as a small state machine over an ILobbyDirectory, advanced by the
 * caller's Tick. Start asks the directory for lobbies with room for the party's player count. Tick
 * polls that task and moves either to Following, telling the party to follow the best lobby, or to
 * Open. In Following the leader waits until the friends have gone or FollowWaitS passes, then
 * unlists, queues the target in PartyInbox and leaves the session. In Open the listing is kept in
 * step with the rider count and the phase, and End unlists and returns to Idle.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using NorvaLor.Online.Match;

namespace NorvaLor.Online.Party
{
    /// <summary>
    /// Finds a match for the party:
    /// 
    /// 1. ASK     for lobbies with enough free seats, not this one.
    /// 2. FOLLOW  the best one: tell the party to follow, then leave.
    /// 3. NONE    no lobby had room: open this lobby and list it with its
    ///            riders and free seats.
    /// 
    /// Listing stops once a round starts or the lobby is full. Needs a
    /// directory; a build without one offers nothing.
    /// </summary>
    public sealed class MatchFinder
    {
        /// <summary>How long the leader waits for the friends to go ahead
        /// before following itself.</summary>
        public const float FollowWaitS = 5f;

        /// <summary>
        /// Start is ignored while Searching or Following, and begins a new attempt from any other
        /// step.
        /// </summary>
        public enum Step { Idle, Searching, Following, Open, Failed }

        public Step Now { get; private set; }
        public string Words { get; private set; } = "";

        ILobbyDirectory dir;
        Task<LobbyListing[]> finding;
        Task listing;
        string target = "";
        float followAt;
        /// <summary>
        /// -1 never equals a real rider count, so the first pass in Open always lists.
        /// </summary>
        int listedRiders = -1;
        /// <summary>
        /// Guards the leave in Following so it happens once per attempt.
        /// </summary>
        bool left;

        public void Start(OnlineSession s)
        {
            if (Now == Step.Searching || Now == Step.Following)
                return;
            // The directory is made once and reused; if Make gives null, the next Start tries
            // again.
            dir = dir ?? LobbyDirectories.Make();
            if (dir == null)
            {
                Fail("FIND MATCH IS NOT IN THIS BUILD");
                return;
            }
            // The seat count is the whole party, leader included.
            int seats = s.Match.PlayerCount;
            Now = Step.Searching;
            Words = "";
            left = false;
            // A synchronous throw from Find fails here, while a faulted task is handled in Tick.
            try { finding = dir.Find(seats); }
            catch (Exception e) { Fail(Why(e)); return; }
            Debug.Log("[Online] FACT find match: searching for a lobby with room for "
                + seats);
        }

        void Fail(string why)
        {
            Now = Step.Failed;
            Words = "FIND MATCH FAILED: " + why;
            Debug.Log("[Online] FACT find match: failed (" + why + ")");
        }

        static string Why(Exception e)
        {
            // Task.Exception wraps the cause in an AggregateException, so its first inner
            // exception is used. Only an InvalidOperationException's message is shown, in
            // capitals; anything else gets the generic text.
            Exception inner = e is AggregateException a && a.InnerException != null
                ? a.InnerException : e;
            return inner is InvalidOperationException && !string.IsNullOrEmpty(inner.Message)
                ? inner.Message.ToUpperInvariant() : "THE ONLINE SERVICE DID NOT ANSWER";
        }

        public void Tick(OnlineSession s, string ownJoin, float now)
        {
            // The directory beats every frame whatever the step, even with no match.
            dir?.Tick(now);
            OnlineMatch m = s.Match;
            if (m == null)
                return;
            if (Now == Step.Searching && finding != null && finding.IsCompleted)
            {
                if (finding.IsFaulted || finding.IsCanceled)
                {
                    Fail(Why(finding.Exception));
                    return;
                }
                LobbyListing[] picked = finding.Result;
                // Only the top listing (most riders) is considered; if that is this lobby's own
                // join code, this lobby is opened instead of following itself.
                if (picked.Length > 0 && picked[0].Join != ownJoin)
                {
                    target = picked[0].Join;
                    // Whether the party was told is only logged; the step moves to Following
                    // either way.
                    bool told = m.SendFollow(target);
                    Now = Step.Following;
                    // For example, with now at 100 the leader goes at 105 unless every friend
                    // leaves sooner.
                    followAt = now + FollowWaitS;
                    Debug.Log("[Online] FACT find match: a lobby with room ("
                        + picked[0].Riders + " in, " + picked[0].Free + " free); the party follows ("
                        + (told ? "told" : "not told") + ", " + (m.PlayerCount - 1) + " friends)");
                }
                else
                {
                    Now = Step.Open;
                    listedRiders = -1;
                    Debug.Log("[Online] FACT find match: no lobby has room for " + m.PlayerCount + "; mine is open to everyone");
                }
            }
            if (Now == Step.Following && !left)
            {
                // A player count of 1 means only the leader is left.
                if (m.PlayerCount <= 1 || now >= followAt)
                {
                    left = true;
                    Debug.Log("[Online] find match: the leader follows " + (m.PlayerCount <= 1 ? "(every friend has gone ahead)" : "(" + (m.PlayerCount - 1) + " friends still here after " + FollowWaitS + " s)"));
                    // This lobby is no longer wanted, so it stops being listed.
                    if (dir != null && dir.Listed)
                        dir.Unlist();
                    // The leader rejoins through the same inbox an invite link uses. OfferTarget
                    // may refuse a target that is not a join code.
                    PartyInbox.OfferTarget(target);
                    s.Leave("FIND MATCH: to a lobby with room");
                }
            }
            if (Now == Step.Open)
            {
                // A lobby waiting in the station with free seats is listed,
                // and listed again whenever its rider count changes.
                bool lobby = m.Phase == MatchPhase.Station;
                int riders = m.PlayerCount;
                // For example, 3 riders gives 5 free; 8 riders gives 0, which takes the unlist
                // branch.
                int free = 8 - riders;
                if (lobby && free > 0 && ownJoin.Length > 0)
                {
                    // A count change that arrives while a write is still pending is picked up on a
                    // later Tick, because listedRiders still differs.
                    if (riders != listedRiders && (listing == null || listing.IsCompleted))
                    {
                        listedRiders = riders;
                        listing = Safe(dir.List(ownJoin, riders, free));
                        Debug.Log("[Online] FACT find match: my lobby is listed ("
                            + riders + " in, " + free + " free)");
                    }
                }
                else if (dir.Listed && (listing == null || listing.IsCompleted))
                {
                    // Resetting to -1 makes the lobby list again once it is back in the station
                    // with seats.
                    listedRiders = -1;
                    listing = Safe(dir.Unlist());
                    Debug.Log("[Online] find match: my lobby is unlisted ("
                        + (free <= 0 ? "full" : "a round is on") + ")");
                }
            }
        }

        /// <summary>
        /// Callers never await these tasks, so failures are logged here as warnings.
        /// </summary>
        static async Task Safe(Task t)
        {
            try { await t; }
            catch (Exception e)
            {
                Debug.LogWarning("[Online] lobby directory: " + e.GetType().Name + ": " + e.Message);
            }
        }

        public void End()
        {
            // The unlist is started but not waited for.
            if (dir != null && dir.Listed)
                Safe(dir.Unlist());
            Now = Step.Idle;
        }

        /// <summary>
        /// The caller supplies the dot count to animate the search text.
        /// </summary>
        public string Line(int dots)
        {
            switch (Now)
            {
                case Step.Searching: return "FINDING A LOBBY" + new string('.', dots);
                case Step.Following: return "LOBBY FOUND: JOINING WITH YOUR PARTY";
                case Step.Open: return "NO LOBBY HAD ROOM: YOURS IS OPEN TO EVERYONE";
                case Step.Failed: return Words;
                default: return "";
            }
        }
    }
}
