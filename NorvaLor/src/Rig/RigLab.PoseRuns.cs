/*
 * Drives the rig lab's pose measurements. It gathers the skeleton's bones by name, steps the rig
 * under scripted inputs while timing each solve and counting allocated bytes, and folds per-step
 * metrics and bone rotations into RunStats. BuildBones must run before NewStats and Observe,
 * because both size their arrays from bones and compare against restLocal. Each run follows the
 * same order: reset and force a pose, set the scripted input source, call BeginRun, then call
 * StepOnce and Observe once per step, and finish with FinishStats. RunPose and RunTurntable are
 * coroutines that wait one frame before rendering, then lay their views out on one sheet image;
 * the measuring flag decides whether StepOnce adds its figures to the measured totals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace NorvaLor.Rig
{
    public sealed partial class RigLab : MonoBehaviour
    {
        /// <summary>
        /// Gathers the named humanoid bones under the character root in a fixed order: the six
        /// trunk bones, then, for the left side and then the right, the shoulder-to-hand chain,
        /// three joints per finger in RigNames.Fingers order, and the leg chain. Names with no
        /// matching transform are skipped. So bones and boneNames stay parallel but can be shorter
        /// than the full list, and an index into them depends on which bones the model has.
        /// </summary>
        void BuildBones()
        {
            List<Transform> list = new List<Transform>();
            List<string> names = new List<string>();
            Transform root = rig.CharacterRoot;

            AddBone(root, "Hips", list, names);
            AddBone(root, "Spine", list, names);
            AddBone(root, "Chest", list, names);
            AddBone(root, "UpperChest", list, names);
            AddBone(root, "Neck", list, names);
            AddBone(root, "Head", list, names);
            for (int side = 0; side < 2; side++)
            {
                bool isLeft = side == 0;
                AddBone(root, RigNames.Side("Shoulder", isLeft), list, names);
                AddBone(root, RigNames.Side("UpperArm", isLeft), list, names);
                AddBone(root, RigNames.Side("LowerArm", isLeft), list, names);
                AddBone(root, RigNames.Side("Hand", isLeft), list, names);
                for (int fi = 0; fi < RigNames.Fingers.Length; fi++)
                {
                    for (int joint = 1; joint <= 3; joint++)
                        AddBone(root, RigNames.Finger(RigNames.Fingers[fi], joint, isLeft), list, names);
                }
                AddBone(root, RigNames.Side("UpperLeg", isLeft), list, names);
                AddBone(root, RigNames.Side("LowerLeg", isLeft), list, names);
                AddBone(root, RigNames.Side("Foot", isLeft), list, names);
                AddBone(root, RigNames.Side("Toes", isLeft), list, names);
            }
            bones = list.ToArray();
            boneNames = names.ToArray();
            // restLocal is a snapshot of each bone's local rotation at build time; Observe
            // measures how far each bone has moved from it.
            restLocal = new Quaternion[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                restLocal[i] = bones[i].localRotation;
        }

        /// <summary>
        /// Adds the transform and its name together, or neither, which keeps the two lists
        /// index-aligned.
        /// </summary>
        static void AddBone(Transform root, string name, List<Transform> list, List<string> names)
        {
            Transform t = FindDeep(root, name);
            if (t == null)
                return;
            list.Add(t);
            names.Add(name);
        }

        /// <summary>
        /// Depth-first search that returns the first transform named exactly name. It checks a node
        /// before its children, and the children in index order, so with duplicate names the one
        /// reached first wins.
        /// </summary>
        static Transform FindDeep(Transform root, string name)
        {
            if (root == null)
                return null;
            if (root.name == name)
                return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform hit = FindDeep(root.GetChild(i), name);
                if (hit != null)
                    return hit;
            }
            return null;
        }

        /// <summary>
        /// One fixed step of a scripted input through the rig's input slot. The rider transform is pinned
        /// to the sample's root position first.
        /// </summary>
        void StepOnce(ScriptedRigInput input, float dt)
        {
            // Peek reads this step's sample before Simulate runs, so the rider root is already
            // placed when the rig steps.
            RigInput now = input.Peek(dt);
            riderRoot.position = now.rootPosition;
            // The sample count taken here is compared after Simulate to confirm the rig pulled its
            // input through the scripted source.
            int before = input.SampleCount;

            // The allocation reads bracket only Simulate; when allocValid is false both are zero
            // and no byte figures are kept.
            long b0 = allocValid ? AllocationProbe.Bytes() : 0L;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            rig.Simulate(dt);
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            long b1 = allocValid ? AllocationProbe.Bytes() : 0L;
            // Control: wait out the same window without stepping the rig.
            long c0 = 0, c1 = 0;
            // The control loop busy-waits for as long as Simulate took and reads the allocation
            // counter around it without touching the rig. Bytes seen here are tallied separately
            // as controlSteps and controlBytes. It runs only for measured steps past the warm-up.
            if (allocValid && measuring && runStep >= WarmupSteps)
            {
                c0 = AllocationProbe.Bytes();
                long to = System.Diagnostics.Stopwatch.GetTimestamp() + (t1 - t0);
                do { } while (System.Diagnostics.Stopwatch.GetTimestamp() < to);
                c1 = AllocationProbe.Bytes();
            }

            // The throw comes after timing, so the step has already run; runStep is not advanced
            // and nothing is added to the totals.
            if (input.SampleCount == before)
                throw new InvalidOperationException("IRiderRig.Simulate did not call Sample on the scripted input source");

            // Outside measurement, bytes go to warmAllocBytes whatever runStep is. While
            // measuring, the first WarmupSteps steps of each run are ignored entirely.
            if (!measuring)
            {
                if (allocValid)
                    warmAllocBytes += b1 - b0;
            }
            else if (runStep >= WarmupSteps)
            {
                // The cost figure is the rig's own solveMs; the stopwatch interval only sets the
                // length of the control window.
                float ms = rig.Metrics.solveMs;
                costSteps++;
                costSumMs += ms;
                chainSumMs += rig.Metrics.chainMs;
                GarmentCostSample();
                if (ms > CostLimitMs)
                    costOver++;
                // The slowest step is kept with a run-and-step label, for example "pose Idle_Stand
                // step 42".
                if (ms > costMaxMs)
                {
                    costMaxMs = ms;
                    costMaxWhere = string.Format(CultureInfo.InvariantCulture, "{0} step {1}", runName, runStep);
                }
                long steadyBytes = b1 - b0;
                if (allocValid)
                {
                    if (c1 != c0)
                    {
                        controlSteps++;
                        controlBytes += c1 - c0;
                        // The allocation log is capped, so in a run that allocates on every step
                        // the log fills early and later steps are only counted.
                        if (allocLog.Count < PoseFps)
                            allocLog.Add(string.Format(CultureInfo.InvariantCulture, "control after {0} step {1}: {2} B", runName, runStep, c1 - c0));
                    }
                    if (steadyBytes != 0L)
                    {
                        if (allocLog.Count < 60)
                            allocLog.Add(string.Format(CultureInfo.InvariantCulture, "{0} step {1}: {2} B", runName, runStep, steadyBytes));
                        allocSteps++;
                        allocBytes += steadyBytes;
                        // allocWorst and allocWhere keep the single largest step allocation and
                        // where it happened.
                        if (steadyBytes > allocWorst)
                        {
                            allocWorst = steadyBytes;
                            allocWhere = string.Format(CultureInfo.InvariantCulture, "{0} step {1}", runName, runStep);
                        }
                    }
                }
            }
            // runStep counts every StepOnce that returns since the last BeginRun, measured or not.
            runStep++;
        }

        /// <summary>
        /// Names the run for log labels and restarts the step count, so the warm-up skip applies
        /// again. It then collects garbage before the run starts.
        /// </summary>
        void BeginRun(string name)
        {
            runName = name;
            runStep = 0;
            QuietOtherThreads();
        }

        /// <summary>
        /// Collect and let pending finalizers run before a run starts.
        /// </summary>
        static void QuietOtherThreads()
        {
            // Collect first, then wait for pending finalizers, then sleep briefly, all before the
            // run's first step.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.Threading.Thread.Sleep(20);
        }

        /// <summary>
        /// A short ride through every library pose and every scripted scenario before anything is measured.
        /// </summary>
        void WarmUp()
        {
            // With measuring false, StepOnce only adds to warmAllocBytes. The finally block sets
            // measuring back to true and clears the forced pose even if a step throws.
            measuring = false;
            try
            {
                foreach (RiderPose wp in lib.poses)
                {
                    // Null entries and entries without a name are skipped.
                    if (wp == null || string.IsNullOrEmpty(wp.name))
                        continue;
                    RigState wState = ParseState(wp.labState);
                    bool wGrab = wp.name.StartsWith("Grab_", StringComparison.Ordinal);
                    // IndexOf returns -1 for a name missing from GrabPoses; Max clamps that to
                    // index 0.
                    int wGrabIdx = Mathf.Max(0, System.Array.IndexOf(PoseLibrary.GrabPoses, wp.name));
                    PoseHold(wp.name, wState, out float ws, out float wst, out float wb, out float wc);
                    ScriptedRigInput wIn = ScriptedRigInput.Hold(wp.name, wState, ws, wst, wb, wc,
                        wGrab, wGrabIdx, StudioOrigin, 1f);
                    // The forced pose is cleared before ResetState, and the new pose is forced
                    // only after it.
                    rig.ForcePose(null);
                    rig.ResetState();
                    rig.ForcePose(wp.name);
                    rig.SetInputSource(wIn);
                    BeginRun("warm-up pose " + wp.name);
                    // Thirty steps at 1/60 s give half a second per pose.
                    for (int s = 0; s < 30; s++)
                        StepOnce(wIn, 1f / 60f);
                }
                rig.ForcePose(null);
                foreach (string wn in ScriptedRigInput.AllScenarioNames)
                {
                    ScriptedRigInput wIn = ScriptedRigInput.Scenario(wn, StudioOrigin);
                    rig.ResetState();
                    rig.SetInputSource(wIn);
                    BeginRun("warm-up " + wn);
                    // Each scenario runs Duration times 60 steps plus one, because the loop
                    // includes wSteps; a 2 s scenario gives 121 steps.
                    int wSteps = Mathf.RoundToInt(wIn.Duration * 60f);
                    for (int s = 0; s <= wSteps; s++)
                        StepOnce(wIn, 1f / 60f);
                }
            }
            finally
            {
                measuring = true;
                rig.ForcePose(null);
            }
        }

        /// <summary>
        /// A float is finite when it is neither NaN nor infinite; the vector and quaternion
        /// overloads require every component to be finite.
        /// </summary>
        static bool Finite(float f) { return !float.IsNaN(f) && !float.IsInfinity(f); }
        static bool Finite(Vector3 v) { return Finite(v.x) && Finite(v.y) && Finite(v.z); }
        static bool Finite(Quaternion q) { return Finite(q.x) && Finite(q.y) && Finite(q.z) && Finite(q.w); }

        /// <summary>
        /// Folds the rig state after step k into st. The rig metrics are checked for finiteness as
        /// a group: if any one is NaN or infinite, st.nan is set and none of them are used for this
        /// step. Values from windowStart onward feed the grab, windowed speed, settled knee and
        /// head figures; earlier steps only feed whole-run maxima. Call it once per step with k
        /// rising by one, because per-bone speeds compare against the previous call.
        /// </summary>
        void Observe(RunStats st, int k, float dt, int stride, float windowStart)
        {
            RigMetrics m = rig.Metrics;
            float t = k * dt;
            st.frames++;

            bool rigMetricsOk = Finite(m.footPosError) && Finite(m.footRotError) && Finite(m.minKneeFlex)
                                && Finite(m.maxLegReach) && Finite(m.grabError)
                                && Finite(m.maxBoneAngularSpeed) && Finite(m.solveMs);
            if (m.hasNaN || !rigMetricsOk)
                st.nan = true;
            if (rigMetricsOk)
            {
                if (m.footPosError > st.footPos) st.footPos = m.footPosError;
                if (m.footRotError > st.footRot) st.footRot = m.footRotError;
                if (m.minKneeFlex < st.minKnee) st.minKnee = m.minKneeFlex;
                if (m.maxLegReach > st.maxReach) st.maxReach = m.maxLegReach;
                // Grab error counts only when positive, so steps with no grab target stay out of
                // grabSamples.
                if (m.grabError > 0f && t >= windowStart)
                {
                    st.grabSamples++;
                    if (m.grabError > st.maxGrab) st.maxGrab = m.grabError;
                }
                if (m.solveMs > st.maxSolveMs) st.maxSolveMs = m.solveMs;
                st.sumSolveMs += m.solveMs;
                // totalSolveMs, solveSteps and maxSolveMs belong to the whole lab and add up
                // across every observed run.
                totalSolveMs += m.solveMs;
                solveSteps++;
                if (m.solveMs > maxSolveMs) maxSolveMs = m.solveMs;
            }

            int n = bones.Length;
            float stepMax = 0f;
            int stepBone = -1;
            for (int b = 0; b < n; b++)
            {
                Transform tr = bones[b];
                Quaternion local = tr.localRotation;
                if (!Finite(local) || !Finite(tr.localPosition) || !Finite(tr.position))
                    st.nan = true;
                else
                {
                    // A unit quaternion has squared length 1. A difference beyond 0.001 marks the
                    // run as having a denormalised rotation, without setting nan.
                    float mag2 = local.x * local.x + local.y * local.y + local.z * local.z + local.w * local.w;
                    if (Mathf.Abs(mag2 - 1f) > 0.001f)
                        st.badQuat = true;
                    float moved = Quaternion.Angle(restLocal[b], local);
                    if (moved > st.maxMoved) st.maxMoved = moved;
                    if (st.hasPrev)
                    {
                        // The angle a bone turned since the previous call, divided by dt, is its
                        // speed in degrees per second; 2 degrees in 1/60 s is 120 deg/s. stepMax
                        // keeps the fastest bone of this step.
                        float step = Quaternion.Angle(st.prevLocal[b], local);
                        if (step > stepMax) { stepMax = step; stepBone = b; }
                        st.spdCur[b] = step / dt;
                    }
                    // A non-finite bone keeps its old prevLocal and spdCur entries, so the next
                    // step compares against its last good rotation.
                    st.prevLocal[b] = local;
                }
                // Every stride-th step stores world rotations in a flat array, one block of n
                // bones per sample. With 50 bones and stride 2, step 4 is sample 2 and fills
                // indices 100 to 149; samples past the array's end are dropped.
                if (st.samples != null && (k % stride) == 0)
                {
                    int idx = (k / stride) * n + b;
                    if (idx < st.samples.Length)
                        st.samples[idx] = tr.rotation;
                }
            }

            Transform bt = rig.BoardRoot;
            if (bt != null && (!Finite(bt.position) || !Finite(bt.rotation)))
                st.nan = true;

            // Trace rows start at the second observed step, once a previous rotation exists.
            if (st.traceOn && traceSb != null && st.hasPrev && k > 0)
                TraceRow(st, k, dt, stepMax, stepBone, m.maxBoneAngularSpeed);

            if (st.hasPrev && k > 0)
            {
                // sp is the fastest bone's speed this step; stepSpeeds keeps one value per step
                // for FinishStats.
                float sp = stepMax / dt;
                if (sp > st.maxStepSpeed && stepBone >= 0)
                {
                    st.maxStepSpeed = sp;
                    st.fastestWhere = string.Format(CultureInfo.InvariantCulture, "{0} at t={1:0.000}s", boneNames[stepBone], t);
                }
                st.stepSpeeds.Add(sp);
                if (t >= windowStart)
                {
                    if (sp > st.ownMaxSpeed) st.ownMaxSpeed = sp;
                    if (rigMetricsOk && m.maxBoneAngularSpeed > st.rigMaxSpeed) st.rigMaxSpeed = m.maxBoneAngularSpeed;
                }
                // The speeds of three consecutive steps sit in spdPrev2, spdPrev and spdCur. The
                // middle one is a spike when it exceeds SpikeMinDegPerSec and is more than four
                // times the larger neighbour: 900 deg/s between 100 and 150 qualifies, since 900
                // is more than 600, if it is also above that minimum. The test needs two earlier
                // speed rows, and the middle step must start inside the window.
                float stepStart = (k - 1) * dt;
                if (st.spdCount >= 2 && stepStart >= windowStart)
                {
                    for (int b = 0; b < n; b++)
                    {
                        float before = st.spdPrev[b];
                        if (before > SpikeMinDegPerSec && before > 4f * Mathf.Max(st.spdPrev2[b], st.spdCur[b]))
                        {
                            st.spikes++;
                            if (before > st.spikeWorst)
                            {
                                st.spikeWorst = before;
                                st.spikeWhere = string.Format(CultureInfo.InvariantCulture,
                                    "{0} at t={1:0.000}s: {2:0} deg/s vs {3:0} before, {4:0} after",
                                    boneNames[b], stepStart, before, st.spdPrev2[b], st.spdCur[b]);
                            }
                        }
                    }
                }
                // The three buffers are rotated rather than copied, so they are allocated once.
                // After the swap, spdCur holds the oldest row, which the next step overwrites.
                float[] swap = st.spdPrev2; st.spdPrev2 = st.spdPrev; st.spdPrev = st.spdCur; st.spdCur = swap;
                st.spdCount++;
            }
            st.hasPrev = true;

            if (t >= windowStart)
            {
                // settledKnee is the smallest knee flex after windowStart, whereas minKnee covers
                // the whole run.
                if (rigMetricsOk && m.minKneeFlex < st.settledKnee)
                    st.settledKnee = m.minKneeFlex;
                if (bt != null && headBone >= 0)
                {
                    // Distance of the head from the board's plane, measured along the board's up
                    // axis; it is absolute, so either side of the plane counts.
                    float d = Mathf.Abs(Vector3.Dot(bones[headBone].position - bt.position, bt.up));
                    if (d < st.headPlaneMin) st.headPlaneMin = d;
                }
                if (headBone >= 0 && upperArmL >= 0 && upperArmR >= 0)
                {
                    // Head height above the midpoint of the two upper arms in world y; a negative
                    // value means the head is below the shoulders.
                    float dy = bones[headBone].position.y
                               - 0.5f * (bones[upperArmL].position.y + bones[upperArmR].position.y);
                    if (dy < st.headOverShoulderMin) st.headOverShoulderMin = dy;
                }
            }

            // Only runs with trackRadius set record the largest half-diagonal of the rider's
            // bounds.
            if (st.trackRadius && LabStudio.MeasureBounds(rig.CharacterRoot, rig.BoardRoot, out Bounds bnd))
                st.maxRadius = Mathf.Max(st.maxRadius, bnd.extents.magnitude);
        }

        /// <summary>
        /// Sorts a copy of the per-step speeds. For an even count the median is the upper middle
        /// value, index 2 of 4, and the sorted maximum replaces the one Observe kept. g4 passes
        /// only if both windowed peak speeds, the lab's and the rig's, stay within BoneSpeedLimit
        /// and no spike was found.
        /// </summary>
        static void FinishStats(RunStats st, bool scenario)
        {
            if (st.stepSpeeds.Count > 0)
            {
                List<float> sorted = new List<float>(st.stepSpeeds);
                sorted.Sort();
                st.medianStepSpeed = sorted[sorted.Count / 2];
                st.maxStepSpeed = sorted[sorted.Count - 1];
            }
            bool speedOk = st.ownMaxSpeed <= BoneSpeedLimit && st.rigMaxSpeed <= BoneSpeedLimit;
            st.g4 = speedOk && st.spikes == 0;
        }

        /// <summary>
        /// The per-bone arrays are sized from bones, so BuildBones must have run. samples is
        /// allocated only when sampleCount is positive, and then holds sampleCount rotations for
        /// every bone.
        /// </summary>
        RunStats NewStats(int fps, int sampleCount)
        {
            int n = bones.Length;
            RunStats st = new RunStats
            {
                fps = fps,
                prevLocal = new Quaternion[n],
                spdCur = new float[n], spdPrev = new float[n], spdPrev2 = new float[n],
            };
            if (sampleCount > 0)
                st.samples = new Quaternion[sampleCount * bones.Length];
            return st;
        }

        /// <summary>
        /// The library's labState naming; on nonsense, Grounded.
        /// </summary>
        static RigState ParseState(string s)
        {
            // Parsing ignores case; null, empty or unrecognised text gives Grounded.
            return !string.IsNullOrEmpty(s)
                && Enum.TryParse(s, true, out RigState st) ? st : RigState.Grounded;
        }

        /// <summary>
        /// The command a pose is held under.
        /// </summary>
        static void PoseHold(string name, RigState state, out float speed, out float steer,
                             out float brake, out float charge)
        {
            // Chooses the held command from the pose name, starting from speed 6. The name tests
            // run in order, so a name matched by an earlier rule never reaches a later one, and
            // "Crouch" matches anywhere in the name. Buttering and Bailed states then override
            // only the speed, keeping any steer, brake or charge already set.
            speed = 6f;
            steer = 0f; brake = 0f; charge = 0f;
            if (name.StartsWith("Idle", StringComparison.Ordinal))
                speed = 0f;
            else if (name.StartsWith("Push", StringComparison.Ordinal))
                speed = 2.5f;
            else if (name == "Carve_Toe")
            { speed = 10f; steer = 1f; }
            else if (name == "Carve_Heel")
            { speed = 10f; steer = -1f; }
            else if (name.StartsWith("Brake", StringComparison.Ordinal))
            { speed = 8f; brake = 1f; }
            else if (name.IndexOf("Crouch", StringComparison.Ordinal) >= 0)
                charge = 1f;
            if (state == RigState.Buttering) { speed = 5f; return; }
            if (state == RigState.Bailed) { speed = 3f; return; }
        }

        /// <summary>
        /// One named item: hold its pose for a settle, measure it while held, then photograph it.
        /// </summary>
        IEnumerator RunPose(string name)
        {
            // The result is added to results before any check, so a pose missing from the library
            // still appears there, marked missing.
            ItemResult res = new ItemResult { isPose = true, name = name };
            results.Add(res);

            RiderPose pose = lib.Find(name);
            if (pose == null)
            {
                res.missing = true;
                res.note = "pose missing from the library";
                Evaluate(res);
                yield break;
            }
            res.labState = pose.labState;

            RigState state = ParseState(pose.labState);
            bool grabbing = name.StartsWith("Grab_", StringComparison.Ordinal);
            // The grab index is 0 both for non-grab poses and for grab names not found in
            // GrabPoses.
            int grabIdx = grabbing ? Array.IndexOf(PoseLibrary.GrabPoses, name) : 0;
            if (grabIdx < 0) grabIdx = 0;

            PoseHold(name, state, out float holdSpeed, out float holdSteer,
                     out float holdBrake, out float holdCharge);
            // The hold lasts PoseSeconds plus a margin: 3.5 s for Idle_Stand, which also covers
            // its extra 180-step chain check, and 0.5 s for every other pose.
            ScriptedRigInput input = ScriptedRigInput.Hold(name, state, holdSpeed, holdSteer,
                                                           holdBrake, holdCharge, grabbing, grabIdx,
                                                           StudioOrigin, PoseSeconds + (name == "Idle_Stand" ? 3.5f : 0.5f));
            studio.SetProps(input.Props, StudioOrigin);

            rig.ForcePose(null);
            rig.ResetState();
            rig.ForcePose(name);
            rig.SetInputSource(input);

            float dt = 1f / 60f;
            // The settle runs PoseSeconds times PoseFps steps, and each step advances a dt of 1/60
            // s.
            int settleStep = Mathf.RoundToInt(PoseSeconds * PoseFps);
            RunStats st = NewStats(PoseFps, 0);
            BeginRun("pose " + name);
            for (int step = 0; step < settleStep; step++)
            {
                StepOnce(input, dt);
                // Stride 1 and no samples array; PoseSettle marks where the settled figures begin.
                Observe(st, step, dt, 1, PoseSettle);
            }
            FinishStats(st, false);
            res.runs.Add(st);
            CheckAlive(st);
            Evaluate(res);
            EvaluateForm(res, pose);
            res.caption = string.Format(CultureInfo.InvariantCulture,
                "foot {0:0.00}mm {1:0.00}deg  knee {2:0}deg (min {3:0})  reach {4:0.000}  grab {5}  head-board {6:0.00}m",
                st.footPos * 1000f, st.footRot, st.settledKnee, st.minKnee, st.maxReach,
                st.grabSamples > 0 ? (st.maxGrab * 100f).ToString("0.0", CultureInfo.InvariantCulture) + "cm" : "-",
                st.headPlaneMin);

            // A probe failure becomes a note and is counted; the pose result carries on without a
            // probe.
            if (probes != null && probes.Valid)
            {
                try
                {
                    res.poseProbe = new float[69];
                    probes.Measure(input.Last, res.poseProbe);
                    res.probeText = probes.Describe(res.poseProbe);
                }
                catch (Exception e)
                {
                    res.poseProbe = null;
                    probeFailures++;
                    notes.Add("pose probe for " + name + " failed: " + Trim(e.Message, 300));
                }
            }
            // Idle_Stand with spring chains gets 180 more steps (3 s). Every 30th step logs the
            // largest chain deviation from rest, and the head's frame-to-frame turning angles are
            // summed.
            if (name == "Idle_Stand" && rig is RiderRig riderChains && riderChains.springs != null
                && riderChains.springs.ChainCount > 0)
            {
                // measuring is turned off for the extra steps so they add nothing to cost figures,
                // then restored to the caller's value.
                bool keep = measuring;
                measuring = false;
                StringBuilder sb = new StringBuilder();
                Transform headStand = Bone("Head");
                Quaternion head0 = headStand != null ? headStand.rotation : Quaternion.identity;
                float turned = 0f;
                for (int s = 0; s < 180; s++)
                {
                    StepOnce(input, dt);
                    if (headStand != null)
                    {
                        turned += Quaternion.Angle(head0, headStand.rotation);
                        head0 = headStand.rotation;
                    }
                    if (s % 30 == 29)
                    {
                        string restN;
                        sb.Append(riderChains.springs.MaxRestDeviationDeg(out restN).ToString("0.0", CultureInfo.InvariantCulture)).Append(' ');
                    }
                }
                measuring = keep;
                notes.Add("chains standing still: deviation every 0.5 s of the extra 3 s: " + sb + "deg; head turned "
                          + turned.ToString("0.00", CultureInfo.InvariantCulture) + " deg in total over it");
                string restTail;
                float restMax = riderChains.springs.MaxRestDeviationDeg(out restTail);
                notes.Add(string.Format(CultureInfo.InvariantCulture,
                    "chains standing still (Idle_Stand, no wind, {0} chains, {1} bones): "
                    + "largest deviation from rest {2:0.00} deg ({3}); limit 2 deg",
                    riderChains.springs.ChainCount, riderChains.springs.BoneCount, restMax, restTail));
                notes.Add("chains standing still, worst per chain (deg): "
                          + riderChains.springs.DescribeRestDeviation(16));
                notes.Add("chain colliders: " + riderChains.springs.ColliderReport
                          + "; gravity hold " + lib.tuning.chainGravityHold.ToString("0.00", CultureInfo.InvariantCulture)
                          + " in frame " + lib.tuning.chainGravityHoldFrame.ToString("0.00", CultureInfo.InvariantCulture));
            }
            // Without images the pose is released at once and nothing is rendered.
            if (noImages)
            {
                rig.ForcePose(null);
                yield break;
            }

            yield return null;               // let the settled pose reach the renderers
            if (!LabStudio.MeasureBounds(rig.CharacterRoot, rig.BoardRoot, out Bounds bounds))
                throw new InvalidOperationException("cannot measure the rider bounds for framing");
            BoardAxes(out Vector3 along, out Vector3 across);
            Vector3 up = Vector3.up;
            // Four camera directions built from the board axes, each raised a little; the fourth
            // is a higher three-quarter view.
            Vector3[] views =
            {
                along * 0.97f + up * 0.17f,           // toe side
                -along * 0.97f + up * 0.17f,          // heel side
                across * 0.97f + up * 0.17f,          // nose
                along * 0.6f + across * 0.6f + up * 0.55f,
            };
            string[] tags = { "TOE SIDE", "HEEL SIDE", "NOSE", "3/4 HIGH" };
            float radius = bounds.extents.magnitude;
            int cell = studio.CellSize;
            // Text scale grows with cell size but is at least 2; a 512-pixel cell gives scale 3
            // and small text 2.
            int scale = Mathf.Max(2, cell / 170);
            int small = Mathf.Max(1, scale - 1);
            int header = HeaderHeight(scale, small);
            LabImage sheet = new LabImage(cell * 2, cell * 2 + header, new Color32(22, 24, 28, 255));
            // Views fill a 2 by 2 grid below the header, left to right, then top to bottom.
            for (int i = 0; i < 4; i++)
            {
                Color32[] shot = studio.RenderView(bounds.center, radius, views[i]);
                int x = (i % 2) * cell;
                int y = header + (i / 2) * cell;
                sheet.Blit(shot, cell, cell, x, y);
                sheet.DrawText(tags[i], x + 8, y + cell - 7 * small - WarmupSteps, small, new Color32(255, 255, 255, 255), true);
            }
            DrawGrid(sheet, cell, header, 2, 2);
            sheet.DrawText("POSE " + name + "   (" + pose.labState + ")", 8, 4, scale, new Color32(255, 255, 255, 255), false);
            sheet.DrawText(res.caption, 8, 4 + 9 * scale, small, new Color32(200, 220, 255, 255), false);
            sheet.DrawText(GateLine(res), 8, 4 + 9 * scale + 9 * small, small, new Color32(200, 220, 255, 255), false);
            SaveImage(sheet, "pose_" + Sanitize(name) + ".png", res);

            rig.ForcePose(null);             // back to live; the next stream owns its own reset
        }

        /// <summary>
        /// The rider posed from the library, photographed from eight directions around the board, then
        /// close-ups of the head, torso, mitten and boots.
        /// </summary>
        IEnumerator RunTurntable()
        {
            // Without Ride_Neutral, only a note is added and no image is made.
            if (lib.Find("Ride_Neutral") == null)
            {
                notes.Add("turntable: Ride_Neutral missing from the library");
                yield break;
            }
            PoseHold("Ride_Neutral", RigState.Grounded, out float tSpeed, out float tSteer,
                     out float tBrake, out float tCharge);
            ScriptedRigInput input = ScriptedRigInput.Hold("Ride_Neutral", RigState.Grounded,
                                                           tSpeed, tSteer, tBrake, tCharge,
                                                           false, 0, StudioOrigin, 2f);
            studio.SetProps(null, StudioOrigin);
            rig.ForcePose(null);
            rig.ResetState();
            rig.ForcePose("Ride_Neutral");
            rig.SetInputSource(input);

            float dt = 1f / 60f;
            int steps = Mathf.RoundToInt(PoseSeconds * PoseFps);
            // The settle steps run with measuring off, so the turntable adds nothing to cost or
            // allocation figures.
            bool keep = measuring;
            measuring = false;
            BeginRun("turntable");
            for (int s = 0; s < steps; s++)
                StepOnce(input, dt);
            measuring = keep;

            yield return null;
            if (!LabStudio.MeasureBounds(rig.CharacterRoot, rig.BoardRoot, out Bounds b))
                throw new InvalidOperationException("cannot measure the rider bounds for the turntable");
            BoardAxes(out Vector3 along, out Vector3 across);
            Vector3 up = Vector3.up;

            List<KeyValuePair<string, Color32[]>> shots = new List<KeyValuePair<string, Color32[]>>();
            // Using 0.82 of the bounds half-diagonal as the radius gives a tighter framing than
            // the full bounds.
            float radius = b.extents.magnitude * 0.82f;
            string[] tags = { "TOE", "TOE-NOSE", "NOSE", "HEEL-NOSE", "HEEL", "HEEL-TAIL", "TAIL", "TOE-TAIL" };
            for (int i = 0; i < 8; i++)
            {
                // Eight views at 45 degree steps around the board, starting along the board axis,
                // each raised slightly.
                float a = i * 45f * Mathf.Deg2Rad;
                Vector3 dir = along * Mathf.Cos(a) + across * Mathf.Sin(a) + up * 0.12f;
                shots.Add(new KeyValuePair<string, Color32[]>(tags[i],
                    studio.RenderViewAt(TurntableCell, b.center, radius, dir)));
            }

            Transform head = Bone("Head");
            Transform upper = Bone("UpperChest");
            Transform chest = Bone("Chest");
            bool stanceLeft = StanceMap.IsLeft(stance, true);
            Transform hand = Bone(RigNames.Side("Hand", stanceLeft));
            Transform tongue = Bone(RigNames.Side("Foot", StanceMap.IsLeft(stance, true)));
            Transform bind = Bone(RigNames.Side("Foot", StanceMap.IsLeft(stance, false)));
            Vector3 headPoint = head != null ? head.position + up * 0.06f : b.center;
            Vector3 headDir = along * 0.55f + across * 0.85f + up * 0.1f;
            // When the skeleton is bound, the head shot follows the head's facing. The head's
            // rotation relative to its rest rotation is applied to the character's forward,
            // flattened to horizontal, then lifted slightly; otherwise a fixed direction is used.
            if (head != null && rig is RiderRig riderRig && riderRig.Skeleton != null && riderRig.Skeleton.IsBound)
            {
                Quaternion restWorld = rig.CharacterRoot.rotation * riderRig.Skeleton.restRot[RigSkeleton.Head];
                headDir = Vector3.ProjectOnPlane(head.rotation * Quaternion.Inverse(restWorld) * rig.CharacterRoot.forward, up).normalized
                          + up * 0.12f;
            }
            shots.Add(new KeyValuePair<string, Color32[]>("HEAD",
                studio.RenderViewAt(TurntableCell, headPoint, 0.2f, headDir)));
            Vector3 torsoPoint = upper != null && chest != null
                ? (upper.position + chest.position) * 0.5f : b.center;
            shots.Add(new KeyValuePair<string, Color32[]>("TORSO",
                studio.RenderViewAt(TurntableCell, torsoPoint, 0.38f, along * 0.9f + across * 0.3f + up * 0.05f)));
            Transform middleTip = Bone(RigNames.Finger("Middle", 3, stanceLeft));
            // The mitten centre is midway between the hand and the middle fingertip; it falls back
            // to the hand, and then to the bounds centre.
            Vector3 mittenPoint = hand != null && middleTip != null
                ? (hand.position + middleTip.position) * 0.5f : hand != null ? hand.position : b.center;
            shots.Add(new KeyValuePair<string, Color32[]>("MITTEN",
                studio.RenderViewAt(TurntableCell, mittenPoint, 0.24f, along * 0.8f + across * 0.35f + up * 0.25f)));
            Vector3 feetPoint = tongue != null && bind != null
                ? (tongue.position + bind.position) * 0.5f - up * 0.04f : b.center;
            shots.Add(new KeyValuePair<string, Color32[]>("BOOTS ON BINDINGS",
                studio.RenderViewAt(TurntableCell, feetPoint + up * 0.06f, 0.48f, along * 0.85f + up * 0.4f)));

            int cols = 4;
            // The row count rounds up: 12 shots in 4 columns give 3 rows.
            int rows = (shots.Count + cols - 1) / cols;
            int cell = TurntableCell;
            int scale = 5;
            int small = 4;
            int header = 9 * scale + 12;
            LabImage sheet = new LabImage(cell * cols, cell * rows + header, new Color32(22, 24, 28, 255));
            for (int i = 0; i < shots.Count; i++)
            {
                int x = (i % cols) * cell;
                int y = header + (i / cols) * cell;
                sheet.Blit(shots[i].Value, cell, cell, x, y);
                sheet.DrawText(shots[i].Key, x + 10, y + cell - 7 * small - 12, small, new Color32(255, 255, 255, 255), true);
            }
            DrawGrid(sheet, cell, header, cols, rows);
            sheet.DrawText("TURNTABLE  Ride_Neutral on the board  (8 directions, then head, torso, mitten, boots)",
                           8, 4, scale, new Color32(255, 255, 255, 255), false);
            string name = "turntable.jpg";
            // The sheet is written as JPEG at quality 90; a failed write is recorded in errors
            // rather than thrown.
            if (sheet.SaveJpg(Path.Combine(outDir, name), 90, out string err))
                files.Add(name);
            else
                errors.Add("could not write " + name + ": " + err);

            rig.ForcePose(null);
        }

        /// <summary>
        /// Unlike BuildBones, this searches every transform under the character root, inactive ones
        /// included, on each call. It returns the first exact name match in GetComponentsInChildren
        /// order, or null.
        /// </summary>
        Transform Bone(string boneName)
        {
            if (rig == null || rig.CharacterRoot == null)
                return null;
            Transform[] all = rig.CharacterRoot.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i].name == boneName)
                    return all[i];
            }
            return null;
        }
    }
}
