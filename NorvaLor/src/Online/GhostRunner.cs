using System;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Rig;
using NorvaLor.Tapes;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace NorvaLor.Online
{
    // The last clean run rides beside the one being ridden: loaded from a .ghost file and
    // streamed back by the ghost clock, through a copy of the player's own rider. While an
    // online session is open the ghost is never shown.
    [DefaultExecutionOrder(210)]
    public sealed class GhostRunner : MonoBehaviour
    {
        /// <summary>
        /// Only one runner at a time. Begin hands back the running one, and Stop clears this.
        /// </summary>
        public static GhostRunner Instance { get; private set; }

        public RemoteRiderView View => view;
        // The file behind what is shown
        public string LoadedPath => loadedPath;

        RunManager run;
        RiderRig playerRig;
        RigRest rest;
        RemoteRiderView view;
        SnapshotBuffer buffer;
        SnapshotHeader header;
        string fixedPath;
        string loadedPath;

        // -ghostMeasure: drive the copy as in play and measure it against the player's own
        // rider the same frame, on live transforms
        readonly RiderSnapshot pose = new RiderSnapshot();
        bool measure;
        float lead;
        string csvPath;
        string wearOverride;
        StringBuilder csv;
        /// <summary>
        /// NaN means no frame has been shown since the last restart, so the first frame's dt is 0.
        /// </summary>
        float lastT = float.NaN;
        SnapshotBuffer.Sampled lastSampled;
        float lastSampleT;
        int mFrames;
        double mBoneSum, mHipsSum, mBoardSum, mBoardAngSum, mCostSum;
        float mBoneWorst, mHipsWorst, mBoardWorst, mBoardAngWorst, mCostWorst;
        int firstShowFrame = -1;
        float firstShowMs;
        float buildMs;
        // A new ghost written while a run rides on: it is ridden from the next round
        string pendingPath;
        // The copy's own cost is timed above; the whole frame is timed too
        float firstShowFrameMs = float.NaN;
        double lastFrameAt = double.NaN;
        readonly System.Collections.Generic.List<float> boneWorstPerFrame = new System.Collections.Generic.List<float>();
        readonly System.Collections.Generic.List<float> hipsPerFrame = new System.Collections.Generic.List<float>();
        float frameWorstMs;
        // Percentile of the worst driven bone and of the hips, per frame
        static float Pct(System.Collections.Generic.List<float> v, float q)
        {
            // An empty list gives 0. Otherwise it takes the nearest rank from a sorted copy, so
            // the per-frame order is kept: with 100 values, q 0.5 reads index 50 and q 0.99 reads
            // index 99.
            if (v.Count == 0) return 0f;
            var s = new System.Collections.Generic.List<float>(v);
            s.Sort();
            return s[Mathf.Min(s.Count - 1, (int)(q * s.Count))];
        }
        // Set on the frame the copy is first shown, so the next frame's wall time is kept
        bool timingFirst;

        public static GhostRunner Begin(RunManager r, RigRest rest, string path)
        {
            // A second Begin ignores its arguments and keeps the running ghost and its file.
            if (Instance != null) return Instance;
            var go = new GameObject("Ghost");
            var self = go.AddComponent<GhostRunner>();
            self.run = r;
            self.rest = rest;
            self.fixedPath = path;
            var args = Environment.GetCommandLineArgs();
            self.measure = Array.IndexOf(args, "-ghostMeasure") >= 0;
            int iw = Array.IndexOf(args, "-ghostWearing");
            if (iw >= 0 && iw + 1 < args.Length) self.wearOverride = args[iw + 1];
            int ic = Array.IndexOf(args, "-ghostMeasureCsv");
            if (ic >= 0 && ic + 1 < args.Length)
            {
                // The CSV option turns measuring on by itself.
                self.measure = true;
                self.csvPath = args[ic + 1];
                self.csv = new StringBuilder("frame,t,player_t,hips_mm,board_mm,bones_worst_deg,sampled\n");
            }
            int ig = Array.IndexOf(args, "-ghostLead");
            if (ig >= 0 && ig + 1 < args.Length)
                float.TryParse(args[ig + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out self.lead);
            self.playerRig = r.rider != null ? r.rider.GetComponentInChildren<RiderRig>() : null;
            r.Restarted += self.OnRestart;
            r.Finished += self.Summary;
            GhostRecorder.GhostWritten += self.OnNewGhost;
            Instance = self;
            // Without a path nothing is loaded here; the first restart picks the newest ghost.
            if (path != null) self.Load(path);
            return self;
        }

        // The recorder wrote a new ghost: it is loaded on the next round
        void OnNewGhost(string path)
        {
            // A file named on the command line is never replaced by new recordings.
            if (fixedPath != null) return;
            pendingPath = path;
        }

        public static void Stop()
        {
            if (Instance == null) return;
            var self = Instance;
            // Cleared before Destroy, so Begin can make a new runner at once; OnDestroy clears it
            // only if it is still this one.
            Instance = null;
            if (self.run != null)
            {
                self.run.Restarted -= self.OnRestart;
                self.run.Finished -= self.Summary;
            }
            GhostRecorder.GhostWritten -= self.OnNewGhost;
            // The copy has its own game object, so it is destroyed here too.
            if (self.view != null) Destroy(self.view.gameObject);
            Destroy(self.gameObject);
        }

        static string Newest()
        {
            // The recorder's own last write when it is still there, else the folder's newest
            // .ghost by last write time; no clean run yet: no ghost and no error
            if (!string.IsNullOrEmpty(GhostRecorder.LastGhostPath) && File.Exists(GhostRecorder.LastGhostPath))
                return GhostRecorder.LastGhostPath;
            try
            {
                string dir = NorvaLor.Tapes.RunRecorder.Instance != null
                    ? NorvaLor.Tapes.RunRecorder.Instance.Folder() : null;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
                string best = null;
                DateTime bestAt = DateTime.MinValue;
                // On equal write times the first file listed wins; an empty folder gives null.
                foreach (var p in Directory.GetFiles(dir, "*.ghost"))
                {
                    DateTime w = File.GetLastWriteTimeUtc(p);
                    if (w > bestAt) { bestAt = w; best = p; }
                }
                return best;
            }
            catch (Exception) { return null; }
        }

        void Load(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                Debug.Log("[Online] ghost: no clean run's .ghost yet");
                return;
            }
            SnapshotHeader h;
            var buf = GhostFile.Read(path, out h, out string why);
            // A refused file leaves the previous ghost, header and path in place.
            if (buf == null)
            {
                Debug.LogWarning("[Online] ghost: " + path + " refused: " + why);
                return;
            }
            // A reason given with a buffer is only a warning; the file still loads.
            if (!string.IsNullOrEmpty(why)) Debug.LogWarning("[Online] ghost: " + path + ": " + why);
            buffer = buf;
            header = h;
            loadedPath = path;
            // -ghostWearing dresses the ghost differently
            if (!string.IsNullOrEmpty(wearOverride)) h.wearing = wearOverride;
            // The copy is built once, and only when the player's rig is bound. Later loads only
            // redress it.
            if (view == null && playerRig != null && playerRig.IsBound)
            {
                // What the copy's creation costs is timed and logged
                long g0 = Stopwatch.GetTimestamp();
                view = RemoteRiderView.Build(playerRig, rest, h.wearing, "Ghost rider");
                // Its opacity follows the tuning setting
                GhostLook.Attach(view, () => OnlineBoot.Settings.opacity, null);
                // It is shown and hidden within the timed span, so buildMs includes a first show.
                // The copy stays hidden until LateUpdate shows it.
                view.Show();
                view.Hide();
                buildMs = (float)((Stopwatch.GetTimestamp() - g0) * 1000.0 / Stopwatch.Frequency);
            }
            else if (view != null && view.Wearing != (h.wearing ?? ""))
                view.Dress(h.wearing);
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] ghost: {0}: {1} snapshots over {2:0.00} s, rider \"{3}\" wearing {4}; the copy made in {5:0.0} ms",
                path, buf.Count, buf.Count > 0 ? buf.Newest.time - buf.Oldest.time : 0f,
                h.rider, h.wearing, buildMs));
        }

        void OnRestart()
        {
            // Between rounds: a ghost written since is loaded, otherwise the newest one if none
            // is loaded yet; the measurements start over
            if (pendingPath != null) { string p = pendingPath; pendingPath = null; Load(p); }
            else if (buffer == null && fixedPath == null) Load(Newest());
            lastT = float.NaN;
            // Snapping keeps the next show from blending out of last round's pose.
            if (view != null) { view.Snap(); view.Hide(); }
            mFrames = 0; mShownFrames = 0; mHeldFrames = 0; firstShowFrame = -1;
            boneWorstPerFrame.Clear(); hipsPerFrame.Clear();
            mBoneSum = mHipsSum = mBoardSum = mBoardAngSum = mCostSum = 0d;
            mBoneWorst = mHipsWorst = mBoardWorst = mBoardAngWorst = mCostWorst = firstShowMs = frameWorstMs = 0f;
            firstShowFrameMs = float.NaN; lastFrameAt = double.NaN;
            timingFirst = false;
        }

        // With a session open the ghost is not shown; what was found is said once
        bool sessionSeen;
        int sessionChecked, shownWithSession;
        void SessionFact()
        {
            if (!sessionSeen || sessionChecked == 0) return;
            Debug.Log("[Online] FACT ghost with a session: frames " + sessionChecked +
                      ", found shown " + shownWithSession + " (each hidden before the frame drew)");
            sessionChecked = shownWithSession = 0; sessionSeen = false;
        }

        void OnDestroy()
        {
            SessionFact();
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            SessionFact();
            // Summary can run at the finish and again at quit; the CSV is rewritten whole each
            // time.
            Summary();
        }

        int mShownFrames;
        int mHeldFrames;

        void LateUpdate()
        {
            // The session closed since last frame: its count is said now.
            if (OnlineSession.Current == null && sessionSeen) SessionFact();
            // Nowhere while a session is open: hidden here every frame
            if (OnlineSession.Current != null)
            {
                if (!sessionSeen)
                {
                    sessionSeen = true;
                    Debug.Log("[Online] ghost: a session is open: the solo ghost is not shown (loaded: " +
                        (buffer != null && buffer.Count > 0 ? "yes" : "no") + ")");
                }
                // Counts frames where something had shown the copy before this hid it.
                if (view != null && view.Shown) { shownWithSession++; view.Hide(); }
                sessionChecked++;
                return;
            }
            if (view == null || buffer == null || buffer.Count == 0) return;
            // Only while the player's own run rides or shows its results, not held, with the
            // ghost clock started
            if (!(run != null && (run.Mode == RunMode.Riding ||
                run.Mode == RunMode.Results) && !run.Held && GhostClock.Started))
            {
                view.Hide();
                return;
            }
            // A positive lead runs the ghost ahead of the player. A negative one holds it at the
            // start until the clock catches up.
            float t = GhostClock.RunSeconds + lead;
            if (t < 0f) t = 0f;
            var samples = buffer.Sample(t, pose);
            lastSampled = samples; lastSampleT = t;
            // Only other sample kinds are shown; below, only Interpolated ones are measured and
            // the rest are counted as held.
            if (samples == SnapshotBuffer.Sampled.Stale || samples == SnapshotBuffer.Sampled.Empty ||
                samples == SnapshotBuffer.Sampled.Held)
            {
                view.Hide();
                return;
            }
            float dt = float.IsNaN(lastT) ? 0f : t - lastT;
            lastT = t;
            // The copy's own cost this frame
            long g0 = Stopwatch.GetTimestamp();
            // Read before Show, to tell the first frame the copy appears.
            bool firstShowing = !view.Shown;
            view.Show();
            // The ghost's velocity at t, and its acceleration as a finite difference over 50 ms
            var rigVel = buffer.VelocityAt(t);
            // The difference over 0.05 s times 20. A change of 0.1 m/s gives 2 m/s².
            var rigAcc = (rigVel - buffer.VelocityAt(t - 0.05f)) * 20f;
            // Time ran backwards: snap to the pose instead of blending
            if (dt < 0f)
            {
                view.Snap();
                dt = 0f;
            }
            view.ApplyRiding(pose, rigVel, rigAcc, dt);
            // Covers Show, both velocity lookups and ApplyRiding.
            float ms = (float)((Stopwatch.GetTimestamp() - g0) * 1000.0 / Stopwatch.Frequency);
            double at = Time.realtimeSinceStartupAsDouble;
            if (!double.IsNaN(lastFrameAt))
            {
                float f = (float)((at - lastFrameAt) * 1000.0);
                // timingFirst is set below, after this check, so the interval kept is the next
                // frame's. That interval includes drawing the first shown frame.
                if (timingFirst) { firstShowFrameMs = f; timingFirst = false; }
                if (f > frameWorstMs) frameWorstMs = f;
            }
            lastFrameAt = at;
            // firstShowFrame holds the count of measured frames so far, not an engine frame
            // number.
            if (firstShowing && firstShowFrame < 0) { firstShowFrame = mFrames; firstShowMs = ms; timingFirst = true; }
            // Only interpolated frames are measured; the rest are counted
            if (measure && run.Mode == RunMode.Riding)
            {
                if (samples == SnapshotBuffer.Sampled.Interpolated)
                    Measure(ms);
                else
                    mHeldFrames++;
            }
        }

        void Measure(float ms)
        {
            mFrames++;
            mCostSum += ms; if (ms > mCostWorst) mCostWorst = ms;
            // Without the player's rig only the cost is counted, and mShownFrames, the summary's
            // n, stays put.
            if (playerRig == null) return;
            // Against the player's own rider, on live transforms: the bones the copy drives,
            // its hips, and its board
            var A = playerRig.Skeleton.bones; var B = view.Skeleton.bones;
            float bWorst = 0f;
            // Bones 1 to 22, which is the 22 in the summary's mean; bone 0 is left out.
            for (int i = 1; i < 23; i++)
            {
                float deg = SnapshotCodec.AngleDeg(A[i].rotation, B[i].rotation);
                mBoneSum += deg; if (deg > bWorst) bWorst = deg;
            }
            if (bWorst > mBoneWorst) mBoneWorst = bWorst;
            boneWorstPerFrame.Add(bWorst);
            // Bone 1: the hips
            float hips = Vector3.Distance(A[1].position, B[1].position);
            mHipsSum += hips; if (hips > mHipsWorst) mHipsWorst = hips;
            hipsPerFrame.Add(hips);
            // The board is compared only when both boards exist, yet its means are divided by all
            // n frames.
            var bA = playerRig.BoardRoot; var bB = view.Board != null ? view.Board.boardRoot : null;
            if (bA != null && bB != null)
            {
                float db = Vector3.Distance(bA.position, bB.position);
                float dr = SnapshotCodec.AngleDeg(bA.rotation, bB.rotation);
                mBoardSum += db; if (db > mBoardWorst) mBoardWorst = db;
                mBoardAngSum += dr; if (dr > mBoardAngWorst) mBoardAngWorst = dr;
            }
            mShownFrames++;
            // One row per measured frame, distances in mm; the board column is empty when either
            // board is missing.
            if (csv != null)
                csv.Append(mFrames).Append(',').Append(lastSampleT.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                   .Append(GhostClock.RunSeconds.ToString("0.0000", CultureInfo.InvariantCulture)).Append(',')
                   .Append((hips * 1000f).ToString("0.00", CultureInfo.InvariantCulture)).Append(',')
                   .Append(bA != null && bB != null ? (Vector3.Distance(bA.position, bB.position) * 1000f).ToString("0.00", CultureInfo.InvariantCulture) : "").Append(',')
                   .Append(bWorst.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(lastSampled).Append('\n');
        }

        public void Summary()
        {
            if (csv != null && csvPath != null)
            {
                // A failed write is only logged.
                try { File.WriteAllText(csvPath, csv.ToString()); }
                catch (Exception e) { Debug.LogWarning("[Online] " + e.Message); }
            }
            // With no measured frames the CSV is still written, but nothing is logged.
            if (!measure || mShownFrames == 0) return;
            var n = mShownFrames;
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] ghost measure p99: the frame's worst driven bone p50 {0:0.00} deg p99 {1:0.00} deg; " +
                "hips p50 {2:0.0} mm p99 {3:0.0} mm",
                Pct(boneWorstPerFrame, 0.5f), Pct(boneWorstPerFrame, 0.99f),
                Pct(hipsPerFrame, 0.5f) * 1000f, Pct(hipsPerFrame, 0.99f) * 1000f));
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "[Online] ghost measure: {0} frames; driven bones (world) mean {1:0.000} deg worst {2:0.000} deg; " +
                "hips mean {3:0.0} mm worst {4:0.0} mm; board mean {5:0.0} mm worst {6:0.0} mm, angle mean {7:0.000} deg worst {8:0.000} deg; " +
                "the copy's cost mean {9:0.0000} ms worst {10:0.0000} ms a frame; first shown at frame {11} costing {12:0.000} ms in the copy's code, that frame {14:0.0} ms on the wall clock (worst frame with the ghost {15:0.0} ms); made in {13:0.0} ms; " +
                "{16} frames past the ghost's end not measured",
                n,
                mBoneSum / (n * 22), mBoneWorst,
                mHipsSum / n * 1000.0, mHipsWorst * 1000f,
                mBoardSum / n * 1000.0, mBoardWorst * 1000f,
                mBoardAngSum / n, mBoardAngWorst,
                mCostSum / Math.Max(1, mFrames), mCostWorst,
                firstShowFrame, firstShowMs, buildMs, firstShowFrameMs, frameWorstMs, mHeldFrames));
        }
    }
}
