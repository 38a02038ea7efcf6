using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    // Where the tape came from. A clip is cut from a tape that already played, so it carries
    // the identity the tape was checked against — not a path — and says which course's run it
    // drew.
    public sealed class ClipSource
    {
        /// <summary>
        /// Validate requires a bare file name with no folder.
        /// </summary>
        public string Tape = "";
        /// <summary>
        /// Validate accepts tape versions 1 to 3.
        /// </summary>
        public int TapeVersion = 2;
        public string CourseId = "";       // empty only for a whole-run tape, which has no course
        public string BuildId = "";

        public JsonValue ToJson()
        {
            JsonValue o = JsonValue.NewObject()
                .Set("tape", Tape).Set("tapeVersion", (long)TapeVersion).Set("buildId", BuildId);
            // An empty course id is left out, and Read uses OptStr, so a whole-run tape
            // round-trips with no courseId key.
            if (!string.IsNullOrEmpty(CourseId)) o.Set("courseId", CourseId);
            return o;
        }

        public static ClipSource Read(FieldReader r)
        {
            var s = new ClipSource
            {
                Tape = r.Str("tape"), TapeVersion = r.Int("tapeVersion"),
                CourseId = r.OptStr("courseId"), BuildId = r.Str("buildId")
            };
            r.Finish(); return s;
        }
    }

    // What the output is. A different width, frame rate or codec is a different file.
    public sealed class ClipOutput
    {
        public int Width = 1080;
        /// <summary>
        /// Validate accepts 16 to 8192 px on each side. The defaults are upright: 1080 wide, 1920
        /// high.
        /// </summary>
        public int Height = 1920;          // a phone's upright shape
        public int Fps = 30;
        public VideoCodec Video;
        public AudioCodec Audio;
        /// <summary>
        /// The default already meets Validate's rule of a bare name ending ".mp4".
        /// </summary>
        public string FileName = "FILM.mp4";

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("width", (long)Width).Set("height", (long)Height).Set("fps", (long)Fps)
                .Set("videoCodec", Lists.VideoCodecs.Text(Video))
                .Set("audioCodec", Lists.AudioCodecs.Text(Audio))
                .Set("fileName", FileName);
        }

        public static ClipOutput Read(FieldReader r)
        {
            var o = new ClipOutput
            {
                Width = r.Int("width"), Height = r.Int("height"), Fps = r.Int("fps"),
                Video = r.Enum<VideoCodec>("videoCodec", Lists.VideoCodecs),
                Audio = r.Enum<AudioCodec>("audioCodec", Lists.AudioCodecs),
                FileName = r.Str("fileName")
            };
            r.Finish(); return o;
        }
    }

    // Whether the job's track may be exported in a clip, and which catalogue that answer came
    // from. A clip's permission comes only from the catalogue, never from a tape.
    public sealed class ClipPermission
    {
        public bool AllowedClipExport;
        public int TrackCatalogVersion;

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("allowedClipExport", AllowedClipExport)
                .Set("trackCatalogVersion", (long)TrackCatalogVersion);
        }

        public static ClipPermission Read(FieldReader r)
        {
            var p = new ClipPermission
            {
                AllowedClipExport = r.Bool("allowedClipExport"),
                TrackCatalogVersion = r.Int("trackCatalogVersion")
            };
            r.Finish(); return p;
        }
    }

    /// <summary>
    /// Percent must be 0 to 100. An empty phase is written as no "phase" key.
    /// </summary>
    public sealed class ClipProgress
    {
        public int Percent;
        public string Phase = "";          // a lower-case word, or empty between phases

        public JsonValue ToJson()
        {
            JsonValue o = JsonValue.NewObject().Set("percent", (long)Percent);
            if (!string.IsNullOrEmpty(Phase)) o.Set("phase", Phase);
            return o;
        }

        public static ClipProgress Read(FieldReader r)
        {
            var p = new ClipProgress { Percent = r.Int("percent"), Phase = r.OptStr("phase") };
            r.Finish(); return p;
        }
    }

    /// <summary>
    /// A clip export job and its state. FromJson throws on the first Validate problem. Whether the
    /// track may be exported is checked separately by ValidateAgainst.
    /// </summary>
    public sealed class ClipJob
    {
        public const int SchemaVersion = 1;

        public string JobId = "";
        public ClipSource Source = new ClipSource();
        public List<string> Outfit = new List<string>();   // worn for the whole clip
        public string Preset = "";                          // framing, colour and pacing's name
        public string TrackId = "";                         // empty: a mute clip
        public int OffsetMs;                                // sound's window into the track
        public ClipOutput Output = new ClipOutput();
        public ClipPermission Permission = new ClipPermission();
        public ClipProgress Progress = new ClipProgress();
        public ClipState State;
        public string Failure = "";                         // empty unless Failed; the reason in words
        public bool Validated;                               // a cut is Ready only when checked

        // Which moves are allowed. Waiting is the only place a job starts; a cut either
        // finishes, fails, or is cancelled. A job that has no cutter ends there too.
        public static bool CanMove(ClipState from, ClipState to)
        {
            // A move to the same state is never allowed, since no case lists its own state.
            switch (from)
            {
                case ClipState.Waiting:
                    return to == ClipState.Cutting || to == ClipState.NoCutter
                        || to == ClipState.Failed || to == ClipState.Cancelled;
                // Cutting cannot go back to Waiting. A cut that stops has to end as Failed or
                // Cancelled.
                case ClipState.Cutting:
                    return to == ClipState.Ready || to == ClipState.Failed || to == ClipState.Cancelled;
                case ClipState.NoCutter:
                    return to == ClipState.Waiting || to == ClipState.Cancelled;
                // Failed and NoCutter may go back to Waiting to retry. Before that, Failure must
                // be cleared, or Validate reports it.
                case ClipState.Failed:
                    return to == ClipState.Waiting || to == ClipState.Cancelled;
                // Ready, Cancelled and any unlisted state have no move out.
                default: return false;
            }
        }

        public JsonValue ToJson()
        {
            var outfit = JsonValue.NewArray();
            // The outfit is written in list order, not sorted, so reordering it changes the
            // canonical text.
            foreach (string g in Outfit) outfit.Add(JsonValue.FromString(g));
            var o = JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("jobId", JobId)
                .Set("source", Source.ToJson())
                .Set("outfit", outfit)
                .Set("preset", Preset)
                .Set("offsetMs", (long)OffsetMs)
                .Set("output", Output.ToJson())
                .Set("permission", Permission.ToJson())
                .Set("progress", Progress.ToJson())
                .Set("state", Lists.ClipStates.Text(State))
                .Set("validated", Validated);
            // Empty optional fields are left out, to match OptStr on read. A mute clip has no
            // trackId key at all.
            if (!string.IsNullOrEmpty(TrackId)) o.Set("trackId", TrackId);
            if (!string.IsNullOrEmpty(Failure)) o.Set("failure", Failure);
            return o;
        }

        public string Canonical() { return JsonWriter.Canonical(ToJson()); }

        public static ClipJob Parse(string text) { return FromJson(JsonParser.Parse(text)); }
        public static ClipJob FromJson(JsonValue v)
        {
            var r = new FieldReader(v, "");
            r.Version("schemaVersion", SchemaVersion);
            var j = new ClipJob
            {
                JobId = r.Str("jobId"), Source = ClipSource.Read(r.Obj("source")),
                Outfit = r.StrArray("outfit", true), Preset = r.Str("preset"),
                TrackId = r.OptStr("trackId"), OffsetMs = r.Int("offsetMs"),
                Output = ClipOutput.Read(r.Obj("output")), Permission = ClipPermission.Read(r.Obj("permission")),
                Progress = ClipProgress.Read(r.Obj("progress")), State = r.Enum<ClipState>("state", Lists.ClipStates),
                Validated = r.Bool("validated"), Failure = r.OptStr("failure")
            };
            r.Finish();
            Problems p = j.Validate();
            if (p.Count > 0) throw ContractException.FromProblem(p[0]);
            return j;
        }

        // Shape only: everything the job says about itself with nothing else read. Whether the
        // track may be exported is the catalogue's question. A Ready job says its file was
        // checked; the cutter never declares that.
        public Problems Validate()
        {
            var pr = new Problems();
            Check.Id(pr, "jobId", JobId, ContractIds.IsFileName, "the tape's name, no folder, letters, digits and . - _");
            Check.Id(pr, "source.tape", Source.Tape, ContractIds.IsFileName, "a file name, no folder");
            Check.Range(pr, "source.tapeVersion", Source.TapeVersion, 1, 3, "");
            if (!string.IsNullOrEmpty(Source.CourseId))
                Check.Id(pr, "source.courseId", Source.CourseId, ContractIds.IsCourseId, "course.NAME");
            Check.Id(pr, "source.buildId", Source.BuildId, ContractIds.IsBuildId, "letters, digits and . - _ +, at most 40");
            if (Outfit.Count > 16) pr.Add("outfit", "at most 16 items");
            for (int i = 0; i < Outfit.Count && i < 16; i++)
                Check.Id(pr, "outfit[" + i + "]", Outfit[i], ContractIds.IsGearId, "slot.name");
            // A token of at most 32 characters.
            Check.Id(pr, "preset", Preset, s => ContractIds.IsToken(s, 32), "lower-case words joined by '-', its version in the name");
            if (!string.IsNullOrEmpty(TrackId))
                Check.Id(pr, "trackId", TrackId, ContractIds.IsTrackId, "track.NAME");
            // The offset may be up to one hour (3,600,000 ms). With no track it must be exactly 0.
            Check.Range(pr, "offsetMs", OffsetMs, 0, 3600000, "ms");
            if (string.IsNullOrEmpty(TrackId) && OffsetMs != 0)
                pr.Add("offsetMs", "must be 0 when the clip has no track");
            Check.Range(pr, "output.width", Output.Width, 16, 8192, "px");
            Check.Range(pr, "output.height", Output.Height, 16, 8192, "px");
            Check.Range(pr, "output.fps", Output.Fps, 1, 120, "");
            Check.Defined(pr, "output.videoCodec", Output.Video, Lists.VideoCodecs);
            Check.Defined(pr, "output.audioCodec", Output.Audio, Lists.AudioCodecs);
            Check.Id(pr, "output.fileName", Output.FileName, s => ContractIds.IsFileName(s) && s.EndsWith(".mp4", StringComparison.Ordinal),
                "a file name ending .mp4, no folder");
            // With no track the permission has nothing to say, so the catalogue version may be 0.
            // With a track the permission must be given and the catalogue named (1 or more).
            Check.Range(pr, "permission.trackCatalogVersion", Permission.TrackCatalogVersion, 0, 1000000, "");
            // With a track, both conditions must hold: export allowed, and a catalogue version of
            // at least 1.
            if (!string.IsNullOrEmpty(TrackId) && !Permission.AllowedClipExport)
                pr.Add("permission.allowedClipExport", "a clip with music needs the permission to export it (the track's answer at the time)");
            if (!string.IsNullOrEmpty(TrackId) && Permission.TrackCatalogVersion < 1)
                pr.Add("permission.trackCatalogVersion", "must say which catalogue the permission came from (1 or more)");
            Check.Range(pr, "progress.percent", Progress.Percent, 0, 100, "percent");
            if (!string.IsNullOrEmpty(Progress.Phase))
                Check.Id(pr, "progress.phase", Progress.Phase, s => ContractIds.IsToken(s, 24), "a lower-case word");
            Check.Defined(pr, "state", State, Lists.ClipStates);
            if (State == ClipState.Ready)
            {
                // Both are needed. A job at 100 percent that is not validated, or validated below
                // 100, is not Ready.
                if (!Validated || Progress.Percent != 100) pr.Add("validated", "Ready means a validated file at 100 percent: a process that exited is not enough");
            }
            // Validated is true only in Ready, and Ready has no move out, so a job never leaves a
            // state with Validated set.
            if (State != ClipState.Ready && Validated) pr.Add("validated", "can only be true when the state is Ready");
            // Failure text is 1 to 200 characters and present only in Failed.
            if (State == ClipState.Failed && string.IsNullOrEmpty(Failure)) pr.Add("failure", "Failed needs the reason in words");
            if (State != ClipState.Failed && !string.IsNullOrEmpty(Failure)) pr.Add("failure", "is only for a Failed job");
            if (!string.IsNullOrEmpty(Failure)) Check.Text(pr, "failure", Failure, 1, 200, true);
            return pr;
        }

        // The facts that tie the job back to the catalogue, none of it readable anywhere else:
        // the track exists, and the catalogue this job was permitted against may export it.
        public Problems ValidateAgainst(TrackCatalog catalog)
        {
            var pr = new Problems();
            // A mute clip has nothing to check against the catalogue, so the result is empty.
            if (string.IsNullOrEmpty(TrackId)) return pr;
            // MayExportInClip is asked only once the track is found, so a missing track gives one
            // problem, not two.
            if (catalog.Find(TrackId) == null) pr.Add("trackId", "\"" + TrackId + "\" is not in the track catalogue");
            else if (!catalog.MayExportInClip(TrackId))
                pr.Add("trackId", "\"" + TrackId + "\" may not be exported in a clip (disabled, or without rights evidence, or not allowed)");
            return pr;
        }
    }
}
