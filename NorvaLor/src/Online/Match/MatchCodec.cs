/*
 * Validates match messages and converts them to and from a compact binary form. Encode first
 * empties the writer and runs Check on the message. It then writes a kind byte, a version byte of
 * 1 and the fields for that kind. Decode checks the buffer slice, reads kind and version, and
 * fills a new message in exactly the order Encode writes it. It then rejects leftover bytes and
 * runs the same Check, so both directions enforce one set of value rules. PeerState holds
 * per-connection bookkeeping: a rate limiter, a malformed-message counter and an assigned place.
 */
using System;

namespace NorvaLor.Online.Match
{
    public static class MatchCodec
    {
        /// <summary>
        /// Accepts printable ASCII only, from space (0x20) through tilde (0x7e), so control
        /// characters and anything above 0x7e such as 'é' are refused.
        /// </summary>
        public static bool NameChar(char c)
        {
            return c >= 0x20 && c <= 0x7e;
        }

        /// <summary>
        /// Letters, digits, '.' and ':' only. FollowTarget uses it, and Decode uses it as the
        /// per-character filter when reading a Follow target.
        /// </summary>
        private static bool TargetChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                || c == '.' || c == ':';
        }

        public static bool FollowTarget(string t)
        {
            if (t == null || t.Length < 6 || t.Length > 15)
            {
                return false;
            }
            foreach (var c in t)
            {
                if (!TargetChar(c))
                {
                    return false;
                }
            }
            // A six-character string containing '.' or ':' falls through to the loopback check and
            // fails there, because it is shorter than the 10-character prefix.
            if (t.Length == 6 && t.IndexOf('.') < 0 && t.IndexOf(':') < 0)
            {
                return true;
            }
            if (!t.StartsWith("127.0.0.1:", StringComparison.Ordinal))
            {
                return false;
            }
            var p = t.Substring(10);
            if (p.Length < 1 || p.Length > 5)
            {
                return false;
            }
            foreach (var c in p)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Letters, digits, '-' and '_'; shared by KeeperIdOk and by Decode when it reads a
        /// KeeperId message.
        /// </summary>
        private static bool KeeperChar(char c)
        {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                || (c >= '0' && c <= '9') || c == '-' || c == '_';
        }

        /// <summary>
        /// Requires 1 to 64 KeeperChar characters. This matches the bounds Decode passes to the
        /// reader for keeper ids.
        /// </summary>
        public static bool KeeperIdOk(string id)
        {
            if (string.IsNullOrEmpty(id) || id.Length > 64)
            {
                return false;
            }
            foreach (var c in id)
            {
                if (!KeeperChar(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Letters, digits, '.', '-', '_' and '+'; the alphabet for rider ids, item ids and build
        /// ids.
        /// </summary>
        public static bool IdChar(char c)
        {
            return c == '.' || c == '-' || c == '_' || c == '+'
                || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
        }

        /// <summary>
        /// An empty name is allowed, because All returns true for an empty string. The limit is 16
        /// printable ASCII characters.
        /// </summary>
        public static bool ValidName(string s)
        {
            return s != null && s.Length <= 16 && All(s, NameChar);
        }

        /// <summary>
        /// Requires at least one character, unlike ValidBuildId below, which accepts an empty
        /// string; both cap at 40 IdChar characters.
        /// </summary>
        public static bool ValidId(string s)
        {
            return s != null && s.Length >= 1 && s.Length <= 40 && All(s, IdChar);
        }

        public static bool ValidBuildId(string s)
        {
            return s != null && s.Length <= 40 && All(s, IdChar);
        }

        /// <summary>
        /// The card's name, its rider id and every item must be valid, with at most 8 items. A null
        /// Items array fails rather than counting as no items.
        /// </summary>
        public static bool ValidCard(PlayerCard p)
        {
            if (p == null || !ValidName(p.Name) || !ValidId(p.RiderId) || p.Items == null || p.Items.Length > 8)
            {
                return false;
            }
            foreach (var it in p.Items)
            {
                if (!ValidId(it))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stops at the first rejected character; an empty string yields true.
        /// </summary>
        private static bool All(string s, Func<char, bool> ok)
        {
            foreach (var c in s)
            {
                if (!ok(c))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Scores run from 0 to 100,000,000 inclusive; negative scores are rejected.
        /// </summary>
        private static bool ValidScore(int s)
        {
            return s >= 0 && s <= 100000000;
        }

        /// <summary>
        /// Elapsed time runs from 0 to 600,000 ms, which is ten minutes. The same span caps the gap
        /// between a round's start and its deadline.
        /// </summary>
        private static bool ValidElapsed(int e)
        {
            return e >= 0 && e <= 600000;
        }

        /// <summary>
        /// Places are 0..7, which allows eight seats. The value 255 falls outside this range and
        /// marks "no place" for a table winner and a fresh PeerState.
        /// </summary>
        private static bool ValidPlace(byte p)
        {
            return p < 8;
        }

        /// <summary>
        /// Gives the largest encoded size for each kind, and 0 for an unknown kind. Snapshot, for
        /// example, needs 522 bytes: 2 header + 1 place + 4 sequence + 1 mode + 2 length + 512
        /// payload. Results needs 102: 22 fixed bytes plus 8 entries of 10 bytes each (place,
        /// flags, 4-byte score, 4-byte elapsed).
        /// </summary>
        public static int MaxSize(MsgKind k)
        {
            switch (k)
            {
                case MsgKind.Hello:
                    return 464;
                case MsgKind.Welcome:
                    return 393;
                case MsgKind.Reject:
                    return 4;
                case MsgKind.PlayerInfo:
                    return 390;
                case MsgKind.Ready:
                    return 4;
                case MsgKind.StartRound:
                    return 53;
                case MsgKind.Lap:
                    return 30;
                case MsgKind.StartAck:
                    return 18;
                case MsgKind.CancelRound:
                    return 19;
                case MsgKind.ScorePreview:
                    return 27;
                case MsgKind.Result:
                    return 28;
                case MsgKind.Results:
                    return 102;
                case MsgKind.ResultsAck:
                    return 18;
                case MsgKind.ReturnToStation:
                    return 18;
                case MsgKind.Snapshot:
                    return 522;
                case MsgKind.Mode:
                    return 3;
                case MsgKind.PlayerGone:
                    return 3;
                case MsgKind.TimePing:
                    return 10;
                case MsgKind.LobbyClock:
                    return 10;
                case MsgKind.Follow:
                    return 18;
                case MsgKind.KeeperId:
                    return 68;
                case MsgKind.TimePong:
                    return 18;
                case MsgKind.Leave:
                    return 3;
                default:
                    return 0;
            }
        }

        // ---------------------------------------------------------------- encode

        public static CodecError Encode(MatchMessage m, WireWriter w)
        {
            // The reset comes before the null and Check tests, so an error return leaves the
            // writer empty instead of holding bytes from an earlier message.
            w.Reset();
            if (m == null)
            {
                return CodecError.BadValue;
            }
            // Check runs before any byte is written, so the writes below can assume the card,
            // compat record, table, payload and strings are present and within bounds.
            var ck = Check(m);
            if (ck != CodecError.None)
            {
                return ck;
            }
            // The header is the kind byte followed by protocol version 1; Decode rejects any other
            // version.
            w.U8((byte)m.Kind);
            w.U8(1);
            switch (m.Kind)
            {
                case MsgKind.Hello:
                    w.U16(m.Compat.ProtocolVersion);
                    w.Ascii(m.Compat.BuildId ?? "");
                    w.U64(m.Compat.CourseHash);
                    w.U64(m.Compat.RulesHash);
                    w.U64(m.Compat.RigSchemaHash);
                    w.U64(m.Compat.CatalogueHash);
                    Card(w, m.Player);
                    break;
                case MsgKind.Welcome:
                    w.U8(m.Place);
                    w.U8((byte)m.Phase);
                    w.U8((byte)m.GameMode);
                    w.Bool(m.Ready);
                    Card(w, m.Player);
                    break;
                case MsgKind.Reject:
                    w.U8((byte)m.RejectReason);
                    w.U8((byte)m.Part);
                    break;
                case MsgKind.PlayerInfo:
                    w.U8(m.Place);
                    Card(w, m.Player);
                    break;
                case MsgKind.Ready:
                    w.U8(m.Place);
                    w.Bool(m.Ready);
                    break;
                case MsgKind.StartRound:
                    w.Round(m.Round);
                    w.U64(m.CourseHash);
                    w.U64(m.RulesHash);
                    w.I64(m.StartHostMs);
                    w.I64(m.DeadlineHostMs);
                    w.U8((byte)m.GameMode);
                    w.U8(m.Riders);
                    // Flags byte: bit 0 is Sesh and bit 1 is Late, so both set gives 3. Decode
                    // rejects a byte with any of the upper six bits set.
                    w.U8((byte)((m.Sesh ? 1 : 0) | (m.Late ? 2 : 0)));
                    break;
                case MsgKind.Lap:
                    w.U8(m.Place);
                    w.Round(m.Round);
                    w.U16(m.LapNo);
                    // Same two-bit layout as StartRound, with Finished = 1 and Clean = 2; Result
                    // uses it too.
                    w.U8((byte)((m.Finished ? 1 : 0) | (m.Clean ? 2 : 0)));
                    w.I32(m.Score);
                    w.I32(m.ElapsedMs);
                    break;
                case MsgKind.StartAck:
                case MsgKind.ResultsAck:
                case MsgKind.ReturnToStation:
                    w.Round(m.Round);
                    break;
                case MsgKind.CancelRound:
                    w.Round(m.Round);
                    w.U8((byte)m.Cancel);
                    break;
                case MsgKind.ScorePreview:
                    w.U8(m.Place);
                    w.Round(m.Round);
                    w.I32(m.Score);
                    w.I32(m.ElapsedMs);
                    break;
                case MsgKind.Result:
                    w.U8(m.Place);
                    w.Round(m.Round);
                    w.U8((byte)((m.Finished ? 1 : 0) | (m.Clean ? 2 : 0)));
                    w.I32(m.Score);
                    w.I32(m.ElapsedMs);
                    break;
                case MsgKind.Results:
                    w.Round(m.Table.Round);
                    w.U8((byte)m.Table.Mode);
                    w.U8((byte)m.Table.Outcome);
                    w.U8(m.Table.Winner);
                    // The entry count fits in one byte because CheckTable caps it at 8.
                    w.U8((byte)m.Table.Entries.Count);
                    foreach (var e in m.Table.Entries)
                    {
                        w.U8(e.Place);
                        // Entry flags add bit 2 for NoResult. Finished and clean gives 3; all
                        // three flags give 7. Decode allows only these three bits.
                        w.U8((byte)((e.Finished ? 1 : 0) | (e.Clean ? 2 : 0) | (e.NoResult ? 4 : 0)));
                        w.I32(e.Score);
                        w.I32(e.ElapsedMs);
                    }
                    break;
                case MsgKind.Snapshot:
                    w.U8(m.Place);
                    w.U32(m.Seq);
                    w.U8(m.Mode);
                    // Check keeps the payload at 512 bytes or less, so the 16-bit length cast
                    // cannot truncate.
                    w.U16((ushort)m.Payload.Length);
                    w.Bytes(m.Payload, 0, m.Payload.Length);
                    break;
                case MsgKind.TimePing:
                    w.I64(m.T0);
                    break;
                case MsgKind.TimePong:
                    w.I64(m.T0);
                    w.I64(m.HostMs);
                    break;
                case MsgKind.Leave:
                    w.U8((byte)m.Leave);
                    break;
                case MsgKind.Mode:
                    w.U8((byte)m.GameMode);
                    break;
                case MsgKind.PlayerGone:
                    w.U8(m.Place);
                    break;
                case MsgKind.LobbyClock:
                    w.I64(m.StartHostMs);
                    break;
                case MsgKind.Follow:
                    w.Ascii(m.Target);
                    break;
                case MsgKind.KeeperId:
                    w.U8(m.Place);
                    w.Ascii(m.KeeperId);
                    break;
            }
            // The writes above do not stop on overflow; the writer's flag is read once at the end
            // and reported as TooLong.
            return w.Overflow ? CodecError.TooLong : CodecError.None;
        }

        /// <summary>
        /// Card layout: name, rider id, one count byte, then each item in order. ReadCard reads the
        /// same sequence.
        /// </summary>
        private static void Card(WireWriter w, PlayerCard p)
        {
            w.Ascii(p.Name);
            w.Ascii(p.RiderId);
            w.U8((byte)p.Items.Length);
            for (var i = 0; i < p.Items.Length; i++)
            {
                w.Ascii(p.Items[i]);
            }
        }

        /// <summary>
        /// Shared by Encode and Decode; returns the first rule the message breaks for its kind. A
        /// kind with no case here is reported as UnknownKind.
        /// </summary>
        private static CodecError Check(MatchMessage m)
        {
            switch (m.Kind)
            {
                case MsgKind.Hello:
                    if (m.Compat == null || !ValidBuildId(m.Compat.BuildId))
                    {
                        return CodecError.BadString;
                    }
                    return CheckCard(m.Player);
                case MsgKind.Welcome:
                    // Enum ceilings such as MatchPhase.Closed are compared numerically, so any raw
                    // byte above the last listed value is rejected.
                    if (!ValidPlace(m.Place) || m.Phase > MatchPhase.Closed || !MatchModes.Valid((byte)m.GameMode))
                    {
                        return CodecError.BadValue;
                    }
                    return CheckCard(m.Player);
                case MsgKind.Reject:
                    // Applies the same numeric-ceiling rule to the reject reason and the compat
                    // part.
                    if (m.RejectReason > RejectReason.ProtocolOnly || m.Part > CompatPart.CatalogueHash)
                    {
                        return CodecError.BadValue;
                    }
                    return CodecError.None;
                case MsgKind.PlayerInfo:
                    if (!ValidPlace(m.Place))
                    {
                        return CodecError.BadValue;
                    }
                    return CheckCard(m.Player);
                case MsgKind.Ready:
                    return ValidPlace(m.Place) ? CodecError.None : CodecError.BadValue;
                case MsgKind.StartRound:
                    // A StartRound needs a real round, a known mode, at least one rider and a
                    // non-negative start. The deadline must be strictly after the start and at
                    // most 600,000 ms later. With a start of 1,000, a deadline of 601,000 passes
                    // and 601,001 fails.
                    if (!RoundOk(m.Round) || !MatchModes.Valid((byte)m.GameMode) || m.Riders == 0
                        || m.Riders >= 256 || m.StartHostMs < 0
                        || m.DeadlineHostMs <= m.StartHostMs
                        || m.DeadlineHostMs - m.StartHostMs > 600000L)
                    {
                        return CodecError.BadValue;
                    }
                    return CodecError.None;
                case MsgKind.StartAck:
                case MsgKind.ResultsAck:
                case MsgKind.ReturnToStation:
                    return RoundOk(m.Round) ? CodecError.None : CodecError.BadValue;
                case MsgKind.CancelRound:
                    if (!RoundOk(m.Round) || m.Cancel > CancelReason.Admin)
                    {
                        return CodecError.BadValue;
                    }
                    return CodecError.None;
                case MsgKind.Lap:
                case MsgKind.ScorePreview:
                case MsgKind.Result:
                    // Lap numbers start at 1. Only Lap carries a lap number; ScorePreview and
                    // Result share the remaining checks.
                    if (m.Kind == MsgKind.Lap && m.LapNo == 0)
                    {
                        return CodecError.BadValue;
                    }
                    // All three kinds need a seat place, a real round, a score in range and an
                    // elapsed time in range.
                    return ValidPlace(m.Place) && RoundOk(m.Round) && ValidScore(m.Score) && ValidElapsed(m.ElapsedMs)
                        ? CodecError.None
                        : CodecError.BadValue;
                case MsgKind.Results:
                    return CheckTable(m.Table);
                case MsgKind.Mode:
                    return MatchModes.Valid((byte)m.GameMode) ? CodecError.None : CodecError.BadValue;
                case MsgKind.PlayerGone:
                    return ValidPlace(m.Place) ? CodecError.None : CodecError.BadValue;
                case MsgKind.LobbyClock:
                    return m.StartHostMs >= 0 ? CodecError.None : CodecError.BadValue;
                case MsgKind.Snapshot:
                    if (!ValidPlace(m.Place))
                    {
                        return CodecError.BadValue;
                    }
                    // A null payload and an oversized one both give SnapshotTooLarge, not
                    // BadValue.
                    if (m.Payload == null || m.Payload.Length > 512)
                    {
                        return CodecError.SnapshotTooLarge;
                    }
                    // The snapshot mode must fit in four bits (0..15).
                    return m.Mode <= 15 ? CodecError.None : CodecError.BadValue;
                // Timestamps in the ping and pong messages are carried as-is, with no range
                // checks.
                case MsgKind.TimePing:
                case MsgKind.TimePong:
                    return CodecError.None;
                case MsgKind.Leave:
                    // Hangup is the highest accepted leave reason.
                    return m.Leave > LeaveReason.Hangup ? CodecError.BadValue : CodecError.None;
                case MsgKind.Follow:
                    return FollowTarget(m.Target) ? CodecError.None : CodecError.BadValue;
                case MsgKind.KeeperId:
                    return ValidPlace(m.Place) && KeeperIdOk(m.KeeperId) ? CodecError.None : CodecError.BadValue;
                default:
                    return CodecError.UnknownKind;
            }
        }

        /// <summary>
        /// Any round passes except the one that reports IsNone.
        /// </summary>
        private static bool RoundOk(RoundId r)
        {
            return !r.IsNone;
        }

        /// <summary>
        /// Checks run in a fixed order so each problem gets a specific code. A null card or null
        /// Items gives BadValue, more than 8 items gives TooManyItems, and a null or overlong name
        /// or item gives StringTooLong. Only then does ValidCard check characters, giving
        /// BadString. A null rider id counts as length 0 here, so it fails later in ValidCard as
        /// BadString.
        /// </summary>
        private static CodecError CheckCard(PlayerCard p)
        {
            if (p == null || p.Items == null)
            {
                return CodecError.BadValue;
            }
            if (p.Items.Length > 8)
            {
                return CodecError.TooManyItems;
            }
            if (p.Name == null || p.Name.Length > 16 || (p.RiderId?.Length ?? 0) > 40)
            {
                return CodecError.StringTooLong;
            }
            foreach (var s in p.Items)
            {
                if (s == null || s.Length > 40)
                {
                    return CodecError.StringTooLong;
                }
            }
            return ValidCard(p) ? CodecError.None : CodecError.BadString;
        }

        /// <summary>
        /// A results table needs a real round, a known outcome and mode, and at most 8 entries,
        /// each with a valid, distinct place.
        /// </summary>
        private static CodecError CheckTable(ResultsTable t)
        {
            if (t == null)
            {
                return CodecError.BadValue;
            }
            if (!RoundOk(t.Round) || t.Outcome > MatchOutcome.NoResult || t.Entries.Count > 8
                || !MatchModes.Valid((byte)t.Mode))
            {
                return CodecError.BadValue;
            }
            // Winner is either 255 (none) or a seat place 0..7.
            if (t.Winner != 255 && !ValidPlace(t.Winner))
            {
                return CodecError.BadValue;
            }
            // The outcome and winner must agree: Win requires a real winner, and every other
            // outcome requires 255. Win with winner 255 fails, and so does a draw-like outcome
            // with winner 3.
            if ((t.Outcome == MatchOutcome.Win) != (t.Winner != 255))
            {
                return CodecError.BadValue;
            }
            for (var i = 0; i < t.Entries.Count; i++)
            {
                var e = t.Entries[i];
                // A null entry is rejected before the duplicate scan below reads its Place.
                if (e == null || !ValidPlace(e.Place) || !ValidScore(e.Score) || !ValidElapsed(e.ElapsedMs))
                {
                    return CodecError.BadValue;
                }
                // Compares each entry with every earlier one, so eight entries take 28
                // comparisons.
                for (var j = 0; j < i; j++)
                {
                    if (t.Entries[j].Place == e.Place)
                    {
                        return CodecError.BadValue;
                    }
                }
            }
            return CodecError.None;
        }

        // ---------------------------------------------------------------- decode

        public static CodecError Decode(byte[] buf, int offset, int count, out MatchMessage m)
        {
            // m stays null on every failure path and is assigned only after all checks pass.
            m = null;
            // A null buffer, an empty count or a slice running past the array all report Empty.
            if (buf == null || count <= 0 || offset < 0 || offset + count > buf.Length)
            {
                return CodecError.Empty;
            }
            // The 600-byte ceiling is applied before parsing and sits above the largest MaxSize
            // value (522 for Snapshot).
            if (count > 600)
            {
                return CodecError.TooLong;
            }
            var r = new WireReader(buf, offset, count);
            var kind = r.U8();
            // The kind is checked before the version is read, so a single byte of 0 or of 24 and
            // above gives UnknownKind rather than a read error.
            if (kind < 1 || kind > 23)
            {
                return CodecError.UnknownKind;
            }
            var ver = r.U8();
            // A one-byte buffer with a valid kind fails at the version read, and that reader error
            // is returned.
            if (!r.Ok)
            {
                return r.Error;
            }
            if (ver != 1)
            {
                return CodecError.UnknownVersion;
            }
            // MatchMessage.Of builds an empty message of this kind; each case below reads fields
            // in the same order Encode writes them.
            var msg = MatchMessage.Of((MsgKind)kind);
            switch (msg.Kind)
            {
                case MsgKind.Hello:
                    msg.Compat = new CompatRecord
                    {
                        ProtocolVersion = r.U16(),
                        BuildId = r.Ascii(0, 40, IdChar),
                        CourseHash = r.U64(),
                        RulesHash = r.U64(),
                        RigSchemaHash = r.U64(),
                        CatalogueHash = r.U64()
                    };
                    msg.Player = ReadCard(r);
                    break;
                case MsgKind.Welcome:
                    msg.Place = r.U8();
                    msg.Phase = (MatchPhase)r.U8();
                    msg.GameMode = (MatchMode)r.U8();
                    msg.Ready = r.Bool();
                    msg.Player = ReadCard(r);
                    // Phase is tested only if the record was fully read, so a short buffer keeps
                    // its read error; Check repeats this rule after parsing.
                    if (r.Ok && msg.Phase > MatchPhase.Closed)
                    {
                        r.Fail(CodecError.BadValue);
                    }
                    break;
                case MsgKind.Reject:
                    msg.RejectReason = (RejectReason)r.U8();
                    msg.Part = (CompatPart)r.U8();
                    break;
                case MsgKind.PlayerInfo:
                    msg.Place = r.U8();
                    msg.Player = ReadCard(r);
                    break;
                case MsgKind.Ready:
                    msg.Place = r.U8();
                    msg.Ready = r.Bool();
                    break;
                case MsgKind.StartRound:
                    msg.Round = r.Round();
                    msg.CourseHash = r.U64();
                    msg.RulesHash = r.U64();
                    msg.StartHostMs = r.I64();
                    msg.DeadlineHostMs = r.I64();
                    msg.GameMode = (MatchMode)r.U8();
                    msg.Riders = r.U8();
                    var f1 = r.U8();
                    // Only bits 0 and 1 may be set, so the mask 0xFC catches the other six; 0x04,
                    // for example, fails with BadValue. The r.Ok guard lets an earlier read error
                    // keep priority.
                    if (r.Ok && (f1 & 0xFC) != 0)
                    {
                        r.Fail(CodecError.BadValue);
                    }
                    msg.Sesh = (f1 & 1) != 0;
                    msg.Late = (f1 & 2) != 0;
                    break;
                case MsgKind.Lap:
                    msg.Place = r.U8();
                    msg.Round = r.Round();
                    msg.LapNo = r.U16();
                    var f3 = r.U8();
                    if (r.Ok && (f3 & 0xFC) != 0)
                    {
                        r.Fail(CodecError.BadValue);
                    }
                    msg.Finished = (f3 & 1) != 0;
                    msg.Clean = (f3 & 2) != 0;
                    msg.Score = r.I32();
                    msg.ElapsedMs = r.I32();
                    break;
                case MsgKind.StartAck:
                case MsgKind.ResultsAck:
                case MsgKind.ReturnToStation:
                    msg.Round = r.Round();
                    break;
                case MsgKind.CancelRound:
                    msg.Round = r.Round();
                    msg.Cancel = (CancelReason)r.U8();
                    break;
                case MsgKind.ScorePreview:
                    msg.Place = r.U8();
                    msg.Round = r.Round();
                    msg.Score = r.I32();
                    msg.ElapsedMs = r.I32();
                    break;
                case MsgKind.Result:
                    msg.Place = r.U8();
                    msg.Round = r.Round();
                    var f4 = r.U8();
                    if (r.Ok && (f4 & 0xFC) != 0)
                    {
                        r.Fail(CodecError.BadValue);
                    }
                    msg.Finished = (f4 & 1) != 0;
                    msg.Clean = (f4 & 2) != 0;
                    msg.Score = r.I32();
                    msg.ElapsedMs = r.I32();
                    break;
                case MsgKind.Results:
                    var tb = new ResultsTable
                    {
                        Round = r.Round(),
                        Mode = (MatchMode)r.U8(),
                        Outcome = (MatchOutcome)r.U8(),
                        Winner = r.U8()
                    };
                    var cnt = r.U8();
                    // A count above 8 fails here, and the loop below then does not run because it
                    // continues only while r.Ok is true.
                    if (r.Ok && cnt > 8)
                    {
                        r.Fail(CodecError.BadValue);
                    }
                    for (var i = 0; i < cnt && r.Ok; i++)
                    {
                        var e = new ResultEntry { Place = r.U8() };
                        var fl = r.U8();
                        // Entry flags allow three bits, so the mask is 0xF8.
                        if (r.Ok && (fl & 0xF8) != 0)
                        {
                            r.Fail(CodecError.BadValue);
                        }
                        e.Finished = (fl & 1) != 0;
                        e.Clean = (fl & 2) != 0;
                        e.NoResult = (fl & 4) != 0;
                        e.Score = r.I32();
                        e.ElapsedMs = r.I32();
                        tb.Entries.Add(e);
                    }
                    msg.Table = tb;
                    break;
                case MsgKind.Snapshot:
                    msg.Place = r.U8();
                    msg.Seq = r.U32();
                    msg.Mode = r.U8();
                    var len = r.U16();
                    // A length above 512 fails with SnapshotTooLarge, and no payload bytes are
                    // read.
                    if (r.Ok && len > 512)
                    {
                        r.Fail(CodecError.SnapshotTooLarge);
                    }
                    else
                    {
                        msg.Payload = r.Bytes(len);
                    }
                    break;
                case MsgKind.TimePing:
                    msg.T0 = r.I64();
                    break;
                case MsgKind.TimePong:
                    msg.T0 = r.I64();
                    msg.HostMs = r.I64();
                    break;
                case MsgKind.Leave:
                    msg.Leave = (LeaveReason)r.U8();
                    break;
                case MsgKind.Mode:
                    msg.GameMode = (MatchMode)r.U8();
                    break;
                case MsgKind.PlayerGone:
                    msg.Place = r.U8();
                    break;
                case MsgKind.LobbyClock:
                    msg.StartHostMs = r.I64();
                    break;
                case MsgKind.Follow:
                    // The reader limits the target to 1..15 TargetChar characters; FollowTarget,
                    // through Check, then applies the shape rules.
                    msg.Target = r.Ascii(1, 15, TargetChar);
                    break;
                case MsgKind.KeeperId:
                    msg.Place = r.U8();
                    // Same bounds as KeeperIdOk: 1 to 64 KeeperChar characters.
                    msg.KeeperId = r.Ascii(1, 64, KeeperChar);
                    break;
            }
            // Any reader error takes precedence over the trailing-byte and value checks.
            if (!r.Ok)
            {
                return r.Error;
            }
            // Every byte of the slice must be consumed. A Ready message sent as 5 bytes instead of
            // 4 gives TrailingBytes.
            if (r.Remaining != 0)
            {
                return CodecError.TrailingBytes;
            }
            // Runs the same rules Encode applies, so any message Decode returns would also pass
            // Encode's Check.
            var ck = Check(msg);
            if (ck != CodecError.None)
            {
                return ck;
            }
            m = msg;
            return CodecError.None;
        }

        /// <summary>
        /// Reads the name as 0..16 printable characters and the rider id as 1..40 IdChar
        /// characters, then the count byte. On a read failure or a count above 8, the card comes
        /// back with Items left null, and Decode reports the reader's error.
        /// </summary>
        private static PlayerCard ReadCard(WireReader r)
        {
            var c = new PlayerCard
            {
                Name = r.Ascii(0, 16, NameChar),
                RiderId = r.Ascii(1, 40, IdChar)
            };
            var n = r.U8();
            if (!r.Ok)
            {
                return c;
            }
            if (n > 8)
            {
                r.Fail(CodecError.TooManyItems);
                return c;
            }
            c.Items = new string[n];
            for (var i = 0; i < n; i++)
            {
                c.Items[i] = r.Ascii(1, 40, IdChar);
            }
            return c;
        }
    }

    /// <summary>
    /// Place starts at 255, a value ValidPlace rejects, so a new peer holds no seat until one is
    /// assigned. The limiter is built with rateScale, which defaults to 1.
    /// </summary>
    public sealed class PeerState
    {
        public readonly int Peer;
        public readonly RateLimiter Limiter;
        public readonly long ConnectedAt;
        public int Malformed;
        public byte Place = 255;

        public PeerState(int peer, long now, int rateScale = 1)
        {
            Peer = peer;
            ConnectedAt = now;
            Limiter = new RateLimiter(rateScale);
        }
    }
}
