/*
 * Runs the host side of an online match: the host always holds place 0 and its own clock is match
 * time, while connected peers wait in a pending map until a HELO passes the compatibility and
 * capacity checks and seats them in one of places 1 to 7. Guest messages enter through Dispatch,
 * which checks sender, round id and phase, records the change in seat records or the per-place
 * arrays, and relays it to the other guests. Step expires pending peers and moves a round from
 * Countdown through Riding to Results and back to Station. StartRound mints a fresh id, fixes the
 * rider bitmask and broadcasts the offer; Close builds and decides the table; CloseRoundState
 * clears the per-round arrays before each return to Station from a round.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Online.Match
{
public sealed class MatchHost : MatchEndpoint
{
    /// <summary>
    /// Regular round length, and also the cap for accepted times: AcceptResult and AcceptLap turn a
    /// finished time above it into an unfinished one, in a sesh too.
    /// </summary>
    public static int RoundLengthMs = 120000;
    /// <summary>Sesh round length in ms, or 0 for a regular round. Set BEFORE hosting.</summary>
    public static int SeshLengthMs;

    /// <summary>
    /// Keyed by transport peer id; capped at 8 entries by PeerConnected, and Step drops entries
    /// older than 10 s.
    /// </summary>
    readonly Dictionary<int, PeerState> pending = new Dictionary<int, PeerState>(); // connected, not yet seated
    /// <summary>
    /// Reused buffer of expired peer ids, so pending is not modified while it is being enumerated.
    /// </summary>
    readonly List<int> scratch = new List<int>();
    /// <summary>
    /// Indexed by place; index 0 stays null because the host's own seat is Seats[0], so guest loops
    /// start at 1.
    /// </summary>
    readonly PeerState[] guests = new PeerState[8];
    readonly IRoundIdSource ids;
    /// <summary>
    /// Indexed by place; StartRound sets the host's own entry and JoinLate sets a late joiner's, so
    /// only countdown guests need to ack.
    /// </summary>
    readonly bool[] acked = new bool[8];          // saw StartRound for this round
    /// <summary>
    /// Indexed by place; null means that rider has not handed in, which AllResultsIn and
    /// EveryRiderAcked test.
    /// </summary>
    readonly ResultEntry[] results = new ResultEntry[8];
    readonly bool[] resultsAcked = new bool[8];   // confirmed RESULTS (guest sends from Results phase)
    /// <summary>
    /// Bit n set means place n rides; e.g. places 0, 2 and 3 give 0b1101 = 13.
    /// </summary>
    int riders;                 // who this round carries
    long resultsAt;             // Now when RESULTS began — only for the 60 s ack timeout, set at Results
    /// <summary>
    /// RoundIs counts a message for this id as Duplicate rather than Stale, and StartRound refuses
    /// to mint it again.
    /// </summary>
    RoundId lastRound;          // the round before the current one, for reject classification

    /// <summary>
    /// The host seats itself at place 0 and starts in Station.
    /// </summary>
    public MatchHost(OnlineMatch owner, ITransport t, ICompatibilitySource compat, IRoundIdSource ids,
                     PlayerCard me, long now) : base(owner, t, compat, me, now)
    {
        this.ids = ids;
        Seats[0].Present = true;
        Seats[0].Card = me;
        SetPhase(MatchPhase.Station);
    }

    public override byte MyPlace => 0;
    /// <summary>
    /// Host time is just Now, so the host never needs a clock sync.
    /// </summary>
    public override long HostNow => Now;
    public override bool ClockSynced => true;
    public override long ClockOffsetMs => 0; // the host's clock IS host time

    /// <summary>
    /// Returns the transport peer of the lowest seated guest, or -1 when no guest is seated.
    /// </summary>
    public override int OtherPeer { get { for (int i = 1; i < guests.Length; i++) if (guests[i] != null) return guests[i].Peer; return -1; } }
    public int PendingCount => pending.Count;
    public int GuestCount { get { int n = 0; for (int i = 1; i < guests.Length; i++) if (guests[i] != null) n++; return n; } }

    /// <summary>
    /// Seated guests are searched first, then pending peers; an unknown peer gives null.
    /// </summary>
    protected override PeerState PeerFor(int peer)
    {
        for (int i = 1; i < guests.Length; i++)
            if (guests[i] != null && guests[i].Peer == peer) return guests[i];
        return pending.TryGetValue(peer, out PeerState ps) ? ps : null;
    }

    protected override void PeerConnected(int peer)
    {
        // A repeated connect for a known peer is ignored so its existing state is not replaced.
        if (PeerFor(peer) != null) return;
        if (pending.Count >= 8) { T.Disconnect(peer); Stats.Removed++; return; } // server-full equivalent
        pending[peer] = new PeerState(peer, Now, 1); // Place unknown until HELO
    }

    /// <summary>
    /// A pending peer is simply forgotten; a seated guest goes through GuestGone so the others are
    /// told.
    /// </summary>
    protected override void PeerGone(int peer)
    {
        if (pending.Remove(peer)) return;
        var ps = PeerFor(peer);
        if (ps != null) GuestGone(ps.Place);
    }

    /// <summary>
    /// Sends only to seated guests, never to pending peers; except = -1 reaches every guest.
    /// </summary>
    protected override void Broadcast(MatchChannel ch, MatchMessage m, int except)
    {
        for (int i = 1; i < guests.Length; i++)
            if (guests[i] != null && guests[i].Peer != except) Send(guests[i].Peer, ch, m);
    }

    bool Riding(int place) => (riders & (1 << place)) != 0;

    /// <summary>
    /// Counts places whose rider bit is set and whose seat is still present.
    /// </summary>
    int PresentRiders()
    {
        int n = 0;
        for (int i = 0; i < 8; i++) if (Riding(i) && Seats[i].Present) n++;
        return n;
    }

    void GuestGone(byte place)
    {
        // 255 marks a peer that was never seated, so there is nothing to free.
        if (place == 255 || guests[place] == null) return;
        bool inRound = Phase == MatchPhase.Countdown || Phase == MatchPhase.Riding;
        bool wasRider = inRound && Riding(place);
        guests[place] = null;
        ResetSeat(place);       // record gone, results close, acks clear; rider bit untouched
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.PlayerGone, Place = place }, -1);
        if (Phase != MatchPhase.Station)
        {
            // The round is abandoned when fewer than two players remain, or, in Results, when no
            // guest is left; the abort event is raised only if the round was still in Countdown or
            // Riding. Otherwise a departed rider without a result gets a NoResult entry, since its
            // rider bit stays set and AllResultsIn would keep waiting for it.
            if (PlayerCount < 2 || (!inRound && GuestCount == 0))
            { CloseRoundState(); SetPhase(MatchPhase.Station); if (inRound) Owner.RaiseRoundAborted(); }
            else if (wasRider && results[place] == null)
                results[place] = new ResultEntry { Place = place, NoResult = true };
        }
        Owner.RaiseOtherChanged();
    }

    // ---- malformed / reject ---------------------------------------------------
    protected override bool OnMalformed(PeerState ps, CodecError err, byte kind)
    {
        // HELO from an unknown version is an actual reject.
        if (pending.ContainsKey(ps.Peer) && kind == (byte)MsgKind.Hello && err == CodecError.UnknownVersion)
        { Reject(ps, RejectReason.Incompatible, CompatPart.Protocol); return true; }
        // Every other malformed case returns false, including a bad-version HELO from a peer that
        // is already seated.
        return false;
    }

    protected override void TooManyMalformed(PeerState ps)
    {
        Stats.Removed++;
        // Leave goes out before the disconnect so the peer learns why; a seated peer then passes
        // through GuestGone so the others are told.
        Send(ps.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Leave, Leave = LeaveReason.Malformed });
        T.Disconnect(ps.Peer);
        if (ps.Place != 255) GuestGone(ps.Place);
        else pending.Remove(ps.Peer);
    }

    void Reject(PeerState p, RejectReason why, CompatPart part = CompatPart.None)
    {
        // The reply is sent before disconnecting; the peer is only removed from pending, as
        // callers reject peers that are not yet seated.
        Send(p.Peer, MatchChannel.Reliable, new MatchMessage
        { Kind = MsgKind.Reject, RejectReason = why, Part = part });
        // Turned away, so Disconnected never fires to say why — say it here instead.
        Owner.RaiseTurnedAway(why, part);
        T.Disconnect(p.Peer);
        pending.Remove(p.Peer);
    }

    // ---- HELO -----------------------------------------------------------------
    void Hello(PeerState p, MatchMessage m)
    {
        // 1. Compatibility.
        CompatPart bad = CompatRecord.FirstDifference(CompatSource.Current, m.Compat);
        // Only the first differing part, in FirstDifference's order, is reported back.
        if (bad != CompatPart.None) { Reject(p, RejectReason.Incompatible, bad); return; }
        // 2. Full.
        bool inRound = Phase != MatchPhase.Station;
        // Once Station has passed, a peer is admitted only while LateJoinOpen holds.
        if (inRound && !LateJoinOpen) { Reject(p, RejectReason.InRound); return; }
        int seat = -1;
        // The seat search runs only below the mode's capacity: in OneVOne (capacity 2) with the
        // host and one guest, seat stays -1 and the peer is rejected.
        if (PlayerCount < MatchModes.Capacity(Mode))
            for (int i = 1; i < 8; i++) if (guests[i] == null) { seat = i; break; }
        if (seat < 0) { Reject(p, inRound ? RejectReason.InRound : RejectReason.Full); return; }

        // 3. Accept.
        pending.Remove(p.Peer);
        // Place is set before the peer enters guests, so later Dispatch calls skip the HELO
        // branch.
        p.Place = (byte)seat;
        guests[seat] = p;
        ResetSeat(seat);
        Seat rec = Seats[seat];
        rec.Present = true;
        // The cleaned card is stored and is what the other guests receive.
        rec.Card = CleanCard(m.Player);
        // Welcome always reports Station, even to a late joiner; JoinLate's StartRound offer
        // follows it in that case.
        Send(p.Peer, MatchChannel.Reliable, new MatchMessage
        { Kind = MsgKind.Welcome, Place = (byte)seat, Phase = MatchPhase.Station, GameMode = Mode, Ready = MyReady, Player = Me });
        // The lobby clock is only passed on while in Station and while a start time is set.
        if (LobbyClockHostMs > 0 && Phase == MatchPhase.Station)
            Send(p.Peer, MatchChannel.Reliable, new MatchMessage
            { Kind = MsgKind.LobbyClock, StartHostMs = LobbyClockHostMs });
        // 4. Identity — everyone to the newcomer, newcomer to everyone.
        for (int i = 1; i < 8; i++)
        {
            // The loop starts at 1 because the host's own card and ready flag already travel in
            // Welcome.
            if (i == seat || !Seats[i].Present) continue;
            Send(p.Peer, MatchChannel.Reliable, new MatchMessage
            { Kind = MsgKind.PlayerInfo, Place = (byte)i, Player = Seats[i].Card });
            if (Seats[i].Ready)
                Send(p.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Ready, Place = (byte)i, Ready = true });
        }
        // The newcomer is excluded; it already knows its own card.
        Broadcast(MatchChannel.Reliable, new MatchMessage
        { Kind = MsgKind.PlayerInfo, Place = (byte)seat, Player = rec.Card }, p.Peer);
        // Keeper ids: mine and every other guest's to the newcomer.
        if (MyKeeperId.Length > 0)
            Send(p.Peer, MatchChannel.Reliable, new MatchMessage
            { Kind = MsgKind.KeeperId, Place = 0, KeeperId = MyKeeperId });
        for (int i = 1; i < 8; i++)
            if (i != seat && Seats[i].Present && Seats[i].KeeperId.Length > 0)
                Send(p.Peer, MatchChannel.Reliable, new MatchMessage
                { Kind = MsgKind.KeeperId, Place = (byte)i, KeeperId = Seats[i].KeeperId });
        // JoinLate runs after the identity exchange, so the offer arrives after the newcomer knows
        // every seat.
        if (inRound) JoinLate(p, (byte)seat);
        Owner.RaiseOtherChanged();
    }

    /// <summary>
    /// For example, with a deadline of 130000 host ms, late joins stay open until Now reaches
    /// 119999.
    /// </summary>
    public bool LateJoinOpen => Phase == MatchPhase.Riding && IsSesh && Now < DeadlineHostMs - 10000;

    // A late arrival gets the running round's offer — same start, same length, everyone else already ridden.
    void JoinLate(PeerState p, byte place)
    {
        // The late joiner becomes a rider, so Close and AllResultsIn treat it like the others.
        riders |= 1 << place;
        acked[place] = true; // no StartAck wait — the round is already running
        // The offer reuses the running round's start and deadline, so the late joiner rides the
        // same window.
        var offer = new MatchMessage { Kind = MsgKind.StartRound, Round = Round,
            CourseHash = CompatSource.Current.CourseHash, RulesHash = CompatSource.Current.RulesHash,
            StartHostMs = StartHostMs, DeadlineHostMs = DeadlineHostMs, GameMode = Mode,
            Riders = (byte)riders, Sesh = true, Late = true };
        Send(p.Peer, MatchChannel.Reliable, offer);
        // Only seats with at least one lap are replayed; score and time are sent as 0 when that
        // seat has no best.
        for (byte i = 0; i < 8; i++)
        {
            var seat = Seats[i];
            if (i == place || !seat.Present || seat.Laps == 0) continue;
            Send(p.Peer, MatchChannel.Reliable, new MatchMessage {
                Kind = MsgKind.Lap, Place = i, Round = Round, LapNo = (ushort)seat.Laps,
                Finished = seat.HasBest, Clean = seat.BestClean,
                Score = seat.HasBest ? seat.BestScore : 0, ElapsedMs = seat.HasBest ? seat.BestElapsedMs : 0 });
        }
    }

    // ---- dispatch -------------------------------------------------------------
    protected override void Dispatch(PeerState from, MatchMessage m)
    {
        // An unseated peer may only send Hello or Leave.
        if (from.Place == 255)
        {
            if (m.Kind == MsgKind.Hello) Hello(from, m);
            else if (m.Kind == MsgKind.Leave) { pending.Remove(from.Peer); T.Disconnect(from.Peer); }
            else Stats.WrongPhase++; // anything else before HELO
            return;
        }
        byte place = from.Place;

        switch (m.Kind)
        {
            // A second HELO from an already seated guest is counted and ignored.
            case MsgKind.Hello: Stats.WrongPhase++; break;

            case MsgKind.PlayerInfo:
                // A guest may only speak for its own place.
                if (m.Place != place) { Stats.WrongSender++; break; }
                if (Phase != MatchPhase.Station) { Stats.WrongPhase++; break; }
                Seats[place].Card = CleanCard(m.Player);
                Broadcast(MatchChannel.Reliable, new MatchMessage
                { Kind = MsgKind.PlayerInfo, Place = place, Player = Seats[place].Card }, from.Peer);
                Owner.RaiseOtherChanged();
                break;

            case MsgKind.KeeperId:
                if (m.Place != place) { Stats.WrongSender++; break; }
                if (Seats[place].KeeperId == m.KeeperId) break; // idempotent re-announce — heal, no rebroadcast
                Seats[place].KeeperId = m.KeeperId;
                // Forwarding to other guests only; the sender already has it.
                Broadcast(MatchChannel.Reliable, m, from.Peer); // forwarded verbatim — SENDER untouched
                Owner.RaiseOtherChanged();
                break;

            case MsgKind.Ready:
                if (m.Place != place) { Stats.WrongSender++; break; }
                if (Phase != MatchPhase.Station) { Stats.WrongPhase++; break; }
                if (Seats[place].Ready == m.Ready) break; // idempotent re-announce: healing, not an error
                Seats[place].Ready = m.Ready;
                Broadcast(MatchChannel.Reliable, new MatchMessage
                { Kind = MsgKind.Ready, Place = place, Ready = m.Ready }, from.Peer);
                Owner.RaiseOtherChanged();
                break;

            case MsgKind.StartAck:
                // RoundIs does its own stale or duplicate counting, so a mismatch just breaks.
                if (!RoundIs(m.Round)) break;
                if (Phase != MatchPhase.Countdown) { Stats.WrongPhase++; break; }
                if (acked[place]) { Stats.Duplicate++; break; }
                acked[place] = true;
                break;

            case MsgKind.ScorePreview:
                if (m.Place != place) { Stats.WrongSender++; break; }
                if (!RoundIs(m.Round)) break;
                if (Phase != MatchPhase.Riding) { Stats.WrongPhase++; break; }
                // Once a rider has handed in, its previews are stale.
                if (results[place] != null) { Stats.Stale++; break; }
                // Relayed unreliably, and only when TakePreview accepts it.
                if (TakePreview(m)) Broadcast(MatchChannel.Unreliable, m, from.Peer);
                break;

            case MsgKind.Result:
                if (m.Place != place) { Stats.WrongSender++; break; }
                // Results are not relayed one by one; guests receive them in Close's table.
                AcceptResult(place, m);
                break;

            case MsgKind.Lap:
                if (m.Place != place) { Stats.WrongSender++; break; }
                // An accepted lap is relayed reliably, with Finished already cleared by AcceptLap
                // if it ran over the clock.
                if (AcceptLap(place, m)) Broadcast(MatchChannel.Reliable, m, from.Peer);
                break;

            case MsgKind.ResultsAck: // guest confirms it is still holding the table
                if (RoundIs(m.Round))   // an ack before RESULTS exists is still stale, not wrong-phase
                {
                    if (Phase != MatchPhase.Results) { Stats.WrongPhase++; break; }
                    if (resultsAcked[place]) { Stats.Duplicate++; break; }
                    resultsAcked[place] = true;
                }
                break;

            case MsgKind.Snapshot:
                if (m.Place != place) { Stats.WrongSender++; break; }
                if (ReceiveSnapshot(m)) Broadcast(MatchChannel.Unreliable, m, from.Peer);
                break;

            case MsgKind.TimePing:
                // Echoes the guest's T0 along with the host's current time.
                Send(from.Peer, MatchChannel.Unreliable, new MatchMessage
                { Kind = MsgKind.TimePong, T0 = m.T0, HostMs = Now });
                break;

            case MsgKind.Leave:
                T.Disconnect(from.Peer);
                // The disconnect comes first, then GuestGone frees the seat and tells the rest.
                GuestGone(place);
                break;

            default: Stats.WrongSender++; break; // anything only the host sends
        }
    }

    /// <summary>
    /// Between rounds Round is None, so nothing matches; a miss equal to the previous round counts
    /// as Duplicate, any other as Stale.
    /// </summary>
    bool RoundIs(RoundId r)
    {
        if (!Round.IsNone && r == Round) return true;
        if (r == lastRound) Stats.Duplicate++; else Stats.Stale++;
        return false;
    }

    bool AcceptResult(byte place, MatchMessage m)
    {
        if (!RoundIs(m.Round)) return false;
        // After Close, a late result is treated as a repeat, not as a phase error.
        if (Phase == MatchPhase.Results) { Stats.Duplicate++; return false; }
        if (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding) { Stats.WrongPhase++; return false; }
        if (!Riding(place)) { Stats.WrongPhase++; return false; }   // not this round's rider
        if (results[place] != null) { Stats.Duplicate++; return false; }
        bool finished = m.Finished;
        if (finished && Phase == MatchPhase.Countdown) { Stats.WrongPhase++; return false; } // "GO" has not been shown
        // E.g. a finished time of 125000 ms against 120000 is stored as unfinished.
        if (finished && m.ElapsedMs > RoundLengthMs) finished = false; // over the clock
        // In a sesh the message's figures are not used; the entry comes from the seat's best-lap
        // board.
        results[place] = IsSesh ? Seats[place].BoardEntry(place) : new ResultEntry
        { Place = place, Finished = finished, Clean = m.Clean, Score = m.Score, ElapsedMs = m.ElapsedMs };
        if (place != MyPlace) Owner.RaiseOtherChanged();
        return true;
    }

    // A lap only exists personally in a Sesh on an open round, and only if new or better.
    bool AcceptLap(byte place, MatchMessage m)
    {
        // Late laps are checked against the current round, so a lap from a previous round is
        // counted and dropped.
        if (!RoundIs(m.Round)) return false;
        if (!IsSesh || Phase != MatchPhase.Riding || !Riding(place)) { Stats.WrongPhase++; return false; }
        if (results[place] != null) { Stats.Stale++; return false; } // already handed in
        // This edits the message itself, so Dispatch relays it with Finished cleared.
        if (m.Finished && m.ElapsedMs > RoundLengthMs) m.Finished = false; // over the clock
        // The host's own laps go straight to its seat record; guest laps go through TakeLap.
        if (place == MyPlace) return Seats[place].TakeLap(m.LapNo, m.Finished, m.Clean, m.Score, m.ElapsedMs);
        return TakeLap(m);
    }

    /// <summary>
    /// The host's own lap takes the same checks as a guest's before it is sent to all guests.
    /// </summary>
    protected override bool SendLap(MatchMessage m)
    {
        if (!AcceptLap(MyPlace, m)) return false;
        Broadcast(MatchChannel.Reliable, m, -1);
        return true;
    }

    /// <summary>
    /// Also true when no one rides; a departed rider only stops blocking once GuestGone has filled
    /// its entry.
    /// </summary>
    bool AllResultsIn()
    {
        for (int i = 0; i < 8; i++) if (Riding(i) && results[i] == null) return false;
        return true;
    }

    protected override void Step()
    {
        // pending cleanup
        if (pending.Count > 0)
        {
            scratch.Clear();
            // Peers that have sent no HELO within 10 s are dropped.
            foreach (var kv in pending) if (Now - kv.Value.ConnectedAt > 10000) scratch.Add(kv.Key);
            foreach (int peer in scratch) { pending.Remove(peer); T.Disconnect(peer); Stats.Removed++; }
        }

        switch (Phase)
        {
            case MatchPhase.Countdown:
                // Every rider can hand in during the countdown, for example with unfinished
                // results, so the round closes at once.
                if (AllResultsIn())  // every rider has already handed in
                { Close(); break; }
                // Acks are checked from 500 ms before GO: with StartRound at Now = T, from T +
                // 2500.
                if (Now >= StartHostMs - 500 && !EveryRiderAcked()) { Cancel(CancelReason.NoAck); break; }
                if (Now >= StartHostMs) SetPhase(MatchPhase.Riding);
                break;
            case MatchPhase.Riding:
                // A regular round closes 1 s after the deadline; a sesh gets a further 120 s,
                // closing at deadline + 121000.
                if (AllResultsIn() || Now >= DeadlineHostMs + (IsSesh ? 120000 : 0) + 1000) Close();
                else SendPreviewIfDue();
                break;
            case MatchPhase.Results:
                // Leaves Results when every rider has acknowledged or 60 s after Close.
                if (AllAcked() || Now >= resultsAt + 60000) ReturnToStation();
                break;
        }
    }

    bool EveryRiderAcked()
    {
        // The host is skipped; absent riders and riders that already handed in are excused.
        for (int i = 1; i < 8; i++)
        {
            if (!Riding(i) || !Seats[i].Present || results[i] != null) continue;
            if (!acked[i]) return false;
        }
        return true;
    }

    bool AllAcked()
    {
        for (int i = 0; i < 8; i++)
        {
            // The host counts here, its ack coming from AcknowledgeResults; absent guests are
            // excused.
            if (!Riding(i)) continue;
            if (i != MyPlace && !Seats[i].Present) continue;
            if (!resultsAcked[i]) return false;
        }
        return true;
    }

    void Close()
    {
        var table = new ResultsTable { Round = Round, Mode = Mode, Sesh = IsSesh };
        for (byte i = 0; i < 8; i++)
        {
            if (!Riding(i)) continue;
            // Entries follow place order 0 to 7; stored results are copied, and a missing one
            // becomes the seat's board entry in a sesh if present, else NoResult.
            table.Entries.Add(results[i]?.Copy()
                ?? (IsSesh && Seats[i].Present ? Seats[i].BoardEntry(i)
                : new ResultEntry { Place = i, NoResult = true }));
        }
        MatchRule.Decide(table);
        LastResults = table;
        // Starts the 60 s ack timeout that Step checks.
        resultsAt = Now;
        for (int i = 0; i < resultsAcked.Length; i++) resultsAcked[i] = false;
        // Guests receive the table before the phase changes and the local event is raised.
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Results, Table = table }, -1);
        SetPhase(MatchPhase.Results);
        Owner.RaiseResults(table);
    }

    void ReturnToStation()
    {
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.ReturnToStation, Round = Round }, -1);
        CloseRoundState();
        SetPhase(MatchPhase.Station);
        Owner.RaiseOtherChanged();
    }

    void Cancel(CancelReason why)
    {
        Broadcast(MatchChannel.Reliable,
            new MatchMessage { Kind = MsgKind.CancelRound, Round = Round, Cancel = why }, -1);
        CloseRoundState();
        SetPhase(MatchPhase.Station);
        Owner.RaiseRoundCancelled(why);
    }

    void CloseRoundState()
    {
        // A None round is never recorded, so lastRound keeps the last real id.
        if (!Round.IsNone) lastRound = Round;
        EndRound();
        riders = 0;
        // Clears per-round arrays for all 8 places, including the host's.
        for (int i = 0; i < 8; i++) { acked[i] = false; results[i] = null; resultsAcked[i] = false; }
    }

    // ---- lobby API ------------------------------------------------------------
    public bool CanStartRound => Phase == MatchPhase.Station && AllReady;

    /// <summary>
    /// Keeps the everyone-ready gate.
    /// </summary>
    public bool StartRound() => StartRound(false);
    /// <summary>Start a round; with evenIfNotReady the everyone-readies gate is skipped,
    /// but the station still needs at least two players.</summary>
    public bool StartRound(bool evenIfNotReady)
    {
        // Without the override, CanStartRound decides; with it, only Station and at least two
        // players are required.
        if (!evenIfNotReady ? !CanStartRound : (Phase != MatchPhase.Station || PlayerCount < 2)) return false;
        // Starting a round cancels any lobby countdown.
        LobbyClockHostMs = 0;
        RoundId id = ids.NextRoundId();
        // Up to four retries, five draws in all, to avoid None or a repeat of the previous id.
        for (int tries = 0; tries < 4 && (id.IsNone || id == lastRound); tries++)
            id = ids.NextRoundId();
        if (id.IsNone || id == lastRound) return false;           // minting has failed — refuse to open a round rather than alias one
        // Clearing comes before the new rider mask is set, since CloseRoundState zeroes riders.
        CloseRoundState();
        int mask = 0;
        // Every present seat rides, the host included.
        for (int i = 0; i < 8; i++) if (Seats[i].Present) mask |= 1 << i;
        riders = mask;
        // Gives a 3 s countdown before GO.
        long startHost = Now + 3000;
        bool sesh = SeshLengthMs > 0;
        // A sesh length is clamped to 10 s to 10 min: 5000 becomes 10000 and 900000 becomes
        // 600000.
        int len = sesh ? Math.Max(10000, Math.Min(600000, SeshLengthMs)) : RoundLengthMs;
        // len is the rule the host SIMULATES, so it is the rule its results are measured against.
        BeginRound(id, startHost, startHost + len, sesh);
        // The host never sends itself a StartAck.
        acked[MyPlace] = true;
        var compat = CompatSource.Current;
        Broadcast(MatchChannel.Reliable, new MatchMessage
        { Kind = MsgKind.StartRound, Round = id,
          CourseHash = compat.CourseHash, RulesHash = compat.RulesHash,
          StartHostMs = startHost, DeadlineHostMs = DeadlineHostMs,
          GameMode = Mode, Riders = (byte)mask, Sesh = sesh }, -1);
        SetPhase(MatchPhase.Countdown);
        Owner.RaiseOtherChanged();
        return true;
    }

    // ---- station-phase controls -------------------------------------------
    /// <summary>Recommend a follow target to every guest.</summary>
    public bool SendFollow(string target)
    {
        // Only in Station, and only for targets MatchCodec.FollowTarget accepts.
        if (Phase != MatchPhase.Station || !MatchCodec.FollowTarget(target)) return false;
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Follow, Target = target }, -1);
        return true;
    }
    public bool SetLobbyClock(long hostMs)
    {
        // Zero clears the clock in any phase; a positive start time is allowed only in Station.
        // Setting the same value succeeds without a rebroadcast.
        if (hostMs < 0 || (hostMs > 0 && Phase != MatchPhase.Station)) return false;
        if (hostMs == LobbyClockHostMs) return true;
        LobbyClockHostMs = hostMs;
        Broadcast(MatchChannel.Reliable, new MatchMessage
        { Kind = MsgKind.LobbyClock, StartHostMs = hostMs }, -1);
        Owner.RaiseOtherChanged();
        return true;
    }

    public bool SetMode(MatchMode mode)
    {
        if (Phase != MatchPhase.Station || !MatchModes.Valid((byte)mode)) return false;
        if (mode == Mode) return true;
        // E.g. switching to OneVOne with three players present is refused.
        if (PlayerCount > MatchModes.Capacity(mode)) return false; // cannot seat the present lobby
        Mode = mode;
        // A mode change clears everyone's readiness, so a new round needs fresh readies.
        ClearAllReady();
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Mode, GameMode = mode }, -1);
        Owner.RaiseOtherChanged();
        return true;
    }

    protected override void SendKeeperId()
        => Broadcast(MatchChannel.Reliable,
            new MatchMessage { Kind = MsgKind.KeeperId, Place = 0, KeeperId = MyKeeperId },
            -1);

    /// <summary>
    /// Only in Station; an unchanged flag succeeds without a rebroadcast.
    /// </summary>
    public override bool SetReady(bool ready)
    {
        if (Phase != MatchPhase.Station) return false;
        if (MyReady == ready) return true;
        MyReady = ready;
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Ready, Place = MyPlace, Ready = ready }, -1);
        return true;
    }

    /// <summary>
    /// Updates both the host's card and its seat record so the two stay in step.
    /// </summary>
    public override bool SetCard(PlayerCard card)
    {
        if (Phase != MatchPhase.Station) return false;
        Me = card;
        Seats[0].Card = card;
        Broadcast(MatchChannel.Reliable,
            new MatchMessage { Kind = MsgKind.PlayerInfo, Place = MyPlace, Player = card }, -1);
        return true;
    }

    public override bool ReportFinish(bool finished, bool clean, int score, int elapsedMs)
    {
        if (MyResultGiven || Round.IsNone) return false;
        // Scores must lie in 0 to 100000000 and times in 0 to 600000 ms.
        if (score < 0 || score > 100000000 || elapsedMs < 0 || elapsedMs > 600000) return false;
        var m = new MatchMessage { Kind = MsgKind.Result, Place = MyPlace, Round = Round,
            Finished = finished, Clean = clean, Score = score, ElapsedMs = elapsedMs };
        if (!AcceptResult(MyPlace, m)) return false;   // window/duplicate/wrong phase — do not pretend it was handed in
        MyResultGiven = true;
        return true;
    }

    public override bool AcknowledgeResults()
    {
        // Only one ack per Results phase; a second call returns false.
        if (Phase != MatchPhase.Results || resultsAcked[MyPlace]) return false;
        resultsAcked[MyPlace] = true;
        return true;
    }

    public override void Leave()
    {
        // Guests are told before the local end.
        Broadcast(MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Leave, Leave = LeaveReason.Left }, -1);
        End(DisconnectReason.Left);
    }
}
}
