/*
 * Wraps at most one live match session, either a MatchHost or a MatchGuest, created by Host or
 * Join and dropped when that session reports its end through SessionEnded. Almost every member
 * forwards to the session and returns a neutral value (false, 0, "", -1 or 255) when there is
 * none. The session calls the internal Raise methods to fire the public events. The local player
 * card lives here and each new session gets a copy. Stats and disconnect or reject details of the
 * last ended session stay readable until the next Host or Join clears them.
 */
using System;
using System.Collections.Generic;
using NorvaLor.Menu;

namespace NorvaLor.Online.Match
{
    public sealed class OnlineMatch
    {
        private readonly ICompatibilitySource compat;
        private readonly IRoundIdSource roundIds;
        private MatchEndpoint session;
        /// <summary>
        /// The local player's card. Sessions receive copies, so later changes must go through
        /// SetPlayer to reach a running session.
        /// </summary>
        private PlayerCard me = new PlayerCard();

        public OnlineMatch(ICompatibilitySource compat, IRoundIdSource roundIds)
        {
            this.compat = compat ?? throw new ArgumentNullException(nameof(compat));
            this.roundIds = roundIds ?? throw new ArgumentNullException(nameof(roundIds));
        }

        public event Action<MatchPhase> PhaseChanged;
        public event Action OtherChanged;
        public event SnapshotHandler OtherSnapshot;
        public event PlaceSnapshotHandler PlayerSnapshot;
        public event Action<ResultsTable> ResultsReady;
        public event Action<CancelReason> RoundCancelled;
        public event Action RoundAborted;
        public event Action<DisconnectReason> Disconnected;
        public event Action<RejectReason, CompatPart> TurnedAway;
        public event Action<string> FollowTo;

        /// <summary>
        /// Refuses when a session already exists, the transport is null, or the transport is not
        /// the host side. Earlier ending details are cleared before the new session starts.
        /// </summary>
        public bool Host(ITransport transport, long nowMs)
        {
            if (session != null || transport == null || !transport.IsHost) return false;
            ClearEnding();
            session = new MatchHost(this, transport, compat, roundIds, me.Copy(), nowMs);
            return true;
        }

        /// <summary>
        /// Mirrors Host but needs a non-host transport, and the guest is given no round id source.
        /// </summary>
        public bool Join(ITransport transport, long nowMs)
        {
            if (session != null || transport == null || transport.IsHost) return false;
            ClearEnding();
            session = new MatchGuest(this, transport, compat, me.Copy(), nowMs);
            return true;
        }

        public void Leave() => session?.Leave();
        public void Tick(long nowMs) => session?.Tick(nowMs);

        public MatchPhase Phase => session != null ? session.Phase : MatchPhase.Disconnected;
        public bool InSession => session != null;
        public bool IsHost => session is MatchHost;
        /// <summary>
        /// Returns 255 when there is no session.
        /// </summary>
        public byte MyPlace => session != null ? session.MyPlace : (byte)255;
        /// <summary>
        /// Falls back to the stats kept from the last ended session.
        /// </summary>
        public MatchStats Stats => session != null ? session.Stats : LastStats;
        public MatchStats LastStats { get; private set; } = new MatchStats();
        public string LastFault => session != null ? session.LastFault : null;
        public DisconnectReason LastDisconnect { get; private set; }
        public RejectReason RejectReason { get; private set; }
        public CompatPart RejectPart { get; private set; }

        /// <summary>
        /// A name that is empty after cleaning becomes "RIDER". Null items are rejected, and the
        /// items are copied into a fresh array so later edits to the caller's list do not reach the
        /// card. The card must pass MatchCodec.ValidCard and, during a session, be accepted by the
        /// session. Only then is it stored, so a refused card leaves the previous one in place.
        /// </summary>
        public bool SetPlayer(string name, string riderId, IReadOnlyList<string> items)
        {
            string clean = RiderName.Clean(name);
            var card = new PlayerCard { Name = clean.Length > 0 ? clean : "RIDER", RiderId = riderId };
            if (items == null) return false;
            card.Items = new string[items.Count];
            for (int i = 0; i < items.Count; i++) card.Items[i] = items[i];
            if (!MatchCodec.ValidCard(card)) return false;
            if (session != null && !session.SetCard(card.Copy())) return false;
            me = card;
            return true;
        }

        public string MyName => me.Name;
        public bool MyReady => session != null && session.MyReady;

        public bool SetReady(bool ready) => session != null && session.SetReady(ready);

        /// <summary>
        /// Round control, the lobby clock, mode changes and SendFollow are host-only and return
        /// false on a guest.
        /// </summary>
        public bool StartRound() => session is MatchHost host && host.StartRound();

        public bool CanStartRound => session is MatchHost host && host.CanStartRound;

        /// <summary>
        /// Passes evenIfNotReady: true to the host's StartRound.
        /// </summary>
        public bool StartRoundAnyway() => session is MatchHost host && host.StartRound(evenIfNotReady: true);

        public bool SetLobbyClock(long hostMs) => session is MatchHost host && host.SetLobbyClock(hostMs);

        public bool LobbyClockOn => session != null && session.LobbyClockOn;

        public long LobbyClockLeftMs => session != null ? session.LobbyClockLeftMs : 0;

        public MatchMode Mode => session != null ? session.Mode : MatchMode.OneVsOne;

        public bool SetMode(MatchMode mode) => session is MatchHost host && host.SetMode(mode);

        public int PlayerCount => session != null ? session.PlayerCount : 0;

        public int FirstOtherPlace => session != null ? session.FirstOther : -1;

        public bool AllReady => session != null && session.AllReady;

        /// <summary>
        /// False when there is no session, no seat at that place, or the seat is not present.
        /// </summary>
        public bool PlayerPresent(int place) => session?.SeatAt(place)?.Present == true;

        public string PlayerName(int place) => PlayerPresent(place) ? session.SeatAt(place).Card?.Name ?? "" : "";

        public string PlayerRiderId(int place) => PlayerPresent(place) ? session.SeatAt(place).Card?.RiderId ?? "" : "";

        public System.Collections.Generic.IReadOnlyList<string> PlayerItems(int place) =>
            PlayerPresent(place) && session.SeatAt(place).Card != null ? session.SeatAt(place).Card.Items : System.Array.Empty<string>();

        /// <summary>
        /// The own place is answered from the session's own ready flag, other places from their
        /// seats. Without a session MyPlace is 255, so asking about 255 yields MyReady, which is
        /// false.
        /// </summary>
        public bool PlayerReady(int place) => place == MyPlace ? MyReady : session?.SeatAt(place)?.Ready == true;

        /// <summary>
        /// The own place uses the session's own preview and other places use their seat's preview.
        /// A missing preview reads as 0.
        /// </summary>
        public int PreviewScoreOf(int place)
        {
            if (session == null) return 0;
            if (place == MyPlace) return session.HaveMyPreview ? session.MyPreviewScore : 0;
            var seat = session.SeatAt(place);
            return seat != null && seat.HasPreview ? seat.PreviewScore : 0;
        }

        public bool MayRide => session != null && session.MayRide;

        public long CountdownRemainingMs => session != null ? session.CountdownRemainingMs : 0;
        public long HostNowMs => session != null ? session.HostNow : 0;
        public bool ClockSynced => session != null && session.ClockSynced;

        public long ClockOffsetMs => session != null ? session.ClockOffsetMs : 0;

        /// <summary>
        /// -1 on a host, and also on a guest whose clock is not yet synced.
        /// </summary>
        public long LastRttMs => session is MatchGuest g && g.ClockSynced ? g.LastRttMs : -1;

        public bool ReportPreview(int score, int elapsedMs) =>
            session != null && session.ReportPreview(score, elapsedMs);

        public bool ReportFinish(bool finished, bool clean, int score, int elapsedMs) =>
            session != null && session.ReportFinish(finished, clean, score, elapsedMs);

        public bool IsSesh => session != null && session.IsSesh;
        public bool MyResultGiven => session != null && session.MyResultGiven;
        public bool SeshOn => session != null && session.SeshOn;
        public bool SeshOver => session != null && session.SeshOver;
        public long SeshLeftMs => session != null ? session.SeshLeftMs : 0;

        public bool ReportLap(bool finished, bool clean, int score, int elapsedMs) =>
            session != null && session.ReportLap(finished, clean, score, elapsedMs);

        public bool FinishSesh() => session != null && session.FinishSesh();

        public int LapsOf(int place) => session?.SeatAt(place)?.Laps ?? 0;

        /// <summary>
        /// Both outputs are zeroed when the seat is missing or has no best, and the return value
        /// tells whether they hold a real result.
        /// </summary>
        public bool BestOf(int place, out int score, out int elapsedMs)
        {
            var seat = session?.SeatAt(place);
            score = (seat != null && seat.HasBest) ? seat.BestScore : 0;
            elapsedMs = (seat != null && seat.HasBest) ? seat.BestElapsedMs : 0;
            return seat != null && seat.HasBest;
        }

        public bool JoinedLate => session is MatchGuest g && g.JoinedLate;

        public bool LateJoinOpen => session is MatchHost host && host.LateJoinOpen;

        public bool Abandon() => session != null && session.Abandon();

        public ResultsTable Results => session?.LastResults;
        public bool AcknowledgeResults() => session != null && session.AcknowledgeResults();
        public bool SendSnapshot(byte mode, byte[] data, int offset, int count) =>
            session != null && session.SendSnapshot(mode, data, offset, count);

        /// <summary>
        /// Presence also requires a card, so the Other* readers below can use OtherCard without
        /// null checks.
        /// </summary>
        public bool OtherPresent => session != null && session.OtherPresent && session.OtherCard != null;
        public string OtherName => OtherPresent ? session.OtherCard.Name : "";
        public string OtherRiderId => OtherPresent ? session.OtherCard.RiderId : "";
        public IReadOnlyList<string> OtherItems => OtherPresent ? session.OtherCard.Items : System.Array.Empty<string>();
        public bool OtherReady => OtherPresent && session.OtherReady;
        public bool HasOtherPreview => session != null && session.HasOtherPreview;
        public int OtherPreviewScore => session != null ? session.OtherPreviewScore : 0;
        public int OtherPreviewElapsedMs => session != null ? session.OtherPreviewElapsedMs : 0;

        public RoundId Round => session?.Round ?? default;
        public int StoredRounds => session?.StoredRounds ?? 0;

        /// <summary>
        /// Sums the invocation-list lengths of the listed events. Two PhaseChanged handlers plus
        /// one Disconnected handler give 3.
        /// </summary>
        public int HandlerCount =>
            N(PhaseChanged) + N(OtherChanged) + N(OtherSnapshot) + N(PlayerSnapshot) +
            N(ResultsReady) + N(RoundCancelled) + N(RoundAborted) + N(Disconnected) + N(TurnedAway);

        static int N(Delegate d) => d != null ? d.GetInvocationList().Length : 0;

        internal void RaisePhase(MatchPhase p) => PhaseChanged?.Invoke(p);
        internal void RaiseOtherChanged() => OtherChanged?.Invoke();
        internal void RaiseFollow(string target) => FollowTo?.Invoke(target);

        public bool SetKeeperId(string id) => session != null && session.SetKeeperId(id);

        /// <summary>
        /// The own place reads the session's keeper id, and other places need a present seat. A
        /// null id comes back as "".
        /// </summary>
        public string PlayerKeeperId(int place) =>
            place == MyPlace ? (session?.MyKeeperId ?? "")
                : (PlayerPresent(place) ? (session.SeatAt(place).KeeperId ?? "") : "");

        public bool SendFollow(string target) => session is MatchHost host && host.SendFollow(target);

        internal void RaiseTurnedAway(RejectReason why, CompatPart part) => TurnedAway?.Invoke(why, part);
        /// <summary>
        /// Every snapshot goes to PlayerSnapshot with its place. Only snapshots flagged first are
        /// also forwarded to OtherSnapshot, which carries no place. Both handlers get the whole
        /// payload from offset 0, so payload must not be null.
        /// </summary>
        internal void RaiseSnapshot(byte place, uint seq, byte mode, byte[] payload, bool first)
        {
            PlayerSnapshot?.Invoke(place, seq, mode, payload, 0, payload.Length);
            if (first) OtherSnapshot?.Invoke(seq, mode, payload, 0, payload.Length);
        }
        internal void RaiseResults(ResultsTable t) => ResultsReady?.Invoke(t);
        internal void RaiseRoundCancelled(CancelReason why) => RoundCancelled?.Invoke(why);
        internal void RaiseRoundAborted() => RoundAborted?.Invoke();

        /// <summary>
        /// Calls from a session that is no longer current are ignored. The session's stats, the
        /// reason and, for a guest only, the reject details are kept. The session is cleared before
        /// Disconnected fires, so handlers see InSession false and may call Host or Join again.
        /// </summary>
        internal void SessionEnded(MatchEndpoint s, DisconnectReason why)
        {
            if (!ReferenceEquals(s, session)) return;
            LastStats = s.Stats;
            LastDisconnect = why;
            if (s is MatchGuest g) { RejectReason = g.RejectReason; RejectPart = g.RejectPart; }
            session = null;
            Disconnected?.Invoke(why);
        }

        /// <summary>
        /// LastStats is left alone here, so Stats keeps showing the previous session's numbers
        /// until a new session replaces it.
        /// </summary>
        private void ClearEnding()
        {
            LastDisconnect = DisconnectReason.None;
            RejectReason = RejectReason.None;
            RejectPart = CompatPart.None;
        }
    }
}
