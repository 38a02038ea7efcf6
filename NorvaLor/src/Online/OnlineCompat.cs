using System;
using System.Text;
using UnityEngine;
using NorvaLor.Menu;
using NorvaLor.Online.Match;

namespace NorvaLor.Online
{
    /// <summary>
    /// This build's compatibility record — what the join handshake compares. Built once, from
    /// things that are already true and readable at that moment: the catalogue and the rig are
    /// plain data; the tuning and the tricks are serialised by the same JsonUtility the run uses
    /// for load and save, so no field is invented; the course is hashed from its own colliders.
    /// </summary>
    public sealed class OnlineCompat : ICompatibilitySource
    {
        private readonly RunManager run;
        private readonly CompatRecord record = new CompatRecord();

        public OnlineCompat(RunManager run)
        {
            this.run = run;
            record.BuildId = BuildId();
            record.CourseHash = CourseHash();
            // The schema number, bone count and SnapshotCodec's name hash are all written into the
            // hashed text, so changing any one of them changes RigSchemaHash.
            record.RigSchemaHash = Fnv("schema " + 1 + " bones " + 22 +
                                       " names " + SnapshotCodec.SchemaNamesHash);
            // Item ids go in catalogue order, each followed by a comma, so reordering items
            // changes the hash just as adding or renaming one does.
            var cat = new StringBuilder();
            foreach (SlotDef slot in GearCatalogue.FirstBuild.Slots)
                foreach (ItemDef item in slot.Items)
                    cat.Append(item.Id).Append(',');
            record.CatalogueHash = Fnv(cat.ToString());
            Skew = SkewFromArgs(Environment.GetCommandLineArgs());
            switch (Skew)
            {
                case CompatPart.Build:
                    // Cut to 34 so the five characters of "-skew" stay inside BuildId's
                    // forty-character limit: 34 + 5 = 39.
                    record.BuildId = (record.BuildId.Length > 34 ? record.BuildId.Substring(0, 34) : record.BuildId) + "-skew";
                    break;
                // XOR with a nonzero constant always changes the value, so a skewed hash can never
                // equal the true one.
                case CompatPart.Course: record.CourseHash ^= 0x5EEDUL; break;
                case CompatPart.RigSchema: record.RigSchemaHash ^= 0x5EEDUL; break;
                case CompatPart.Catalogue: record.CatalogueHash ^= 0x5EEDUL; break;
                case CompatPart.Rules: break; // decided in Current, where the run exists
            }
        }

        /// <summary>
        /// A test switch: -onlineCompatSkew takes build, course, rules, rig or gear. The honest
        /// negotiation runs instead of faking packets, so a refused join is a real refused join.
        /// </summary>
        public CompatPart Skew { get; }
        public static CompatPart SkewFromArgs(string[] a)
        {
            int i = Array.IndexOf(a, "-onlineCompatSkew");
            // A missing flag, or a flag with no word after it, means no skew, as does an unknown
            // word.
            if (i < 0 || i + 1 >= a.Length) return CompatPart.None;
            switch (a[i + 1].ToLowerInvariant())
            {
                case "build": return CompatPart.Build;
                case "course": return CompatPart.Course;
                case "rules": return CompatPart.Rules;
                case "rig": return CompatPart.RigSchema;
                case "gear": return CompatPart.Catalogue;
                default: return CompatPart.None;
            }
        }

        public CompatRecord Current
        {
            get
            {
                // Recomputed on every read, so a tuning or trick change made after construction is
                // seen. The same record object is returned each time, updated in place.
                record.RulesHash = RulesHash(run) ^ (Skew == CompatPart.Rules ? 0x5EEDUL : 0UL);
                return record;
            }
        }

        /// <summary>Version plus build id, cut back to forty characters.</summary>
        public static string BuildId()
        {
            // Anything outside letters, digits and ". - _ +" becomes '_', so a space in the
            // version comes out as '_'.
            string raw = Application.version + "-" + Application.buildGUID + (Application.isEditor ? "-editor" : "");
            var sb = new StringBuilder(raw.Length);
            foreach (char c in raw)
                sb.Append((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                          c == '.' || c == '-' || c == '_' || c == '+' ? c : '_');
            string id = sb.ToString();
            if (id.Length > 40) id = id.Substring(0, 40);
            return id.Length > 0 ? id : "unknown";
        }

        /// <summary>
        /// The speed lines on this machine: the tuning, with the trick table behind it.
        /// JsonUtility adds no fields of its own, so a change anywhere in either shows here.
        /// </summary>
        public static ulong RulesHash(RunManager run)
        {
            // A missing run, rider or tracker hashes to 0, so two machines that both lack one
            // still match each other.
            if (run == null || run.rider == null || run.tracker == null) return 0;
            return Fnv(JsonUtility.ToJson(run.rider.tuning) + "\n" + JsonUtility.ToJson(run.tracker.tricks));
        }

        /// <summary>
        /// Every active collider on the course layers, in place, with whether it is a trigger.
        /// Remote riders and colliders in other physics scenes are skipped; the count is folded
        /// into the sum.
        /// </summary>
        public static ulong CourseHash()
        {
            ulong sum = 0;
            int n = 0;
            foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude))
            {
                int layer = c.gameObject.layer;
                // Only layers 9 to 12 count as course.
                if (layer < 9 || layer > 12) continue;
                if (RemoteRiderView.IsRemote(c)) continue;
                if (c.gameObject.scene.GetPhysicsScene() != Physics.defaultPhysicsScene) continue; // a sim scene, never the place
                Bounds b = c.bounds;
                // Invariant culture keeps a decimal-comma locale from changing the text. Two
                // decimals mean offsets well under a hundredth usually leave the hash unchanged.
                sum += Fnv(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "{0} {1:F2} {2:F2} {3:F2} {4:F2} {5:F2} {6:F2} {7}",
                    layer, b.center.x, b.center.y, b.center.z, b.size.x, b.size.y, b.size.z,
                    c.isTrigger ? 1 : 0));
                n++;
            }
            // Folding in the count makes an added or removed collider change the result even when
            // its own hash adds little.
            return sum ^ (ulong)n;
        }

        /// <summary>FNV-1a over the characters — small, and the same answer on every machine.</summary>
        public static ulong Fnv(string s)
        {
            ulong h = 14695981039346656037UL;
            // Each UTF-16 char is mixed in whole rather than byte by byte, so for non-ASCII text
            // this differs from FNV-1a over UTF-8.
            foreach (char ch in s) { h ^= ch; h *= 1099511628211UL; }
            return h;
        }
    }
}
