/*
 * Measures how close the rider's hands come to the skinned thigh and shin surfaces during each
 * jump and writes the results as CSV. Attach adds the component only when an output path is set.
 * On the first frame the rig is bound, LateUpdate calls Prepare, which picks out the skinned
 * meshes whose vertices belong to the four leg parts. LateUpdate then tracks takeoff and landing
 * and calls Measure while airborne and for 0.3 s after landing. Measure keeps the worst-case
 * fields up to date, Report reads them and Flush rewrites both files.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NorvaLor.Rig;
using NorvaLor.Tapes;
using UnityEngine;

namespace NorvaLor.Bails
{
    // For every frame in the air, and for each hand point and each leg part, measures how far
    // the hand is from that part's skinned surface. Near frames go to a frames file, and the
    // worst case of each air goes to a summary file.
    [DefaultExecutionOrder(32001)]
    public sealed class HandLegProbe : MonoBehaviour
    {
        /// <summary>
        /// Output path of the summary CSV; the frames CSV is this path plus ".frames.csv". While it
        /// is null, Attach adds nothing and Flush writes nothing.
        /// </summary>
        public static string Path;
        public RiderRig rig;
        public RiderController rider;

        public const float Glove = 0.02f;
        public const float AlongWindow = 0.04f;
        /// <summary>
        /// Half-angle, in degrees, of the cone around the bone-to-hand direction inside which skin
        /// vertices count toward the surface radius.
        /// </summary>
        public const float ConeDeg = 25f;

        /// <summary>
        /// Set at the start of Prepare, so Prepare runs only once even when it finds no usable
        /// mesh.
        /// </summary>
        private bool ready;
        private bool inAir;
        /// <summary>
        /// True from landing until the 0.3 s window after it ends; it makes sure each air is
        /// reported at most once.
        /// </summary>
        private bool pending;
        private float frameFrom;
        private float frameTo;
        private int air;
        private float airT;
        /// <summary>
        /// Seconds left in the window after landing during which frames are still measured.
        /// </summary>
        private float after;
        /// <summary>
        /// Smallest clearance in metres for the current air. It starts at 9 as a sentinel, so any
        /// real measurement replaces it.
        /// </summary>
        private float worst;
        private float grabMax;
        private float worstGrabW;
        private float worstT;
        private float worstLine;
        private float worstSurf;
        private string worstHand;
        private string worstPoint;
        private string worstPart;
        /// <summary>
        /// Stays -1 unless grab input was held during the air; it keeps the last id seen while
        /// held.
        /// </summary>
        private int grabIdNow;

        /// <summary>
        /// The header columns must stay in the same order as the format arguments in Report;
        /// likewise the frames header matches the row written in Measure.
        /// </summary>
        private readonly StringBuilder airs = new StringBuilder("air,kind,airTime,grabId,grabMax,worstClear_cm,hand,point,part,grabW,tInAir,handToLine_cm,surface_cm,runFrom,runTo\n");
        private readonly StringBuilder frames = new StringBuilder("t,air,hand,point,part,clear_cm,grabW,grabId,model_cm,moved,probe_t,probe_d,probe_surf,model_explain\n");
        private readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        private readonly List<Mesh> baked = new List<Mesh>();
        /// <summary>
        /// Parallel to skins and baked at the same index. Each entry maps a vertex index to a part
        /// index 0 to 3, or to -1 when the vertex is not on a leg.
        /// </summary>
        private readonly List<int[]> legOf = new List<int[]>();
        /// <summary>
        /// Reused buffer for baked vertex positions, so Measure does not allocate a new list for
        /// every mesh.
        /// </summary>
        private readonly List<Vector3> verts = new List<Vector3>();
        /// <summary>
        /// Ordered by part index: 2*i is the thigh and 2*i+1 the shin, with i = 0 for the left
        /// side. Prepare and Measure both rely on this order.
        /// </summary>
        private static readonly string[] Parts = { "L thigh", "L shin", "R thigh", "R shin" };

        public int Airs => air;

        /// <summary>
        /// Returns without adding when no path is set or the rig already has a probe, so repeated
        /// calls leave at most one component.
        /// </summary>
        public static void Attach(RiderRig rig, RiderController rider)
        {
            if (Path == null || rig.GetComponent<HandLegProbe>() != null)
            {
                return;
            }

            HandLegProbe handLegProbe = rig.gameObject.AddComponent<HandLegProbe>();
            handLegProbe.rig = rig;
            handLegProbe.rider = rider;
        }

        private void Prepare()
        {
            ready = true;
            RigSkeleton skeleton = rig.Skeleton;
            // Maps the upper leg bones to parts 0 and 2 and the lower leg bones to parts 1 and 3.
            Dictionary<Transform, int> partOfBone = new Dictionary<Transform, int>();
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                partOfBone[skeleton.bones[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)]] = 2 * i;
                partOfBone[skeleton.bones[RigSkeleton.SideBone(RigSkeleton.LowerLeg, left)]] = 2 * i + 1;
            }

            SkinnedMeshRenderer[] componentsInChildren = rider.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer skin in componentsInChildren)
            {
                // Skips renderers whose shared mesh is missing or not readable, since the CPU-side
                // bone weights are read below. Names with _LOD1 to _LOD9 are skipped so that lower
                // LODs do not add duplicate surfaces.
                if (skin.sharedMesh == null || !skin.sharedMesh.isReadable || Regex.IsMatch(skin.name, "_LOD[1-9]"))
                {
                    continue;
                }

                Transform[] bones = skin.bones;
                BoneWeight[] boneWeights = skin.sharedMesh.boneWeights;
                // A weight array that does not line up with the vertices is skipped, because
                // partOfVertex is indexed by vertex.
                if (boneWeights == null || boneWeights.Length != skin.sharedMesh.vertexCount)
                {
                    continue;
                }

                int[] partOfVertex = new int[boneWeights.Length];
                int legVertices = 0;
                for (int j = 0; j < boneWeights.Length; j++)
                {
                    // Only the first bone influence decides a vertex's part; a vertex whose first
                    // bone is not an upper or lower leg bone gets -1.
                    int boneIndex = boneWeights[j].boneIndex0;
                    partOfVertex[j] = ((boneIndex >= 0 && boneIndex < bones.Length && bones[boneIndex] != null && partOfBone.TryGetValue(bones[boneIndex], out var value)) ? value : (-1));
                    if (partOfVertex[j] >= 0)
                    {
                        legVertices++;
                    }
                }

                // Only meshes with at least one leg vertex are kept, and each gets its own Mesh to
                // bake into.
                if (legVertices != 0)
                {
                    skins.Add(skin);
                    legOf.Add(partOfVertex);
                    baked.Add(new Mesh());
                    Debug.Log($"[HandLeg] {skin.name}: {legVertices} of {boneWeights.Length} vertices on the legs");
                }
            }

            if (skins.Count == 0)
            {
                Debug.LogWarning("[HandLeg] no readable skinned mesh on the legs: nothing measured");
            }
        }

        private void LateUpdate()
        {
            // Nothing happens until the rig is bound.
            if (rig != null && rider != null && rig.IsBound)
            {
                if (!ready)
                {
                    Prepare();
                }

                bool airborne = rider.State == RideState.Airborne;
                var formState = rig.FormState;
                float grabWeight = formState != null ? Mathf.Clamp01(formState.grabWeight) : 0f;
                float deltaTime = Time.deltaTime;
                // Takeoff edge: a new air number, with its timer, worst clearance, grab peak, grab
                // id and start time reset.
                if (airborne && !inAir)
                {
                    air++;
                    airT = 0f;
                    worst = 9f;
                    grabMax = 0f;
                    grabIdNow = -1;
                    frameFrom = RideSeconds();
                }

                // Landing edge: opens the 0.3 s trailing window and marks the air as waiting for a
                // report.
                if (!airborne && inAir)
                {
                    after = 0.3f;
                    pending = true;
                    frameTo = RideSeconds();
                }

                inAir = airborne;
                if (airborne)
                {
                    airT += deltaTime;
                    grabMax = Mathf.Max(grabMax, grabWeight);
                    // The grab id is captured only on frames where grab input is held.
                    if (formState != null && formState.input.grab)
                    {
                        grabIdNow = formState.input.grabId;
                    }
                }

                // Measuring continues through the trailing window, so contacts just after landing
                // still count toward this air's worst case.
                if (airborne || after > 0f)
                {
                    if (skins.Count > 0)
                    {
                        Measure(grabWeight);
                    }
                }

                // The window counts down only on the ground. If the rider takes off again before
                // it runs out, the takeoff branch starts a new air and the earlier air gets no
                // summary row.
                if (!airborne && after > 0f)
                {
                    after -= deltaTime;
                    if (after <= 0f && pending)
                    {
                        pending = false;
                        // Airs of 0.3 s or less get no summary row, though any frames rows they
                        // produced stay in the frames buffer.
                        if (airT > 0.3f)
                        {
                            Report();
                        }
                    }
                }
            }
        }

        private void Report()
        {
            // The air kind comes from RiderAir and is -1 when there is none.
            RiderAir component = rig.GetComponent<RiderAir>();
            // The grab id is written only when the grab weight peaked above 0.05, otherwise -1.
            // Distances are converted from metres to centimetres.
            airs.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.00},{3},{4:0.00},{5:0.0},{6},{7},{8},{9:0.00},{10:0.00},{11:0.0},{12:0.0},{13:0.00},{14:0.00}\n",
                air,
                (component != null) ? component.LastKind : (-1),
                airT,
                grabMax > 0.05f ? grabIdNow : -1,
                grabMax,
                worst * 100f,
                worstHand,
                worstPoint,
                worstPart,
                worstGrabW,
                worstT,
                worstLine * 100f,
                worstSurf * 100f,
                frameFrom,
                frameTo));
            // The worst clearance goes back to the sentinel so a later air starts fresh.
            worst = 9f;
            // Both files are rewritten in full after each report, so the disk copy is complete up
            // to the last reported air.
            Flush();
        }

        /// <summary>
        /// Uses the tape's run time when a TapePlayer exists, otherwise Time.time. runFrom and
        /// runTo use this clock, while the frames t column always uses Time.time.
        /// </summary>
        private static float RideSeconds()
        {
            if (!(TapePlayer.Instance != null))
            {
                return Time.time;
            }

            return TapePlayer.Instance.RunSeconds;
        }

        private void Measure(float grab)
        {
            Transform[] bones = rig.Skeleton.bones;
            // Bone segments per part: the upper leg bone to the lower leg bone is the thigh, and
            // the lower leg bone to the foot bone is the shin.
            Vector3[] segFrom = new Vector3[4];
            Vector3[] segTo = new Vector3[4];
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                segFrom[2 * i] = bones[RigSkeleton.SideBone(RigSkeleton.UpperLeg, left)].position;
                segTo[2 * i] = bones[RigSkeleton.SideBone(RigSkeleton.LowerLeg, left)].position;
                segFrom[2 * i + 1] = segTo[2 * i];
                segTo[2 * i + 1] = bones[RigSkeleton.SideBone(RigSkeleton.Foot, left)].position;
            }

            // For each hand with a wrist bone: the wrist, a palm point halfway between the wrist
            // and FingerBone(2, 1), and a finger point at FingerBone(2, 3). The last two are added
            // only when those bones exist.
            List<(Vector3, string, string)> handPoints = new List<(Vector3, string, string)>();
            for (int j = 0; j < 2; j++)
            {
                bool left = j == 0;
                Transform wrist = bones[RigSkeleton.SideBone(RigSkeleton.Hand, left)];
                Transform knuckle = bones[RigSkeleton.FingerBone(2, 1, left)];
                Transform distal = bones[RigSkeleton.FingerBone(2, 3, left)];
                if (!(wrist == null))
                {
                    string hand = (left ? "L" : "R");
                    handPoints.Add((wrist.position, hand, "wrist"));
                    if (knuckle != null)
                    {
                        handPoints.Add(((wrist.position + knuckle.position) * 0.5f, hand, "palm"));
                    }

                    if (distal != null)
                    {
                        handPoints.Add((distal.position, hand, "finger"));
                    }
                }
            }

            // A coarse check: unless some hand point is within 0.4 m of some leg segment, the
            // frame is skipped before the costly mesh baking.
            bool near = false;
            foreach ((Vector3, string, string) point in handPoints)
            {
                for (int k = 0; k < 4; k++)
                {
                    if (ToSegment(point.Item1, segFrom[k], segTo[k], out _) < 0.4f)
                    {
                        near = true;
                    }
                }
            }

            if (!near)
            {
                return;
            }

            // Bakes each leg mesh in its current skinned pose, then moves the leg vertices to
            // world space with the renderer's transform.
            List<(Vector3, int)> legVerts = new List<(Vector3, int)>();
            for (int l = 0; l < skins.Count; l++)
            {
                SkinnedMeshRenderer skin = skins[l];
                skin.BakeMesh(baked[l], true);
                baked[l].GetVertices(verts);
                Matrix4x4 localToWorldMatrix = skin.transform.localToWorldMatrix;
                int[] partOf = legOf[l];
                for (int m = 0; m < verts.Count && m < partOf.Length; m++)
                {
                    if (partOf[m] >= 0)
                    {
                        legVerts.Add((localToWorldMatrix.MultiplyPoint3x4(verts[m]), partOf[m]));
                    }
                }
            }

            foreach ((Vector3, string, string) point in handPoints)
            {
                for (int n = 0; n < 4; n++)
                {
                    // Segments farther than 0.4 m from this point are skipped; t is the clamped 0
                    // to 1 position of the closest point.
                    float toLine = ToSegment(point.Item1, segFrom[n], segTo[n], out var t);
                    if (toLine > 0.4f)
                    {
                        continue;
                    }

                    Vector3 axis = segTo[n] - segFrom[n];
                    float magnitude = axis.magnitude;
                    // A zero-length segment has no axis, so it is skipped.
                    if (magnitude < 0.0001f)
                    {
                        continue;
                    }

                    axis /= magnitude;
                    // The closest point on the bone line. Removing the along-axis part of the
                    // offset gives the radial direction from the bone toward the hand.
                    Vector3 footPoint = segFrom[n] + axis * (t * magnitude);
                    Vector3 toHand = point.Item1 - footPoint;
                    toHand -= Vector3.Dot(toHand, axis) * axis;
                    float surface = 0f;
                    // When the hand sits on the bone axis there is no radial direction, and a
                    // fixed 0.1 m surface radius is assumed.
                    if (toHand.sqrMagnitude > 1E-08f)
                    {
                        toHand.Normalize();
                        float coneCos = Mathf.Cos(Mathf.Deg2Rad * ConeDeg);
                        // The surface radius is the largest radial distance of this part's
                        // vertices that lie within 0.04 m along the axis of the closest point and
                        // within the cone around the hand direction. It stays 0 when none qualify.
                        foreach (var vert in legVerts)
                        {
                            if (vert.Item2 != n)
                            {
                                continue;
                            }

                            Vector3 rhs = vert.Item1 - segFrom[n];
                            float along = Vector3.Dot(rhs, axis);
                            if (!(Mathf.Abs(along - t * magnitude) > 0.04f))
                            {
                                Vector3 radial = rhs - along * axis;
                                float radius = radial.magnitude;
                                if (!(radius < 0.0001f) && !(Vector3.Dot(radial / radius, toHand) < coneCos))
                                {
                                    surface = Mathf.Max(surface, radius);
                                }
                            }
                        }
                    }
                    else
                    {
                        surface = 0.1f;
                    }

                    // The clearance takes off the skin radius and a 0.02 m margin. For example,
                    // toLine 0.08 and surface 0.06 give 0.0, which is below 0.01 and so writes a
                    // frames row with clear_cm 0.0.
                    float clear = toLine - surface - 0.02f;
                    if (clear < 0.01f)
                    {
                        // The model columns come from RiderAir.Clear; without it they fall back to
                        // 9 m, -1 and an empty explanation.
                        RiderAir component = rig.GetComponent<RiderAir>();
                        float modelClear = ((component != null && component.Clear != null) ? component.Clear.Clearance(point.Item1, out _) : 9f);
                        var moved = ((component != null && component.Clear != null) ? component.Clear.Moved : -1);
                        frames.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.000},{1},{2},{3},{4},{5:0.0},{6:0.00},{7},{8:0.0},{9},{10:0.00},{11:0.0},{12:0.0},{13}\n",
                            Time.time,
                            air,
                            point.Item2,
                            point.Item3,
                            Parts[n],
                            clear * 100f,
                            grab,
                            grabIdNow,
                            modelClear * 100f,
                            moved,
                            t,
                            toLine * 100f,
                            surface * 100f,
                            (component != null && component.Clear != null) ? component.Clear.Explain(point.Item1) : ""));
                    }

                    // Keeps the minimum over every hand point, part and measured frame of the
                    // current air, including the trailing window.
                    if (clear < worst)
                    {
                        worst = clear;
                        worstHand = point.Item2;
                        worstPoint = point.Item3;
                        worstPart = Parts[n];
                        worstGrabW = grab;
                        worstT = airT;
                        worstLine = toLine;
                        worstSurf = surface;
                    }
                }
            }
        }

        /// <summary>
        /// Projects p onto segment ab, clamps the result to the ends, and returns the distance. For
        /// a at the origin, b = (0,1,0) and p = (0.1,1.5,0), t clamps from 1.5 to 1 and the
        /// distance is about 0.51. The 1E-06 floor avoids dividing by zero on a zero-length
        /// segment.
        /// </summary>
        private static float ToSegment(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            Vector3 vector = b - a;
            t = Mathf.Clamp01(Vector3.Dot(p - a, vector) / Mathf.Max(1E-06f, vector.sqrMagnitude));
            return Vector3.Distance(p, a + vector * t);
        }

        /// <summary>
        /// Overwrites both files with everything buffered since the component started.
        /// </summary>
        private void Flush()
        {
            if (Path == null)
            {
                return;
            }

            File.WriteAllText(Path, airs.ToString());
            File.WriteAllText(Path + ".frames.csv", frames.ToString());
        }

        /// <summary>
        /// Flushing on quit and on destroy writes any frames rows gathered after the last report;
        /// an air still in progress gets no summary row.
        /// </summary>
        private void OnApplicationQuit()
        {
            Flush();
        }

        private void OnDestroy()
        {
            Flush();
        }
    }
}
