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
        /// Null disables the probe: Attach adds nothing and Flush writes nothing. The frames file
        /// is written next to it with ".frames.csv" appended.
        /// </summary>
        public static string Path;
        public RiderRig rig;
        public RiderController rider;

        public const float Glove = 0.02f;
        public const float AlongWindow = 0.04f;
        public const float ConeDeg = 25f;

        private bool ready;
        private bool inAir;
        private bool pending;
        private float frameFrom;
        private float frameTo;
        private int air;
        private float airT;
        private float after;
        private float worst;
        private float grabMax;
        private float worstGrabW;
        private float worstT;
        private float worstLine;
        private float worstSurf;
        private string worstHand;
        private string worstPoint;
        private string worstPart;
        private int grabIdNow;

        private readonly StringBuilder airs = new StringBuilder("air,kind,airTime,grabId,grabMax,worstClear_cm,hand,point,part,grabW,tInAir,handToLine_cm,surface_cm,runFrom,runTo\n");
        private readonly StringBuilder frames = new StringBuilder("t,air,hand,point,part,clear_cm,grabW,grabId,model_cm,moved,probe_t,probe_d,probe_surf,model_explain\n");
        private readonly List<SkinnedMeshRenderer> skins = new List<SkinnedMeshRenderer>();
        private readonly List<Mesh> baked = new List<Mesh>();
        private readonly List<int[]> legOf = new List<int[]>();
        private readonly List<Vector3> verts = new List<Vector3>();
        private static readonly string[] Parts = { "L thigh", "L shin", "R thigh", "R shin" };

        public int Airs => air;

        public static void Attach(RiderRig rig, RiderController rider)
        {
            // At most one probe per rig.
            if (Path == null || ((Component)rig).GetComponent<HandLegProbe>() != null)
            {
                return;
            }

            HandLegProbe handLegProbe = ((Component)rig).gameObject.AddComponent<HandLegProbe>();
            handLegProbe.rig = rig;
            handLegProbe.rider = rider;
        }

        private void Prepare()
        {
            ready = true;
            RigSkeleton skeleton = rig.Skeleton;
            Dictionary<Transform, int> dictionary = new Dictionary<Transform, int>();
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                // Part index is 2 * side + 0 or 1, matching the order of Parts and the segments
                // built in Measure.
                dictionary[skeleton.bones[RigSkeleton.SideBone(4, left)]] = 2 * i;
                dictionary[skeleton.bones[RigSkeleton.SideBone(5, left)]] = 2 * i + 1;
            }

            SkinnedMeshRenderer[] componentsInChildren = ((Component)rider).GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (SkinnedMeshRenderer val in componentsInChildren)
            {
                // Vertices must be readable on the CPU. LOD1 to LOD9 copies are skipped so the
                // same legs are not measured more than once.
                if (val.sharedMesh == null || !val.sharedMesh.isReadable || Regex.IsMatch(((Object)val).name, "_LOD[1-9]"))
                {
                    continue;
                }

                Transform[] bones = val.bones;
                BoneWeight[] boneWeights = val.sharedMesh.boneWeights;
                if (boneWeights == null || boneWeights.Length != val.sharedMesh.vertexCount)
                {
                    continue;
                }

                int[] array = new int[boneWeights.Length];
                int num = 0;
                for (int j = 0; j < boneWeights.Length; j++)
                {
                    // Only the first bone influence decides which leg part a vertex belongs to.
                    // Vertices weighted mainly to other bones are ignored.
                    int boneIndex = boneWeights[j].boneIndex0;
                    array[j] = ((boneIndex >= 0 && boneIndex < bones.Length && bones[boneIndex] != null && dictionary.TryGetValue(bones[boneIndex], out var value)) ? value : (-1));
                    if (array[j] >= 0)
                    {
                        num++;
                    }
                }

                // skins, legOf and baked are parallel lists and must stay the same length and
                // order.
                if (num != 0)
                {
                    skins.Add(val);
                    legOf.Add(array);
                    baked.Add(new Mesh());
                    Debug.Log($"[HandLeg] {((Object)val).name}: {num} of {boneWeights.Length} vertices on the legs");
                }
            }

            if (skins.Count == 0)
            {
                Debug.LogWarning("[HandLeg] no readable skinned mesh on the legs: nothing measured");
            }
        }

        private void LateUpdate()
        {
            // Prepare runs once, on the first frame the rig is bound, because it needs the
            // skeleton's bones.
            if (rig != null && rider != null && rig.IsBound)
            {
                if (!ready)
                {
                    Prepare();
                }

                bool flag = rider.State == RideState.Airborne;
                var formState = rig.FormState;
                float num = formState != null ? Mathf.Clamp01(formState.grabWeight) : 0f;
                float deltaTime = Time.deltaTime;
                // A new takeoff inside the post-landing window resets the counters before the
                // earlier air is reported, so that air gets no summary row.
                if (flag && !inAir)
                {
                    air++;
                    airT = 0f;
                    // 9 m is a sentinel that any measured frame replaces. An air with no near
                    // frames reports 900.0 cm and empty hand fields.
                    worst = 9f;
                    grabMax = 0f;
                    grabIdNow = -1;
                    frameFrom = RideSeconds();
                }

                // Measuring goes on for 0.3 s after landing, and the summary is written when that
                // window ends.
                if (!flag && inAir)
                {
                    after = 0.3f;
                    pending = true;
                    frameTo = RideSeconds();
                }

                inAir = flag;
                if (flag)
                {
                    airT += deltaTime;
                    grabMax = Mathf.Max(grabMax, num);
                    if (formState != null && formState.input.grab)
                    {
                        grabIdNow = formState.input.grabId;
                    }
                }

                if (flag || after > 0f)
                {
                    if (skins.Count > 0)
                    {
                        Measure(num);
                    }
                }

                if (!flag && after > 0f)
                {
                    after -= deltaTime;
                    if (after <= 0f && pending)
                    {
                        pending = false;
                        // airT only grows while airborne, so it still holds the finished air's
                        // duration. Airs of 0.3 s or less get no summary row.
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
            RiderAir component = ((Component)rig).GetComponent<RiderAir>();
            // grabId is reported only if the grab weight exceeded 0.05 during the air. kind is -1
            // without a RiderAir. Distances are written in centimetres.
            airs.Append(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2:0.00},{3},{4:0.00},{5:0.0},{6},{7},{8},{9:0.00},{10:0.00},{11:0.0},{12:0.0},{13:0.00},{14:0.00}\n",
                air,
                ((Object)(object)component != (Object)null) ? component.LastKind : (-1),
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
            worst = 9f;
            // Both files are rewritten in full from everything gathered since start, so each flush
            // holds the whole session.
            Flush();
        }

        /// <summary>
        /// Uses tape run time when a tape is playing, so summary rows can be matched to recorded
        /// runs. Frame rows use Time.time.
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
            Vector3[] array = new Vector3[4];
            Vector3[] array2 = new Vector3[4];
            for (int i = 0; i < 2; i++)
            {
                bool left = i == 0;
                array[2 * i] = bones[RigSkeleton.SideBone(4, left)].position;
                array2[2 * i] = bones[RigSkeleton.SideBone(5, left)].position;
                // The shin segment starts where the thigh segment ends.
                array[2 * i + 1] = array2[2 * i];
                array2[2 * i + 1] = bones[RigSkeleton.SideBone(6, left)].position;
            }

            List<(Vector3, string, string)> list = new List<(Vector3, string, string)>();
            for (int j = 0; j < 2; j++)
            {
                bool left2 = j == 0;
                Transform transform = bones[RigSkeleton.SideBone(3, left2)];
                Transform transform2 = bones[RigSkeleton.FingerBone(2, 1, left2)];
                Transform transform3 = bones[RigSkeleton.FingerBone(2, 3, left2)];
                // Without a wrist bone, that hand contributes no points.
                if (!(transform == null))
                {
                    string item = (left2 ? "L" : "R");
                    list.Add((transform.position, item, "wrist"));
                    if (transform2 != null)
                    {
                        // The palm point is the midpoint of the wrist and that finger bone.
                        list.Add(((transform.position + transform2.position) * 0.5f, item, "palm"));
                    }

                    if (transform3 != null)
                    {
                        list.Add((transform3.position, item, "finger"));
                    }
                }
            }

            bool flag = false;
            foreach ((Vector3, string, string) item2 in list)
            {
                for (int k = 0; k < 4; k++)
                {
                    // This is a cheap check before baking: the skinned meshes are baked only on
                    // frames where some hand point is within 0.4 m of some leg segment.
                    if (ToSegment(item2.Item1, array[k], array2[k], out _) < 0.4f)
                    {
                        flag = true;
                    }
                }
            }

            if (!flag)
            {
                return;
            }

            List<(Vector3, int)> list2 = new List<(Vector3, int)>();
            for (int l = 0; l < skins.Count; l++)
            {
                SkinnedMeshRenderer val = skins[l];
                val.BakeMesh(baked[l], true);
                baked[l].GetVertices(verts);
                Matrix4x4 localToWorldMatrix = ((Component)val).transform.localToWorldMatrix;
                int[] array3 = legOf[l];
                // Both counts bound the loop, so a baked mesh whose vertex count differs from the
                // weight table cannot overrun either array.
                for (int m = 0; m < verts.Count && m < array3.Length; m++)
                {
                    if (array3[m] >= 0)
                    {
                        list2.Add((localToWorldMatrix.MultiplyPoint3x4(verts[m]), array3[m]));
                    }
                }
            }

            foreach ((Vector3, string, string) item3 in list)
            {
                for (int n = 0; n < 4; n++)
                {
                    float num = ToSegment(item3.Item1, array[n], array2[n], out var t);
                    if (num > 0.4f)
                    {
                        continue;
                    }

                    Vector3 vector = array2[n] - array[n];
                    float magnitude = vector.magnitude;
                    if (magnitude < 0.0001f)
                    {
                        continue;
                    }

                    vector /= magnitude;
                    Vector3 value = array[n] + vector * (t * magnitude);
                    Vector3 vector2 = item3.Item1 - value;
                    // Removing the along-bone component leaves the direction from the bone to the
                    // hand, even when t is clamped at a segment end.
                    vector2 -= Vector3.Dot(vector2, vector) * vector;
                    float num2 = 0f;
                    if (vector2.sqrMagnitude > 1E-08f)
                    {
                        vector2.Normalize();
                        float num3 = Mathf.Cos(Mathf.Deg2Rad * ConeDeg);
                        foreach (var item4 in list2)
                        {
                            if (item4.Item2 != n)
                            {
                                continue;
                            }

                            Vector3 rhs = item4.Item1 - array[n];
                            float num4 = Vector3.Dot(rhs, vector);
                            // Only vertices within 4 cm along the bone of the hand's foot point
                            // are considered, so the local thickness of the leg is used.
                            if (!(Mathf.Abs(num4 - t * magnitude) > 0.04f))
                            {
                                Vector3 vector3 = rhs - num4 * vector;
                                float magnitude2 = vector3.magnitude;
                                // A vertex counts only if it lies within ConeDeg (25°, cos ≈
                                // 0.906) of the hand's direction around the bone. The farthest
                                // such vertex is taken as the surface radius on the hand's side.
                                if (!(magnitude2 < 0.0001f) && !(Vector3.Dot(vector3 / magnitude2, vector2) < num3))
                                {
                                    num2 = Mathf.Max(num2, magnitude2);
                                }
                            }
                        }
                    }
                    else
                    {
                        // When the hand sits on the bone line there is no direction to aim the
                        // cone, so a 10 cm surface radius is assumed.
                        num2 = 0.1f;
                    }

                    // Clearance is the hand's distance to the bone line, minus the leg surface's
                    // radius toward the hand, minus a 2 cm glove allowance. For example, 0.12 m to
                    // the line with the surface at 0.08 m gives 0.02 m (2 cm), which is not
                    // logged. Negative values mean the hand is inside the leg.
                    float num5 = num - num2 - 0.02f;
                    if (num5 < 0.01f)
                    {
                        RiderAir component = ((Component)rig).GetComponent<RiderAir>();
                        // 9 m stands in when no clearance model is available.
                        float value2 = (((Object)(object)component != (Object)null && component.Clear != null) ? component.Clear.Clearance(item3.Item1, out _) : 9f);
                        var value3 = (((Object)(object)component != (Object)null && component.Clear != null) ? component.Clear.Moved : -1);
                        frames.Append(string.Format(CultureInfo.InvariantCulture, "{0:0.000},{1},{2},{3},{4},{5:0.0},{6:0.00},{7},{8:0.0},{9},{10:0.00},{11:0.0},{12:0.0},{13}\n",
                            Time.time,
                            air,
                            item3.Item2,
                            item3.Item3,
                            Parts[n],
                            num5 * 100f,
                            grab,
                            grabIdNow,
                            value2 * 100f,
                            value3,
                            t,
                            num * 100f,
                            num2 * 100f,
                            ((Object)(object)component != (Object)null && component.Clear != null) ? component.Clear.Explain(item3.Item1) : ""));
                    }

                    if (num5 < worst)
                    {
                        worst = num5;
                        worstHand = item3.Item2;
                        worstPoint = item3.Item3;
                        worstPart = Parts[n];
                        worstGrabW = grab;
                        worstT = airT;
                        worstLine = num;
                        worstSurf = num2;
                    }
                }
            }
        }

        private static float ToSegment(Vector3 p, Vector3 a, Vector3 b, out float t)
        {
            Vector3 vector = b - a;
            // t is clamped to the segment, and the divisor is floored so a zero-length segment
            // does not divide by zero.
            t = Mathf.Clamp01(Vector3.Dot(p - a, vector) / Mathf.Max(1E-06f, vector.sqrMagnitude));
            return Vector3.Distance(p, a + vector * t);
        }

        private void Flush()
        {
            if (Path == null)
            {
                return;
            }

            File.WriteAllText(Path, airs.ToString());
            File.WriteAllText(Path + ".frames.csv", frames.ToString());
        }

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
