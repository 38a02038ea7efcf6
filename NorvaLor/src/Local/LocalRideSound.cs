/*
 * Produces one rider's ride sound. LateUpdate steps a ride audio model from the feedback source
 * and passes its frame and triggers to an engine, and OnAudioFilterRead renders that engine on the
 * audio thread. The rendered audio is trimmed, passed through an on/off stage, added to the
 * incoming data through a peak limiter, and then faded by the round's pause state. The engine,
 * soundOn and closing are volatile because both threads read them. When the output rate changes, a
 * thread-pool job rebuilds the engine and limiter, and a generation ticket lets only the newest
 * job install its result.
 */
using System.Threading;
using NorvaLor.Feedback;
using UnityEngine;

namespace NorvaLor.Local {
/// <summary>One local rider's sound output. When the output rate changes the engine is rebuilt for the new rate
/// instead of reusing one built for the previous rate.</summary>
[DefaultExecutionOrder(205)]
public sealed class LocalRideSound : MonoBehaviour {
    RideFeedbackSource source; RideAudioOutput output; volatile RideAudioEngine engine; RideAudioModelState state = RideAudioModelState.Create(1907);
    readonly RideAudioTriggerList triggers = new();
    readonly RideAudioOutputStage stage = new();
    readonly RideAudioOutputStage pauseStage = new();
    PeakLimiter limiter; float[] buffer; volatile bool soundOn, closing; int rate, generation;
    public void Bind(RideFeedbackSource source, RideAudioOutput output) {
        this.source = source; this.output = output;
        // With audio off, the component is disabled before any rate, stage, limiter or engine is
        // set up.
        if (RideAudioOutput.AudioOff) { enabled = false; return; }
        rate = AudioSettings.outputSampleRate;
        stage.SampleRate = rate; pauseStage.SampleRate = rate;
        stage.Muted = RideAudioOutput.Mode == RideAudioOutput.OutputMode.Muted;
        soundOn = output.tuning.soundOn; stage.SetSwitchNow(soundOn);
        limiter = new(output.tuning.limiterThresholdDb, output.tuning.limiterReleaseMs, rate, 0.5f);
        engine = new(rate, output.tuning, 1907u, null) { Metering = false };
    }
    void LateUpdate() {
        if (output == null || source == null || RideAudioOutput.AudioOff) return;
        int currentRate = AudioSettings.outputSampleRate;
        if (currentRate != rate) {
            // Clearing the engine makes the audio thread output only the pause-faded incoming data
            // until the replacement arrives.
            rate = currentRate; engine = null; stage.SampleRate = rate; pauseStage.SampleRate = rate;
            int ticket = ++generation; var tuning = output.tuning;
            // The replacement is built off the main thread; only the latest generation is installed.
            ThreadPool.QueueUserWorkItem(_ => {
                var replacement = new RideAudioEngine(currentRate, tuning, 1907u, null) { Metering = false };
                var replacementLimiter = new PeakLimiter(tuning.limiterThresholdDb, tuning.limiterReleaseMs, currentRate, 0.5f);
                // A job is discarded if the component is closing or a newer rate change has bumped
                // generation.
                if (!closing && ticket == generation) { limiter = replacementLimiter; engine = replacement; }
            });
        }
        // The engine is copied into a local so a concurrent swap cannot change it partway through
        // the frame.
        soundOn = output.tuning.soundOn; var current = engine; if (current == null) return;
        var model = RideAudioModel.Step(ref state, source.Current, output.tuning, triggers);
        // The street layer is not part of this rider's output.
        model.streetGain = 0;
        current.SetFrame(model, Time.unscaledTimeAsDouble);
        for (int i = 0; i < triggers.Count; i++) current.Trigger(triggers.items[i]);
    }
    void OnAudioFilterRead(float[] data, int channels) {
        var rider = engine;
        // closing is checked after the engine is read, so a destroyed component leaves data
        // untouched.
        if (closing) return;
        if (rider == null) { PauseMix(data, channels, LocalRoundAudio.Paused, pauseStage); return; }
        // The scratch buffer is reallocated only when the block length changes.
        if (buffer == null || buffer.Length != data.Length) buffer = new float[data.Length];
        rider.Render(buffer, channels);
        float trim = RideAudioOutput.RideSoundGain; if (trim != 1) for (int i = 0; i < buffer.Length; i++) buffer[i] *= trim;
        stage.Process(buffer, channels, soundOn); Mix(data, buffer, channels, limiter);
        PauseMix(data, channels, LocalRoundAudio.Paused, pauseStage);
    }
    /// <summary>Fades the whole mix out while the round is paused and back in when it resumes.</summary>
    public static void PauseMix(float[] data, int channels, bool paused, RideAudioOutputStage fade) => fade.Process(data, channels, !paused);
    public static void Mix(float[] destination, float[] rider, int channels, PeakLimiter limiter) {
        for (int i = 0; i < destination.Length; i++) destination[i] += rider[i];
        // The limiter runs once per frame on a sample pair. Mono gives it a throwaway copy as the
        // second sample, and with more than two channels only the first two of each frame are
        // passed.
        for (int frame = 0; frame < destination.Length; frame += channels)
            if (channels > 1) limiter.Process(ref destination[frame], ref destination[frame + 1]);
            else { float second = destination[frame]; limiter.Process(ref destination[frame], ref second); }
    }
    /// <summary>
    /// Bumping generation here makes any rebuild still in flight fail its ticket check.
    /// </summary>
    void OnDestroy() { closing = true; generation++; engine = null; }
}
}
