using System;
using System.Threading;
using System.Runtime.InteropServices;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The live ride sound. The model steps once per frame in LateUpdate and
    /// hands its frame and triggers to the engine. OnAudioFilterRead renders
    /// the engine into the device's buffer, then applies the dev gain, the
    /// stage (mute, short switch fade, driver-digital peak and RMS metering)
    /// and the focus fade.
    /// The engine is replaced whole on an output rate change. A null engine
    /// renders nothing while the rebuild is in flight.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class RideAudioOutput : MonoBehaviour
    {
        public RideFeedbackSource source;

        [Tooltip("The defaults; replaced at Awake by StreamingAssets/Feedback/feedback.audio.json and -feedback FILE.")]
        public RideAudioTuning tuning = new RideAudioTuning();

        [Tooltip("Seed of the synth's noise and the shots' variations.")]
        public int seed = 1;

        [Tooltip("The recorded snow sounds (Assets/Game/Art/Audio/Snow/*.wav, cut by Tools/feedback/samples/prepare.py): AudioClips in the game's data, read into plain arrays at Awake. Set by the scene builder.")]
        public AudioClip[] snowClips;

        [Tooltip("Assets/Game/Art/Audio/Snow/manifest.json: which part of which clip is which loop, grain, gesture or shot, and the dB that brings it to unit level.")]
        public TextAsset snowManifest;

        /// <summary>StreamingAssets/Feedback/feedback.audio.json overwrites the inspector's tuning; -feedback FILE then reads that file instead.</summary>
        public const string TuningFile = "feedback.audio.json";

        /// <summary>Output caps at 48 kHz: a faster device is asked down to this rate at Awake.</summary>
        public const int MaxSampleRate = 48000;

        /// <summary>-audio off turns the sound off; an automatic run (-autopilot, -record, -feedbackLab, -riglab) renders and measures but sends silence to the device, unless -audio loud.</summary>
        public static OutputMode DecideOutput(string[] args)
        {
            // A null argument list counts as no switches, so the sound is live.
            if (args == null) return OutputMode.Live;
            int i = Array.IndexOf(args, "-audio");
            // An "-audio" given as the last argument has no value and counts as absent. A value
            // other than off or loud changes nothing.
            string mode = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            if (mode == "off") return OutputMode.Off;
            bool auto = Array.IndexOf(args, "-autopilot") >= 0 ||
                        Array.IndexOf(args, "-record") >= 0 ||
                        Array.IndexOf(args, "-feedbackLab") >= 0 ||
                        Array.IndexOf(args, "-riglab") >= 0;
            // "-audio loud" only matters in an automatic run; outside one the sound is live
            // anyway.
            return auto && mode != "loud" ? OutputMode.Muted : OutputMode.Live;
        }

        public enum OutputMode { Off, Muted, Live }
        /// <summary>
        /// Read once from the process's command line at type initialisation, so the mode is fixed
        /// for the whole run.
        /// </summary>
        public static OutputMode Mode { get; } = DecideOutput(Environment.GetCommandLineArgs());

        public static string ModeLine => "output: " + (Mode == OutputMode.Muted ? "muted" : Mode == OutputMode.Live ? "live" : "off");

        /// <summary>The live source. Null until Awake and after destroy.</summary>
        public static RideAudioOutput Instance { get; private set; }

        public static bool AudioOff => Mode == OutputMode.Off;

        /// <summary>True mixes what the audio system had already put in the buffer back in after the stage, unless the output is muted.</summary>
        public static volatile bool PassThrough;

        void Awake()
        {
            // Instance is set before the off check, so it is non-null even when the sound is off.
            Instance = this;
            if (source == null) source = FindAnyObjectByType<RideFeedbackSource>();
            tuning = LoadTuning(tuning);
            Debug.Log($"[Feedback] sound {ModeLine}" +
                      (Mode == OutputMode.Muted ? " (an automatic run: the sound is rendered and measured, the speakers get silence; -audio loud to hear it)" :
                       Mode == OutputMode.Off ? " (-audio off: no engine)" : ""));
            if (AudioOff)
            {
                Debug.Log("[Feedback] -audio off: no ride sound");
                // With the component disabled and no engine built, Start warms nothing and every
                // callback returns at its null-engine check.
                enabled = false;
                return;
            }
            // The cap runs before the samples and the engine read the output rate, so both use the
            // rate after any reset.
            CapSampleRate();
            // This sets RideAudioSamples.Shared before the engine is constructed.
            LoadSnowSamples();
            state = RideAudioModelState.Create((uint)seed);
            // This is the rate after the cap. If the device refused, it is whatever the device
            // runs at.
            builtRate = AudioSettings.outputSampleRate;
            var built = System.Diagnostics.Stopwatch.StartNew();
            engine = new RideAudioEngine(builtRate, tuning, (uint)seed) { Metering = false };
            built.Stop();
            stage.Muted = Mode == OutputMode.Muted;
            stage.SampleRate = builtRate;
            focusFade.SampleRate = builtRate;
            soundOn = tuning.soundOn;
            // Without this, the switch gain would start at 1 and ramp down over the first buffers
            // when the tuning starts with the sound off.
            stage.SetSwitchNow(soundOn);
            // The handler is attached only after the cap's reset and the first build, so the reset
            // does not queue a second build.
            AudioSettings.OnAudioConfigurationChanged += OnAudioConfigurationChanged;
            AudioSettings.GetDSPBufferSize(out int bufferLength, out int bufferCount);
            var cfg = AudioSettings.GetConfiguration();
            Debug.Log($"[Feedback] audio device: {AudioSettings.outputSampleRate} Hz, speaker mode {AudioSettings.speakerMode} (driver {AudioSettings.driverCapabilities}), " +
                      $"DSP buffer {bufferLength} frames x {bufferCount}, config buffer {cfg.dspBufferSize}; engine built in {built.Elapsed.TotalMilliseconds:0.0} ms; " +
                      $"AudioSources in the scene: {FindObjectsByType<AudioSource>(FindObjectsInactive.Include).Length}");
        }

        /// <summary>Recorded snow sounds come from snowClips (AudioClips in the data, set by the scene builder) and snowManifest. The samples are read from the AudioClips into plain arrays here; without them the snow sounds are synthesized.</summary>
        void LoadSnowSamples()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (snowManifest == null || snowClips == null || snowClips.Length == 0)
            {
                Debug.LogWarning($"[Feedback] recorded snow sounds: none in the scene (manifest {snowManifest != null}, clips {snowClips?.Length ?? 0}); the snow sounds are synthesized");
                return;
            }
            var s = RideAudioSamples.Load(snowManifest.text, ClipSamples, out string info);
            if (s == null || !s.Complete)
            {
                Debug.LogError($"[Feedback] recorded snow sounds not loaded: {info ?? "a role is missing"}; the snow sounds are synthesized");
                return;
            }
            s.HissTopTable(AudioSettings.outputSampleRate);
            RideAudioSamples.Shared = s;
            Debug.Log($"[Feedback] recorded snow sounds: {s.Describe()}, loaded in {sw.Elapsed.TotalMilliseconds:0.0} ms; switch " +
                      (tuning.snowSounds == RideSnowSounds.Recorded ? "recorded" : "synthesized"));
        }

        /// <summary>One named snow clip's mono samples from the build's AudioClips; null means absent.</summary>
        float[] ClipSamples(string file)
        {
            // Clips match on the file name without its extension; the first clip with that name
            // wins.
            string name = System.IO.Path.GetFileNameWithoutExtension(file);
            foreach (var clip in snowClips)
            {
                if (clip == null || clip.name != name) continue;
                // A clip whose data is not yet loaded is loaded here, synchronously.
                if (clip.loadState != AudioDataLoadState.Loaded && !clip.LoadAudioData())
                {
                    Debug.LogError($"[Feedback] snow clip {name}: its data does not load ({clip.loadState})");
                    return null;
                }
                // GetData fills channel-interleaved frames from offset 0, so the buffer holds
                // samples times channels values.
                var raw = new float[clip.samples * clip.channels];
                if (!clip.GetData(raw, 0))
                {
                    Debug.LogError($"[Feedback] snow clip {name}: GetData failed");
                    return null;
                }
                // A mono clip is returned as read, with no copy.
                if (clip.channels == 1) return raw;
                var mono = new float[clip.samples];
                for (int i = 0; i < clip.samples; i++)
                {
                    float sum = 0f;
                    for (int c = 0; c < clip.channels; c++) sum += raw[i * clip.channels + c];
                    // Channels are averaged, not summed, so the mono stays within the clips'
                    // range: stereo 0.5 and -0.1 give 0.2.
                    mono[i] = sum / clip.channels;
                }
                return mono;
            }
            Debug.LogError($"[Feedback] snow clip {name} is not in the scene's list");
            return null;
        }

        /// <summary>Runs the sound path once before the ride so its first use costs nothing later.</summary>
        void Start()
        {
            if (!enabled || engine == null) return;
            float ms = WarmUp();
            Debug.Log($"[Feedback] warm-up: sound {ms:0.00} ms ({FeedbackWarmUp.Frames.Length} frames through a scratch model state; one level-0 shot queued)");
        }

        /// <summary>Warms the live engine; returns the milliseconds it took.</summary>
        public float WarmUp()
        {
            var e = engine;
            if (e == null) return 0f;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            // This acts on the live engine: it gets a silent frame and one queued shot before the
            // first LateUpdate.
            WarmUp(e, tuning, (uint)seed, Time.unscaledTimeAsDouble);
            return (float)((System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
        }

        /// <summary>Steps a scratch model state through the warm-up frames, sets a silent frame and queues one level-0 shot.</summary>
        public static void WarmUp(RideAudioEngine e, RideAudioTuning tuning, uint seed, double now)
        {
            // The scratch state has its own seed (seed + 7, wrapping as uint), so the warm-up
            // never advances the live model's state.
            var scratch = RideAudioModelState.Create(seed + 7u);
            var scratchTriggers = new RideAudioTriggerList();
            var frames = FeedbackWarmUp.Frames;
            for (int i = 0; i < frames.Length; i++)
                RideAudioModel.Step(ref scratch, frames[i], tuning, scratchTriggers);
            e.SetFrame(RideAudioModel.Silent(tuning), now);
            e.Trigger(RideAudioShot.Grab, 0f, 1f, 0f);
        }

        /// <summary>A feedback.audio.json (StreamingAssets, then -feedback) overwrites the given defaults; -snowSounds then sets the snow sounds switch.</summary>
        public static RideAudioTuning LoadTuning(RideAudioTuning defaults)
        {
            // The tuning is cloned, so the caller's defaults object is left unchanged.
            var t = defaults != null ? defaults.Clone() : new RideAudioTuning();
            // FromJsonOverwrite only replaces the fields a file names. The order sets precedence:
            // the inspector first, then StreamingAssets, then -feedback.
            Overwrite(t, System.IO.Path.Combine(Application.streamingAssetsPath, "Feedback", TuningFile), false);
            var path = SwitchValue("-feedback");
            if (!string.IsNullOrEmpty(path))
                Overwrite(t, System.IO.Directory.Exists(path) ? System.IO.Path.Combine(path, TuningFile) : path, true);
            var ss = SwitchValue("-snowSounds");
            // -snowSounds is applied after both files, so it overrides their switch.
            if (ss != null)
            {
                if (ApplySnowSounds(t, ss)) Debug.Log($"[Feedback] -snowSounds {ss}: the snow sounds are {t.snowSounds}");
                else Debug.LogError($"[Feedback] -snowSounds {ss}: not recorded or synth; left {t.snowSounds}");
            }
            return t;
        }

        /// <summary>The -snowSounds lever is the tuning's snowSounds switch.</summary>
        public static bool ApplySnowSounds(RideAudioTuning t, string value) => RideAudioTuning.ApplySnowSounds(t, value);

        /// <summary>Overwrite t from an existing file, else leave it (and say why when asked).</summary>
        static void Overwrite(RideAudioTuning t, string path, bool fromCommandLine)
        {
            try
            {
                // A missing StreamingAssets file is expected and stays silent; only a missing
                // -feedback file is an error.
                if (!System.IO.File.Exists(path))
                {
                    if (fromCommandLine) Debug.LogError($"[Feedback] -feedback {path}: no such file");
                    return;
                }
                JsonUtility.FromJsonOverwrite(System.IO.File.ReadAllText(path), t);
                if (fromCommandLine) Debug.Log($"[Feedback] -feedback {path}: audio tuning read");
            }
            catch (Exception e)
            {
                // A read or parse error is logged and not rethrown; t keeps whatever it held when
                // the error was thrown.
                Debug.LogError($"[Feedback] {path} not read: {e.Message}");
            }
        }

        /// <summary>The value after a command-line switch, null when absent or last.</summary>
        public static string SwitchValue(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            // A switch given last has no value and yields null, the same as an absent one.
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        public RideAudioEngine Engine => engine;

        /// <summary>A device rate above 48 kHz is asked down to MaxSampleRate. If the device refuses, builtRate follows what the device reports.</summary>
        static void CapSampleRate()
        {
            int was = AudioSettings.outputSampleRate;
            // Rates at or below 48 kHz are kept as they are; only faster devices are reset.
            if (was <= MaxSampleRate) return;
            var cfg = AudioSettings.GetConfiguration();
            cfg.sampleRate = MaxSampleRate;
            bool ok = AudioSettings.Reset(cfg);
            Debug.Log($"[Feedback] output at {was} Hz; asked for {MaxSampleRate} Hz: " +
                      (ok ? $"now {AudioSettings.outputSampleRate}" : "refused") +
                      ". Set ProjectSettings/AudioManager's sample rate to 48000 to skip this.");
        }

        /// <summary>A device route change rebuilds the engine at the new rate on the thread pool. The rebuild is generation-guarded: one still in flight when the next change comes is dropped, and none lands after destroy.</summary>
        void OnAudioConfigurationChanged(bool deviceWasChanged)
        {
            // This also fires on device changes that keep the rate. Those keep the current engine.
            int now = AudioSettings.outputSampleRate;
            if (now == builtRate) return;
            builtRate = now;
            // Until the worker's engine lands, callbacks leave the buffer as the audio system
            // filled it: no stage, no focus fade.
            engine = null;
            // Each change takes a new generation; a build whose generation is no longer current is
            // dropped.
            int gen = ++buildGeneration;
            // The seed is copied, but tu is the same tuning object the main thread keeps using.
            var tu = tuning; int sd = seed;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    var e = new RideAudioEngine(now, tu, (uint)sd) { Metering = false };
                    if (!destroyed && gen == Volatile.Read(ref buildGeneration)) engine = e;
                }
                catch (Exception e) { Debug.LogException(e); }
            });
        }

        // --- per frame, on the main thread: model step, frame and triggers to the engine ---
        void LateUpdate()
        {
            // Copied every frame, even with no engine, so the audio thread reads a volatile flag
            // rather than the tuning.
            soundOn = tuning.soundOn;
            var e = engine;
            if (e == null || source == null) return;
            long t0 = Feedback.FeedbackCost.Begin();
            var input = source.Current;
            var fr = RideAudioModel.Step(ref state, input, tuning, triggers);
            e.SetFrame(fr, Time.unscaledTimeAsDouble);
            for (int i = 0; i < triggers.Count; i++) e.Trigger(triggers.items[i]);
            Feedback.FeedbackCost.End(t0, Feedback.FeedbackCost.Part.Sound);
        }

        /// <summary>Runs on the audio thread, after the audio system has filled the buffer: the engine renders the ride sound, RideSoundGain scales it, then the stage and the focus fade apply.</summary>
        void OnAudioFilterRead(float[] data, int channels)
        {
            var e = engine;
            if (e == null) return;
            // Decided once per buffer. A muted output never mixes the pass-through back in.
            bool pass = PassThrough && !stage.Muted;
            if (pass)
            {
                // Allocates on the audio thread only on the first buffer and when the buffer
                // length changes.
                if (passBuffer == null || passBuffer.Length != data.Length) passBuffer = new float[data.Length];
                // The copy keeps what the audio system had put in the buffer before the engine
                // renders into it.
                Array.Copy(data, passBuffer, data.Length);
            }
            if (!threadProbed) ProbeAudioThread();
            // Reads 0 once the clock has failed, so the CPU total stops growing.
            long cpu0 = ThreadCpuNs();
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            e.Render(data, channels);
            long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
            liveCpuNs += ThreadCpuNs() - cpu0;
            if (liveBuffers == 0) liveFirstTicks = t0;
            liveLastTicks = t1;
            liveRenderTicks += t1 - t0;
            liveBuffers++;
            liveChannels = channels;
            liveFrames = channels > 0 ? data.Length / channels : 0;
            liveSamples += data.Length;
            // This metering is of the engine's raw render, before RideSoundGain and the stage. The
            // peak is a running maximum over the whole run.
            float pk = livePeak;
            double sq = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float a = data[i] < 0 ? -data[i] : data[i];
                if (a > pk) pk = a;
                sq += data[i] * data[i];
            }
            livePeak = pk;
            liveSumSq += sq;
            liveSumSqCount += data.Length;
            float gain = RideSoundGain;
            if (gain != 1f)
                for (int i = 0; i < data.Length; i++) data[i] *= gain;
            // The stage runs before the pass-through mix, so the switch fade and mute never touch
            // the passed-through sound.
            stage.Process(data, channels, soundOn);
            if (pass)
                for (int i = 0; i < data.Length; i++) data[i] += passBuffer[i];
            // The focus fade runs last, so it covers the pass-through too.
            focusFade.Process(data, channels, AppFocused);
        }

        void OnApplicationFocus(bool focus)
        {
            AppFocused = focus;
        }

        void OnApplicationPause(bool paused)
        {
            // Resuming does not restore focus; only OnApplicationFocus sets it back to true.
            if (paused) AppFocused = false;
        }

        /// <summary>The audio thread, probed the first time a callback runs, from that thread itself.</summary>
        void ProbeAudioThread()
        {
            threadProbed = true;
            audioThreadId = Thread.CurrentThread.ManagedThreadId;
            // qos -2 records that the call threw (for example, libSystem cannot be loaded); -1
            // means not probed yet.
            try { pthread_get_qos_class_np(pthread_self(), out qos, out _); }
            catch (Exception) { qos = -2; }
        }

        const string LibSystem = "/usr/lib/libSystem.B.dylib";
        const int ClockThreadCpu = 16;

        [DllImport(LibSystem)] static extern IntPtr pthread_self();
        [DllImport(LibSystem)] static extern int pthread_get_qos_class_np(IntPtr thread, out int qos, out int relPri);
        [DllImport(LibSystem)] static extern ulong clock_gettime_nsec_np(int clock);

        /// <summary>This thread's CPU clock in ns; 0 once the clock call has failed.</summary>
        long ThreadCpuNs()
        {
            // After the first failure, no further native call is tried.
            if (cpuClockFailed) return 0;
            try { return (long)clock_gettime_nsec_np(ClockThreadCpu); }
            catch (Exception) { cpuClockFailed = true; return 0; }
        }

        /// <summary>After three seconds the device's callbacks have run: the live diagnostic is on the console alongside the measured render clock.</summary>
        void Update()
        {
            if (statsLogAt > 0f && Time.realtimeSinceStartup > statsLogAt)
            {
                // -1 disarms the check, so the line is logged once.
                statsLogAt = -1f;
                Debug.Log($"[Feedback] live audio after 3 s: {LiveStats().Replace("\n", "; ")}");
            }
        }

        void OnApplicationQuit()
        {
            if (enabled) Debug.Log($"[Feedback] live audio at quit: {LiveStats().Replace("\n", "; ")}");
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            destroyed = true;
            AudioSettings.OnAudioConfigurationChanged -= OnAudioConfigurationChanged;
            // A callback already running keeps its local engine reference; later callbacks see
            // null and return.
            engine = null;
        }

        /// <summary>Counters of what OnAudioFilterRead has rendered: the buffer size and rate say how much time each callback has, the render clock says how much of it this render uses.</summary>
        public string LiveStats()
        {
            var e = engine;
            double wall = (liveLastTicks - liveFirstTicks) / (double)System.Diagnostics.Stopwatch.Frequency;
            // Audio seconds are samples over channels over the rate: 96000 stereo samples at 48000
            // Hz give 1.000 s. After a rate change, all samples are divided by the new rate.
            double audio = liveFrames > 0 && builtRate > 0 ? liveSamples / (double)Mathf.Max(1, liveChannels) / builtRate : 0;
            double renderMs = liveRenderTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            double rmsFs = liveSumSqCount > 0 ? Math.Sqrt(liveSumSq / liveSumSqCount) : 0;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return $"live_buffers {liveBuffers}\n" +
                   $"channels {liveChannels}\n" +
                   $"frames_per_buffer {liveFrames}\n" +
                   $"sample_rate {builtRate}\n" +
                   $"audio_seconds {audio.ToString("0.000", inv)}\n" +
                   $"wall_seconds_first_to_last_buffer {wall.ToString("0.000", inv)}\n" +
                   $"peak_dbfs {AudioMath.GainToDb(livePeak).ToString("0.0", inv)}\n" +
                   $"rms_dbfs {AudioMath.GainToDb((float)rmsFs).ToString("0.0", inv)}\n" +
                   $"render_ms_total {renderMs.ToString("0.0", inv)}\n" +
                   $"render_pct_of_real_time {(audio > 0 ? 100 * renderMs / 1000 / audio : 0).ToString("0.000", inv)}\n" +
                   $"render_us_per_buffer {(liveBuffers > 0 ? renderMs * 1000 / liveBuffers : 0).ToString("0.0", inv)}\n" +
                   // qos stays -1 until the first callback has probed the audio thread.
                   $"render_thread_cpu_ms_total {(cpuClockFailed ? "n/a" : (liveCpuNs / 1e6).ToString("0.0", inv))}\n" +
                   $"audio_thread_qos_class 0x{qos:x}\n" +
                   $"audio_thread_managed_id {audioThreadId}\n" +
                   ModeLine +
                   $"\nsnow_sounds {(tuning.snowSounds == RideSnowSounds.Recorded ? "recorded" : "synthesized")}" +
                   (e != null && e.HasRecorded ? "" : " (no recordings loaded: synthesized)") + "\n" +
                   $"output_peak_dbfs {AudioMath.GainToDb(stage.Peak).ToString("0.0", inv)}\n" +
                   $"output_rms_dbfs {AudioMath.GainToDb((float)stage.Rms).ToString("0.0", inv)}\n" +
                   $"output_nonzero_samples {stage.NonZero}\n";
        }

        RideAudioModelState state;

        // --- dev feedback: a gain on the rendered ride sound, before the stage ---
        public static volatile float RideSoundGain = 1f;

        /// <summary>The app window's focus, set from the main thread by OnApplicationFocus / OnApplicationPause and read on the audio thread to drive the focus fade; starts focused.</summary>
        public static volatile bool AppFocused = true;

        readonly RideAudioTriggerList triggers = new RideAudioTriggerList();
        int builtRate;
        int buildGeneration;
        volatile bool destroyed;
        long liveBuffers, liveSamples, liveRenderTicks, liveFirstTicks, liveLastTicks;
        int liveChannels, liveFrames;
        float livePeak;
        double liveSumSq;
        long liveSumSqCount;
        bool threadProbed;
        bool cpuClockFailed;
        int qos = -1, audioThreadId;
        long liveCpuNs;
        float[] passBuffer;
        readonly RideAudioFocusFade focusFade = new RideAudioFocusFade();
        volatile RideAudioEngine engine;  // replaced wholesale on config changes; the audio thread reads a volatile reference
        readonly RideAudioOutputStage stage = new RideAudioOutputStage();
        volatile bool soundOn = true;
        float statsLogAt = 3f;
    }
}
