/*
 * Measures the rider's garment spring chains for the lab report. SetUpGarmentLab has to succeed
 * first: it flattens every garment chain into parallel bone, parent and rest lists, and
 * BuildProbes then picks skinned cloth vertices per chain. GSampleInto rebuilds the rest-world
 * matrices each step and records probe displacements, panel swings, lift, roll and rest deviation
 * into a GSeries, which GRun drives over a scripted input. GarmentPass repeats the gates once per
 * tuning through UseTuning and restores the first tuning. It then runs the hood and influence
 * gates once, optionally renders strips, and writes garment.txt. GarmentCostSample and
 * GarmentCostLine separately accumulate and summarise per-step hair and garment chain cost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// Regression measurement for the rider rig. Not a game system: it runs only while its pages are
    /// open. Open PosePreview (or RigLab.unity) in play mode; a second object runs every lab pass
    /// when TRAIN, then the Unity console gets a "RIG-LAB: done" line and runtime/RigLab-Report/ holds
    /// report.md, one CSV per measured pass, and stance contact sheets.
    ///
    /// Every change to the rig, the pose palette, or the title menu is judged against one uniform
    /// procedure so results stay comparable across sessions: two stable measurement animations
    /// (rider/Anim/Lab_Walk_Loop.anim: walk 0.2m/s when braking with a constant 1.2 m/s lateral wind;
    /// Lab_Fast_Flat_Run_Source.anim: a straight run at 9.82 m/s under the same wind, trimmed to its
    /// flat stretch), feet/knee pop, grab limits, the 12.3 per-object placement block, the Bip019 via
    /// hierarchy field matrix (TRAIN), parenting/DAG and frame-time gates, seeded bounded
    /// randomization, 30/60/120 fps invariance comparison, knee-target and COM-plane diagnostics, and
    /// insight-first report lines. -trials N runs every measured pass N times and reports
    /// mean/min/max; -noise F injects seeded, amplitude-capped input noise around the base input.
    /// -selfTest runs negative gates (injected error the detector must catch).
    /// </summary>
    public sealed partial class RigLab : MonoBehaviour
    {
        private string[] args;
        private string outDir;
        private string posesPath;
        private HashSet<string> only;
        private IRiderRig rig;
        private Transform riderRoot;
        private PoseLibrary lib;
        private LabStudio studio;
        private Transform[] bones;
        private string[] boneNames;
        private Quaternion[] restLocal;
        private bool noRig, labFailed, rigDead;
        private float totalSolveMs, maxSolveMs;
        private int solveSteps, runStep;
        private int costSteps, costOver, allocSteps;
        private double costSumMs, chainSumMs;
        private int chainBones;
        private float costMaxMs;
        private long allocBytes, allocWorst;
        private bool allocValid;
        private int controlSteps;
        private long controlBytes, warmAllocBytes;
        private bool selfTest, trace, noImages, strict, probeDump;
        private string[] formOnly, formOff;
        private RigProbes probes;
        private Stance stance;
        private StringBuilder traceSb = new StringBuilder();
        private int traceBones, probeFailures;
        private bool selfTestPass;
        private const float HoodNeckR = 0.0594f;
        private const int TurntableCell = 1024;

        // ---- cloth lab (CLOTH_SPEC 12.5) ----
        private SpringChains gSprings;
        /// <summary>
        /// Rest-pose world matrices, indexed like gBones; sized in SetUpGarmentLab and recomputed
        /// by UpdateRestWorld before each sample.
        /// </summary>
        private Matrix4x4[] gRestWorld;
        /// <summary>
        /// Running sums and maxima filled by GarmentCostSample; splitSteps is the divisor
        /// GarmentCostLine uses for the means.
        /// </summary>
        private double hairSumMs, garmentSumMs;
        private float garmentMaxMs, hairMaxMs;
        private int splitSteps;
        private Transform hUC, hHead, hNeck;
        private Vector3 hLatLocal, hUpLocal, hHeadC;
        private float hHeadR;
        private const float FootPosLimit = 0.001f;
        private const float FootRotLimit = 0.5f;
        private const float KneeFlexMin = 5f;
        private const float GrabLimit = 0.02f;
        private const float BoneSpeedLimit = 1500f;
        private const float SpikeMinDegPerSec = 300f;
        private const float SpikeFactor = 4f;
        private const float FpsToleranceDeg = 2f;
        private const float CostLimitMs = 0.30f;
        private const int WarmupSteps = 10;

        // ---- root stance gates ----
        private const float AirKneeMin = 60f;
        private const float PopKneeMargin = 8f;
        private const float GrabFoldMax = 30f;
        private const float GrabHeadPlaneMin = 0.6f;
        private const float GrabHeadOverShoulderMin = 0f;
        private const float MethodHeadPlaneMin = 0.6f;

        // ---- cloth lab ----
        private const int PoseFps = 60;
        private const float PoseSeconds = 1.5f;
        private const float PoseSettle = 0.75f;

        /// <summary>
        /// Reads rig.Metrics once per call, adds the hair and garment chain times to the sums and
        /// keeps the slowest of each, so it must run exactly once per measured step for the means
        /// to hold.
        /// </summary>
        private void GarmentCostSample()
        {
            RigMetrics m = rig.Metrics;
            hairSumMs += m.hairMs;
            garmentSumMs += m.garmentMs;
            if (m.garmentMs > garmentMaxMs) garmentMaxMs = m.garmentMs;
            if (m.hairMs > hairMaxMs) hairMaxMs = m.hairMs;
            splitSteps++;
        }

        private string GarmentCostLine()
        {
            // Guards the division below; e.g. 4 steps with a hair sum of 0.2 ms give a hair mean
            // of 0.0500 ms.
            if (splitSteps == 0) return "chain cost split: no measured steps";
            return string.Format(Inv,
                "chain cost split over {0} measured steps: hair chains mean {1:0.0000} ms (slowest {2:0.0000}), garment chains mean {3:0.0000} ms (slowest {4:0.0000}); all chains {5:0.0000} ms mean",
                splitSteps, hairSumMs / splitSteps, hairMaxMs,
                garmentSumMs / splitSteps, garmentMaxMs, (hairSumMs + garmentSumMs) / splitSteps);
        }

        // ------------------------------ cloth lab -----------------------------

        private bool SetUpGarmentLab()
        {
            // Only a RiderRig exposes spring chains; any other rig, or one without garment chains,
            // returns false, and GarmentPass then notes that there are none.
            RiderRig rr = rig as RiderRig;
            gSprings = rr != null ? rr.springs : null;
            if (gSprings == null || gSprings.GarmentChainCount == 0) return false;
            gReport.AppendLine("GARMENT CHAINS (CLOTH_SPEC 12, 13)");
            gReport.AppendLine(gSprings.GarmentReport);
            gReport.AppendLine("solve order: " + gSprings.SolveOrder());
            // Cleared so that a repeated setup does not append a second copy of every bone.
            gBones.Clear(); gParent.Clear(); gRestPos.Clear(); gRestRot.Clear(); gIndex.Clear();
            for (int b = 0; b < gSprings.GarmentChainCount; b++)
            {
                SpringChains.GarmentView gv;
                gSprings.GetGarment(b, out gv);
                // Flattens each chain so a bone's position in gBones equals its index in
                // gRestWorld; the first bone's parent is the chain's parent transform, later ones
                // take the previous bone, so chain-internal parents always get a lower index.
                for (int k = 0; k < gv.bones.Length; k++)
                {
                    gIndex[gv.bones[k]] = gBones.Count;
                    gBones.Add(gv.bones[k]);
                    gParent.Add(k == 0 ? gv.parent : gv.bones[k - 1]);
                    // The first bone takes the chain's stored rest position; later bones take
                    // their localPosition as it is at setup time.
                    gRestPos.Add(k == 0 ? gv.restLocalPos0 : gv.bones[k].localPosition);
                    gRestRot.Add(gv.restLocalRot[k]);
                }
                string nm = gv.name;
                // Each index keeps the last matching chain: a Lift chain sets gLift, and a panel
                // is sorted into front, back, left or right by its final letter.
                if (gv.kind == GarmentKind.Lift) gLift = b;
                if (gv.kind == GarmentKind.Panel)
                {
                    if (nm.EndsWith("F", StringComparison.Ordinal)) gFront = b;
                    else if (nm.EndsWith("B", StringComparison.Ordinal)) gBack = b;
                    else if (nm.EndsWith("L", StringComparison.Ordinal)) gLeft = b;
                    else if (nm.EndsWith("R", StringComparison.Ordinal)) gRight = b;
                }
                // Chains named Shin or Thigh are leg chains; a name ending in L goes left and
                // every other one goes right.
                if (nm.StartsWith("Shin", StringComparison.Ordinal) || nm.StartsWith("Thigh", StringComparison.Ordinal))
                { if (nm.EndsWith("L", StringComparison.Ordinal)) gLegL.Add(b); else gLegR.Add(b); }
            }
            // Sized after flattening, and before BuildProbes, which needs gIndex filled.
            gRestWorld = new Matrix4x4[gBones.Count];
            BuildProbes();
            return true;
        }

        /// <summary>
        /// Builds one probe per garment chain from the anorak and pants vertices that chain carries:
        /// those with at least half the peak weight, at most 30 (lowest first) for a panel and 40
        /// (heaviest first) otherwise. The influence counts of every rider mesh go to the report.
        /// </summary>
        private void BuildProbes()
        {
            // carried maps a chain index to every vertex that chain moves, paired with its ranking
            // weight.
            gProbes.Clear();
            Dictionary<int, List<KeyValuePair<GVert, float>>> carried = new Dictionary<int, List<KeyValuePair<GVert, float>>>();
            StringBuilder infl = new StringBuilder();

            // The true argument includes inactive renderers, so hidden meshes still count toward
            // the influence line.
            foreach (SkinnedMeshRenderer smr in rig.CharacterRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = smr.sharedMesh;
                if (mesh == null) continue;
                // Per-vertex influence counts, tallied for every mesh but reported only for
                // renderers named with the Rider_ prefix.
                NativeArray<byte> counts = mesh.GetBonesPerVertex();
                int over4 = 0, mx = 0;
                for (int v = 0; v < counts.Length; v++)
                {
                    if (counts[v] > 4) over4++;
                    if (counts[v] > mx) mx = counts[v];
                }
                if (smr.name.StartsWith("Rider_", StringComparison.Ordinal))
                    infl.Append(string.Format(Inv, "{0}: {1} vertices, max {2} influences, {3} with more than 4 (skin quality {4}); ",
                        smr.name, counts.Length, mx, over4, smr.quality));

                // Only these two meshes can yield cloth probes.
                if (smr.name != "Rider_Anorak" && smr.name != "Rider_Pants")
                    continue;
                // mesh.vertices and bindposes can only be read on the CPU from a readable mesh, so
                // such a mesh is skipped with a report line.
                if (!mesh.isReadable)
                {
                    gReport.AppendLine("  " + smr.name + " is not readable: no cloth probes");
                    continue;
                }

                // GetAllBoneWeights is one flat array holding counts[v] entries per vertex in
                // vertex order; p walks it, so p has to advance by cnt for every vertex, including
                // skipped ones.
                NativeArray<BoneWeight1> ws = mesh.GetAllBoneWeights();
                Vector3[] verts = mesh.vertices;
                Matrix4x4[] binds = mesh.bindposes;
                Transform[] bs = smr.bones;
                int p = 0;
                for (int v = 0; v < verts.Length; v++)
                {
                    int cnt = counts[v];
                    int top = -1;
                    // Looks for any influence on a garment bone; top serves only as a found flag.
                    for (int k = 0; k < cnt; k++)
                    {
                        int bi = ws[p + k].boneIndex;
                        if (bi >= 0 && bi < bs.Length && bs[bi] != null && gIndex.ContainsKey(bs[bi])) { top = k; break; }
                    }
                    if (top < 0) { p += cnt; continue; }

                    // y is the mesh-space height, later used to order panel probes from the lowest
                    // vertex up.
                    GVert gv = new GVert { infl = new GInfl[cnt], y = verts[v].y };
                    for (int k = 0; k < cnt; k++)
                    {
                        BoneWeight1 w = ws[p + k];
                        Transform bt = w.boneIndex >= 0 && w.boneIndex < bs.Length ? bs[w.boneIndex] : null;
                        // g is the bone's index into gBones and gRestWorld, or -1 for a
                        // non-garment bone.
                        int gi = bt != null && gIndex.TryGetValue(bt, out int di) ? di : -1;
                        Matrix4x4 bind = w.boneIndex >= 0 && w.boneIndex < binds.Length ? binds[w.boneIndex] : Matrix4x4.identity;
                        // pb is the vertex carried into the bone's local space through its bind
                        // pose, so the bone's world matrix times pb gives that influence's skinned
                        // position; an out-of-range index falls back to identity.
                        gv.infl[k] = new GInfl { bone = bt, g = gi, w = w.weight, pb = bind.MultiplyPoint3x4(verts[v]) };
                    }
                    p += cnt;

                    // For each chain, cw sums the vertex's weight on that chain's bones and topw
                    // only the weight on its last bone; e.g. 0.6 on bone 0 and 0.3 on the last of
                    // three bones give cw 0.9 and topw 0.3. One vertex can join several chains.
                    for (int gi = 0; gi < gSprings.GarmentChainCount; gi++)
                    {
                        SpringChains.GarmentView gv2;
                        gSprings.GetGarment(gi, out gv2);
                        float cw = 0f, topw = 0f;
                        for (int k = 0; k < cnt; k++)
                        {
                            Transform bt = gv.infl[k].bone;
                            for (int j = 0; j < gv2.bones.Length; j++)
                            {
                                if (bt != gv2.bones[j]) continue;
                                cw += gv.infl[k].w;
                                if (j == gv2.bones.Length - 1) topw += gv.infl[k].w;
                            }
                        }
                        // Weights of 0.01 or less do not count as carried; panels rank by topw and
                        // other chains by cw.
                        if (cw <= 0.01f) continue;
                        if (!carried.TryGetValue(gi, out List<KeyValuePair<GVert, float>> list))
                            carried[gi] = list = new List<KeyValuePair<GVert, float>>();
                        GVert rec = new GVert { infl = gv.infl, y = gv.y, chainW = cw };
                        list.Add(new KeyValuePair<GVert, float>(rec, gv2.kind == GarmentKind.Panel ? topw : cw));
                    }
                }
            }

            gReport.AppendLine("influences: " + infl.ToString().TrimEnd(' ', ';'));
            foreach (KeyValuePair<int, List<KeyValuePair<GVert, float>>> pair in carried)
            {
                SpringChains.GarmentView gv;
                gSprings.GetGarment(pair.Key, out gv);
                List<KeyValuePair<GVert, float>> list = pair.Value;
                float peak = 0f;
                foreach (KeyValuePair<GVert, float> t in list) peak = Mathf.Max(peak, t.Value);
                // Keeps the vertices at half the peak or more; a peak of 0.8 keeps every weight
                // from 0.4 up, and a peak of 0 keeps them all.
                List<KeyValuePair<GVert, float>> chosen = list.FindAll(t => t.Value >= 0.5f * peak);
                GProbe pr = new GProbe { chain = gv.name, kind = gv.kind, view = pair.Key };
                if (gv.kind == GarmentKind.Panel)
                {
                    // Panels take the lowest 30 by mesh height; other chains take the 40 heaviest.
                    chosen.Sort((a, b) => a.Key.y.CompareTo(b.Key.y));
                    for (int k = 0; k < chosen.Count && k < 30; k++) pr.verts.Add(chosen[k].Key);
                }
                else
                {
                    chosen.Sort((a, b) => b.Value.CompareTo(a.Value));
                    for (int k = 0; k < chosen.Count && k < 40; k++) pr.verts.Add(chosen[k].Key);
                }
                gProbes.Add(pr);
                // Mean carried weight of the chosen vertices, for the report line only.
                float pw = 0f;
                foreach (GVert v in pr.verts) pw += v.chainW;
                gReport.AppendLine(string.Format(Inv,
                    "  probe {0}: {1} cloth vertices (of {2} carried), peak weight {3:0.00}, mean chain weight of the probe {4:0.00}",
                    gv.name, pr.verts.Count, list.Count, peak, pr.verts.Count > 0 ? pw / pr.verts.Count : 0f));
            }
        }

        /// <summary>
        /// Composes each bone's rest TRS with its parent's rest matrix when that parent is an
        /// earlier garment bone, else with the parent's live matrix; the rest pose thus follows the
        /// body but not the springs. gBones order keeps parents computed before children.
        /// </summary>
        private void UpdateRestWorld()
        {
            for (int k = 0; k < gBones.Count; k++)
            {
                Transform pr = gParent[k];
                Matrix4x4 pw = gIndex.TryGetValue(pr, out int pi) && pi < k ? gRestWorld[pi] : pr.localToWorldMatrix;
                gRestWorld[k] = pw * Matrix4x4.TRS(gRestPos[k], gRestRot[k], gBones[k].localScale);
            }
        }

        /// <summary>
        /// The probe's mean displacement from its rest pose, weighted over its garment bones; with
        /// side set, only the vertices on the sideDir half about the probe's rest centroid count.
        /// </summary>
        private Vector3 ProbeDisp(GProbe p, Vector3 sideDir, bool side)
        {
            // A missing probe, e.g. a chain with no carried vertices, reads as no displacement.
            if (p == null || p.verts.Count == 0) return Vector3.zero;
            Vector3 c = Vector3.zero;
            // The rest centroid is needed only for the half-side filter.
            if (side)
            {
                foreach (GVert v in p.verts) c += RestPos(v);
                c /= p.verts.Count;
            }
            Vector3 sum = Vector3.zero;
            int part = 0;
            foreach (GVert v in p.verts)
            {
                // Vertices behind the centroid along sideDir are skipped; one exactly on the plane
                // still counts.
                if (side && Vector3.Dot(RestPos(v) - c, sideDir) < 0f) continue;
                Vector3 d = Vector3.zero;
                // Sums weight times (live minus rest) skinned position over garment influences
                // only, without renormalising; a vertex with 0.5 garment weight whose bone point
                // moves 2 cm adds 1 cm.
                foreach (GInfl inf in v.infl)
                {
                    if (inf.g < 0 || inf.bone == null) continue;
                    Vector3 now = inf.bone.localToWorldMatrix.MultiplyPoint3x4(inf.pb);
                    d += inf.w * (now - gRestWorld[inf.g].MultiplyPoint3x4(inf.pb));
                }
                sum += d;
                part++;
            }
            return part > 0 ? sum / part : Vector3.zero;
        }

        /// <summary>
        /// Rest skinned position of a vertex: rest matrices for garment bones, live matrices for
        /// the rest; it needs gRestWorld to be current.
        /// </summary>
        private Vector3 RestPos(GVert v)
        {
            Vector3 s = Vector3.zero;
            foreach (GInfl inf in v.infl)
            {
                if (inf.bone == null) continue;
                Matrix4x4 m = inf.g >= 0 ? gRestWorld[inf.g] : inf.bone.localToWorldMatrix;
                s += inf.w * m.MultiplyPoint3x4(inf.pb);
            }
            return s;
        }

        /// <summary>
        /// Linear search; null when the chain got no probe, which ProbeDisp turns into zero.
        /// </summary>
        private GProbe ProbeOf(int view)
        {
            foreach (GProbe p in gProbes) if (p.view == view) return p;
            return null;
        }

        /// <summary>
        /// A panel's outward direction is its uLocal axis turned by the parent's current rotation;
        /// a missing panel (-1) gives zero, so its projections read 0.
        /// </summary>
        private Vector3 PanelOut(int view)
        {
            if (view < 0) return Vector3.zero;
            SpringChains.GarmentView gv;
            gSprings.GetGarment(view, out gv);
            return (gv.parent.rotation * gv.garment.uLocal).normalized;
        }

        /// <summary>
        /// Torso up comes from the lift chain's axis when there is one, else from Hips, else world
        /// up.
        /// </summary>
        private Vector3 TorsoUp()
        {
            if (gLift >= 0)
            {
                SpringChains.GarmentView gv;
                gSprings.GetGarment(gLift, out gv);
                return (gv.parent.rotation * gv.garment.axisLocal).normalized;
            }
            Transform h = Bone("Hips");
            return h != null ? h.up : Vector3.up;
        }

        /// <summary>
        /// Swing of the panel's first spring node away from its rest direction about the anchor, as
        /// a fraction of the limit on that side; e.g. su 0.2 with limUPos[0] 0.4 gives 0.5.
        /// Near-zero directions give 0.
        /// </summary>
        private float PanelUShare(int view)
        {
            if (view < 0) return 0f;
            SpringChains.GarmentView gv;
            gSprings.GetGarment(view, out gv);
            SpringChainState st = gv.state;
            Vector3 restDir = st.rest[0] - st.anchor;
            Vector3 liveDir = st.pos[0] - st.anchor;
            if (restDir.sqrMagnitude < 1e-10f || liveDir.sqrMagnitude < 1e-10f) return 0f;
            restDir.Normalize(); liveDir.Normalize();
            GarmentMath.Frame(restDir, gv.parent.rotation * gv.garment.uLocal, gv.parent.rotation * gv.garment.vLocal, out Vector3 u, out Vector3 v);
            GarmentMath.Swing(liveDir, restDir, u, v, out float su, out _);
            return su < 0f ? su / gv.garment.limUNeg[0] : su / gv.garment.limUPos[0];
        }

        /// <summary>
        /// Every list in the series gets exactly one entry per call, so index k of each list is the
        /// same step.
        /// </summary>
        private void GSampleInto(GSeries se, float t, RigInput last)
        {
            // Must run first: all displacements below are measured against these rest matrices.
            UpdateRestWorld();
            Vector3 up = TorsoUp();
            Vector3 enc = Vector3.zero;
            int encN = 0;
            foreach (int v in new[] { gFront, gBack, gLeft, gRight })
            {
                if (v < 0) continue;
                enc += ProbeDisp(ProbeOf(v), Vector3.zero, false);
                encN++;
            }
            se.t.Add(t);
            // hemUp is the mean displacement of the present panels projected on torso up.
            se.hemUp.Add(encN > 0 ? Vector3.Dot(enc / encN, up) : 0f);
            se.backOut.Add(gBack >= 0 ? Vector3.Dot(ProbeDisp(ProbeOf(gBack), Vector3.zero, false), PanelOut(gBack)) : 0f);
            se.frontShare.Add(PanelUShare(gFront));
            se.outL.Add(gLeft >= 0 ? Vector3.Dot(ProbeDisp(ProbeOf(gLeft), Vector3.zero, false), PanelOut(gLeft)) : 0f);
            se.outR.Add(gRight >= 0 ? Vector3.Dot(ProbeDisp(ProbeOf(gRight), Vector3.zero, false), PanelOut(gRight)) : 0f);
            // Wind is taken as the opposite of velocity only above 0.5 m/s (square 0.25); below
            // that it is zero and the leg values read 0.
            Vector3 wind = last.velocity.sqrMagnitude > 0.25f ? -last.velocity.normalized : Vector3.zero;
            se.legL.Add(LegOut(gLegL, wind));
            se.legR.Add(LegOut(gLegR, wind));
            // Forward is the flat velocity, falling back to the flat heading below 0.5 m/s; side
            // is up crossed with forward, and lateral is the acceleration along side.
            Vector3 ahead = (Flat(last.velocity).sqrMagnitude > 0.25f ? Flat(last.velocity) : Flat(last.heading)).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, ahead);
            Vector3 lateral = side * Vector3.Dot(last.acceleration, side);
            // bestVel starts below any dot product of unit vectors, so the first panel checked
            // always takes the lead.
            float bestVel = -2f, outside = 0f, sideSig = 0f;
            string who = "";
            foreach (int v in new[] { gFront, gBack, gLeft, gRight })
            {
                if (v < 0) continue;
                Vector3 outDir = PanelOut(v);
                float o = Vector3.Dot(ProbeDisp(ProbeOf(v), Vector3.zero, false), outDir);
                // sideSig adds each panel's outward displacement, weighted by how far its outward
                // direction points sideways.
                sideSig += o * Vector3.Dot(outDir, side);
                // Only with lateral acceleration above 0.5 m/s² does the panel facing most against
                // it become the outside one; otherwise outside stays 0 and the name stays empty.
                if (lateral.sqrMagnitude > 0.25f)
                {
                    float vel = -Vector3.Dot(outDir, lateral.normalized);
                    if (vel > bestVel) { bestVel = vel; outside = o; SpringChains.GarmentView gv; gSprings.GetGarment(v, out gv); who = gv.name; }
                }
            }
            se.outside.Add(outside); se.outsideName.Add(who); se.sideSig.Add(sideSig);
            float lift = 0f;
            if (gLift >= 0) { SpringChains.GarmentView gv; gSprings.GetGarment(gLift, out gv); lift = gv.garment.offset; }
            se.lift.Add(lift);
            se.rootY.Add(last.rootPosition.y);
            se.state.Add(last.state);
            Transform hip = Bone("Hips");
            se.hipsY.Add(hip != null ? hip.position.y : 0f);
            se.speed.Add(Flat(last.velocity).magnitude);
            // Full displacement vectors for every probe, in gProbes order.
            Vector3[] pd = new Vector3[gProbes.Count];
            for (int k = 0; k < gProbes.Count; k++)
                pd[k] = ProbeDisp(gProbes[k], Vector3.zero, false);
            se.pd.Add(pd);

            // Upper-chest roll about the forward axis, tilt-independent.
            Transform chest = Bone("UpperChest");
            Vector3 ahead2 = (Flat(last.velocity).sqrMagnitude > 0.25f ? Flat(last.velocity) : Flat(last.heading)).normalized;
            Vector3 side2 = Vector3.Cross(Vector3.up, ahead2);
            float roll = 0f;
            if (chest != null)
            {
                Vector3 u = Vector3.ProjectOnPlane(chest.up, ahead2);
                // The angle of the projected chest up from world up toward side; chest up lying
                // exactly along side gives 90 degrees.
                roll = Mathf.Atan2(Vector3.Dot(u, side2), Vector3.Dot(u, Vector3.up)) * Mathf.Rad2Deg;
            }
            se.roll.Add(roll);
            se.latAcc.Add(Vector3.Dot(last.acceleration, side2));

            // Worst rest deviation over all garment chains, then per-bone swings into su and sv.
            gSprings.GarmentRestDeviation(out float worst, out string _, out float _);
            se.restDeg.Add(worst);
            BoneSwings(out float[] swU, out float[] swV);
            se.su.Add(swU); se.sv.Add(swV);
            for (int i = 0; i < gSprings.GarmentChainCount; i++)
            {
                SpringChains.GarmentView gv;
                gSprings.GetGarment(i, out gv);
                // Keeps the series-wide maximum and where it happened; non-lift chains append a
                // 1-based bone number, e.g. maxRhoBone 2 gives "_03".
                if (gv.garment.maxRho > se.maxRho)
                { se.maxRho = gv.garment.maxRho; se.maxRhoWhere = gv.name + (gv.kind != GarmentKind.Lift ? "_0" + (gv.garment.maxRhoBone + 1) : ""); }
            }
        }

        /// <summary>
        /// For each leg chain, mean displacement of its downwind half projected on the wind;
        /// returns the largest over the chains. No chains or no wind gives 0.
        /// </summary>
        private float LegOut(List<int> views, Vector3 wind)
        {
            if (views.Count == 0 || wind == Vector3.zero) return 0f;
            float best = float.NegativeInfinity;
            foreach (int v in views)
                best = Mathf.Max(best, Vector3.Dot(ProbeDisp(ProbeOf(v), wind, true), wind));
            return best;
        }

        private GSeries GRun(ScriptedRigInput input, int fps, Action<int, float> perStep = null)
        {
            // Clears any forced pose and resets the spring state so every run starts from rest on
            // this input.
            rig.ForcePose(null); rig.ResetState(); rig.SetInputSource(input);
            float dt = 1f / fps;
            // The loop is inclusive, so 2 s at 60 fps gives 121 samples, from t = 0 to t = 2.
            int steps = Mathf.RoundToInt(input.Duration * fps);
            GSeries se = new GSeries();
            bool prev = measuring;
            measuring = false; // garment lab runs are not an acceptance window
            BeginRun("garment " + input.Name + " @" + fps);
            for (int s = 0; s <= steps; s++)
            {
                StepOnce(input, dt);
                GSampleInto(se, s * dt, input.Last);
                // The callback runs after the step has been sampled, with the step index and its
                // time.
                perStep?.Invoke(s, s * dt);
            }
            // Restores whatever measuring state the caller had.
            measuring = prev;
            return se;
        }

        // ------------------------- tunings and gates --------------------------

        private static string Stem(string path)
        {
            // A null path counts as empty; an empty stem becomes "measured".
            string stem = Path.GetFileNameWithoutExtension(path ?? "");
            return !string.IsNullOrEmpty(stem) ? stem : "measured";
        }

        /// <summary>
        /// The tunings to measure, in order, the active one first: name, path, and the parsed file
        /// (null = shipped presets). -garmentCompare adds a second one to compare against.
        /// </summary>
        private List<GTuning> GarmentTunings()
        {
            // The first entry is the active override if one is set, else a default GTuning
            // standing for the shipped presets.
            gTunings.Clear();
            GarmentPresetFile cur = GarmentPresets.Override;
            gTunings.Add(cur != null
                ? new GTuning { name = Stem(GarmentPresets.OverridePath), path = GarmentPresets.OverridePath, file = cur }
                : new GTuning());
            string cmp = ArgValue(args, "-garmentCompare");
            if (!string.IsNullOrEmpty(cmp))
            {
                // An unreadable compare file goes to errors and the pass continues with a single
                // tuning.
                try { gTunings.Add(new GTuning { name = Stem(cmp), path = cmp, file = GarmentPresets.Load(cmp) }); }
                catch (Exception e) { errors.Add("-garmentCompare " + cmp + " not read: " + e.Message); }
            }
            return gTunings;
        }

        /// <summary>
        /// Takes a tuning on. Returns the applied values as the spring chains report them.
        /// </summary>
        private string UseTuning(GTuning t)
        {
            // The override is global, so it is set before reapplying, and the reset makes the next
            // run start from the new values.
            GarmentPresets.SetOverride(t.file, t.path);
            string applied = gSprings.ReapplyGarmentPresets();
            rig.ResetState();
            return applied;
        }

        /// <summary>
        /// The first tuning gets no suffix, so its files keep plain names.
        /// </summary>
        private static string Suffix(int i, GTuning t) { return i == 0 ? "" : "_" + t.name; }

        private IEnumerator GarmentPass()
        {
            // Without garment chains the pass leaves only a note, and gReport, probes and
            // garment.txt are left untouched.
            if (!SetUpGarmentLab())
            {
                notes.Add("garment chains: none on this rider (" + (gSprings != null ? gSprings.GarmentReport : "no SpringChains") + ")");
                yield break;
            }
            List<GTuning> tunings = GarmentTunings();
            gResults.Clear();
            StringBuilder blocks = new StringBuilder(), traces = new StringBuilder();
            IEnumerator inner;

            for (int ti = 0; ti < tunings.Count; ti++)
            {
                GTuning t = tunings[ti];
                string presets = UseTuning(t);
                // The first tuning writes straight into the shared gGateLines; each later tuning
                // gets its own list.
                List<string> lines = ti == 0 ? gGateLines : new List<string>();
                lines.Clear();
                GResult res = new GResult { name = t.name };
                StringBuilder tr = new StringBuilder();
                // The nested coroutine is pumped by hand so that its yields pass through this one
                // and frames keep advancing.
                inner = RenderGates(lines, res, tr);
                while (inner.MoveNext()) yield return inner.Current;
                gResults.Add(res);
                blocks.Append("TUNING ").Append(t.name).Append(string.IsNullOrEmpty(t.path) ? " (shipped presets)" : " (" + t.path + ")").Append('\n')
                      .Append(presets).Append('\n');
                blocks.Append("  ").Append(string.Join("\n  ", lines)).Append('\n');
                blocks.Append("  ").Append(LivelyLine(res)).Append("\n\n");
                traces.Append("TRACES ").Append(t.name).Append('\n').Append(tr).Append('\n');
                foreach (string l in lines) notes.Add("garment [" + t.name + "] " + l);
                notes.Add("garment [" + t.name + "] " + LivelyLine(res));
            }
            // The hood and influence steps below run under the first tuning.
            UseTuning(tunings[0]); // leave the first tuning active
            HoodProbe();
            yield return null;
            HoodGatesInner(new List<string>());
            yield return null;

            // Skinning gates use influences, not the spring state, so one run measures them for
            // every tuning.
            List<string> inf = new List<string>(gGateLines);
            gGateLines.Clear();
            inner = InfluenceProof();
            while (inner.MoveNext()) yield return inner.Current;
            foreach (string l in gGateLines) { blocks.Append("  ").Append(l).Append(" (all tunings: skinning does not depend on the presets)\n"); notes.Add("garment " + l); }
            gGateLines.Clear(); gGateLines.AddRange(inf);

            // Each tuning renders four scenario strips, its suffix keeping the file names apart,
            // and the first tuning is restored afterwards.
            if (!noImages)
            {
                for (int ti = 0; ti < tunings.Count; ti++)
                {
                    UseTuning(tunings[ti]);
                    foreach (string which in new[] { "kicker", "land_flat_4ms", "s_turns", "steady_wind" })
                    {
                        inner = GarmentStrip(which, tunings[ti].name, Suffix(ti, tunings[ti]));
                        while (inner.MoveNext()) yield return inner.Current;
                    }
                }
                UseTuning(tunings[0]);
            }

            StringBuilder summary = new StringBuilder("GATES (CLOTH_SPEC 12.5 as amended 2026-11-17; one block per tuning)\n\n");
            summary.Append(blocks);
            summary.Append('\n').Append("TUNINGS (one row per tuning; cm, ms, Hz; 12.5 gates passed of those measured)\n");
            summary.Append("  tuning            gates  float apex/+0.3s  slam 0.15 s / lowest (past travel) rebound  settle after body  billow15 back / legs L R  billow9 back  flutter15 pp@Hz  flutter9 pp@Hz  sway out / lag / corr  swinging 0.5 s after  stir9 (GatherL GatherR ShinL ShinR p-p)\n");
            foreach (GResult r in gResults)
                summary.Append("  ").Append(Row(r)).Append('\n');
            summary.Append('\n');
            // The gate summary and table go in front of the chain report written during setup; the
            // traces go at the end.
            gReport.Insert(0, summary.ToString());
            gReport.Append('\n').Append(traces);
            // A write failure is recorded in errors rather than thrown, so the lab can go on.
            try { File.WriteAllText(Path.Combine(outDir, "garment.txt"), gReport.ToString()); files.Add("garment.txt"); }
            catch (Exception e) { errors.Add("could not write garment.txt: " + e.Message); }
        }
    }
}
