/*
 * Holds the shared match types: mode limits, two-part round ids and a seeded id source, the
 * compatibility record the host compares at HELO, player cosmetics, per-rider result entries and
 * the table they go into, and message outcome counters. MatchRule fills in a table's outcome and
 * winner from its entries, in entry order.
 */
using System;

namespace NorvaLor.Online.Match
{
public static class MatchModes
{
    public const int QuickMax = 4;   // what the quickmatch queue fills to
    /// <summary>
    /// Only mode values 0 and 1 are valid.
    /// </summary>
    public static bool Valid(byte m) => m <= 1;
    /// <summary>
    /// OneVOne seats 2; every other mode seats 8.
    /// </summary>
    public static int Capacity(MatchMode m) => m == MatchMode.OneVOne ? 2 : 8;
    /// <summary>
    /// E.g. FreeForAll gives min(4, 8) = 4, OneVOne gives 2.
    /// </summary>
    public static int QuickCapacity(MatchMode m) => System.Math.Min(QuickMax, Capacity(m));
    /// <summary>
    /// Every mode except FreeForAll is named 1V1.
    /// </summary>
    public static string Name(MatchMode m) => m != MatchMode.FreeForAll ? "1V1" : "FREE FOR ALL";
}

public readonly struct RoundId : IEquatable<RoundId>
{
    public readonly ulong A, B;
    public RoundId(ulong a, ulong b) { A = a; B = b; }
    /// <summary>
    /// Both halves zero means no round.
    /// </summary>
    public bool IsNone => A == 0 && B == 0;
    public bool Equals(RoundId o) => A == o.A && B == o.B;
    public override bool Equals(object o) => o is RoundId r && Equals(r);
    public override int GetHashCode() => unchecked(A.GetHashCode() * 31 + B.GetHashCode());
    public static bool operator ==(RoundId x, RoundId y) => x.Equals(y);
    public static bool operator !=(RoundId x, RoundId y) => !x.Equals(y);
    /// <summary>
    /// 32 hex digits, high half first.
    /// </summary>
    public override string ToString() => A.ToString("x16") + B.ToString("x16");
}

/// <summary>Deterministic round ids from a seed.</summary>
public sealed class SeededRoundIds : IRoundIdSource
{
    readonly SplitMix rng;
    public SeededRoundIds(ulong seed) { rng = new SplitMix(seed); }
    public RoundId NextRoundId()
    {
        // The high half is drawn first.
        ulong hi = rng.Next(), lo = rng.Next();
        if (hi == 0 && lo == 0) lo = 1; // nonzero so RoundId.None stays meaningful
        return new RoundId(hi, lo);
    }
}

/// <summary>The gameplay truth both ends must hold before anyone is allowed into a round.</summary>
public sealed class CompatRecord
{
    public ushort ProtocolVersion = 5;
    public string BuildId = "";
    public ulong CourseHash;
    public ulong RulesHash;
    public ulong RigSchemaHash;
    public ulong CatalogueHash;

    /// <summary>
    /// A shallow copy; all fields are values or strings.
    /// </summary>
    public CompatRecord Copy() => (CompatRecord)MemberwiseClone();

    /// <summary>First difference, protocol first.</summary>
    public static CompatPart FirstDifference(CompatRecord mine, CompatRecord theirs)
    {
        // A missing record is treated as a protocol mismatch.
        if (mine == null || theirs == null) return CompatPart.Protocol;
        if (mine.ProtocolVersion != theirs.ProtocolVersion) return CompatPart.Protocol;
        // Ordinal comparison of the build ids.
        if (!string.Equals(mine.BuildId, theirs.BuildId, StringComparison.Ordinal)) return CompatPart.Build;
        if (mine.CourseHash != theirs.CourseHash) return CompatPart.Course;
        if (mine.RulesHash != theirs.RulesHash) return CompatPart.Rules;
        if (mine.RigSchemaHash != theirs.RigSchemaHash) return CompatPart.RigSchema;
        if (mine.CatalogueHash != theirs.CatalogueHash) return CompatPart.Catalogue;
        return CompatPart.None;
    }
}

/// <summary>Cosmetics only.</summary>
public sealed class PlayerCard
{
    public string Name = "RIDER";
    public string RiderId = "rider";
    public string[] Items = Array.Empty<string>(); // catalogue ids

    /// <summary>
    /// Items is cloned, so the copy's array can be changed without touching this card's.
    /// </summary>
    public PlayerCard Copy() => new PlayerCard { Name = Name, RiderId = RiderId, Items = (string[])Items.Clone() };
}

public sealed class ResultEntry
{
    public byte Place;            // who this is about
    public bool Finished;
    public bool Clean;
    public bool NoResult;         // timed out / dropped before round end
    public int Score;
    public int ElapsedMs;
    public ResultEntry Copy() => (ResultEntry)MemberwiseClone();
}

/// <summary>A finished round's result, decided by the host.</summary>
public sealed class ResultsTable
{
    public RoundId Round;
    public MatchMode Mode;
    public bool Sesh;                     // best-lap board, not the deciding-rider board
    public MatchOutcome Outcome;
    /// <summary>
    /// 255 means no single winner.
    /// </summary>
    public byte Winner = 255;
    public readonly System.Collections.Generic.List<ResultEntry> Entries = new System.Collections.Generic.List<ResultEntry>(8);
    /// <summary>
    /// Linear search; null when that place has no entry.
    /// </summary>
    public ResultEntry Of(byte place) { foreach (var e in Entries) if (e.Place == place) return e; return null; }
    public bool WonBy(byte place) => Outcome == MatchOutcome.Win && Winner == place;
}

/// <summary>Host-side winner decision: highest score, then fastest time outside a sesh.</summary>
public static class MatchRule
{
    public static void Decide(ResultsTable table)
    {
        bool sesh = table.Sesh;
        ResultEntry best = null;
        bool tie = false;
        foreach (var e in table.Entries)                 // roster order — never dictionary order
        {
            // Only finished entries compete; with none, the outcome is NoWinner.
            if (!e.Finished) continue;
            if (best == null) { best = e; tie = false; continue; }
            // Higher score wins; outside a sesh equal scores fall to the lower time. E.g. 500 in
            // 40000 ms beats 500 in 42000 ms, but in a sesh the same pair is a Draw.
            int cmp = e.Score != best.Score ? (e.Score > best.Score ? 1 : -1)
                : sesh ? 0                               // sesh: equal score is a true tie, never host order
                : e.ElapsedMs != best.ElapsedMs ? (e.ElapsedMs < best.ElapsedMs ? 1 : -1) : 0;
            // A new best clears an earlier tie: A 500 and B 500 tie, then C 600 makes C the
            // winner.
            if (cmp > 0) { best = e; tie = false; }
            else if (cmp == 0) tie = true;
        }
        if (best == null) { table.Outcome = MatchOutcome.NoWinner; table.Winner = 255; }
        else if (tie) { table.Outcome = MatchOutcome.Draw; table.Winner = 255; }
        else { table.Outcome = MatchOutcome.Win; table.Winner = best.Place; }
    }
}


public sealed class MatchStats
{
    public int Malformed, WrongPhase, WrongSender, WrongChannel, Stale, Duplicate;
    public int RateLimited, InboxOverflow, Removed;
    public int SnapshotsDelivered, SnapshotsOutOfOrder, Faults;
    /// <summary>
    /// Removed, the snapshot counters and Faults are not part of this sum.
    /// </summary>
    public int Dropped => Malformed + WrongPhase + WrongSender + WrongChannel + Stale + Duplicate + RateLimited + InboxOverflow;
}
}
