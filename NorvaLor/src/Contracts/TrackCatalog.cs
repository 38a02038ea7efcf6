using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    /// <summary>
    /// The proposal's §8.0 catalogue: the licensing register every song passes
    /// through before a rider can hear it. It carries no audio content.
    ///
    /// SCHEMA 1. The catalogue's own WIRE version. Two numbers, never confused:
    /// <see cref="SchemaVersion"/> is the shape of ITS file, and every track's
    /// <see cref="TrackDefinition.TrackCatalogVersion"/> is its revision within
    /// it — which is what tell-me-about-this-track, the recording ABI's
    /// celebrate export and the clip catalogue cite (proposal §8.5.5).
    ///
    /// The consumer it exists for is TRACK AUTOMATION (proposal §8.5.4): to
    /// present the legitimately usable catalogue and pick from its moments, a
    /// player — or the agent standing in for one — needs what each track IS,
    /// how long, and what a rider may do with it, without starting its audio
    /// or gaining playback-bearing access to its bytes (§8.10).
    /// </summary>
    public sealed class TrackCatalog
    {
        public const int SchemaVersion = 1;

        /// <summary>Its revision; starts at 1 and increases with every change.
        /// (The SCHEMA's own version is <see cref="SchemaVersion"/>, a fixed 1.)</summary>
        public int TrackCatalogVersion = 1;
        public List<TrackDefinition> Tracks = new List<TrackDefinition>();

        /// <summary>Null when the track's not catalogued.</summary>
        public TrackDefinition Find(string trackId)
        {
            // Linear scan with an ordinal, case-sensitive match. The first entry wins, and
            // Validate's distinct-id check keeps that unambiguous.
            foreach (TrackDefinition t in Tracks)
            {
                if (string.Equals(t.TrackId, trackId, StringComparison.Ordinal)) { return t; }
            }
            return null;
        }

        /// <summary>The catalogue-level questions §8.0 asks of every track, so a
        /// caller need not look the track up first. All false for an unknown one:
        /// a track is shippable ONLY as far as this register says it is.</summary>
        public bool MayPlayInGame(string trackId) { return Find(trackId) is TrackDefinition t && t.MayPlayInGame; }
        public bool MayQueueInSession(string trackId) { return Find(trackId) is TrackDefinition t && t.MayQueueInSession; }
        public bool MayExportInClip(string trackId) { return Find(trackId) is TrackDefinition t && t.MayExportInClip; }

        public JsonValue ToJson()
        {
            // Sorting a copy by ordinal id makes Canonical and Hash independent of list order,
            // while Tracks keeps its own order.
            List<TrackDefinition> ordered = new List<TrackDefinition>(Tracks);
            ordered.Sort((a, b) => string.CompareOrdinal(a.TrackId, b.TrackId));
            JsonValue tracks = JsonValue.NewArray();
            foreach (TrackDefinition t in ordered) { tracks.Add(t.ToJson()); }
            return JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("trackCatalogVersion", (long)TrackCatalogVersion)
                .Set("tracks", tracks);
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }
        public string Hash() { return JsonWriter.Hash(ToJson()); }

        public static TrackCatalog Parse(string text) { return FromJson(JsonParser.Parse(text)); }

        public static TrackCatalog FromJson(JsonValue v)
        {
            FieldReader r = new FieldReader(v, "");
            // The file's schema is checked before any other field is read.
            r.Version("schemaVersion", SchemaVersion);
            TrackCatalog t = new TrackCatalog();
            t.TrackCatalogVersion = r.Int("trackCatalogVersion");
            foreach (FieldReader tr in r.ObjArray("tracks", true))
            {
                // Each track entry carries its own schemaVersion, which is held at 1 here.
                tr.Version("schemaVersion", 1);
                t.Tracks.Add(TrackDefinition.Read(tr));
            }
            r.Finish();
            // A parsed catalogue is validated in full, but only the first problem found is thrown.
            Problems p = t.Validate();
            if (p.Count > 0) { throw ContractException.FromProblem(p[0]); }
            return t;
        }

        public Problems Validate()
        {
            Problems p = new Problems();
            // The revision must lie in 1..1,000,000.
            Check.Range(p, "trackCatalogVersion", TrackCatalogVersion, 1L, 1000000L, "");
            if (Tracks.Count > 1024) { p.Add("tracks", "too many"); }
            // Past 1024 entries, only the first 1024 are checked. The oversize is already reported
            // above.
            for (int i = 0; i < Tracks.Count && i < 1024; i++)
            {
                Tracks[i].Validate(p, "tracks[" + i + "]");
                // A track cannot be ON a revision of the catalogue that does not
                // exist yet, nor be switched off at one that does not.
                if (Tracks[i].TrackCatalogVersion > TrackCatalogVersion)
                {
                    p.Add("tracks[" + i + "].trackCatalogVersion",
                        "is newer than the catalogue's own version ("
                        + TrackCatalogVersion + ")");
                }
                if (Tracks[i].DisabledAtRevision > TrackCatalogVersion)
                {
                    p.Add("tracks[" + i + "].disabledAtRevision",
                        "is newer than the catalogue's own version ("
                        + TrackCatalogVersion + ")");
                }
            }
            // Ids must be unique across every track, including any beyond the 1024 checked above.
            Check.Distinct(p, "tracks", Tracks.ConvertAll(t => t.TrackId));
            return p;
        }
    }
}
