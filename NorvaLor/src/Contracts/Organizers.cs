/*
 * Defines the parts a CourseManifest holds: grind lines, bonk points, physics settings,
 * dependencies and feature placements. Each part serializes with ToJson and reads with a static
 * Read that pulls its fields from a FieldReader and then calls Finish. Each Validate appends
 * problems under the field path f and never throws. Grind lines and bonk points can be written
 * without their owner, and PhysicsDef has a FunctionalJson without its tuning reference; the
 * manifest uses both so that the hash covers only the numbers. FeatureInstance sorts its
 * parameters and id lists so that the output does not depend on input order.
 */
using System;
using System.Collections.Generic;

namespace NorvaLor.Contracts
{
    // A grind line: a rail given as points in millimetres, optionally owned by a feature.
    public sealed class GrindLineDef
    {
        /// <summary>
        /// Must be 1 to 1000000. The manifest checks that it is unique among grind lines and that
        /// features refer only to existing ids.
        /// </summary>
        public int Id;
        /// <summary>
        /// Each coordinate is checked against 100000000 mm, which is 100 km.
        /// </summary>
        public List<Int3> PointsMm = new List<Int3>();
        // The feature that builds it. Empty means it was authored on its own.
        public string OwnerId = "";

        /// <summary>
        /// withOwner is false only when the manifest hashes its layout. An empty owner is left out
        /// in either mode.
        /// </summary>
        public JsonValue ToJson(bool withOwner = true)
        {
            JsonValue pts = JsonValue.NewArray();
            foreach (Int3 p in PointsMm) pts.Add(p.ToJson());
            JsonValue o = JsonValue.NewObject().Set("id", Id).Set("pointsMm", pts);
            if (withOwner && !string.IsNullOrEmpty(OwnerId)) o.Set("ownerId", OwnerId);
            return o;
        }

        public static GrindLineDef Read(FieldReader r)
        {
            // ownerId is read with OptStr, so it may be absent.
            var l = new GrindLineDef { Id = r.Int("id"), OwnerId = r.OptStr("ownerId") };
            foreach (FieldReader p in r.ObjArray("pointsMm")) l.PointsMm.Add(Int3.Read(p));
            r.Finish();
            return l;
        }

        public void Validate(Problems p, string f)
        {
            Check.Range(p, f + ".id", Id, 1, 1000000);
            // A rail needs at least two points to form a segment. Only the first 1024 points are
            // checked one by one.
            if (PointsMm.Count < 2 || PointsMm.Count > 1024)
                p.Add(f + ".pointsMm", "needs 2 to " + 1024 + " points (it has " + PointsMm.Count + ")");
            for (int i = 0; i < PointsMm.Count && i < 1024; i++)
                Int3.Validate(p, f + ".pointsMm[" + i + "]", PointsMm[i], 100000000);
            // Only the owner's format is checked here. CourseManifest.Validate checks that it
            // names a feature of the course.
            if (!string.IsNullOrEmpty(OwnerId)) Check.Id(p, f + ".ownerId", OwnerId, ContractIds.IsFeatureId, "KIND.NAME");
        }
    }

    // Where a touch on a bonk registers, optionally owned by a feature.
    public sealed class BonkPointDef
    {
        /// <summary>
        /// Numbered separately from grind lines, with the same 1 to 1000000 range.
        /// </summary>
        public int Id;
        public Int3 PositionMm;
        public string OwnerId = "";
        public JsonValue ToJson(bool withOwner = true)
        {
            var o = JsonValue.NewObject().Set("id", Id).Set("positionMm", PositionMm.ToJson());
            if (withOwner && !string.IsNullOrEmpty(OwnerId)) o.Set("ownerId", OwnerId);
            return o;
        }
        public static BonkPointDef Read(FieldReader r)
        {
            var b = new BonkPointDef { Id = r.Int("id"), PositionMm = Int3.Read(r.Obj("positionMm")), OwnerId = r.OptStr("ownerId") };
            r.Finish();
            return b;
        }
        public void Validate(Problems p, string f)
        {
            Check.Range(p, f + ".id", Id, 1, 1000000);
            // Same 100000000 mm bound as a rail point.
            Int3.Validate(p, f + ".positionMm", PositionMm, 100000000);
            if (!string.IsNullOrEmpty(OwnerId)) Check.Id(p, f + ".ownerId", OwnerId, ContractIds.IsFeatureId, "KIND.NAME");
        }
    }

    // The simulation step and gravity.
    public sealed class PhysicsDef
    {
        /// <summary>
        /// 20000 µs is 50 steps per second. Validate allows 1000 to 100000 µs, i.e. 1000 down to 10
        /// steps per second.
        /// </summary>
        public int FixedStepUs = 20000;
        // Straight down, so it is negative.
        public int GravityMmPerS2 = -9810;
        /// <summary>
        /// Recorded with the numbers, but not hashed as part of the layout.
        /// </summary>
        public string TuningRef = "";

        public JsonValue ToJson()
        {
            return JsonValue.NewObject()
                .Set("fixedStepUs", FixedStepUs)
                .Set("gravityMmPerS2", GravityMmPerS2)
                .Set("tuningRef", TuningRef);
        }

        // What the functional hash covers: the numbers, not the reference that records where they came from.
        public JsonValue FunctionalJson()
        {
            // fixedStepUs and gravityMmPerS2 only. Changing tuningRef leaves the functional hash
            // unchanged.
            return JsonValue.NewObject().Set("fixedStepUs", FixedStepUs).Set("gravityMmPerS2", GravityMmPerS2);
        }

        public static PhysicsDef Read(FieldReader r)
        {
            // tuningRef is read with Str, unlike the optional ownerId elsewhere.
            var p = new PhysicsDef { FixedStepUs = r.Int("fixedStepUs"), GravityMmPerS2 = r.Int("gravityMmPerS2"), TuningRef = r.Str("tuningRef") };
            r.Finish();
            return p;
        }
        public void Validate(Problems p, string f)
        {
            Check.Range(p, f + ".fixedStepUs", FixedStepUs, 1000, 100000, "microseconds");
            // The upper bound of 0 lets gravity be zero but never upward. The default -9810 mm/s^2
            // is 9.81 m/s^2.
            Check.Range(p, f + ".gravityMmPerS2", GravityMmPerS2, -100000, 0, "mm/s^2");
            Check.Text(p, f + ".tuningRef", TuningRef, 1, 64, true);
        }
    }

    // One asset the course is allowed to refer to, by what it is and by what it contains.
    public sealed class DependencyDef
    {
        /// <summary>
        /// A token of at most 48 characters. The manifest requires ids to be distinct.
        /// </summary>
        public string Id = "";
        public string Path = "";
        public string Sha256 = "";

        public JsonValue ToJson() { return JsonValue.NewObject().Set("id", Id).Set("path", Path).Set("sha256", Sha256); }
        public static DependencyDef Read(FieldReader r)
        {
            var d = new DependencyDef { Id = r.Str("id"), Path = r.Str("path"), Sha256 = r.Str("sha256") };
            r.Finish();
            return d;
        }
        public void Validate(Problems p, string f)
        {
            // Takes the token rule as a lambda so that the length limit of 48 can be passed along.
            Check.Id(p, f + ".id", Id, s => ContractIds.IsToken(s, 48), "lower-case words joined by '-'");
            Check.Text(p, f + ".path", Path, 1, 200, false);
            // For example, "Art/rail.fbx" passes, while "/home/x", "C:/x", "Art\\rail.fbx", "../x"
            // and "~/x" are each reported.
            if (Path != null && (Path.StartsWith("/", StringComparison.Ordinal) || Path.IndexOf(':') >= 0 || Path.IndexOf('\\') >= 0 || Path.Contains("..") || Path.StartsWith("~", StringComparison.Ordinal)))
                p.Add(f + ".path", "must be a path inside the repository (no workstation path)");
            // 64 hex digits, the length of a SHA-256 digest written in hex.
            Check.Hex(p, f + ".sha256", Sha256, 64);
        }
    }

    // One feature, at a stated place, with the knobs a designer turns at this place, and the grind
    // lines and bonk points it carries.
    public sealed class FeatureInstance
    {
        public string InstanceId = "";
        public string PrefabId = "";
        public Int3 PositionMm;
        public Int3 RotationMdeg;

        /// <summary>
        /// 0 means no rail. ToJson then omits it, and Read defaults it back to 0.
        /// </summary>
        public int RailId;
        public List<int> GrindLineIds = new List<int>();
        public List<int> BonkPointIds = new List<int>();

        public const int MaxParameters = 32;
        /// <summary>
        /// Validate allows parameter values from -1000000000 to 1000000000, a narrower range than
        /// int.
        /// </summary>
        public const int ParameterLimit = 1000000000;
        // Sorted by key, so the output order does not depend on the file's.
        public SortedDictionary<string, int> Parameters = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Not part of the functional hash, because the manifest's FunctionalJson leaves features
        /// out.
        /// </summary>
        public JsonValue ToJson()
        {
            JsonValue p = JsonValue.NewObject();
            foreach (KeyValuePair<string, int> kv in Parameters) p.Set(kv.Key, kv.Value);
            JsonValue f = JsonValue.NewObject()
                .Set("instanceId", InstanceId)
                .Set("prefabId", PrefabId)
                .Set("positionMm", PositionMm.ToJson())
                .Set("rotationMdeg", RotationMdeg.ToJson())
                .Set("parameters", p)
                .Set("grindLineIds", IntSet(GrindLineIds))
                .Set("bonkPointIds", IntSet(BonkPointIds));
            // Zero is not a line, so it is left out rather than written as one.
            if (RailId != 0) f.Set("railId", RailId);
            return f;
        }

        /// <summary>
        /// Sorts a copy, so the stored list keeps its order. Duplicates are kept and left for
        /// Validate to report.
        /// </summary>
        static JsonValue IntSet(List<int> l)
        {
            var s = new List<int>(l);
            s.Sort();
            JsonValue a = JsonValue.NewArray();
            foreach (int i in s) a.Add(JsonValue.FromInt(i));
            return a;
        }

        public static FeatureInstance Read(FieldReader r)
        {
            var f = new FeatureInstance
            {
                InstanceId = r.Str("instanceId"),
                PrefabId = r.Str("prefabId"),
                PositionMm = Int3.Read(r.Obj("positionMm")),
                RotationMdeg = Int3.Read(r.Obj("rotationMdeg")),
                GrindLineIds = r.IntArray("grindLineIds"),
                BonkPointIds = r.IntArray("bonkPointIds"),
                RailId = r.OptInt("railId", 0)
            };
            // Parameters are read straight from the raw object. A bad entry throws at once instead
            // of being collected as a problem.
            foreach (KeyValuePair<string, JsonValue> kv in r.RawObject("parameters").Members)
            {
                if (kv.Value.Kind != JsonKind.Integer) throw new ContractException(r.Path("parameters." + kv.Key), "must be an integer");
                // Parameters are stored as 32-bit integers.
                if (kv.Value.Int < int.MinValue || kv.Value.Int > int.MaxValue)
                    throw new ContractException(r.Path("parameters." + kv.Key), "is outside the 32-bit range");
                f.Parameters[kv.Key] = (int)kv.Value.Int;
            }
            r.Finish();
            return f;
        }

        // approvedPrefabs null checks the shape alone.
        public void Validate(Problems p, string f, ICollection<string> approvedPrefabs = null)
        {
            Check.Id(p, f + ".instanceId", InstanceId, ContractIds.IsFeatureId, "KIND.NAME, e.g. kicker.small");
            Check.Id(p, f + ".prefabId", PrefabId, ContractIds.IsPrefabId, "prefab.NAME");
            // Runs only when a list is given and PrefabId is non-empty. An empty PrefabId is
            // reported by Check.Id above.
            if (approvedPrefabs != null && !string.IsNullOrEmpty(PrefabId) && !approvedPrefabs.Contains(PrefabId))
                p.Add(f + ".prefabId", "\"" + PrefabId + "\" is not on the approved list");
            Int3.Validate(p, f + ".positionMm", PositionMm, 100000000);
            // Millidegrees, so 360000 is a full turn.
            Int3.Validate(p, f + ".rotationMdeg", RotationMdeg, 360000);
            // Even when there are too many parameters, every one is still checked below.
            if (Parameters.Count > MaxParameters) p.Add(f + ".parameters", "at most " + MaxParameters + " parameters (it has " + Parameters.Count + ")");
            foreach (KeyValuePair<string, int> kv in Parameters)
            {
                if (!ContractIds.IsToken(kv.Key, 40)) p.Add(f + ".parameters." + kv.Key, "the name must be lower-case words joined by '-'");
                Check.Range(p, f + ".parameters." + kv.Key, kv.Value, -ParameterLimit, ParameterLimit);
            }
            // 0 is allowed here because it means no rail.
            Check.Range(p, f + ".railId", RailId, 0, 1000000);
            if (GrindLineIds.Count > 1024) p.Add(f + ".grindLineIds", "too many");
            if (BonkPointIds.Count > 1024) p.Add(f + ".bonkPointIds", "too many");
            var glSeen = new HashSet<int>();
            // Each extra occurrence is reported, so [4, 4, 4] adds two problems.
            foreach (int i in GrindLineIds) { if (!glSeen.Add(i)) p.Add(f + ".grindLineIds", i + " is listed twice"); }
            var bpSeen = new HashSet<int>();
            foreach (int i in BonkPointIds) { if (!bpSeen.Add(i)) p.Add(f + ".bonkPointIds", i + " is listed twice"); }
        }
    }
}
