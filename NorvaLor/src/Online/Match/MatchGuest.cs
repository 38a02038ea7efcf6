using System;

namespace NorvaLor.Online.Match
{
    /// <summary>
    /// The non-authoritative side. It connects to the one peer the transport
    /// can offer, Welcomes in, adopts the table's ruleset, and from then on the host's word is what
    /// it reports.
    /// </summary>
    public sealed class MatchGuest : MatchEndpoint
    {
        private readonly long joinAt;
        private PeerState host;
        private bool welcomed;
        private long nextPing;
        /// <summary>
        /// Only a starting value. The Welcome assigns the real seat, and seat 0 is always the
        /// host's.
        /// </summary>
        private byte myPlace = 1;
        public override byte MyPlace { get { return myPlace; } }
        private readonly TimeSync clock = new TimeSync();
        private bool acked;
        private bool roundMismatch;
        private bool resultsAcked;
        private bool late;        // round already running when we arrived: no getting-ready wait
        private MatchMessage myResult;
        private long nextResultSend;

        public RejectReason RejectReason { get; private set; }
        public CompatPart RejectPart { get; private set; }       // which part of our ruleset the host does not share
        public override long HostNow { get { return Now + clock.OffsetMs; } }
        public override bool ClockSynced { get { return clock.Synced; } }
        public override long ClockOffsetMs { get { return clock.OffsetMs; } }
        public long LastRttMs { get { return clock.LastRttMs; } }
        public bool JoinedLate { get { return late; } }

        /// <summary>
        /// Stays -1 until the Welcome, which keeps Broadcast, snapshots and previews silent while
        /// connecting.
        /// </summary>
        public override int OtherPeer { get { return (!welcomed || host == null) ? -1 : host.Peer; } }

        public MatchGuest(OnlineMatch owner, ITransport t, ICompatibilitySource compat, PlayerCard me, long now)
            : base(owner, t, compat, me, now)
        {
            joinAt = now;
            SetPhase(MatchPhase.Connecting);
        }

        protected override void Broadcast(MatchChannel ch, MatchMessage m, int except)
        {
            // The guest only ever has one peer; the host is the only place that relays.
            if (welcomed && host != null && host.Peer != except) Send(host.Peer, ch, m);
        }

        protected override PeerState PeerFor(int peer) { return host != null && host.Peer == peer ? host : null; }

        protected override void PeerConnected(int peer)
        {
            // Only the first connection made while Connecting becomes the host. Any later one is
            // ignored.
            if (host != null || Phase != MatchPhase.Connecting) return;
            host = new PeerState(peer, Now, 7);    // one seat holds us
            Send(peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Hello, Compat = CompatSource.Current.Copy(), Player = Me });
        }

        protected override void PeerGone(int peer)
        {
            if (host != null && host.Peer == peer) End(DisconnectReason.HostLeft);
        }

        protected override void TooManyMalformed(PeerState p)
        {
            Stats.Removed++;
            Send(p.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Leave, Leave = LeaveReason.Malformed });
            End(DisconnectReason.PeerMalformed);
        }

        protected override void Dispatch(PeerState from, MatchMessage m)
        {
            // Before the Welcome, only Welcome, Reject and Leave are acted on. Everything else is
            // counted and dropped.
            if (!welcomed && m.Kind != MsgKind.Welcome && m.Kind != MsgKind.Reject && m.Kind != MsgKind.Leave)
            {
                Stats.WrongPhase++;
                return;
            }
            switch (m.Kind)
            {
                case MsgKind.Welcome:
                    if (welcomed || Phase != MatchPhase.Connecting) { Stats.WrongPhase++; return; }
                    // Seat 0 belongs to the host, so a Welcome that places us there is refused. So
                    // is one that does not put us in the station.
                    if (m.Place == 0 || m.Phase != MatchPhase.Station) { Stats.WrongSender++; return; }
                    welcomed = true;
                    myPlace = m.Place;
                    Mode = m.GameMode;
                    // The whole lineup is rebuilt from the Welcome, leaving only the host and
                    // ourselves present.
                    for (int i = 0; i < Seats.Length; i++) Seats[i].Clear();
                    Seats[0].Present = true;
                    Seats[0].Card = CleanCard(m.Player);
                    Seats[0].Ready = m.Ready;
                    Seats[myPlace].Present = true;
                    // Our own card is stored as given. Only cards that came from the wire pass
                    // through CleanCard.
                    Seats[myPlace].Card = Me;
                    // An ID set before the Welcome is sent as soon as there is a host to tell.
                    if (MyKeeperId.Length > 0)
                        Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.KeeperId, Place = myPlace, KeeperId = MyKeeperId });
                    nextPing = Now;     // measure the clock before anything is timed by it
                    SetPhase(MatchPhase.Station);
                    Owner.RaiseOtherChanged();
                    break;

                case MsgKind.Reject:
                    if (welcomed) { Stats.WrongPhase++; return; }
                    RejectReason = m.RejectReason;
                    RejectPart = m.Part;
                    End(DisconnectReason.Rejected);
                    break;

                case MsgKind.PlayerInfo:
                    if (m.Place == MyPlace) { Stats.WrongSender++; return; }
                    // Outside the station a card is only taken while a Sesh round is being ridden,
                    // and only for a seat this table does not know yet: a late rider.
                    if (Phase != MatchPhase.Station && !(IsSesh && Phase == MatchPhase.Riding && !Seats[m.Place].Present)) { Stats.WrongPhase++; return; }
                    if (!Seats[m.Place].Present) { Seats[m.Place].Clear(); Seats[m.Place].Present = true; }
                    Seats[m.Place].Card = CleanCard(m.Player);
                    Owner.RaiseOtherChanged();
                    break;

                case MsgKind.Ready:
                    if (m.Place == MyPlace || !Seats[m.Place].Present) { Stats.WrongSender++; return; }
                    if (Phase != MatchPhase.Station) { Stats.WrongPhase++; return; }
                    if (Seats[m.Place].Ready != m.Ready) { Seats[m.Place].Ready = m.Ready; Owner.RaiseOtherChanged(); }
                    break;

                case MsgKind.Mode:
                    if (Phase != MatchPhase.Station) { Stats.WrongPhase++; return; }
                    // A mode change clears every ready flag, ours included. The host is not sent a
                    // Ready for that.
                    if (Mode != m.GameMode) { Mode = m.GameMode; ClearAllReady(); Owner.RaiseOtherChanged(); }
                    break;

                case MsgKind.KeeperId:
                    if (m.Place == MyPlace || !Seats[m.Place].Present) { Stats.WrongSender++; return; }
                    if (Seats[m.Place].KeeperId != m.KeeperId) { Seats[m.Place].KeeperId = m.KeeperId; Owner.RaiseOtherChanged(); }
                    break;

                case MsgKind.Follow:
                    // The host says where we are. Acted on from the
                    // station only; a host that asks while we are riding is wrong, not urgent.
                    if (Phase != MatchPhase.Station) { Stats.WrongPhase++; return; }
                    Owner.RaiseFollow(m.Target);
                    break;

                case MsgKind.LobbyClock:
                    // Taken in any phase. A value of 0 means no lobby time is set.
                    if (LobbyClockHostMs != m.StartHostMs) { LobbyClockHostMs = m.StartHostMs; Owner.RaiseOtherChanged(); }
                    break;

                case MsgKind.PlayerGone:
                    // The host says who left; the seat goes back to FREE here too.
                    if (m.Place == MyPlace || m.Place == 0 || !Seats[m.Place].Present) { Stats.WrongSender++; return; }
                    ResetSeat(m.Place);
                    Owner.RaiseOtherChanged();
                    break;

                case MsgKind.StartRound:
                {
                    if (Phase != MatchPhase.Station) { Stats.WrongPhase++; return; }
                    CompatRecord b = CompatSource.Current;
                    BeginRound(m.Round, m.StartHostMs, m.DeadlineHostMs, m.Sesh);
                    LobbyClockHostMs = 0;
                    Mode = m.GameMode;
                    // On a mismatch TryAck never sends, so this side never leaves the countdown by
                    // itself. The round is still begun so that a cancel or a results table can
                    // match it.
                    roundMismatch = (m.CourseHash != b.CourseHash) || (m.RulesHash != b.RulesHash);
                    // A Sesh round does not wait for everyone: late joiners may only take
                    // part in one that is already open-ended. Other
                    // rounds keep the getting-ready gate and never set Late.
                    late = m.Late && m.Sesh && !roundMismatch;
                    acked = late;   // skip the gate when there is nothing to gate (or nothing to happen at all)
                    resultsAcked = false;
                    myResult = null;
                    SetPhase(MatchPhase.Countdown);
                    Owner.RaiseOtherChanged();
                    TryAck();
                    break;
                }

                case MsgKind.CancelRound:
                    // A cancel for any other round is ignored and counted as stale by RoundIs.
                    if (!RoundIs(m.Round)) break;
                    if (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding) { Stats.WrongPhase++; return; }
                    LeaveRound();
                    SetPhase(MatchPhase.Station);
                    Owner.RaiseRoundCancelled(m.Cancel);
                    break;

                case MsgKind.ScorePreview:
                    if (m.Place == MyPlace || !Seats[m.Place].Present) { Stats.WrongSender++; return; }
                    if (!RoundIs(m.Round)) break;
                    if (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding) { Stats.WrongPhase++; return; }
                    TakePreview(m);
                    break;

                case MsgKind.Lap:
                    // A lap is one arrival. New ones are mirrored; a
                    // duplicate is dropped.
                    if (m.Place == MyPlace || !Seats[m.Place].Present) { Stats.WrongSender++; return; }
                    if (!RoundIs(m.Round)) break;
                    if (!IsSesh || (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding)) { Stats.WrongPhase++; return; }
                    TakeLap(m);
                    break;

                case MsgKind.Results:
                    if (!RoundIs(m.Table.Round)) break;
                    if (Phase == MatchPhase.Results) { Stats.Duplicate++; return; }
                    if (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding) { Stats.WrongPhase++; return; }
                    // The Sesh flag comes from our own round, not from what the host sent.
                    m.Table.Sesh = IsSesh;
                    LastResults = m.Table;
                    myResult = null;
                    SetPhase(MatchPhase.Results);
                    Owner.RaiseResults(m.Table);
                    break;

                case MsgKind.ReturnToStation:
                    if (!RoundIs(m.Round)) break;
                    if (Phase != MatchPhase.Results) { Stats.WrongPhase++; return; }
                    LeaveRound();
                    SetPhase(MatchPhase.Station);
                    Owner.RaiseOtherChanged();
                    break;

                case MsgKind.Snapshot:
                    ReceiveSnapshot(m);
                    break;

                case MsgKind.TimePong:
                    // A pong that the clock refuses is counted as stale and changes nothing.
                    if (!clock.Add(m.T0, m.HostMs, Now)) { Stats.Stale++; return; }
                    break;

                case MsgKind.Leave:
                    // A removal is the host refusing us one-sidedly: the
                    // socket stays up, so the reason has to come from the message rather than the link.
                    End(m.Leave == LeaveReason.Malformed ? DisconnectReason.Removed : DisconnectReason.HostLeft);
                    break;

                default:
                    Stats.WrongSender++;
                    break;
            }
        }

        /// <summary>
        /// A message is only applied to the round it names; a late packet
        /// from a round already closed is counted as stale.
        /// </summary>
        private bool RoundIs(RoundId r)
        {
            // With no round open, every round-tagged message is stale.
            if (!Round.IsNone && r == Round) return true;
            Stats.Stale++;
            return false;
        }

        private void LeaveRound()
        {
            EndRound();
            myResult = null;
            acked = false;
            late = false;
            roundMismatch = false;
        }

        private void TryAck()
        {
            if (acked || roundMismatch || Phase != MatchPhase.Countdown) return;
            // No ack is sent until the clock is synced, and none once the start has passed. acked
            // follows whether the send actually went out, so a failed send is tried again on a
            // later tick.
            if (!clock.Synced || HostNow >= StartHostMs) return;
            acked = Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.StartAck, Round = Round });
        }

        /// <summary>Resends are on a timer and never hold the round back.</summary>
        protected override void Step()
        {
            if (Phase == MatchPhase.Connecting)
            {
                // Measured from construction: 20 seconds without a Welcome ends the session.
                if (Now - joinAt > 20000) End(DisconnectReason.JoinTimeout);
                return;
            }
            // Past Connecting, the Welcome has arrived, so host is set.
            if (Now >= nextPing)
            {
                // A quick burst at the front is what makes an immediate start possible.
                Send(host.Peer, MatchChannel.Unreliable, new MatchMessage { Kind = MsgKind.TimePing, T0 = Now });
                // The first 5 samples go out 100 ms apart, about half a second in all, and then
                // one per second.
                nextPing = Now + (clock.Count < 5 ? 100 : 1000);
            }

            if (Phase == MatchPhase.Countdown)
            {
                TryAck();
                // Riding needs the ack, a synced clock and the start time. A late joiner arrives
                // already acked.
                if (acked && HostNow >= StartHostMs && clock.Synced) SetPhase(MatchPhase.Riding);
            }
            // Resend our own result until the host's table arrives; it may sit out a lost datagram.
            // Known risk: this is a fixed interval, not exponential backoff.
            if (Phase == MatchPhase.Countdown || Phase == MatchPhase.Riding)
            {
                // nextResultSend is first set by ReportFinish. The resends stop once Results
                // clears myResult or the phase moves on.
                if (myResult != null && Now >= nextResultSend)
                {
                    Send(host.Peer, MatchChannel.Reliable, myResult);
                    nextResultSend = Now + 1000;
                }
            }
            SendPreviewIfDue();
        }

        protected override void SendKeeperId()
        {
            if (welcomed && host != null)
                Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.KeeperId, Place = MyPlace, KeeperId = MyKeeperId });
        }

        public override bool SetReady(bool ready)
        {
            if (Phase != MatchPhase.Station) return false;
            // Setting the same value again sends nothing.
            if (MyReady == ready) return true;
            MyReady = ready;
            Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Ready, Place = MyPlace, Ready = ready });
            return true;
        }

        public override bool SetCard(PlayerCard card)
        {
            // While still connecting, API's keeper-ID fetch can land before the Welcome:
            // keep the card and let the Welcome carry it (there is no host to tell yet).
            if (Phase == MatchPhase.Connecting && host == null) { Me = card; return true; }
            if (Phase != MatchPhase.Station) return false;
            Me = card;
            Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.PlayerInfo, Place = MyPlace, Player = card });
            return true;
        }

        public override bool ReportFinish(bool finished, bool clean, int score, int elapsedMs)
        {
            // At most one result per round, and only while a round is open.
            if (MyResultGiven) return false;
            if (Round.IsNone) return false;
            // Unstarted may be reported while we wait for everyone, which is how someone who
            // cannot make it chooses GIVE UP rather than sitting out a dojo they cannot take.
            if (Phase != MatchPhase.Riding && !(Phase == MatchPhase.Countdown && !finished)) return false;
            if (score < 0 || score > 100000000 || elapsedMs < 0 || elapsedMs > 600000) return false;
            myResult = new MatchMessage
            {
                Kind = MsgKind.Result, Place = MyPlace, Round = Round,
                Finished = finished, Clean = clean, Score = score, ElapsedMs = elapsedMs,
            };
            // Set even if the send fails, so a second report is refused. Step resends the stored
            // message.
            MyResultGiven = true;
            Send(host.Peer, MatchChannel.Reliable, myResult);
            nextResultSend = Now + 1000;
            return true;
        }

        protected override bool SendLap(MatchMessage m)
        {
            // Our own lap goes on our board first. A lap number that is already there returns
            // false and nothing is sent.
            if (!Seats[MyPlace].TakeLap(m.LapNo, m.Finished && m.ElapsedMs <= 120000, m.Clean, m.Score, m.ElapsedMs))
                return false;
            Send(host.Peer, MatchChannel.Reliable, m);
            return true;
        }

        public override bool AcknowledgeResults()
        {
            if (Phase != MatchPhase.Results || resultsAcked) return false;
            resultsAcked = true;
            Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.ResultsAck, Round = Round });
            return true;     // a single send rather than a resend
        }

        public override void Leave()
        {
            // The host is told before End closes the transport. Without a host, End alone runs.
            if (host != null) Send(host.Peer, MatchChannel.Reliable, new MatchMessage { Kind = MsgKind.Leave, Leave = LeaveReason.Left });
            End(DisconnectReason.Left);
        }
    }
}
