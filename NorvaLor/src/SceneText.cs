/*
 * Tracks HUD values with change counters. HudText and HudNumber hold one value each, and a Set
 * that really changes it bumps both their own Version and the shared HudValueGroup's Version, so a
 * reader can compare versions to decide what to redraw. HudOneShot counts firings, and Take
 * reports the firings a caller has not yet seen, ignoring any from before MarkRunStart. HudStates
 * snapshots the HUD's display flags and compares them field by field, so a change in any of them
 * can be detected.
 */
using System;
using System.Globalization;
using NorvaLor;

namespace NorvaLor
{
    /// <summary>A shared version counter, bumped whenever any value in the group changes.</summary>
    public sealed class HudValueGroup { public int Version { get; internal set; } }
    /// <summary>A recorded string whose changes are counted.</summary>
    public sealed class HudText
    {
        public string Value { get; private set; }
        public int Version { get; private set; }
        /// <summary>
        /// A null initial becomes "", so Value is never null.
        /// </summary>
        internal HudText(HudValueGroup group, string initial = "") { this.group = group; Value = initial ?? ""; }
        internal bool Set(string value)
        {
            if (value == null) value = "";
            // The comparison is ordinal, and null has already become "", so setting null on an
            // empty value returns false and leaves both versions untouched.
            if (string.Equals(value, Value, StringComparison.Ordinal)) return false;
            Value = value; Version++;
            // Without a group, only this value's own Version records the change.
            if (group != null) group.Version++;
            return true;
        }
        public override string ToString() => Value;
        readonly HudValueGroup group;
    }
    /// <summary>A recorded number whose changes are counted.</summary>
    public sealed class HudNumber
    {
        public float Value { get; private set; }
        public int Version { get; private set; }
        internal HudNumber(HudValueGroup group, float initial = 0f) { this.group = group; Value = initial; }
        internal bool Set(float value)
        {
            // Float equality decides this: setting -0 over 0 is no change, while NaN never equals
            // itself, so each NaN set counts as a change.
            if (value == Value) { return false; }
            Value = value; Version++;
            if (group != null) group.Version++;
            return true;
        }
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        readonly HudValueGroup group;
    }
    /// <summary>
    /// A one-shot cue: counts its firings and remembers the time it last fired.
    /// </summary>
    public sealed class HudOneShot
    {
        public int Count { get; private set; }
        /// <summary>
        /// Starts far in the past, so the time since the last firing is huge until the first Fire.
        /// </summary>
        public float LastAt { get; private set; } = -1e6f;
        /// <summary>Count at the start of the current run, so a replay counts only its own firings.</summary>
        public int RunBase { get; private set; }
        internal void Fire(float now) { Count++; LastAt = now; }
        /// <summary>
        /// Take measures from the later of its caller's counter and this base: with RunBase 5,
        /// Count 7 and seen 2, Take returns 2 and sets seen to 7.
        /// </summary>
        internal void MarkRunStart() { RunBase = Count; }
        /// <summary>Returns how many firings happened since <paramref name="seen"/>, counting from no earlier than the run's start, and brings <paramref name="seen"/> up to date.</summary>
        public int Take(ref int seen) { int from = seen > RunBase ? seen : RunBase; int n = Count - from; seen = Count; return n < 0 ? 0 : n; }
        public override string ToString() => Count.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Equals compares every field.
    /// </summary>
    public struct HudStates : IEquatable<HudStates>
    {
        public bool Live, Place, Brief, Prompts;
        public HudTrickLine Line;
        public bool Trick, TrickLink, TrickNewSpot;
        public bool UnderWay, Combo, Multiplier, Low, TooFast;
        public bool Bailed, Stamp, Loss;
        public bool Counting, Results;
        public HudHeadline Headline;
        public bool NewBest, Hidden;
        public bool Paused;
        public PauseMenu.Item MenuFocus;
        public bool Controls;
        public int PushCharges, PushMax;
        public bool Equals(HudStates o) =>
            Live == o.Live && Place == o.Place && Brief == o.Brief && Prompts == o.Prompts
            && Line == o.Line && Trick == o.Trick && TrickLink == o.TrickLink && TrickNewSpot == o.TrickNewSpot
            && UnderWay == o.UnderWay && Combo == o.Combo && Multiplier == o.Multiplier && Low == o.Low
            && TooFast == o.TooFast && Bailed == o.Bailed && Stamp == o.Stamp && Loss == o.Loss
            && Counting == o.Counting && Results == o.Results && Headline == o.Headline
            && NewBest == o.NewBest && Hidden == o.Hidden && Paused == o.Paused
            && MenuFocus == o.MenuFocus && Controls == o.Controls
            && PushCharges == o.PushCharges && PushMax == o.PushMax;
        public override bool Equals(object obj) => obj is HudStates o && Equals(o);
        public override int GetHashCode()
        {
            // Each bool sets its own bit, so equal snapshots always get equal flags.
            int flags = (Live ? 1 : 0) | (Place ? 2 : 0) | (Brief ? 4 : 0) | (Prompts ? 8 : 0)
                        | (Trick ? 16 : 0) | (TrickLink ? 32 : 0) | (TrickNewSpot ? 64 : 0)
                        | (UnderWay ? 128 : 0) | (Combo ? 256 : 0) | (Multiplier ? 512 : 0)
                        | (Low ? 1024 : 0) | (TooFast ? 2048 : 0) | (Bailed ? 4096 : 0)
                        | (Stamp ? 8192 : 0) | (Loss ? 16384 : 0) | (Counting ? 32768 : 0)
                        | (Results ? 65536 : 0) | (NewBest ? 131072 : 0) | (Hidden ? 262144 : 0)
                        | (Paused ? 524288 : 0) | (Controls ? 1048576 : 0);
            // The enums and the push counts are mixed with different multipliers, and distinct
            // snapshots can still collide, which leaves the final decision to Equals.
            int h = (int)Line * 31 + (int)Headline * 7 + (int)MenuFocus * 3
                    + PushCharges * 101 + PushMax * 1009;
            return h ^ (flags * 16777619);
        }
    }
}
