/*
 * Writes diagnostic records of ragdoll falls to two files in a given folder. Attach must create
 * the probe, because it supplies the ragdoll and the folder and hooks the settle event. While the
 * ragdoll is Falling, FixedUpdate notices a new fall count and calls BeginBail, which resets the
 * per-fall fields and opens the CSV. Measure then writes one row per tick and raises the running
 * maxima. While the ragdoll is Resting, LateUpdate tracks how far the watched parts move. When the
 * ragdoll returns to Off, or a new fall starts, or the component ends, Summary turns the shared
 * fields into one text line and clears the open flag.
 */
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Bails
{
    /// Records every fall from the moment the body lets go. Once the rider
    /// comes to rest, it also records how much the body still moves.
    ///
    /// On each physics tick, every part of the falling rider is checked for how
    /// deep it sits in its neighbours, using the engine's own measure:
    /// ComputePenetration returns the distance needed to separate the two
    /// bodies, in metres. The probe also records how far joints are pulled
    /// apart and how far the knees and elbows bend.
    ///
    /// `bails.csv`       one row per physics tick of a fall.
    /// `bails.txt`       one summary line per fall.
    /// Nothing is written unless the probe is attached.
    [DefaultExecutionOrder(99)]
    public sealed class BailProbe : MonoBehaviour
    {
        /// <summary>
        /// Invariant culture makes decimals print with a dot, so numbers never add extra commas to
        /// the CSV.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// Parts watched while the rider is at rest: three body parts and four
        /// side bones. The board is checked after them.
        private static readonly int[] Watched = {
            RigSkeleton.Hips, RigSkeleton.UpperChest, RigSkeleton.Head,
            RigSkeleton.SideBone(RigSkeleton.Hand, true), RigSkeleton.SideBone(RigSkeleton.Hand, false),
            RigSkeleton.SideBone(RigSkeleton.Foot, true), RigSkeleton.SideBone(RigSkeleton.Foot, false),
        };

        private BailRagdoll r;
        private string dir;
        private StreamWriter csv;
        private readonly Collider[] found = new Collider[64];

        /// <summary>
        /// Last fall count seen from the ragdoll. FixedUpdate starts a new record whenever r.Bails
        /// differs from it.
        /// </summary>
        private int bail;
        private float hipsStart;
        /// <summary>
        /// Running maxima for the current fall, reset in BeginBail. Depths and stretch are in
        /// millimetres, rise and reach in metres, speed in m/s.
        /// </summary>
        private float worstWorld, worstSelf, worstBoard, worstStretch, worstRise;
        private float worstReach, worstSpeed;
        private string worstWorldPart = "", worstSelfPair = "";
        private float kneeMin, kneeMax, elbowMin, elbowMax;
        private float settledAt;
        /// <summary>
        /// False after Off and at a new fall, so the first frame after either has no previous
        /// position and records no step.
        /// </summary>
        private bool haveLast;
        /// <summary>
        /// One slot per watched part plus a last slot for the board root, which is why the size is
        /// Watched.Length + 1.
        /// </summary>
        private readonly Vector3[] last = new Vector3[Watched.Length + 1];

        /// While the rider is at rest, each watched part and the board are
        /// checked every frame for how far they moved in one frame and how far
        /// they moved from where they came to rest.
        private bool haveRest;
        private readonly Vector3[] atRest = new Vector3[Watched.Length + 1];
        private float restStep, restDrift;
        private string restStepBone = "", restDriftBone = "";
        /// <summary>
        /// lay is how long the ragdoll has been resting as of the last resting frame. restAt is the
        /// clock at the first resting frame, or -1 before one.
        /// </summary>
        private float lay, restAt;

        /// <summary>
        /// True from BeginBail until Summary, so each fall gets at most one summary line.
        /// </summary>
        private bool open;

        public static BailProbe Attach(BailRagdoll r, string dir)
        {
            // The probe lives on the ragdoll's own GameObject, so it is destroyed along with the
            // ragdoll.
            var p = r.gameObject.AddComponent<BailProbe>();
            p.r = r;
            p.dir = dir;
            Directory.CreateDirectory(dir);
            // Settled only stamps the time. The summary prints -1 if the event never fired during
            // this fall.
            r.Settled += p.OnSettled;
            return p;
        }

        private void OnSettled(BailRagdoll x) { settledAt = x.Clock; }

        private void LateUpdate()
        {
            // Runs only while a CSV is open or a fall still awaits its summary, which keeps
            // resting frames after the fall covered until Off.
            if (r == null || csv == null && !open) return;
            if (r.State == BailRagdoll.Phase.Off) { haveLast = false; return; }
            bool resting = r.State == BailRagdoll.Phase.Resting;
            for (int i = 0; i < Watched.Length + 1; i++)
            {
                // Indices past Watched select the board root, so one loop serves body parts and
                // board alike.
                var part = i < Watched.Length ? r.rig.Skeleton.bones[Watched[i]] : r.rig.BoardRoot;
                if (part == null) continue;
                Vector3 w = part.position;
                if (resting)
                {
                    // Measured against where each part was when the rider
                    // came to rest.
                    if (!haveRest) atRest[i] = w;
                    // haveRest is still false on the first resting frame, so atRest is filled
                    // there and that frame's drift is zero.
                    if (haveLast)
                    {
                        // Movement since the last frame, in millimetres. For example, 0.0023 m
                        // becomes 2.3 mm, and the part and rest time are kept only if this beats
                        // the earlier largest step.
                        float step = (w - last[i]).magnitude * 1000f;
                        if (step > restStep)
                        {
                            restStep = step;
                            restStepBone = (i < Watched.Length
                                ? part.name
                                : "board") + " at " + r.RestFor.ToString("0.00", C) + " s";
                        }
                    }
                    // Distance from the position captured on the first resting frame, which
                    // measures slow creep rather than jitter.
                    float away = (w - atRest[i]).magnitude * 1000f;
                    if (away > restDrift) { restDrift = away; restDriftBone = i < Watched.Length
                        ? part.name
                        : "board"; }
                }
                // last is updated in every non-Off frame, including falling ones, so the first
                // resting frame already has a previous position to compare against.
                last[i] = w;
            }
            haveLast = true;
            if (resting)
            {
                if (!haveRest) restAt = r.Clock;
                haveRest = true;
                lay = r.RestFor;
            }
        }

        private void FixedUpdate()
        {
            if (r == null) return;
            if (r.State != BailRagdoll.Phase.Falling)
            {
                // Leaving the Falling phase closes the CSV at once. The summary waits for Off so
                // the resting measurements from LateUpdate can be included.
                if (csv != null) { csv.Flush(); csv.Dispose(); csv = null; }
                if (open && r.State == BailRagdoll.Phase.Off) Summary();
                return;
            }
            // A changed fall count means a new fall. BeginBail closes any record that was still
            // open before resetting.
            if (bail != r.Bails) BeginBail(r.Bails);
            Measure();
        }

        private void BeginBail(int n)
        {
            if (open) Summary();
            bail = n;
            open = true;
            haveLast = haveRest = false;
            restStep = restDrift = lay = 0;
            restAt = -1;
            restStepBone = restDriftBone = "";
            // Taken as the starting height for rise, measured on part 0 at the first falling tick.
            hipsStart = r.Part(0).position.y;
            worstWorld = worstSelf = worstBoard = worstStretch = worstRise = 0;
            worstReach = worstSpeed = 0;
            // Start values sit outside any real angle, so the first Bend result replaces both the
            // minimum and the maximum.
            kneeMin = elbowMin = 1000; kneeMax = elbowMax = -1000;
            settledAt = -1;
            worstWorldPart = worstSelfPair = "";

            // Checked before the append-mode writer creates the file, so the header is written
            // only once per file.
            bool header = !File.Exists(Path.Combine(dir, "bails.csv"));
            csv = new StreamWriter(Path.Combine(dir, "bails.csv"), true);
            if (header)
                csv.WriteLine("bail,t,reason,world_mm,self_mm,board_mm,stretch_mm,rise_m,reach_m,speed,knee_l,knee_r,elbow_l,elbow_r,board_free,fastest");
        }

        private void Measure()
        {
            PhysicsScene ps = r.World.Physics;
            float world = 0, self = 0, board = 0, stretch = 0, speed = 0;
            int worstBody = 0;

            // Every part from 0 to 12 is scanned. Index 12 counts toward the board figure below,
            // in either role of a pair.
            for (int p = 0; p < 13; p++)
            {
                float v = r.Part(p).linearVelocity.magnitude;
                if (v > speed) { speed = v; worstBody = p; }
                foreach (var col in r.Shapes(p))
                {
                    if (col == null) continue;
                    Bounds b = col.bounds;
                    // The radius reaches the shape's bounding-box corners plus 5 cm. With the
                    // shared buffer, at most 64 colliders are seen per shape.
                    int n = ps.OverlapSphere(b.center, b.extents.magnitude + 0.05f,
                        found, ~0, QueryTriggerInteraction.Ignore);
                    for (int k = 0; k < n; k++)
                    {
                        Collider o = found[k];
                        if (o == null || o == col) continue;
                        // A false result means the pair does not overlap, and the overlap found by
                        // the sphere test is dropped.
                        if (!Physics.ComputePenetration(col, col.transform.position, col.transform.rotation,
                                o, o.transform.position, o.transform.rotation,
                                out Vector3 _, out float depth)) continue;

                        BailPart op = o.GetComponentInParent<BailPart>();
                        // Colliders with no BailPart above them count as the world, and only the
                        // deepest world contact of this tick keeps its name.
                        if (op == null)
                        {
                            if (depth > world)
                            {
                                world = depth;
                                // The description is rebuilt only when this depth beats the
                                // deepest world contact of earlier ticks of this fall. worstWorld
                                // itself is raised after the loop.
                                if (depth * 1000f > worstWorld)
                                    worstWorldPart = BailRagdoll.PartNames[p] + " in " + o.name + " ("
                                        + o.GetType().Name + " " + o.bounds.size.ToString("0.00")
                                        + ", layer " + LayerMask.LayerToName(o.gameObject.layer)
                                        + "; " + col.GetType().Name + " " + col.bounds.size.ToString("0.00") + ")";
                            }
                            continue;
                        }
                        // Skips parts of another ragdoll, other shapes of the same part, and pairs
                        // told to ignore each other.
                        if (op.Owner != r || op.Index == p || Physics.GetIgnoreCollision(col, o)) continue;
                        if (op.Index == 12 || p == 12)
                            board = Mathf.Max(board, depth);
                        if (depth > self)
                        {
                            self = depth;
                            if (depth * 1000f > worstSelf)
                                worstSelfPair = BailRagdoll.PartNames[p] + " in " + BailRagdoll.PartNames[op.Index];
                        }
                    }
                }
                var j = r.JointOf(p);
                if (j != null && j.connectedBody != null)
                    stretch = Mathf.Max(stretch, Gap(j));
            }
            for (int side = 0; side < 2; side++)
            {
                var j = r.Binding(side);
                if (j != null && j.connectedBody != null)
                    stretch = Mathf.Max(stretch, Gap(j));
            }

            // Positive when the hips are above their height at the fall's first tick. A drop gives
            // a negative value, which never raises worstRise.
            float rise = r.Part(0).position.y - hipsStart;
            // Only the horizontal offset of part 0 from the rider's transform is kept.
            Vector3 off = r.Part(0).position - r.rider.transform.position;
            off.y = 0;
            float reach = off.magnitude;
            // Knees are read from parts 9 and 11 and elbows from parts 5 and 7, with left first as
            // the names show.
            float knL = Bend(9), knR = Bend(11);
            float elL = Bend(5), elR = Bend(7);
            kneeMin = Mathf.Min(kneeMin, Mathf.Min(knL, knR));
            kneeMax = Mathf.Max(kneeMax, Mathf.Max(knL, knR));
            elbowMin = Mathf.Min(elbowMin, Mathf.Min(elL, elR));
            elbowMax = Mathf.Max(elbowMax, Mathf.Max(elL, elR));

            worstWorld = Mathf.Max(worstWorld, world * 1000f);
            worstSelf = Mathf.Max(worstSelf, self * 1000f);
            worstBoard = Mathf.Max(worstBoard, board * 1000f);
            worstStretch = Mathf.Max(worstStretch, stretch * 1000f);
            worstRise = Mathf.Max(worstRise, rise);
            worstReach = Mathf.Max(worstReach, reach);
            worstSpeed = Mathf.Max(worstSpeed, speed);

            // Field order must match the header written in BeginBail. The last field names the
            // fastest part of this tick.
            csv.WriteLine(string.Join(",",
                bail.ToString(C), r.Clock.ToString("0.000", C), r.Reason.ToString(),
                (world * 1000f).ToString("0.0", C), (self * 1000f).ToString("0.0", C),
                (board * 1000f).ToString("0.0", C), (stretch * 1000f).ToString("0.0", C),
                rise.ToString("0.000", C), reach.ToString("0.00", C), speed.ToString("0.00", C),
                knL.ToString("0", C), knR.ToString("0", C), elL.ToString("0", C), elR.ToString("0", C),
                r.BoardFree ? "1" : "0", BailRagdoll.PartNames[worstBody]));
        }

        private static float Gap(ConfigurableJoint j)
        {
            // Both anchors are taken into world space. The result is zero while the joint holds
            // its two bodies exactly together.
            Vector3 a = j.transform.TransformPoint(j.anchor);
            Vector3 b = j.connectedBody.transform.TransformPoint(j.connectedAnchor);
            return Vector3.Distance(a, b);
        }

        /// Signed bend about the joint's own axis: the angle from the line
        /// between parent and child to the joint's secondary axis, both taken
        /// in the child's frame.
        private float Bend(int part)
        {
            var j = r.JointOf(part);
            // A part with no connected joint reads as 0 degrees, and that 0 still counts toward
            // the knee and elbow ranges.
            if (j == null || j.connectedBody == null) return 0;
            Transform child = r.Part(part).transform, parent = j.connectedBody.transform;
            Vector3 axis = child.rotation * j.axis;
            Vector3 limb = child.position - parent.position;
            Vector3 front = child.rotation * j.secondaryAxis;
            return Vector3.SignedAngle(limb, front, axis);
        }

        private void Summary()
        {
            // Closing the CSV here covers summaries reached straight from BeginBail or teardown
            // while still falling.
            if (csv != null) { csv.Flush(); csv.Dispose(); csv = null; }
            open = false;
            var sb = new StringBuilder();
            sb.Append("bail ").Append(bail).Append(' ').Append(r.Reason)
              .Append(" speed ").Append(r.StartSpeed.ToString("0.0", C)).Append(" m/s")
              .Append(" settle ").Append(settledAt.ToString("0.00", C)).Append(" s")
              .Append(" | in the street ").Append(worstWorld.ToString("0.0", C)).Append(" mm")
              .Append(worstWorldPart.Length > 0
                  ? " (" + worstWorldPart + ")"
                  : "")
              .Append(" | body in body ").Append(worstSelf.ToString("0.0", C)).Append(" mm")
              .Append(worstSelfPair.Length > 0
                  ? " (" + worstSelfPair + ")"
                  : "")
              .Append(" | board in body ").Append(worstBoard.ToString("0.0", C)).Append(" mm")
              .Append(" | joint apart ").Append(worstStretch.ToString("0.0", C)).Append(" mm")
              .Append(" | hips rose ").Append(worstRise.ToString("0.00", C)).Append(" m")
              .Append(" | from the run's body ").Append(worstReach.ToString("0.0", C)).Append(" m")
              .Append(" | fastest ").Append(worstSpeed.ToString("0.0", C)).Append(" m/s")
              .Append(" | knees ").Append(kneeMin.ToString("0", C)).Append("..").Append(kneeMax.ToString("0", C))
              .Append(" | elbows ").Append(elbowMin.ToString("0", C)).Append("..").Append(elbowMax.ToString("0", C))
              .Append(" | board ").Append(r.BoardFree ? "let go" : "held");
            // haveRest is set only once LateUpdate has seen a resting frame during this fall.
            if (haveRest)
                sb.Append(" | at rest ").Append(restAt.ToString("0.00", C)).Append(" s (fastest part ")
                  .Append((r.RestSpeed * 1000f).ToString("0", C)).Append(" mm/s)")
                  .Append(" | lay ").Append(lay.ToString("0.0", C)).Append(" s")
                  .Append(" | largest step in a frame ").Append(restStep.ToString("0.0", C)).Append(" mm")
                  .Append(restStepBone.Length > 0 ? " (" + restStepBone + ")" : "")
                  .Append(" | moved at rest at most ").Append(restDrift.ToString("0.0", C)).Append(" mm")
                  .Append(restDriftBone.Length > 0 ? " (" + restDriftBone + ")" : "");
            else sb.Append(" | never came to rest");
            var s = sb.ToString();
            // Appends one line per fall to bails.txt and repeats the same text to the Unity log.
            File.AppendAllText(Path.Combine(dir, "bails.txt"), s + "\n");
            Debug.Log("[Bails] probe " + s);
        }

        private void OnApplicationQuit()
        {
            // Writes a fall still in progress when the player quits, since FixedUpdate will not
            // reach Off.
            if (open) Summary();
        }

        private void OnDestroy()
        {
            if (open) Summary();
            // Summary has already closed the CSV when a fall was open. This only covers a writer
            // left without one.
            if (csv != null) { csv.Dispose(); csv = null; }
        }
    }
}
