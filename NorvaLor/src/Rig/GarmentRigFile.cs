/*
 * Reads a version 3 chains.json export into a list of chain definitions, and supplies per kind
 * response presets that a preset file named on the command line can override. Parse reads the text
 * through MiniJson, refuses any version below 3, and turns each entry of the 'chains' list into a
 * GarmentChainDef through ReadV3. ReadV3 does not throw for missing chain fields: it writes a
 * warning into the file's shared notes list and still returns the chain. GarmentPresets.For starts
 * from the shipped preset of a kind, applies the kind-wide rows of the override file, then the
 * rows naming the chain, so chain rows win. The override file is read once from the '-garment'
 * argument and kept in static state, which SetOverride can replace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Rig
{
    // ---- chains.json version 3 (CLOTH_SPEC 12.3) ---------------------------------
    //
    // chains.json version 3 holds ONE list of chains. Each chain carries its own bones
    // (global order, root first) and its own kind. A file of an older version is refused.
    public sealed class GarmentRigFile
    {
        /// <summary>
        /// Rounded from the file's number, or 0 when that is NaN; after a successful Parse it is at
        /// least 3.
        /// </summary>
        public int version;
        // arealDensityKgM2.Rider_Anorak of chains.json
        public float anorakDensity = 0.20f;

        /// <summary>
        /// Chains are kept in the order of the file's 'chains' list, so Find returns the first
        /// match and a duplicate name hides any later chain.
        /// </summary>
        public readonly List<GarmentChainDef> chains = new List<GarmentChainDef>();  // version 3
        /// <summary>
        /// Warnings gathered by ReadV3; a chain that has a note is still added to chains.
        /// </summary>
        public readonly List<string> notes = new List<string>();

        /// <summary>
        /// Matches either the stripped chain name or the full Blender name, so "MeshaVorne" and
        /// "Sec_MeshaVorne" find the same chain; returns null when nothing matches.
        /// </summary>
        public GarmentChainDef Find(string chainName)
        {
            for (int c = 0; c < chains.Count; c++)
                if (chains[c].chain == chainName || chains[c].name == chainName)
                    return chains[c];
            return null;
        }

        /// <summary>
        /// Blender is right handed with Z up, Unity left handed with Y up; the swap and the sign
        /// flips map (1, 2, 3) to (-1, 3, -2).
        /// </summary>
        public static Vector3 BlenderToUnity(Vector3 b) => new Vector3(-b.x, b.z, -b.y);

        public static GarmentRigFile Parse(string json)
        {
            var file = new GarmentRigFile();
            object root = MiniJson.Parse(json);
            float version = MiniJson.Num(root, "version");
            // A NaN version becomes 0 and fails the check below; 2.6 rounds to 3 and is accepted.
            file.version = float.IsNaN(version) ? 0 : Mathf.RoundToInt(version);
            if (file.version < 3)
                throw new FormatException("chains.json version " + file.version +
                    " is not read any more: take in a version 3 export (CLOTH_SPEC 12.3)");
            // Only a density above 0.01 replaces the 0.20 default, so a missing (NaN), zero or
            // negative value keeps 0.20.
            float density = MiniJson.Num(MiniJson.Get(root, "arealDensityKgM2"), "Rider_Anorak");
            if (density > 0.01f) file.anorakDensity = density;

            var chains = MiniJson.Get(root, "chains") as List<object>;
            // A missing list is fatal, unlike problems inside a single chain, which only become
            // notes.
            if (chains == null) throw new FormatException("chains.json: no 'chains' list");
            foreach (object o in chains)
            {
                GarmentChainDef d = ReadV3(o, file.notes);
                if (d != null) file.chains.Add(d);
            }
            return file;
        }

        // 'Sec_MeshaVorne' is the Blender chain name, 'MeshaVorne' the chain name; names
        // without the 'Sec_' prefix keep the name as it is.
        private static string ChainOf(string name) =>
            name.StartsWith("Sec_", StringComparison.Ordinal)
                ? name.Substring("Sec_".Length)
                : name;

        /// <summary>
        /// Entries that are not strings become empty strings, so the array keeps the length and
        /// indices of the JSON list.
        /// </summary>
        private static string[] Bones(object o)
        {
            var list = MiniJson.Get(o, "bones") as List<object>;
            if (list == null) return new string[0];
            var r = new string[list.Count];
            for (int i = 0; i < list.Count; i++) r[i] = list[i] as string ?? "";
            return r;
        }

        /// <summary>
        /// A missing key or a list shorter than three gives the zero vector; the u and axis checks
        /// at the end of ReadV3 detect absence through that zero.
        /// </summary>
        private static Vector3 Vec(object o, string key)
        {
            var a = MiniJson.Get(o, key) as List<object>;
            if (a == null || a.Count < 3) return Vector3.zero;
            return new Vector3((float)(double)a[0], (float)(double)a[1], (float)(double)a[2]);
        }

        /// <summary>
        /// A list gives one value per bone, with NaN for entries past its end or not numbers; a
        /// single number is split evenly when splitScalar is set (area 0.6 over 3 bones gives 0.2
        /// each) or copied to every bone otherwise; anything else leaves all NaN.
        /// </summary>
        private static float[] PerBone(object o, string key, int n, bool splitScalar)
        {
            var r = new float[n];
            object v = MiniJson.Get(o, key);
            if (v is List<object> list)
                for (int i = 0; i < n; i++)
                    r[i] = i < list.Count && list[i] is double d ? (float)d : float.NaN;
            else if (v is double d)
                for (int i = 0; i < n; i++) r[i] = splitScalar ? (float)d / n : (float)d;
            else
                for (int i = 0; i < n; i++) r[i] = float.NaN;
            return r;
        }

        /// <summary>
        /// Any string not listed, including an empty one, maps to Bell; ReadV3 passes "bell" when
        /// the key is absent.
        /// </summary>
        private static GarmentKind KindOf(string k)
        {
            switch (k)
            {
                case "lift":  return GarmentKind.Lift;
                case "panel": return GarmentKind.Panel;
                case "hang":  return GarmentKind.Hang;
                case "hood":  return GarmentKind.Hood;
                default:      return GarmentKind.Bell;
            }
        }

        // One version 3 chain: its own bones, its kind, u and v as 3D vectors, the
        // travel, the per bone limits, area, mass, width and length, and the rest
        // direction of the first bone.
        private static GarmentChainDef ReadV3(object o, List<string> notes)
        {
            var d = new GarmentChainDef
            {
                name   = MiniJson.Text(o, "name") ?? "",
                kind   = KindOf(MiniJson.Text(o, "kind") ?? "bell"),
                parent = MiniJson.Text(o, "parent") ?? "",
                garment = MiniJson.Text(o, "garment") ?? "",
                bones  = Bones(o),
            };
            d.chain = ChainOf(d.name);
            // At least 1, so a chain with no bones still gets one slot in each per bone array.
            int bones = Mathf.Max(1, d.bones.Length);
            d.u = Vec(o, "u");
            d.v = Vec(o, "v");
            d.axis = Vec(o, "axis");

            // Each travel value only overwrites what GarmentChainDef already holds when it is a
            // number; neg is kept as a magnitude, so -0.03 becomes 0.03.
            object travel = MiniJson.Get(o, "travel");
            if (travel != null)
            {
                float pos = MiniJson.Num(travel, "pos");
                float neg = MiniJson.Num(travel, "neg");
                if (!float.IsNaN(pos)) d.travelPos = pos;
                if (!float.IsNaN(neg)) d.travelNeg = Mathf.Abs(neg);
            }

            // Limits may be a list with one object per bone, where bones past its end get all-NaN
            // limits, or a single object used for every bone.
            d.limits = new GarmentLimits[bones];
            object limits = MiniJson.Get(o, "limits");
            for (int b = 0; b < bones; b++)
            {
                object lim = limits is List<object> list
                    ? (b < list.Count ? list[b] : null)
                    : limits;
                d.limits[b] = lim == null
                    ? new GarmentLimits(float.NaN, float.NaN, float.NaN, float.NaN)
                    : new GarmentLimits(MiniJson.Num(lim, "uPos"), MiniJson.Num(lim, "uNeg"),
                                        MiniJson.Num(lim, "vPos"), MiniJson.Num(lim, "vNeg"));
            }

            d.area = PerBone(o, "area", bones, true);
            d.mass = PerBone(o, "mass", bones, true);
            d.width = PerBone(o, "width", bones, false);
            d.length = PerBone(o, "length", bones, false);
            // The perBone rows are read after the top-level arrays, so any number in a row wins
            // over them; rows beyond the bone count are ignored.
            var rows = MiniJson.Get(o, "perBone") as List<object>;
            if (rows != null)
                for (int b = 0; b < bones && b < rows.Count; b++)
                {
                    float a = MiniJson.Num(rows[b], "area");
                    float m = MiniJson.Num(rows[b], "mass");
                    float w = MiniJson.Num(rows[b], "width");
                    float l = MiniJson.Num(rows[b], "length");
                    if (!float.IsNaN(a)) d.area[b] = a;
                    if (!float.IsNaN(m)) d.mass[b] = m;
                    if (!float.IsNaN(w)) d.width[b] = w;
                    if (!float.IsNaN(l)) d.length[b] = l;
                    object lim = MiniJson.Get(rows[b], "limits");
                    if (lim != null)
                        d.limits[b] = new GarmentLimits(MiniJson.Num(lim, "uPos"), MiniJson.Num(lim, "uNeg"),
                                                        MiniJson.Num(lim, "vPos"), MiniJson.Num(lim, "vNeg"));
                }

            // The length is a contract field since round 4: a missing one is noted.
            if (d.kind != GarmentKind.Lift)
                for (int b = 0; b < bones; b++)
                    if (float.IsNaN(d.length[b]))
                    {
                        notes.Add(d.name + ": no length for bone " + (b + 1) +
                                  " in chains.json (contract field since round 4)");
                        // Only the first missing bone is reported, so each chain adds at most one
                        // length note; lift chains are never checked.
                        break;
                    }

            // The rest direction is the rest axis of the first bone.
            var info = MiniJson.Get(MiniJson.Get(o, "info"), "bone") as List<object>;
            // restDir is set only when head and tail are more than 1e-4 apart (squared 1e-8),
            // which avoids normalising a zero vector; otherwise it keeps its default.
            if (info != null && info.Count > 0)
            {
                Vector3 head = Vec(info[0], "restHead");
                Vector3 tail = Vec(info[0], "restTail");
                if ((tail - head).sqrMagnitude > 1e-8f) d.restDir = (tail - head).normalized;
            }
            // reachAtLimit: absent a number nothing is set.
            object reach = MiniJson.Get(o, "reachAtLimit");
            if (reach is double rd) d.reachAtLimit = (float)rd;
            // The 0.5 bound on the squared length tells the zero vector Vec gives for a missing
            // key apart from a unit vector.
            if (d.kind != GarmentKind.Lift && d.u.sqrMagnitude < 0.5f)
                notes.Add(d.name + ": no u vector in chains.json version 3");
            if (d.kind == GarmentKind.Lift && d.axis.sqrMagnitude < 0.5f)
                notes.Add(d.name + ": lift without an axis");
            return d;
        }
    }

    // ---- per kind response presets ------------------------------------------------
    //
    // One preset per kind (GarmentPresets.Shipped); the rows of a preset file override
    // single values and limits per kind or per chain.
    [Serializable]
    public class GarmentPreset
    {
        /// <summary>
        /// Holds the lower-case kind name that For compares with each row's kind.
        /// </summary>
        public string kind = "";
        public float stiffness = 3f, drag = 0.5f, gravity = 1f;
        public float airHold = 1f, airScale = 1f, gust = 0.1f;
        public float tipStiffness = 1f, tipDrag = 1f;
        public float localPull = 1f;
        public float suction;
        public float holdFrame, pullCap, airFall, rootInertia, bodyCarry, loadLag, rollOver, tipCap;
        public float travelScale = 1f;   // both directions, may exceed 1
        // NaN: no own value, travelScale applies here as well.
        public float travelScaleNeg = float.NaN;
        public const float MaxTravelScale = 1.5f;
        /// <summary>
        /// A NaN scale counts as 1 and the result is clamped to 0.1 to 1.5, so 2 gives 1.5 and 0.05
        /// gives 0.1.
        /// </summary>
        public float TravelScalePos =>
            Mathf.Clamp(float.IsNaN(travelScale) ? 1f : travelScale, 0.1f, MaxTravelScale);
        /// <summary>
        /// Without its own value the downward scale reuses the already clamped upward scale.
        /// </summary>
        public float TravelScaleNeg =>
            Mathf.Clamp(float.IsNaN(travelScaleNeg) ? TravelScalePos : travelScaleNeg,
                        0.1f, MaxTravelScale);

        // limits: 4 per bone (u+, u-, v+, v-), angle ranges in degrees.
        public float[] limits;

        /// <summary>
        /// MemberwiseClone is shallow, so the clone shares the limits array until Apply or another
        /// assignment replaces it.
        /// </summary>
        public GarmentPreset Clone() => (GarmentPreset)MemberwiseClone();

        /// <summary>
        /// Invariant culture keeps the decimal point independent of the machine locale; the travel
        /// part is printed only for lift presets.
        /// </summary>
        public override string ToString()
        {
            var inv = CultureInfo.InvariantCulture;
            string s = string.Format(inv,
                "{0}: stiffness {1:0.###}, drag {2:0.###}, gravity {3:0.##}, airHold {4:0.##}, airScale {5:0.####}, gust {6:0.###}, tipStiffness {7:0.##}, tipDrag {8:0.##}, localPull {9:0.##}, suction {10:0.##}",
                kind, stiffness, drag, gravity, airHold, airScale, gust, tipStiffness, tipDrag, localPull, suction);
            if (kind == "lift")
                s += string.Format(inv, ", travelScale {0:0.##} up / {1:0.##} down", TravelScalePos, TravelScaleNeg);
            // The second group appears only when one of these five values is nonzero, so a nonzero
            // loadLag, rollOver or tipCap alone is not printed.
            if (holdFrame != 0f || pullCap != 0f || airFall != 0f || rootInertia != 0f || bodyCarry != 0f)
                s += string.Format(inv,
                    ", holdFrame {0:0.##}, pullCap {1:0.##} m/s2, tipCap {7:0.##}, airFall {2:0.##}, rootInertia {3:0.##}, bodyCarry {4:0.##}, loadLag {5:0.###} s, rollOver {6:0.##}",
                    holdFrame, pullCap, airFall, rootInertia, bodyCarry, loadLag, rollOver, tipCap);
            if (limits != null && limits.Length != 0)
            {
                s += ", limits";
                // Limits are printed in groups of four per bone; a trailing group of fewer than
                // four values is skipped.
                for (int b = 0; b + 3 < limits.Length; b += 4)
                    s += string.Format(inv, "{0} bone {1}: u+{2:0.##} u-{3:0.##} v+{4:0.##} v-{5:0.##}",
                        b == 0 ? "" : ";", b / 4 + 1, limits[b], limits[b + 1], limits[b + 2], limits[b + 3]);
            }
            return s;
        }
    }

    public static class GarmentPresets
    {
        /// <summary>
        /// Hood values are named constants because Shipped builds the hood preset from them.
        /// </summary>
        public const float HoodStiffness = 20f;
        public const float HoodDrag = 0.9f;
        public const float HoodTipStiffness = 1.3f;
        public const float HoodTipCap = 0.76f;
        public const float HoodPullCap = 9f;
        public const float HoodAirScale = 0f;
        public const float HoodRootInertia = 0f;
        public const float HoodLoadLag = 0.12f;
        public const float HoodRollOver = 1f;

        // limits of the hood, in degrees, four per bone.
        public static readonly float[] HoodLimits = { 16f, 30f, 4f, 4f, 10f, 30f, 4f, 4f };

        /// <summary>
        /// The file read from the command line is cached here; overrideRead is set before reading
        /// so a missing argument or a failed read is not retried.
        /// </summary>
        private static GarmentPresetFile overrideFile;
        private static bool overrideRead;

        public static string OverridePath { get; private set; } = "";

        public static GarmentPresetFile Override
        {
            get
            {
                if (overrideRead) return overrideFile;
                overrideRead = true;
                string[] args = Environment.GetCommandLineArgs();
                // The path must be the argument directly after "-garment"; a trailing "-garment"
                // with no path yields null.
                int i = Array.IndexOf(args, "-garment");
                if (i < 0 || i + 1 >= args.Length) return null;
                OverridePath = args[i + 1];
                try
                {
                    // JsonUtility leaves absent fields at their initializer values, so lanes the
                    // file omits stay NaN and Apply skips them.
                    overrideFile = JsonUtility.FromJson<GarmentPresetFile>(System.IO.File.ReadAllText(OverridePath));
                    Debug.Log("[Garment] -garment " + OverridePath + ": " + (overrideFile != null ? overrideFile.presets.Count : 0) + " preset rows");
                }
                catch (Exception e)
                {
                    // A read or parse failure is logged, not thrown, and For then falls back to
                    // the shipped presets.
                    Debug.LogError("[Garment] -garment " + OverridePath + " not read: " + e.Message);
                    overrideFile = null;
                }
                return overrideFile;
            }
        }
        /// <summary>
        /// Marks the override as read so the command line is no longer consulted; OverridePath
        /// keeps its previous value.
        /// </summary>
        public static void SetOverride(GarmentPresetFile f) { overrideFile = f; overrideRead = true; }

        public static void SetOverride(GarmentPresetFile f, string path)
        {
            overrideFile = f;
            overrideRead = true;
            OverridePath = path ?? "";
        }

        /// <summary>
        /// Only reads and returns the file, throwing when JsonUtility yields null; to take effect
        /// the result has to be passed to SetOverride.
        /// </summary>
        public static GarmentPresetFile Load(string path)
        {
            GarmentPresetFile f = JsonUtility.FromJson<GarmentPresetFile>(System.IO.File.ReadAllText(path));
            if (f == null) throw new FormatException(path + ": not a garment preset file");
            return f;
        }

        /// <summary>
        /// Each call returns a new instance, and the hood limits are cloned so edits to a preset
        /// never change HoodLimits; fields not set here keep the GarmentPreset defaults, such as
        /// tipStiffness 1.
        /// </summary>
        public static GarmentPreset Shipped(GarmentKind k)
        {
            switch (k)
            {
                case GarmentKind.Lift:
                    return new GarmentPreset { kind = "lift", stiffness = 1.5f, drag = 0.9f, gravity = 1f, airHold = 1f, airScale = 0.05f, gust = 0.1f };
                case GarmentKind.Panel:
                    return new GarmentPreset { kind = "panel", stiffness = 4.5f, drag = 0.7f, gravity = 1f, airHold = 1f, airScale = 0.05f, gust = 0.12f, suction = 0.18f };
                case GarmentKind.Hang:
                    return new GarmentPreset { kind = "hang", stiffness = 3f, drag = 0.6f, gravity = 1f, airHold = 1f, airScale = 0.05f, gust = 0.1f };
                case GarmentKind.Hood:
                    return new GarmentPreset
                    {
                        kind = "hood",
                        stiffness = HoodStiffness, drag = HoodDrag, gravity = 1f,
                        airHold = 1f, airScale = HoodAirScale, gust = 0f,
                        tipStiffness = HoodTipStiffness,
                        tipCap = HoodTipCap, localPull = 1f,
                        holdFrame = 1f, pullCap = HoodPullCap,
                        airFall = 1f, rootInertia = HoodRootInertia,
                        bodyCarry = 1f, loadLag = HoodLoadLag,
                        rollOver = HoodRollOver,
                        limits = (float[])HoodLimits.Clone(),
                    };
                default:
                    return new GarmentPreset { kind = "bell", stiffness = 2.5f, drag = 0.7f, gravity = 1f, airHold = 1f, airScale = 0.8f, gust = 0.12f };
            }
        }

        // chain (rows without 'chain' apply to every chain of their kind): the shipped
        // preset of the kind with the file's values over it, lanes the row does not say
        // stay as shipped.
        public static GarmentPreset For(GarmentKind k, string chainName)
        {
            GarmentPreset p = Shipped(k);
            // Reading Override here may trigger the one-time command line read on the first call.
            GarmentPresetFile f = Override;
            if (f == null || f.presets == null) return p;
            // Kind-wide rows go first, so a row naming the chain, applied after them, overrides
            // them lane by lane; rows of the same group apply in file order, the last winning.
            foreach (GarmentPresetRow r in f.presets)
                if (r != null && string.IsNullOrEmpty(r.chain) && r.kind == p.kind) Apply(p, r);
            foreach (GarmentPresetRow r in f.presets)
                if (r != null && !string.IsNullOrEmpty(r.chain) && r.chain == chainName) Apply(p, r);
            return p;
        }

        /// <summary>
        /// NaN lanes leave the preset's value; limits are replaced only by a row with at least four
        /// values, and the copy keeps later edits of the row out of the preset.
        /// </summary>
        public static void Apply(GarmentPreset p, GarmentPresetRow r)
        {
            if (!float.IsNaN(r.stiffness)) p.stiffness = r.stiffness;
            if (!float.IsNaN(r.drag)) p.drag = r.drag;
            if (!float.IsNaN(r.gravity)) p.gravity = r.gravity;
            if (!float.IsNaN(r.airHold)) p.airHold = r.airHold;
            if (!float.IsNaN(r.airScale)) p.airScale = r.airScale;
            if (!float.IsNaN(r.gust)) p.gust = r.gust;
            if (!float.IsNaN(r.tipStiffness)) p.tipStiffness = r.tipStiffness;
            if (!float.IsNaN(r.tipDrag)) p.tipDrag = r.tipDrag;
            if (!float.IsNaN(r.localPull)) p.localPull = r.localPull;
            if (!float.IsNaN(r.suction)) p.suction = r.suction;
            if (!float.IsNaN(r.travelScale)) p.travelScale = r.travelScale;
            if (!float.IsNaN(r.travelScaleNeg)) p.travelScaleNeg = r.travelScaleNeg;
            if (!float.IsNaN(r.holdFrame)) p.holdFrame = r.holdFrame;
            if (!float.IsNaN(r.pullCap)) p.pullCap = r.pullCap;
            if (!float.IsNaN(r.airFall)) p.airFall = r.airFall;
            if (!float.IsNaN(r.rootInertia)) p.rootInertia = r.rootInertia;
            if (!float.IsNaN(r.bodyCarry)) p.bodyCarry = r.bodyCarry;
            if (!float.IsNaN(r.loadLag)) p.loadLag = r.loadLag;
            if (!float.IsNaN(r.rollOver)) p.rollOver = r.rollOver;
            if (!float.IsNaN(r.tipCap)) p.tipCap = r.tipCap;
            if (r.limits != null && r.limits.Length >= 4) p.limits = (float[])r.limits.Clone();
        }
    }
}
