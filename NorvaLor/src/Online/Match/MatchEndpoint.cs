using System;
using System.Collections.Generic;
using NorvaLor.Menu;

namespace NorvaLor.Online.Match
{
    /// <summary>
    /// Shared machinery for both the host and the guest: the inbox, the
    /// decode, the rate guard, dispatch, and the parts of the match that both sides mean
    /// exactly the same way. Subclasses supply who the peers are and the handful of genuinely
    /// different receptions.
    /// </summary>
    public abstract class MatchEndpoint
    {
        /// <summary>
        /// One transport event waiting for Tick. Only a byte delivery uses channel and bytes, and
        /// bytes stays null when OnBytes refused to copy the payload.
        /// </summary>
        private struct Inbound
        {
            public byte type;           // 0 = bytes, 1 = connected, 2 = disconnected
            public int peer;
            public MatchChannel channel;
            public byte[] bytes;
        }
        private readonly Queue<Inbound> inbox = new Queue<Inbound>();

        protected readonly WireWriter W = new WireWriter();
        protected readonly ITransport T;
        protected readonly OnlineMatch Owner;
        protected readonly ICompatibilitySource CompatSource;

        /// <summary>The whole lineup, one slot per place. Members of the
        /// class, not of the host or the guest: the UI reads the lineup the same way whatever
        /// side the player is on.</summary>
        protected readonly Seat[] Seats = new Seat[8];
        public Seat SeatAt(int place)
        {
            if (place < 0 || place >= Seats.Length) return null;
            return Seats[place];
        }

        private bool attached;
        /// <summary>
        /// Pre-incremented on each send, so the first snapshot carries 1. A receiver drops any Seq
        /// that is not above the last one it took.
        /// </summary>
        private uint snapSeq;

        /// <summary>
        /// Only ever moves forward, because Tick ignores a nowMs that is earlier than the current
        /// value.
        /// </summary>
        protected long Now;                 // the endpoint's own monotonic clock, caller-supplied

        public string MyKeeperId { get; protected set; } = "";

        public abstract byte MyPlace { get; }
        /// <summary>The host's clock, estimated.</summary>
        public abstract long HostNow { get; }
        public abstract bool ClockSynced { get; }
        public abstract long ClockOffsetMs { get; }

        /// <summary>The first OTHER seat that is present, or -1. The
        /// two-player path reads "the other rider" through this: FirstOther for the subject,
        /// and everything else keeps working without being told how many seats there are.</summary>
        public int FirstOther
        {
            get
            {
                // The lowest present index other than our own wins. Our own seat is skipped even
                // though it is marked Present.
                for (int i = 0; i < Seats.Length; i++)
                    if (i != MyPlace && Seats[i].Present) return i;
                return -1;
            }
        }

        /// <summary>How many seats are filled, local included. A lineup count, not a peer
        /// count.</summary>
        public int PlayerCount
        {
            get { int n = 0; foreach (Seat s in Seats) if (s.Present) n++; return n; }
        }

        /// <returns>The transport peer id of the other present place, or -1.</returns>
        public abstract int OtherPeer { get; }
        public bool OtherPresent { get { return OtherPeer >= 0; } }

        public MatchPhase Phase { get; private set; }
        public PlayerCard Me { get; protected set; }
        public PlayerCard OtherCard
        {
            get { return FirstOther < 0 ? null : Seats[FirstOther].Card; }
        }

        public bool MyReady { get; protected set; }
        public bool OtherReady
        {
            get { return FirstOther >= 0 && Seats[FirstOther].Ready; }
        }

        /// <summary>Ready flags as they apply to the start: every seat that is present, the
        /// local choice included.</summary>
        public bool AllReady
        {
            get
            {
                // The local seat's flag is read from MyReady, not from its Seat. A lone rider is
                // never "all ready": with one present seat this returns false, and with three
                // present and all ready it returns true.
                int present = 0;
                for (int i = 0; i < Seats.Length; i++)
                {
                    if (!Seats[i].Present) continue;
                    present++;
                    bool r = (i == MyPlace) ? MyReady : Seats[i].Ready;
                    if (!r) return false;
                }
                return present >= 2;
            }
        }

        /// <summary>The first other rider's running score, as last received.</summary>
        public bool HasOtherPreview
        {
            get { return FirstOther >= 0 && Seats[FirstOther].HasPreview; }
        }
        public int OtherPreviewScore
        {
            get { return FirstOther < 0 ? 0 : Seats[FirstOther].PreviewScore; }
        }
        public int OtherPreviewElapsedMs
        {
            get { return FirstOther < 0 ? 0 : Seats[FirstOther].PreviewElapsedMs; }
        }

        public MatchMode Mode { get; protected set; }

        public RoundId Round { get; protected set; }
        public long StartHostMs { get; protected set; }
        public long DeadlineHostMs { get; protected set; }
        /// <summary>Open-ended. Fixed when the round begins; there
        /// is no mode to turn it on mid-round, and a late rider inherits it with the rest.</summary>
        public bool IsSesh { get; protected set; }
        /// <summary>True while a Sesh round is being ridden: this rider has not finished and the
        /// clock has not run out.</summary>
        public bool SeshOn { get { return IsSesh && Phase == MatchPhase.Riding && !MyResultGiven && HostNow < DeadlineHostMs; } }
        /// <summary>True once the clock has run out of a Sesh round.</summary>
        public bool SeshOver { get { return IsSesh && !Round.IsNone && HostNow >= DeadlineHostMs; } }
        public long SeshLeftMs
        {
            // Clamped to the start, so during the countdown the full length shows. With start
            // 10000 and deadline 70000: HostNow 4000 gives 60000, 65000 gives 5000, and anything
            // past the deadline gives 0.
            get { if (!IsSesh || Round.IsNone) return 0; return Math.Max(0, DeadlineHostMs - Math.Max(HostNow, StartHostMs)); }
        }

        public ResultsTable LastResults { get; protected set; }
        public bool MyResultGiven { get; protected set; }

        // Wire accounting, readable by tests and the HUD. The instrumentation
        // is at the boundary, not in the engine.
        public readonly MatchStats Stats = new MatchStats();
        public string LastFault { get; private set; }

        protected MatchEndpoint(OnlineMatch owner, ITransport t, ICompatibilitySource compat, PlayerCard me, long now)
        {
            Owner = owner;
            // Every slot holds a Seat from here on, so no getter has to check for null.
            for (int i = 0; i < Seats.Length; i++) Seats[i] = new Seat();
            T = t;
            CompatSource = compat;
            Me = me;
            Now = now;
            t.PeerConnected += OnConnected;
            t.PeerDisconnected += OnGone;
            t.Received += OnBytes;
            attached = true;
        }

        public bool Attached { get { return attached; } }
        /// <summary>
        /// Ranges from 0 to 2: the live round, plus a results table that outlives EndRound.
        /// </summary>
        public int StoredRounds { get { return (Round.IsNone ? 0 : 1) + (LastResults != null ? 1 : 0); } }

        public int InboxCount { get { return inbox.Count; } }

        /// <summary>The host's clock time at which the lobby starts the next round, or 0 when none is set.</summary>
        public long LobbyClockHostMs { get; protected set; }
        public bool LobbyClockOn { get { return Phase == MatchPhase.Station && LobbyClockHostMs > 0; } }
        public long LobbyClockLeftMs
        {
            // Outside the station this is always 0, even if a lobby time is still stored.
            get { if (!LobbyClockOn) return 0; return Math.Max(0, LobbyClockHostMs - HostNow); }
        }

        /// <summary>True while this rider may still ride the current round.</summary>
        public bool MayRide { get { return Phase == MatchPhase.Riding && !MyResultGiven; } }
        public long CountdownRemainingMs
        {
            get { if (Phase != MatchPhase.Countdown) return 0; return Math.Max(0, StartHostMs - HostNow); }
        }

        // The transport's events only enqueue here; Tick alone drains the inbox and
        // dispatches what it holds.
        private void OnConnected(int peer)
        {
            Enqueue(new Inbound { type = 1, peer = peer });
        }

        private void OnGone(int peer)
        {
            Enqueue(new Inbound { type = 2, peer = peer });
        }

        private void OnBytes(int peer, MatchChannel channel, byte[] data, int offset, int count)
        {
            // The transport owns its buffer, so the bytes must be copied out
            // here. Anything over 600 bytes is passed on empty and treated as too long.
            byte[] copy = null;
            // Null data, a count of zero, a bad offset or range, and anything over 600 bytes all
            // leave copy null, and HandleBytes reports every one of them as TooLong. A non-null
            // copy therefore always has at least one byte.
            if (data != null && count > 0 && offset >= 0 && offset + count <= data.Length && count <= 600)
            {
                copy = new byte[count];
                Buffer.BlockCopy(data, offset, copy, 0, count);
            }
            Enqueue(new Inbound { type = 0, peer = peer, channel = channel, bytes = copy });
        }

        private void Enqueue(Inbound i)
        {
            if (!attached) return;
            // The inbox is bounded. An unbounded queue would let a hostile peer put every
            // byte it sent onto this heap, whatever is refused downstream of it.
            if (i.type == 0 && inbox.Count >= 512) { Stats.InboxOverflow++; return; }
            inbox.Enqueue(i);
        }

        /// <summary>
        /// One quantum: drain the inbox, then let the phase act.
        /// </summary>
        public void Tick(long nowMs)
        {
            if (!attached) return;
            if (nowMs > Now) Now = nowMs;
            while (inbox.Count > 0)
            {
                // Each delivery has its own try, so one that throws is counted in Faults and the
                // rest of the inbox is still handled.
                Inbound i = inbox.Dequeue();
                try
                {
                    if (i.type == 1) PeerConnected(i.peer);
                    else if (i.type == 2) PeerGone(i.peer);
                    else HandleBytes(i);
                }
                catch (Exception ex) { Stats.Faults++; LastFault = ex.ToString(); }
                if (!attached) break;   // the match ended on this delivery; the rest is discarded
            }
            if (!attached) return;
            // Step runs on every tick, whether or not anything arrived.
            try { Step(); }
            catch (Exception ex) { Stats.Faults++; LastFault = ex.ToString(); }
        }

        private void HandleBytes(Inbound i)
        {
            PeerState p = PeerFor(i.peer);
            // Bytes from a peer this side does not recognise are dropped without touching any
            // peer's counters.
            if (p == null) { Stats.WrongSender++; return; }
            if (i.bytes == null) { Malformed(p, CodecError.TooLong, 0); return; }

            // The rate guard keys on the raw first byte before any decoding. A flood of
            // undecodable bytes is throttled first and costs no decode.
            byte kind = i.bytes[0];
            // A rate-limited message counts toward neither Malformed nor the removal threshold.
            if (!p.Limiter.Take(kind, Now)) { Stats.RateLimited++; return; }

            MatchMessage m;
            CodecError e = MatchCodec.Decode(i.bytes, 0, i.bytes.Length, out m);
            if (e != CodecError.Ok) { Malformed(p, e, kind); return; }
            // A message that arrives where it cannot belong. Snapshots, previews and clock pings may
            // come unreliably; anything else on the unreliable channel is refused even though it decoded.
            if (i.channel != MatchChannel.Reliable && !MayBeUnreliable(m.Kind)) { Stats.WrongChannel++; return; }
            Dispatch(p, m);
        }

        /// <summary>The messages that are allowed to ride the unreliable channel.</summary>
        private static bool MayBeUnreliable(MsgKind k)
        {
            return k == MsgKind.Snapshot || k == MsgKind.ScorePreview || k == MsgKind.TimePing || k == MsgKind.TimePong;
        }

        private void Malformed(PeerState p, CodecError err, byte kind)
        {
            Stats.Malformed++;
            p.Malformed++;
            // When the subclass claims the error, the 50-strike removal check below is skipped.
            if (OnMalformed(p, err, kind)) return;
            // One mistake never gets the peer removed; a connection that keeps sending what
            // cannot be decoded does.
            if (p.Malformed >= 50) TooManyMalformed(p);
        }

        /// <summary>Called for each message that fails to decode. Returning true means the
        /// subclass handled it.</summary>
        protected virtual bool OnMalformed(PeerState p, CodecError err, byte kind) { return false; }

        /// <summary>Per-frame work, main thread only.</summary>
        protected abstract void Step();
        protected abstract PeerState PeerFor(int peer);
        protected abstract void PeerConnected(int peer);
        protected abstract void PeerGone(int peer);
        protected abstract void Dispatch(PeerState from, MatchMessage m);
        protected abstract void Broadcast(MatchChannel ch, MatchMessage m, int except);
        protected abstract void TooManyMalformed(PeerState p);

        // ------------------------------------------------------------ commands (main thread)

        public bool SetKeeperId(string id)
        {
            if (!MatchCodec.KeeperIdOk(id)) return false;
            // Setting the same ID again succeeds without sending anything.
            if (id == MyKeeperId) return true;
            MyKeeperId = id;        // no pretence you ride with an empty ID
            SendKeeperId();
            return true;
        }
        protected abstract void SendKeeperId();
        public abstract bool SetReady(bool ready);
        public abstract bool SetCard(PlayerCard card);

        /// <summary>A Sesh round reports each lap as it is completed. The lap
        /// is the unit on the wire, not the whole run.</summary>
        public bool ReportLap(bool finished, bool clean, int score, int elapsedMs)
        {
            if (!IsSesh || Phase != MatchPhase.Riding || MyResultGiven) return false;
            if (score < 0 || score > 100000000) return false;
            if (elapsedMs < 0 || elapsedMs > 600000) return false;
            Seat me = Seats[MyPlace];
            // LapNo is a ushort, so Laps + 1 has to fit: 65534 laps gives LapNo 65535, and one
            // more is refused.
            if (me.Laps >= 65535) return false;
            MatchMessage m = new MatchMessage
            {
                Kind = MsgKind.Lap, Place = MyPlace, Round = Round,
                LapNo = (ushort)(me.Laps + 1), Finished = finished, Clean = clean, Score = score, ElapsedMs = elapsedMs,
            };
            if (!SendLap(m)) return false;
            haveMyPreview = false;      // the next hit's own number follows, not this one at rest
            return true;
        }

        /// <summary>Closes the run this rider is on. THIS rider's board entry
        /// stands, and it is reported the way any finish is reported.</summary>
        public bool FinishSesh()
        {
            if (!IsSesh || Phase != MatchPhase.Riding || MyResultGiven) return false;
            // The rider's own board entry becomes the result, going through the same checks as any
            // other finish.
            ResultEntry e = Seats[MyPlace].BoardEntry(MyPlace);
            return ReportFinish(e.Finished, e.Clean, e.Score, e.ElapsedMs);
        }
        protected abstract bool SendLap(MatchMessage m);

        /// <summary>Apply a received lap. True when it is new, so whatever announces it does so once.</summary>
        protected bool TakeLap(MatchMessage m)
        {
            // Place indexes Seats directly, so it must be a seat index from 0 to 7.
            Seat seat = Seats[m.Place];
            // A lap only counts as finished within 120000 ms. A longer one is recorded as
            // unfinished, the same rule SendLap applies to our own laps.
            bool finished = m.Finished && m.ElapsedMs <= 120000;
            if (!seat.TakeLap(m.LapNo, finished, m.Clean, m.Score, m.ElapsedMs)) { Stats.Duplicate++; return false; }
            seat.ClearPreview();            // this run's lap is on the board; the running score starts over
            Owner.RaiseOtherChanged();
            return true;
        }

        /// <summary>Offers this rider's local result (a submission).
        /// Nobody may give more than one per round.</summary>
        public abstract bool ReportFinish(bool finished, bool clean, int score, int elapsedMs);
        public abstract bool AcknowledgeResults();
        public abstract void Leave();

        // A preview is a running score, not a result: it is sent about twice a second
        // over the unreliable channel, and a late one is dropped.
        private bool haveMyPreview;
        private int myPreviewScore;
        private int myPreviewElapsed;
        private long nextPreviewAt;
        public bool HaveMyPreview { get { return haveMyPreview; } }
        public int MyPreviewScore { get { return myPreviewScore; } }
        public int MyPreviewElapsedMs { get { return myPreviewElapsed; } }

        /// <summary>
        /// Offers this rider's running score. It goes out on the next tick that is
        /// due, about twice a second, so a bad spot between two hits cannot flood anyone. Only while a
        /// round is being ridden and this rider has not finished.
        /// </summary>
        public bool ReportPreview(int score, int elapsedMs)
        {
            if (Phase != MatchPhase.Riding || MyResultGiven) return false;
            if (score < 0 || score > 100000000 || elapsedMs < 0 || elapsedMs > 600000) return false;
            haveMyPreview = true;
            myPreviewScore = score;
            myPreviewElapsed = elapsedMs;
            return true;
        }

        /// <summary>
        /// Gives this rider's turn up at once. It is reported
        /// as a result that did not finish, so it need not wait out the timer, and it goes
        /// through the same path a driven round does.
        /// </summary>
        public bool Abandon()
        {
            if (Phase != MatchPhase.Countdown && Phase != MatchPhase.Riding) return false;
            // Clamped to the range 0..600000. During the countdown HostNow is before StartHostMs,
            // so the result is 0: start 10000 and HostNow 9000 report 0 ms.
            int elapsed = (int)Math.Max(0L, Math.Min(600000L, HostNow - StartHostMs));
            // This is reported as not finished but clean, carrying the last running score offered,
            // or 0 if none was.
            return ReportFinish(false, true, haveMyPreview ? myPreviewScore : 0, elapsed);
        }

        /// <summary>Sends the local rider's gait. The engine neither knows nor cares what is in the bytes.</summary>
        public bool SendSnapshot(byte mode, byte[] data, int offset, int count)
        {
            // The comparison relies on the enum's order: every phase ordered before Countdown
            // refuses.
            if (!attached || OtherPeer < 0 || Phase < MatchPhase.Countdown) return false;
            if (data == null || count < 0 || offset < 0 || offset + count > data.Length) return false;
            if (count > 512) return false;
            if (mode > 15) return false;
            // Copied so the caller may reuse its buffer as soon as this returns.
            byte[] payload = new byte[count];
            Buffer.BlockCopy(data, offset, payload, 0, count);
            Broadcast(MatchChannel.Unreliable, new MatchMessage
            {
                Kind = MsgKind.Snapshot,
                Place = MyPlace,
                Seq = ++snapSeq,
                Mode = mode,
                Payload = payload,
            }, -1);
            return true;
        }

        /// <summary>Encodes one message and hands it to the transport for one peer.</summary>
        protected bool Send(int peer, MatchChannel ch, MatchMessage m)
        {
            if (!attached || peer < 0) return false;
            // W is shared by every send, so its contents hold only until the next Encode.
            if (MatchCodec.Encode(m, W) != CodecError.Ok)
            {
                Stats.Faults++;
                LastFault = "encode " + m.Kind;
                return false;
            }
            T.Send(peer, ch, W.Buffer, 0, W.Length);
            return true;
        }

        /// <summary>The latest snapshot in, and whether it is NEW: only a new one is worth
        /// mirroring onto the ghost.</summary>
        protected bool ReceiveSnapshot(MatchMessage m)
        {
            if (Phase < MatchPhase.Countdown) { Stats.WrongPhase++; return false; }
            if (m.Place == MyPlace || !Seats[m.Place].Present) { Stats.WrongSender++; return false; }
            Seat seat = Seats[m.Place];
            // Seq must rise strictly, so a late or repeated datagram on the unreliable channel is
            // dropped here.
            if (seat.HaveSnap && m.Seq <= seat.LastSnap) { Stats.SnapshotsOutOfOrder++; return false; }
            seat.HaveSnap = true;
            seat.LastSnap = m.Seq;
            Stats.SnapshotsDelivered++;
            // The snapshot goes to the seat it came from, and is flagged
            // when that seat is the first other rider.
            Owner.RaiseSnapshot(m.Place, m.Seq, m.Mode, m.Payload, m.Place == FirstOther);
            return true;
        }

        protected void ResetSeat(int place) { Seats[place].Clear(); }

        /// <summary>An older preview in the same round is discarded.</summary>
        protected bool TakePreview(MatchMessage m)
        {
            Seat p = Seats[m.Place];
            // Previews are ordered by elapsed time, not by arrival. An equal elapsed time replaces
            // the stored one.
            if (p.HasPreview && m.ElapsedMs < p.PreviewElapsedMs) { Stats.Stale++; return false; }
            p.HasPreview = true;
            p.PreviewScore = m.Score;
            p.PreviewElapsedMs = m.ElapsedMs;
            Owner.RaiseOtherChanged();
            return true;
        }

        protected void ClearAllReady()
        {
            MyReady = false;
            foreach (Seat s in Seats) s.Ready = false;
        }

        protected void ClearAllPreviews()
        {
            // A previous round's board must not survive into the next one.
            foreach (Seat s in Seats) s.ClearPreview();
        }

        protected void BeginRound(RoundId id, long start, long deadline, bool sesh = false)
        {
            Round = id;
            IsSesh = sesh;
            // The lap boards are cleared here, at the start of a round, and nowhere in EndRound.
            foreach (Seat s in Seats) s.ClearBoard();
            StartHostMs = start;
            DeadlineHostMs = deadline;
            LastResults = null;
            MyReady = false;
            foreach (Seat s in Seats) s.Ready = false;
            MyResultGiven = false;
            haveMyPreview = false;
            // MinValue makes the first preview of the round go out on the very next due tick.
            nextPreviewAt = long.MinValue;
            ClearAllPreviews();
        }

        /// <summary>
        /// LastResults, the lap boards and the start and deadline times are all kept, so the
        /// finished round can still be read back.
        /// </summary>
        protected void EndRound()
        {
            Round = default(RoundId);
            IsSesh = false;
            MyReady = false;
            foreach (Seat s in Seats) s.Ready = false;
            MyResultGiven = false;
            haveMyPreview = false;
            ClearAllPreviews();
        }

        /// <summary>
        /// Sends the local score when one is due (twice a second, not once a gate —
        /// the whole point of it is to be seen before the rider has finished). Shared by both sides so
        /// the rate is one number, not two that could drift.
        /// </summary>
        protected void SendPreviewIfDue()
        {
            if (Phase != MatchPhase.Riding || MyResultGiven || !haveMyPreview || OtherPeer < 0) return;
            if (Now < nextPreviewAt) return;
            // One preview every 500 ms. One sent at Now 1200 means the next may go at 1700.
            nextPreviewAt = Now + 500;
            Broadcast(MatchChannel.Unreliable, new MatchMessage
            {
                Kind = MsgKind.ScorePreview,
                Place = MyPlace,
                Round = Round,
                Score = myPreviewScore,
                ElapsedMs = myPreviewElapsed,
            }, -1);
        }

        protected void SetPhase(MatchPhase p)
        {
            // Setting the same phase again raises no event.
            if (Phase == p) return;
            Phase = p;
            Owner.RaisePhase(p);
        }

        protected void End(DisconnectReason why)
        {
            if (!attached) return;
            // Cleared first, so a nested End, for example from inside SessionEnded, returns at
            // once and Tick stops draining.
            attached = false;
            // The queue is emptied and the handlers are removed before Close, so nothing raised
            // during the close is handled. Enqueue refuses it anyway once attached is false.
            inbox.Clear();
            T.PeerConnected -= OnConnected;
            T.PeerDisconnected -= OnGone;
            T.Received -= OnBytes;
            T.Close();
            SetPhase(MatchPhase.Disconnected);
            Owner.SessionEnded(this, why);
        }

        protected static PlayerCard CleanCard(PlayerCard p)
        {
            string name = RiderName.Clean(p.Name);
            // Items is cloned so this seat does not share the sender's array. If cleaning leaves
            // an empty name, "RIDER" stands in.
            return new PlayerCard { Name = name.Length > 0 ? name : "RIDER", RiderId = p.RiderId, Items = (string[])p.Items.Clone() };
        }
    }
}
