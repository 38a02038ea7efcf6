using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The experiment feed writer: steps a sound run off-line from the
    /// source's frames, writing a WAV of the ride's sound at 48 kHz, a CSV
    /// log of the inputs and a levels CSV. Each LateUpdate renders one
    /// frame of the source's current input.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class RideAudioRecorder : MonoBehaviour
    {
        public const int SampleRate = 48000;
        public RideFeedbackSource source;

        string wavPath, logPath, levelsPath;
        FeedbackSoundRun run;
        WavWriter wav;
        StringBuilder log;
        int frame;
        bool done;

        public int Frames => frame;
        /// <summary>Time.frameCount at the recorder's first LateUpdate, -1 until then.</summary>
        public int FirstFrameCount { get; private set; } = -1;

        /// <summary>
        /// This must run before Start, which opens the wav at wavPath.
        /// </summary>
        public void Configure(string wav, string inputLog, string levels) { wavPath = wav; logPath = inputLog; levelsPath = levels; }

        void Start()
        {
            if (source == null) source = FindAnyObjectByType<RideFeedbackSource>();
            // With no capture frame rate set, this is 0, and the log reports 0 samples a frame.
            int rate = Time.captureFramerate;
            // It starts from fresh defaults, not the live output's inspector tuning; the files and
            // -snowSounds still apply.
            var tuning = RideAudioOutput.LoadTuning(new RideAudioTuning());
            // The file is stereo at a fixed 48 kHz, whatever rate the device runs at.
            wav = new WavWriter(wavPath, SampleRate, 2, true);
            run = FeedbackSoundRun.Begin("record", rate, true, tuning, false, wav);
            // Pre-sized to 4M characters, so long runs rarely grow the buffer.
            log = new StringBuilder(4 * 1024 * 1024);
            log.Append("frame,dt,state,paused,px,py,pz,vx,vy,vz,hx,hy,hz,nx,ny,nz,forwardSpeed,brake,grabHeld,events,popStrength,landingSpeed,landingQuality,bailReason,railSpeed,points,bailSpeed,edgeAngle,inclination,angulation,slipAngle,sideSlipSpeed,skidState,normalForce,loadFactor,turnCurvature,boardFlexNose,boardFlexTail,bootDrag,bailTumbleRate,bailAxisX,bailAxisY,bailAxisZ,contactNose,contactTail,gapNose,gapTail,contactState,landingVPerp,landingEFH,landingAlignError,spinRate,tuck01,windX,windY,windZ,dynamicPressure,vParallel,lateralAccel,normalGravity,gapOx,gapOy,gapOz,gapOriginValid\n");
            Debug.Log($"[Feedback] recording the sound at {SampleRate} Hz, {rate} frames a second ({(rate > 0 ? SampleRate / (float)rate : 0)} samples a frame) to {wavPath}");
        }

        void LateUpdate()
        {
            // Once Finish has run, further frames are neither logged nor rendered.
            if (done || run == null || source == null) return;
            if (FirstFrameCount < 0) { FirstFrameCount = Time.frameCount; Debug.Log($"[Feedback] recorder frame 0 = Time.frameCount {FirstFrameCount}"); }
            var input = source.Current;
            // The row is logged before the step and before frame advances, so row n is the input
            // of rendered frame n.
            RideFeedbackLog.Append(log, frame, input);
            run.Step(input);
            frame++;
        }

        /// <summary>Close the wav header and file, write the input CSV and the levels CSV, log the render's cost. Runs once; OnDestroy also calls it.</summary>
        public void Finish()
        {
            // Finish can run twice, from a caller and again from OnDestroy; the done flag makes
            // the second call a no-op.
            if (done) return;
            done = true;
            // The run ends before the writer it was given is disposed.
            if (run != null) run.End();
            if (wav != null) wav.Dispose();
            // An unset log path skips the input CSV; the rows are still gathered in memory.
            if (log != null && !string.IsNullOrEmpty(logPath)) File.WriteAllText(logPath, log.ToString());
            // The run's levels CSV.
            if (run != null && !string.IsNullOrEmpty(levelsPath)) File.WriteAllText(levelsPath, run.LevelsCsv(1));
            Debug.Log($"[Feedback] recording closed: {frame} frames, {(run != null ? run.Samples : 0)} samples, render {(run != null ? 1000 * run.RenderSeconds : 0):0} ms (meters on), {wavPath}");
        }

        void OnDestroy() => Finish();
    }
}
