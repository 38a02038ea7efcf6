/*
 * Writes a JSON snapshot of car grind lines once after the scene loads, but only when the command
 * line holds -carLinesDump followed by a path. It finds one GrindWorld and walks its lines,
 * keeping those of kind "car" that have an owner and points. For each kept line it writes the id,
 * a label, the owner's world position and yaw, the points in the owner's local frame, and every
 * child BoxCollider. The finished text goes to the given path, and the count is logged.
 */
using UnityEngine;
using System.IO;
using System.Text;
using System.Globalization;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// Debug seam: one session's car grind lines as JSON — each line's id, owner name and pose, its points
    /// in the owner's local frame, and every BoxCollider under the owner with local centre and
    /// lossy-scaled size.
    ///
    /// Fires only under an explicit -carLinesDump &lt;path&gt; — inert otherwise. Runs once after the
    /// scene loads.
    /// </summary>
    public static class CarLinesDump
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-carLinesDump");
            // A trailing -carLinesDump with no path after it leaves the dump off.
            if (i < 0 || i + 1 >= args.Length)
                return;
            GrindWorld world = Object.FindAnyObjectByType<GrindWorld>();
            var ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("{\"cars\": [\n");
            int cars = 0;
            // With no GrindWorld found, an empty cars array is still written.
            if (world != null)
                foreach (var ln in world.lines)
                {
                    if (ln.kind != "car" || ln.owner == null || ln.points == null)
                        continue;
                    var owner = ln.owner;
                    // The post-increment both counts the line and puts a comma before every entry
                    // but the first.
                    if (cars++ > 0)
                        sb.Append(",\n");
                    // Invariant culture keeps dots as decimal marks on any locale; doubled braces
                    // are literal JSON braces.
                    sb.AppendFormat(ci, "{{\"id\": {0}, \"car\": \"{1}\", \"pos\": [{2:0.0000}, {3:0.0000}, {4:0.0000}], \"yaw\": {5:0.000}, \"points\": [",
                        ln.id, owner.name + "@" + owner.position.z.ToString("0.0", ci),
                        owner.position.x, owner.position.y, owner.position.z, owner.eulerAngles.y);
                    for (int k = 0; k < ln.points.Length; k++)
                    {
                        Vector3 lp = owner.InverseTransformPoint(ln.points[k]);
                        sb.AppendFormat(ci, "{0}[{1:0.0000}, {2:0.0000}, {3:0.0000}]",
                            k > 0 ? ", " : "", lp.x, lp.y, lp.z);
                    }
                    sb.Append("], \"colliders\": [");
                    int nc = 0;
                    foreach (var c in owner.GetComponentsInChildren<BoxCollider>())
                    {
                        // Centre goes collider-local to world to owner-local; size is the box size
                        // times world lossy scale, not rotated into the owner's frame.
                        Vector3 lc = owner.InverseTransformPoint(c.transform.TransformPoint(c.center));
                        Vector3 ls = Vector3.Scale(c.size, c.transform.lossyScale);
                        sb.AppendFormat(ci, "{0}[{1:0.0000}, {2:0.0000}, {3:0.0000}, {4:0.0000}, {5:0.0000}, {6:0.0000}]",
                            nc++ > 0 ? ", " : "", lc.x, lc.y, lc.z, ls.x, ls.y, ls.z);
                    }
                    sb.Append("]}");
                }
            sb.Append("\n]}\n");
            // Overwrites any existing file at the path.
            File.WriteAllText(args[i + 1], sb.ToString());
            Debug.Log($"[CarLinesDump] {cars} car lines to {args[i + 1]}");
        }
    }
}
