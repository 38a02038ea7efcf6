using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// The closed lists that every other file says names from. A value of a closed
    /// type is one of these by construction; an inferred value that is not in its
    /// list is a reviewable error - the reading never falls back to a default.
    /// </summary>
    public static class Lists
    {
        /// <summary>
        /// The text in each list is the spelling written to JSON and accepted on read, so renaming
        /// an entry changes the wire format of every contract that uses it.
        /// </summary>
        public static readonly ClosedList<CheckpointKind> CheckpointKinds = new ClosedList<CheckpointKind>(new[] { "zone", "gate" });
        public static readonly ClosedList<ColliderShape> ColliderShapes = new ClosedList<ColliderShape>(new[] { "box", "sphere", "capsule", "mesh" });
        public static readonly ClosedList<Objective> Objectives = new ClosedList<Objective>(new[] { "FinishBanked", "BestSingleCombo", "OrderedZones" });
        public static readonly ClosedList<ScoreMetric> ScoreMetrics = new ClosedList<ScoreMetric>(new[] { "BankedScore", "BestCombo" });
        public static readonly ClosedList<TiePolicy> TiePolicies = new ClosedList<TiePolicy>(new[] { "LowerElapsed" });
        public static readonly ClosedList<LoadoutRule> Loadouts = new ClosedList<LoadoutRule>(new[] { "AnyOwned" });
        public static readonly ClosedList<Invalidation> Invalidations = new ClosedList<Invalidation>(new[] { "Bail", "Restart", "OutOfBounds", "TuningChanged", "Pause" });
        public static readonly ClosedList<ReceiptClock> Clocks = new ClosedList<ReceiptClock>(new[] { "ticks", "host" });
        public static readonly ClosedList<ReceiptStatus> Statuses = new ClosedList<ReceiptStatus>(new[] { "accepted", "duplicate", "rejected", "pendingReview" });
        public static readonly ClosedList<CampaignPhase> Phases = new ClosedList<CampaignPhase>(new[] { "scheduled", "open", "targetReached", "departed", "cancelled" });
        public static readonly ClosedList<TrackAvailability> Availabilities = new ClosedList<TrackAvailability>(new[] { "available", "reward", "disabled" });
        public static readonly ClosedList<ClipState> ClipStates = new ClosedList<ClipState>(new[] { "Waiting", "Cutting", "Ready", "Failed", "NoCutter", "Cancelled" });
        /// <summary>
        /// UniqueKey embeds this text, so renaming "receipt" or "event" changes every grant id
        /// derived from it.
        /// </summary>
        public static readonly ClosedList<GrantSourceKind> GrantSources = new ClosedList<GrantSourceKind>(new[] { "receipt", "event" });
        public static readonly ClosedList<VideoCodec> VideoCodecs = new ClosedList<VideoCodec>(new[] { "h264" });
        public static readonly ClosedList<AudioCodec> AudioCodecs = new ClosedList<AudioCodec>(new[] { "aac" });
    }

    /// <summary>A sorted JSON array of strings.</summary>
    internal static class SetJson
    {
        /// <summary>
        /// Duplicates are kept and an empty input gives an empty array, so refusing duplicates is
        /// left to the validators.
        /// </summary>
        public static JsonValue Strings(IEnumerable<string> items)
        {
            // The copy keeps the sort from reordering the caller's list.
            var values = new List<string>(items);
            // Ordinal, so the bytes never depend on the culture the file was read on.
            values.Sort(string.CompareOrdinal);
            var array = JsonValue.NewArray();
            foreach (var value in values) { array.Add(JsonValue.FromString(value)); }
            return array;
        }
    }
}
