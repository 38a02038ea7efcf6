using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using NorvaLor.Menu;
using NorvaLor.Rig;
using NorvaLor.Tapes;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace NorvaLor.Online
{
    /// <summary>
    /// Records the local rider as a ghost during a run: one snapshot every
    /// 50 ms of <see cref="GhostClock"/> time, read in LateUpdate after the
    /// game's own updates. Each snapshot holds the root, the hips and bone
    /// rotations below the root, the finger curls, the board and its flex,
    /// the ride state and the speed. When the run's tape is written, the
    /// ghost is written beside it.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class GhostRecorder : MonoBehaviour
    {
        /// <summary>
        /// Snapshots per second of GhostClock time: one due every 1/20 s.
        /// </summary>
        public const float Rate = 20f;

        /// <summary>The attached recorder (null when there is none).</summary>
        public static GhostRecorder Instance { get; private set; }

        /// <summary>The path of the last ghost written.</summary>
        public static string LastGhostPath { get; private set; }

        /// <summary>A ghost was written: its path.</summary>
        public static event Action<string> GhostWritten;

        public int Count { get { return count; } }
        public int Bytes { get { return used; } }
        public bool Recording { get { return recording; } }

        /// <summary>The capture cost over the run so far (sum, worst frame and frames).</summary>
        public double CostSumMs { get; private set; }
        public float CostWorstMs { get; private set; }
        public int CostFrames { get; private set; }

        private RunManager run;
        private RiderController rider;
        private RiderRig rig;

        /// <summary>Packed snapshots.</summary>
        private byte[] data = new byte[681600];
        private int used;
        private int count;
        /// <summary>
        /// Index of the next 1/Rate slot; a snapshot is due once RunSeconds reaches nextIndex /
        /// Rate.
        /// </summary>
        private int nextIndex;
        private bool recording;
        private readonly RiderSnapshot snap = new RiderSnapshot();

        /// <summary>
        /// Counts the run's restarts; goes into every snapshot.
        /// </summary>
        private byte resets;

        /// <summary>The wall-clock time of the run's first frame, for the log.</summary>
        public float FirstFrameMs { get; private set; } = float.NaN;

        private double firstAt = double.NaN;
        private string riderName = "";
        private string wearing = "";

        public void Attach(RunManager r)
        {
            Instance = this;
            run = r;
            rider = r.rider;
            rig = rider != null ? rider.GetComponentInChildren<RiderRig>() : null;
            r.Restarted += Begin;
            // Holding stops recording until the next restart; only Begin turns it back on.
            r.HeldNow += () => recording = false;
            RunRecorder.TapeWritten += OnTape;
        }

        private void OnDestroy()
        {
            RunRecorder.TapeWritten -= OnTape;
            if (Instance == this) Instance = null;
        }

        private void Begin()
        {
            GhostClock.Begin();
            // Recording needs a bound rig and is off during an online round.
            recording = rig != null && rig.IsBound && !OnlineSession.InRound;
            // The buffer keeps its size across restarts; only the counters go back.
            used = count = nextIndex = 0;
            // Bumped before the first snapshot, so the first run's snapshots carry 1; wraps from
            // 255 to 0.
            resets++;
            CostSumMs = 0; CostWorstMs = 0; CostFrames = 0; FirstFrameMs = float.NaN;
            firstAt = double.NaN;
            riderName = wearing = "";
            // A failure here only leaves the name and look empty; recording goes on.
            try
            {
                GameFlow flow = GameFlow.Instance;
                if (flow != null && flow.Model != null)
                {
                    riderName = flow.Model.Name.Shown;
                    wearing = flow.Model.Worn.ToString();
                }
            }
            catch (Exception e)
            {
                Debug.Log("[Online] the rider's looks were not read: " + e.Message);
            }
        }

        /// <summary>
        /// LateUpdate, after the game's Update and LateUpdate, so the pose
        /// read is the frame's final one.
        /// </summary>
        private void LateUpdate()
        {
            if (!recording || run.Mode != RunMode.Riding) return;
            // Set one frame after the first snapshot: the wall time from that frame to this one.
            if (count == 1 && float.IsNaN(FirstFrameMs) && !double.IsNaN(firstAt))
            {
                FirstFrameMs = (float)((Time.realtimeSinceStartupAsDouble - firstAt) * 1000.0);
            }
            // Overwritten every frame until a snapshot is taken, so it marks the frame of the
            // first one.
            if (count == 0) firstAt = Time.realtimeSinceStartupAsDouble;
            long t0 = Stopwatch.GetTimestamp();

            float t = GhostClock.RunSeconds;
            // Not yet due, or before the run's start. The cost below is only counted on frames
            // that capture.
            if (t < 0f || t < nextIndex / Rate) return;
            // The next slot after t, not after the last one, so a long frame skips missed slots
            // instead of catching up: t = 0.137 gives 3, next due at 0.15 s.
            nextIndex = Mathf.FloorToInt(t * Rate) + 1;

            Capture(t);
            // Grown before Pack writes, doubling so a long run resizes rarely.
            if (used + 142 > data.Length)
            {
                Array.Resize(ref data, data.Length * 2);
            }
            // Pack returns the offset after the snapshot it wrote.
            used = SnapshotCodec.Pack(snap, data, used);
            count++;

            // The capture's cost, for the log.
            float cost = (float)((Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency);
            CostSumMs += cost; CostFrames++; if (cost > CostWorstMs) CostWorstMs = cost;
        }

        /// <summary>
        /// One frame as a <see cref="RiderSnapshot"/>: the root, the hips and
        /// bones relative to the root, the board relative to the root and its
        /// flex, the state and the speed.
        /// </summary>
        public static void Read(Transform root, RideState st, Vector3 velocity, RiderRig rig,
            RiderSnapshot s, float time, byte resetCount)
        {
            Vector3 position = root.position;
            Quaternion rootRot = root.rotation;
            Quaternion inverse = Quaternion.Inverse(rootRot);
            RigSkeleton sk = rig.Skeleton;
            Transform[] bones = sk.bones;
            s.time = time;
            s.mode = SnapshotMode.Riding;
            s.resetCount = resetCount;
            s.rootPosition = position;
            s.rootRotation = rootRot;
            // Hips position in the root's frame, so it stays the same wherever the root is placed.
            s.hipsPosition = inverse * (bones[1].position - position);
            for (int i = 0; i < 22; i++)
                s.bones[i] = bones[1 + i].localRotation;
            s.curlLeft = RiderRig.ReadFingerCurl(sk, true);
            s.curlRight = RiderRig.ReadFingerCurl(sk, false);

            Transform board = rig.BoardRoot;
            if (board != null)
            {
                // Board position and rotation are likewise relative to the root.
                s.boardPosition = inverse * (board.position - position);
                s.boardRotation = inverse * board.rotation;
            }
            if (rig.board != null) rig.board.ReadFlex(out s.flexNose, out s.flexTail);
            s.rideState = (byte)st;
            s.airborne = st == RideState.Airborne;
            s.speed = velocity.magnitude;
        }

        private void Capture(float t)
        {
            Read(rider.transform, rider.State, rider.Velocity, rig, snap, t, resets);
        }

        private void OnTape(string tapePath)
        {
            if (count == 0 || string.IsNullOrEmpty(tapePath)) return;
            try
            {
                // Beside the tape: same path and name with the ghost extension.
                string path = Path.ChangeExtension(tapePath, GhostFile.Extension);
                SnapshotHeader header = new SnapshotHeader
                {
                    tickSeconds = Time.fixedDeltaTime, rider = riderName, wearing = wearing
                };
                GhostFile.Write(path, header, data, used);
                LastGhostPath = path;
                // 400 snapshots give 20 s.
                float secondsRun = count / Rate;
                Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[Online] ghost written: {0} ({1} snapshots, {2} bytes of snapshots + header, "
                    + "{3:0} bytes a second; recording cost mean {4:0.0000} ms, worst {5:0.0000} ms a frame "
                    + "over {6} frames; the run's first frame {7:0.0} ms on the wall clock)",
                    path, count, used, secondsRun > 0 ? used / secondsRun : 0.0,
                    CostFrames > 0 ? CostSumMs / CostFrames : 0.0, CostWorstMs, CostFrames, FirstFrameMs));
                GhostWritten?.Invoke(path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Online] the ghost was not written: " + e.Message);
            }
        }
    }
}
