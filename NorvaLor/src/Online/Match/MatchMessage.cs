namespace NorvaLor.Online.Match
{
    /// <summary>The fork's one message record: the binding fields of
    /// every kind the code speaks, plus Leave/Bye, Ack, and
    /// the bounded Text/Invite/Pk channel messages. One flat record so
    /// the codec, the hub reducer, and the tests share one shape.</summary>
    public sealed class MatchMessage
    {
        /// <summary>
        /// Only the fields under a kind's heading below carry meaning for that kind; the rest keep
        /// their defaults.
        /// </summary>
        public MsgKind Kind;
        // CompatOffer
        public CompatRecord Compat;
        // Hello / CompatAccept
        public PlayerCard Player;
        public byte Place;
        // Snapshot / Prepare / Countdown / Go
        public MatchPhase Phase;
        public MatchMode GameMode;
        public byte Riders;
        public bool Sesh;
        public bool Late;                 // set by the hub on a late join (892/932)
        // Lap
        public ushort LapNo;
        // Ready
        public bool Ready;
        // Reject
        public RejectReason RejectReason;
        public CompatPart Part;
        // Prepare / Countdown / Go
        public RoundId Round;
        public ulong CourseHash;
        public ulong RulesHash;
        public long StartHostMs;
        public long DeadlineHostMs;
        // CancelRound
        public CancelReason Cancel;
        // Finish
        public bool Finished;
        public bool Clean;
        public int Score;
        public int ElapsedMs;
        // Results
        public ResultsTable Table;
        // Unreliable ticks
        public uint Seq;
        public byte Mode;     // reconciliation state
        public byte[] Payload;   // ordered lap snapshots / input bytes (6.9)
        // Sync
        public long T0;
        public long HostMs;
        // Leave
        public LeaveReason Leave;
        // Pk
        public string Target;    // exact peer-form WG name the picker chose (815)
        public string KeeperId;  // the caller's own keeper attestation

        /// <summary>
        /// Sets only Kind; every other field starts null, zero or false until the caller fills in
        /// what the kind needs.
        /// </summary>
        public static MatchMessage Of(MsgKind k) => new MatchMessage { Kind = k };
    }
}
