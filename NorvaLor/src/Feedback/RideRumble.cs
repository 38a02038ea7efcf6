using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Drives the current gamepad's two motors from a RumbleModel (feedback architecture
    /// sections 8 and 11). No physics step, on the render loop: the source hands the frame's
    /// measured dt and whether the game is paused, and the model silences its held energy when it is.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [DisallowMultipleComponent]
    public sealed class RideRumble : MonoBehaviour
    {
        [Tooltip("Whatever fills the feedback input (must implement IRideFeedbackSource); empty = found at start-up.")]
        public MonoBehaviour sourceBehaviour;

        RumbleModel model;
        IRideFeedbackSource source;
        Gamepad pad;
        float sentLow, sentHigh;

        /// <summary>
        /// Counters for the quit log only.
        /// </summary>
        int frames, sends, padsSeen;
        float maxLow, maxHigh;

        /// <summary>The model as last built, for tests and captures to read.</summary>
        public RumbleModel Model => model;

        /// <summary>An explicit hookup, for runtime scene-building that assigns the source by code.</summary>
        public void SetSource(IRideFeedbackSource s) { source = s; }

        void Awake()
        {
            // "-rumble off" disables this before anything is built. The model stays null, so
            // WarmUp, LateUpdate and the quit log do nothing.
            if (SnowFeedbackConfig.Off("rumble")) { enabled = false; return; }
            model = new RumbleModel(SnowFeedbackConfig.Tuning);
            if (sourceBehaviour != null) source = SnowFeedbackConfig.FromBehaviour(sourceBehaviour);
        }

        void Start()
        {
            // Searched in Start, after every scene object's Awake has run.
            if (enabled && source == null) source = SnowFeedbackConfig.FindSource();
            if (enabled && model != null)
            {
                float ms = WarmUp();
                Debug.Log("[Feedback] warm-up: rumble " + ms.ToString("0.00") + " ms (" + FeedbackWarmUp.Frames.Length + " frames through a scratch model; motors asked: " + sends + " times)");
            }
        }

        public float WarmUp()
        {
            if (model == null) return 0f;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // A scratch model, so the live model's energy and random stream are untouched.
            var scratch = new RumbleModel(SnowFeedbackConfig.Tuning);
            var frames = FeedbackWarmUp.Frames;
            for (int i = 0; i < frames.Length; i++) scratch.Step(frames[i], out _, out _);
            // With both values zero this only picks up the current pad; nothing is sent to it.
            Send(0f, 0f);
            return (float)((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>The test's count of how often motors were handed values (a read, not the pad itself).</summary>
        public int Sends => sends;

        /// <summary>
        /// Runs after every Update, so the source has built the frame; Current builds it if it was
        /// not.
        /// </summary>
        void LateUpdate()
        {
            if (model == null || source == null) return;
            long t0 = FeedbackCost.Begin();
            var inp = source.Current;
            model.Step(inp, out float low, out float high);
            frames++;
            if (low > maxLow) maxLow = low;
            if (high > maxHigh) maxHigh = high;
            Send(low, high);
            FeedbackCost.End(t0, FeedbackCost.Part.Rumble);
        }

        /// <summary>An automated run drives the simulation; the real pad is left alone then.</summary>
        static bool AutomaticRun => Autopilot.Active || Rig.RigLab.Active || FeedbackLab.Active;

        // Motors must not outlive the pad they were set on; a value is sent only when it changed
        // noticeably or a motor has to go to zero.
        void Send(float low, float high)
        {
            // During an automated run the pad reads as null, so the real pad is stopped and then
            // left alone.
            var current = AutomaticRun ? null : Gamepad.current;
            // On a pad change the old pad is stopped and the sent values reset, so the new pad
            // gets the next nonzero value.
            if (current != pad)
            {
                Stop(pad);
                pad = current;
                sentLow = sentHigh = 0f;
                if (current != null) padsSeen++;
            }
            if (pad == null) return;
            // Skipped while both are within 0.004 of what was sent, unless a motor must go to
            // zero. sentLow 0.003 with low 0 is still sent.
            if (Mathf.Abs(low - sentLow) < 0.004f && Mathf.Abs(high - sentHigh) < 0.004f
                && (low != 0f || sentLow == 0f) && (high != 0f || sentHigh == 0f)) return;
            pad.SetMotorSpeeds(low, high);
            sends++;
            sentLow = low;
            sentHigh = high;
        }

        static void Stop(Gamepad g)
        {
            if (g == null) return;
            g.SetMotorSpeeds(0f, 0f);
            g.ResetHaptics();
        }

        void SilenceNow()
        {
            if (model != null) model.Silence();
            Stop(pad);
            sentLow = sentHigh = 0f;
        }

        void OnDisable() { SilenceNow(); }
        void OnDestroy() { SilenceNow(); }
        void OnApplicationQuit()
        {
            if (model == null) return;
            Debug.Log("[Rumble] " + frames + " frames stepped; largest asked: low " + maxLow.ToString("0.000") + ", high " + maxHigh.ToString("0.000") + "; gamepads seen " + padsSeen + "; SetMotorSpeeds calls " + sends + (Gamepad.current == null ? " (no gamepad connected)" : ""));
        }
        /// <summary>
        /// Pausing or losing focus stops the motors and empties the model at once.
        /// </summary>
        void OnApplicationPause(bool paused) { if (paused) SilenceNow(); }
        void OnApplicationFocus(bool focus) { if (!focus) SilenceNow(); }
    }
}
