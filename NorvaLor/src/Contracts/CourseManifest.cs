/*
 * Holds one course's whole layout as plain fields and lists, and turns it into JSON, reads it back
 * and validates it. FromJson reads every field through a FieldReader, calls Finish and then runs
 * Validate, so parsing fails on the first problem found. ToJson sorts each list so that the output
 * does not depend on list order. FunctionalJson builds a narrower, fixed-order array of named
 * parts, and FunctionalHash hashes it. Seal stores that hash, and Validate recomputes it at the
 * end, so a change to any functional part must be followed by Seal before the manifest validates
 * or parses again.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    // A scene's whole functional declaration. A game builds its blockout from this; nothing that
    // matters (a start, the finish, a spawn, a checkpoint, a dependency, a layout's version) lives
    // only in the game as a literal.
    public sealed class CourseManifest
    {
        /// <summary>
        /// FromJson passes this to r.Version to check the file's schemaVersion, and ToJson writes
        /// it back as a long.
        /// </summary>
        public const int SchemaVersion = 1;
        public string CourseId = "";
        public string DisplayName = "";
        public int ContentVersion = 1;
        public int FunctionalLayoutVersion = 1;
        // Written on every structural change; validation hashes the parts below and refuses a mismatch.
        public string FunctionalLayoutHash = "";
        /// <summary>
        /// Left out of the functional hash. Validate lets it start at 0, while the two version
        /// numbers above must be at least 1.
        /// </summary>
        public int VisualRevision;
        public string Scene = "";
        public CourseBounds Bounds = new CourseBounds();
        public List<StartPoint> Starts = new List<StartPoint>();
        public FinishZone Finish = new FinishZone();
        public List<CheckpointDef> Checkpoints = new List<CheckpointDef>();
        public List<FeatureInstance> Features = new List<FeatureInstance>();
        public List<ColliderDef> Colliders = new List<ColliderDef>();
        public BoxMm KillVolume;
        public List<GrindLineDef> GrindLines = new List<GrindLineDef>();
        public List<BonkPointDef> BonkPoints = new List<BonkPointDef>();

        public PhysicsDef Physics = new PhysicsDef();
        public List<DependencyDef> Dependencies = new List<DependencyDef>();

        // The limits a game-side validator needs.
        public const int MaxColliders = 200000;
        /// <summary>
        /// Applied separately to grind lines and to bonk points, so each list may hold up to 20000
        /// entries.
        /// </summary>
        public const int MaxLines = 20000;

        // Sorted copies, so the output does not depend on the order of the lists.
        static List<T> Sorted<T>(List<T> l, Comparison<T> c) { var a = new List<T>(l); a.Sort(c); return a; }
        /// <summary>
        /// Uses an ordinal comparison so that string ids sort the same way under every culture.
        /// </summary>
        static int ById(string a, string b) { return string.CompareOrdinal(a, b); }
        List<StartPoint> SortedStarts() { return Sorted(Starts, (a, b) => ById(a.Id, b.Id)); }
        List<CheckpointDef> SortedCheckpoints() { return Sorted(Checkpoints, (a, b) => ById(a.Id, b.Id)); }
        List<ColliderDef> SortedColliders() { return Sorted(Colliders, ColliderDef.Compare); }
        /// <summary>
        /// Grind lines and bonk points sort by their integer ids, which Validate requires to be
        /// unique within each list.
        /// </summary>
        List<GrindLineDef> SortedLines() { return Sorted(GrindLines, (a, b) => a.Id.CompareTo(b.Id)); }
        List<BonkPointDef> SortedBonks() { return Sorted(BonkPoints, (a, b) => a.Id.CompareTo(b.Id)); }

        // The functional layout's hash input. Only the functional parts contribute, every arrangement of
        // them canonicalizes alike, and the identity, the paths, the title, the text and the visual
        // revision are outside it.
        public JsonValue FunctionalJson()
        {
            // Features, dependencies, the course id, the names, the scene and the versions are
            // left out. Lines and bonk points are written with ToJson(false), so reassigning an
            // owner does not change the hash.
            JsonValue starts = JsonValue.NewArray();
            foreach (StartPoint s in SortedStarts()) starts.Add(s.ToJson());
            JsonValue checkpoints = JsonValue.NewArray();
            foreach (CheckpointDef c in SortedCheckpoints()) checkpoints.Add(c.ToJson());
            JsonValue colliders = JsonValue.NewArray();
            foreach (ColliderDef c in SortedColliders()) colliders.Add(c.ToJson());
            JsonValue lines = JsonValue.NewArray();
            foreach (GrindLineDef l in SortedLines()) lines.Add(l.ToJson(false));
            JsonValue bonks = JsonValue.NewArray();
            foreach (BonkPointDef b in SortedBonks()) bonks.Add(b.ToJson(false));
            // The parts are written as an array of {name, value} objects, so their order is fixed
            // here and does not depend on how objects are written. Grind lines and bonk points
            // share one "lines" part.
            return JsonValue.NewArray()
                .Add(Part("bounds", Bounds.ToJson()))
                .Add(Part("starts", starts))
                .Add(Part("finish", Finish.ToJson()))
                .Add(Part("checkpoints", checkpoints))
                .Add(Part("colliders", colliders))
                .Add(Part("lines", JsonValue.NewObject().Set("bonkPoints", bonks).Set("grindLines", lines)))
                .Add(Part("killVolume", KillVolume.ToJson()))
                .Add(Part("physics", Physics.FunctionalJson()));
        }

        /// <summary>
        /// Wraps one hashed part as {"name": name, "value": v}.
        /// </summary>
        static JsonValue Part(string name, JsonValue v)
        {
            return JsonValue.NewObject().Set("name", name).Set("value", v);
        }
        public string FunctionalHash()
        {
            // Recomputed from the current fields on every call. It is not cached.
            return JsonWriter.Hash(FunctionalJson());
        }

        // Call when the functional parts change, so the stored hash matches them.
        public void Seal() { FunctionalLayoutHash = FunctionalHash(); }

        /// <summary>
        /// The full serialized form. Unlike FunctionalJson, it includes features (sorted by
        /// InstanceId), dependencies (sorted by Id), line owners, the physics tuning reference and
        /// the stored hash.
        /// </summary>
        public JsonValue ToJson()
        {
            JsonValue starts = JsonValue.NewArray();
            foreach (StartPoint s in SortedStarts()) starts.Add(s.ToJson());
            JsonValue checkpoints = JsonValue.NewArray();
            foreach (CheckpointDef c in SortedCheckpoints()) checkpoints.Add(c.ToJson());
            JsonValue features = JsonValue.NewArray();
            foreach (FeatureInstance f in Sorted(Features, (a, b) => ById(a.InstanceId, b.InstanceId))) features.Add(f.ToJson());
            JsonValue colliders = JsonValue.NewArray();
            foreach (ColliderDef c in SortedColliders()) colliders.Add(c.ToJson());
            JsonValue lines = JsonValue.NewArray();
            foreach (GrindLineDef l in SortedLines()) lines.Add(l.ToJson());
            JsonValue bonks = JsonValue.NewArray();
            foreach (BonkPointDef b in SortedBonks()) bonks.Add(b.ToJson());
            JsonValue deps = JsonValue.NewArray();
            foreach (DependencyDef d in Sorted(Dependencies, (a, b) => ById(a.Id, b.Id))) deps.Add(d.ToJson());
            return JsonValue.NewObject()
                .Set("schemaVersion", (long)SchemaVersion)
                .Set("courseId", CourseId)
                .Set("displayName", DisplayName)
                .Set("contentVersion", ContentVersion)
                .Set("functionalLayoutVersion", FunctionalLayoutVersion)
                .Set("functionalLayoutHash", FunctionalLayoutHash)
                .Set("visualRevision", VisualRevision)
                .Set("scene", Scene)
                .Set("bounds", Bounds.ToJson())
                .Set("starts", starts)
                .Set("finish", Finish.ToJson())
                .Set("checkpoints", checkpoints)
                .Set("features", features)
                .Set("colliders", colliders)
                .Set("grindLines", lines)
                .Set("bonkPoints", bonks)
                .Set("killVolume", KillVolume.ToJson())
                .Set("physics", Physics.ToJson())
                .Set("dependencies", deps);
        }

        /// <summary>
        /// Canonical text of the full form, produced by JsonWriter.Canonical from ToJson.
        /// </summary>
        public string Canonical() { return JsonWriter.Canonical(ToJson()); }
        /// <summary>
        /// Parses the text to a JsonValue, then goes through FromJson, which includes validation.
        /// </summary>
        public static CourseManifest Parse(string text) { return FromJson(JsonParser.Parse(text)); }
        public static CourseManifest FromJson(JsonValue v)
        {
            // The empty path prefix makes field names in errors start at the root, e.g. "bounds".
            var r = new FieldReader(v, "");
            // The schema version is checked before any other field is read.
            r.Version("schemaVersion", SchemaVersion);
            var m = new CourseManifest
            {
                CourseId = r.Str("courseId"),
                DisplayName = r.Str("displayName"),
                ContentVersion = r.Int("contentVersion"),
                FunctionalLayoutVersion = r.Int("functionalLayoutVersion"),
                FunctionalLayoutHash = r.Str("functionalLayoutHash"),
                VisualRevision = r.Int("visualRevision"),
                Scene = r.Str("scene"),
                Bounds = CourseBounds.Read(r.Obj("bounds")),
                Finish = FinishZone.Read(r.Obj("finish")),
                KillVolume = BoxMm.Read(r.Obj("killVolume")),
                Physics = PhysicsDef.Read(r.Obj("physics"))
            };
            // The lists are filled after construction because the object initializer leaves them
            // as new empty lists.
            foreach (FieldReader s in r.ObjArray("starts")) m.Starts.Add(StartPoint.Read(s));
            foreach (FieldReader s in r.ObjArray("checkpoints")) m.Checkpoints.Add(CheckpointDef.Read(s));
            foreach (FieldReader s in r.ObjArray("features")) m.Features.Add(FeatureInstance.Read(s));
            foreach (FieldReader s in r.ObjArray("colliders")) m.Colliders.Add(ColliderDef.Read(s));
            foreach (FieldReader s in r.ObjArray("grindLines")) m.GrindLines.Add(GrindLineDef.Read(s));
            foreach (FieldReader s in r.ObjArray("bonkPoints")) m.BonkPoints.Add(BonkPointDef.Read(s));
            foreach (FieldReader s in r.ObjArray("dependencies")) m.Dependencies.Add(DependencyDef.Read(s));
            // Called once every field has been read.
            r.Finish();
            // The manifest is validated without an approved-prefab list, so only the shape is
            // checked here.
            Problems vp = m.Validate();
            // Only the first problem becomes the exception, so a file with several faults reports
            // one at a time. A stale functionalLayoutHash also makes parsing throw.
            if (vp.Count > 0) throw ContractException.FromProblem(vp[0]);
            return m;
        }

        // approvedPrefabs names the prefabs a placement may point at; null checks the shape alone.
        public Problems Validate(ICollection<string> approvedPrefabs = null)
        {
            // Problems accumulate and nothing stops early, so one call reports every fault in the
            // manifest.
            var p = new Problems();
            Check.Id(p, "courseId", CourseId, ContractIds.IsCourseId, "course.NAME");
            Check.Text(p, "displayName", DisplayName, 1, 64);
            Check.Range(p, "contentVersion", ContentVersion, 1, 1000000);
            Check.Range(p, "functionalLayoutVersion", FunctionalLayoutVersion, 1, 1000000);
            Check.Range(p, "visualRevision", VisualRevision, 0, 1000000);
            Check.Text(p, "scene", Scene, 1, 200);
            // An empty scene is left to the Check.Text call above. For example,
            // "Assets/Levels/Park.unity" passes, while "Assets\\Park.unity",
            // "Assets/../Park.unity" and "Levels/Park.unity" are each reported.
            if (!string.IsNullOrEmpty(Scene) && (!Scene.StartsWith("Assets/", StringComparison.Ordinal) || !Scene.EndsWith(".unity", StringComparison.Ordinal) || Scene.Contains("..") || Scene.IndexOf('\\') >= 0))
                p.Add("scene", "must be a scene path inside the project (Assets/....unity)");
            Bounds.Validate(p, "bounds");
            // A count outside the range is reported once. The loop below checks at most the first
            // 1024 entries, so an oversized list cannot add a problem per item.
            if (Starts.Count < 1 || Starts.Count > 1024) p.Add("starts", "needs 1 to 1024 start points (it has " + Starts.Count + ")");
            for (int i = 0; i < Starts.Count && i < 1024; i++) Starts[i].Validate(p, "starts[" + i + "]");
            Check.Distinct(p, "starts", Starts.ConvertAll(s => s.Id));
            Finish.Validate(p, "finish");
            if (Checkpoints.Count > 1024) p.Add("checkpoints", "too many");
            for (int i = 0; i < Checkpoints.Count && i < 1024; i++) Checkpoints[i].Validate(p, "checkpoints[" + i + "]");
            Check.Distinct(p, "checkpoints", Checkpoints.ConvertAll(c => c.Id));
            if (Features.Count > 1024) p.Add("features", "too many");
            for (int i = 0; i < Features.Count && i < 1024; i++) Features[i].Validate(p, "features[" + i + "]", approvedPrefabs);
            Check.Distinct(p, "features", Features.ConvertAll(x => x.InstanceId));
            // Colliders are not checked for duplicate ids here; they sort through
            // ColliderDef.Compare instead.
            if (Colliders.Count > MaxColliders) p.Add("colliders", "too many");
            for (int i = 0; i < Colliders.Count && i < MaxColliders; i++) Colliders[i].Validate(p, "colliders[" + i + "]");
            if (GrindLines.Count > MaxLines) p.Add("grindLines", "too many");
            for (int i = 0; i < GrindLines.Count && i < MaxLines; i++) GrindLines[i].Validate(p, "grindLines[" + i + "]");
            if (BonkPoints.Count > MaxLines) p.Add("bonkPoints", "too many");
            for (int i = 0; i < BonkPoints.Count && i < MaxLines; i++) BonkPoints[i].Validate(p, "bonkPoints[" + i + "]");
            // Built over every grind line, not only the first MaxLines. The set is reused below to
            // check the ids that features list. A repeat is reported at its later index: ids 3, 5,
            // 3 report grindLines[2].id.
            var glIds = new HashSet<int>();
            for (int i = 0; i < GrindLines.Count; i++)
                if (!glIds.Add(GrindLines[i].Id)) p.Add("grindLines[" + i + "].id", GrindLines[i].Id + " is used twice");
            // Same as for grind lines. Bonk point ids form their own space, so a bonk point and a
            // grind line may share a number.
            var bpIds = new HashSet<int>();
            for (int i = 0; i < BonkPoints.Count; i++)
                if (!bpIds.Add(BonkPoints[i].Id)) p.Add("bonkPoints[" + i + "].id", BonkPoints[i].Id + " is used twice");
            BoxMm.Validate(p, "killVolume", KillVolume);
            Physics.Validate(p, "physics");
            if (Dependencies.Count > 1024) p.Add("dependencies", "too many");
            for (int i = 0; i < Dependencies.Count && i < 1024; i++) Dependencies[i].Validate(p, "dependencies[" + i + "]");
            Check.Distinct(p, "dependencies", Dependencies.ConvertAll(d => d.Id));

            // A grind line or bonk point that names an owner must name a feature of this course.
            var owners = new HashSet<string>(Features.ConvertAll(x => x.InstanceId), StringComparer.Ordinal);
            // An empty OwnerId means the line has no owner and is skipped. The owner match is
            // ordinal and case-sensitive.
            for (int i = 0; i < GrindLines.Count; i++)
                if (!string.IsNullOrEmpty(GrindLines[i].OwnerId) && !owners.Contains(GrindLines[i].OwnerId))
                    p.Add("grindLines[" + i + "].ownerId", "\"" + GrindLines[i].OwnerId + "\" is not a feature of this course");
            for (int i = 0; i < BonkPoints.Count; i++)
                if (!string.IsNullOrEmpty(BonkPoints[i].OwnerId) && !owners.Contains(BonkPoints[i].OwnerId))
                    p.Add("bonkPoints[" + i + "].ownerId", "\"" + BonkPoints[i].OwnerId + "\" is not a feature of this course");

            // Every grind line and bonk point a feature lists must exist.
            for (int i = 0; i < Features.Count; i++)
            {
                // The reverse direction. Each id a feature lists must be present in glIds or
                // bpIds, which were built from the whole lists above.
                foreach (int id in Features[i].GrindLineIds)
                    if (!glIds.Contains(id)) p.Add("features[" + i + "].grindLineIds", "grind line " + id + " does not exist");
                foreach (int id in Features[i].BonkPointIds)
                    if (!bpIds.Contains(id)) p.Add("features[" + i + "].bonkPointIds", "bonk point " + id + " does not exist");
            }

            // Last: the hash is compared only for a manifest otherwise sound, so the message is about
            // the layout and not about another problem.
            Check.Hex(p, "functionalLayoutHash", FunctionalLayoutHash, 64);
            // The hash comparison runs only when nothing else, including the hash's own
            // 64-hex-digit format check, has been reported.
            if (p.Count == 0)
            {
                // Hashes the current fields and compares the result with the stored value
                // ordinally, so the stored hash must match exactly, including case.
                string h = FunctionalHash();
                if (!string.Equals(h, FunctionalLayoutHash, StringComparison.Ordinal))
                    p.Add("functionalLayoutHash", "does not match the functional parts (they hash to " + h + "): the course's layout changed, so raise functionalLayoutVersion and write the new hash");
            }
            // An empty Problems means the manifest is sound. With approvedPrefabs given, that also
            // covers every feature's prefab.
            return p;
        }
    }
}
