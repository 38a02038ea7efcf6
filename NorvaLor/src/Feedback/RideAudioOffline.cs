using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The ride sound rendered away from the device, as the device would hear it: one call a
    /// frame renders the frame's share of samples (what the engine plays while the frame runs,
    /// under the last frame's target) into a sink, a scratch buffer at a time, then steps the
    /// model at the frame's end and hands its frame and shots to the engine for what follows. The
    /// share is the frame's dt at the rate, or exactly rate / captureFps in capture mode; the
    /// fraction carries to the next frame, so no sample is lost or doubled over a take.
    /// </summary>
    public sealed class RideAudioOffline
    {
        readonly int rate;
        readonly int captureFps;
        readonly RideAudioTuning tuning;
        readonly RideAudioTriggerList triggers = new RideAudioTriggerList();
        RideAudioModelState state;
        double owed;

        public RideAudioEngine Engine { get; }
        public RideAudioFrame LastFrame { get; private set; }
        public long SamplesRendered { get; private set; }

        public RideAudioOffline(int rate, RideAudioTuning tuning, uint seed, int captureFps)
        {
            this.rate = rate;
            this.captureFps = captureFps;
            this.tuning = tuning ?? new RideAudioTuning();
            state = RideAudioModelState.Create(seed);
            Engine = new RideAudioEngine(rate, this.tuning, seed);
        }

        public void RenderFrame(in RideFeedbackInput input, float[] scratch, IAudioSink sink)
        {
            owed += captureFps > 0 ? rate / (double)captureFps : Math.Max(0f, AudioMath.Finite(input.dt, 0f)) * (double)rate;
            int frames = (int)owed;
            owed -= frames;
            int piece = scratch.Length / 2;
            while (frames > 0)
            {
                int n = Math.Min(piece, frames);
                Engine.Render(scratch, 0, n, 2);
                sink?.Write(scratch, 0, n * 2);
                frames -= n;
                SamplesRendered += n;
            }
            var fr = RideAudioModel.Step(ref state, in input, tuning, triggers);
            LastFrame = fr;
            Engine.SetFrame(in fr, SamplesRendered / (double)rate);
            for (int k = 0; k < triggers.Count; k++) Engine.Trigger(in triggers.items[k]);
        }
    }
}
