using System;
using System.Threading;

namespace NorvaLor.Feedback
{
    // =========================================================================
    // RideAudioEngine -- the renderer behind the OnAudioFilterRead callback.
    //
    // Main thread:  SetFrame / Trigger / SetMasterDb.
    // Audio thread: Render(data, channels) ONLY. No Unity API, no allocation.
    //
    // Signal path per sample: every locomotion layer -> the bus; the bus times
    // the master trim, then the shots are added, then the master / reset fade
    // and the peak limiter.
    // =========================================================================
    public sealed class RideAudioEngine
    {
        public const int Block = 16;
        public const int LayerCount = 9;
        private const int RingSize = 64;
        private const int MaxShotVoices = 24;
        private const float PanicLevel = 10000f;

        private readonly int fs;
        private readonly RideAudioTuning t;

        private readonly RideAudioTrigger[] ring = new RideAudioTrigger[64];
        private int ringHead;       // main thread writes, audio thread reads
        private int ringTail;       // audio thread writes, main thread reads
        private double mainTime;    // main thread's latest time (stale triggers)
        private readonly double shotMaxAge;
        private int resetOverflow;  // a Reset that found the queue full
        private int resetOverflowHead;  // ringTail to restore: discards the queue

        private RideAudioFrame target;
        private float wSyn = 1f;    // cross-fade weights of the synthetic and recorded voices
        private float wRec;
        private bool synOn = true;
        private bool recOn;         // wRec > 0: the recorded voices WILL be read
        private float panL = 1f;
        private float panR = 1f;
        private float duck = 1f;

        private readonly GlideVoice glide;
        private readonly CarveVoice carve;
        private readonly ScrapeVoice scrape;
        private readonly WindVoice wind;
        private readonly ClothVoice cloth;
        private readonly RailVoice rail;
        private readonly PressVoice press;
        private readonly StreetVoice street;

        // RECORDED voices, built only from a COMPLETE sample library; the
        // synthesis is always built as well, as the fallback.
        private readonly HissSampleVoice sHiss;
        private readonly CarveSampleVoice sCarve;
        private readonly ScrapeSampleVoice sScrape;

        // The recorded-versus-synthetic mix fades over this long.
        public const float RecordedFadeMs = 50f;
        private float recMix;
        private float recStep;

        // Gain smoothers, one per layer.
        private Smoother gGlide, gCarve, gScrape, gPlough, gWind, gCloth, gRail, gPress, gStreet;

        // One-pole smoothers for the continuous tone inputs.
        private float toneA;
        private float sGlideTop, sGlideGrain, sCarveHz, sGrowl, sGrowlHz, sPan;
        private float sScrapeTop, sScrapeGrain;
        private float sWhistle, sWhistleHz;
        private float sClothRate, sRailPitch;

        // master fades the bus in and out with the frame's master switch.
        // masterTarget is the main thread's trim target; masterTrim glides
        // toward it a sample at a time, so a change slews rather than clicks.
        private Ramp master;
        private float masterStep;
        private float masterTrim;
        private volatile float masterTarget;
        private float masterGlide;
        private readonly PeakLimiter limiter;

        // Audio-thread only from here down.
        private int blockLeft;
        private AudioRng rng;
        private readonly RideAudioShotBank bank;
        private bool resetPending;
        private float duckStep;
        private readonly RideAudioEngine.ShotVoice[] shots = new ShotVoice[24];
        private readonly int[] lastVariation = new int[17];

        // Metering: power, gain and peak per layer. true = accumulate them.
        public bool Metering = true;

        // A bit per layer, bit k = layer k audible, bit 8 = the shots.
        // Default: every layer audible.
        public int LayerMask = ~0;

        public readonly double[] MeterPower = new double[LayerCount];
        public readonly double[] MeterGain = new double[LayerCount];
        public readonly float[] MeterPeak = new float[LayerCount];
        public long MeterSamples;

        public int Panics { get; private set; }       // the bus ran away
        public int StaleShots { get; private set; }   // too old to play: dequeued, gone
        public int OverflowResets { get; private set; }   // a Reset that found the queue full

        public int Latency { get { return limiter.Latency; } }
        public int SampleRate { get { return fs; } }
        public RideAudioShotBank Bank { get { return bank; } }

        // A complete recorded library is loaded.
        public bool HasRecorded { get { return sHiss != null; } }
        public float RecordedMix { get { return recMix; } }

        // Read-only access to the recorded scrape voice.
        public ScrapeSampleVoice RecordedScrape { get { return sScrape; } }

        public RideAudioEngine(int sampleRate, RideAudioTuning tuning, uint seed = 1, RideAudioSamples samples = null)
        {
            // Floored at 8000 Hz, so a lower or zero rate still gives a working engine.
            fs = Math.Max(8000, sampleRate);
            t = tuning ?? new RideAudioTuning();
            rng = new AudioRng(seed * 2654435761u + 7u);
            // Samples per second divided by Block. The tone smoothers step once per block, so this
            // is blocks per second.
            float tau = fs / 16f;
            bank = new RideAudioShotBank(fs, 5351397u);
            // seed * 31 + k gives each voice its own seed for one engine seed. k runs 1..8 and
            // 11..13, so no two seeds collide.
            glide = new GlideVoice(t, fs, tau, seed * 31u + 1u);
            carve = new CarveVoice(t, fs, seed * 31u + 2u);
            scrape = new ScrapeVoice(t, fs, tau, seed * 31u + 3u);
            wind = new WindVoice(t, fs, tau, seed * 31u + 4u);
            cloth = new ClothVoice(t, fs, seed * 31u + 5u);
            rail = new RailVoice(t, fs, seed * 31u + 6u);
            press = new PressVoice(t, fs, tau, seed * 31u + 7u);
            street = new StreetVoice(fs, tau, seed * 31u + 8u);

            // A null argument means the shared loaded library; Shared is null
            // when nothing loaded, and Complete is false on a partial result.
            samples = samples ?? RideAudioSamples.Shared;
            if (samples != null && samples.Complete) {
                sHiss = new HissSampleVoice(samples, t, fs, seed * 31u + 11u);
                sCarve = new CarveSampleVoice(samples, t, fs, seed * 31u + 12u);
                sScrape = new ScrapeSampleVoice(samples, t, fs, tau, seed * 31u + 13u);

                // The recorded ratchet files replace the shot bank's ratchet.
                var rc = samples.Of(RideAudioSamples.Role.Ratchet);
                float[][] rg = new float[rc.Length][];
                // Each recorded ratchet file's samples become one variation of the shot bank's
                // ratchet.
                for (int q = 0; q < rc.Length; q++) rg[q] = rc[q].data;
                bank.SetRecorded(RideAudioShot.Ratchet, rg, samples.SampleRate);
            }

            // The recorded mix moves a block at a time over RecordedFadeMs.
            recStep = Block / Math.Max(1f, RecordedFadeMs * 0.001f * fs);

            float gRise = t.gainRiseMs * 0.001f, gFall = t.gainFallMs * 0.001f;
            float wTau = t.windMs * 0.001f;
            gGlide.Set(gRise, gFall, fs);
            gCarve.Set(gRise, gFall, fs);
            gScrape.Set(gRise, gFall, fs);
            gPlough.Set(gRise, gFall, fs);
            gRail.Set(gRise, gFall, fs);
            gPress.Set(gRise, gFall, fs);
            gWind.Set(wTau, wTau, fs);
            gCloth.Set(wTau, wTau, fs);
            gStreet.Set(wTau, wTau, fs);
            // toneMs becomes a time constant in blocks. At 48000 Hz there are 3000 blocks per
            // second, so 50 ms is 150 blocks and toneA = 1 - exp(-1/150) ≈ 0.0066.
            toneA = 1f - (float)Math.Exp(-1.0 / (Math.Max(1e-3, t.toneMs * 0.001) * tau));

            limiter = new PeakLimiter(t.limiterThresholdDb, t.limiterReleaseMs, fs, 0.5f);
            // The fade runs for pauseFadeMs less the limiter latency, so together with the
            // limiter's delay it ends within pauseFadeMs. For example, 100 ms at 48000 Hz with 240
            // samples of latency is 1/4560 per sample.
            masterStep = 1f / Math.Max(1f, t.pauseFadeMs * 0.001f * fs - limiter.Latency);
            masterTrim = AudioMath.DbToGain(t.masterDb);
            masterTarget = masterTrim;
            // A one-pole with a 20 ms time constant, stepped per sample: at 48000 Hz it is 1 -
            // exp(-1/960) ≈ 0.00104.
            masterGlide = 1f - (float)Math.Exp(-1.0 / (0.020 * fs));
            // The same arithmetic for the reset duck, over resetFadeMs.
            duckStep = 1f / Math.Max(1f, t.resetFadeMs * 0.001f * fs - limiter.Latency);
            shotMaxAge = Math.Max(0.0, t.shotMaxAgeMs) * 0.001;
            target = RideAudioModel.Silent(t);
            // The tone smoothers start at the silent frame's values, not at zero, so the first
            // blocks do not sweep up from 0 Hz.
            SnapTones();
            // The starting mix is set directly, with no fade.
            SetRecordedMix(sHiss != null && target.recorded > 0.5f ? 1f : 0f);

            // Half a second of voices before the first Render.
            Prime();
        }

        // Main thread. Sets the trim target; the render glides toward it.
        public void SetMasterDb(float db) { masterTarget = AudioMath.DbToGain(db); }

        // Main thread.
        public void SetFrame(in RideAudioFrame f) { target = f; }

        // Same per-frame call, with the clock the shot freshness test reads.
        public void SetFrame(in RideAudioFrame f, double time) { target = f; Volatile.Write(ref mainTime, time); }

        // Main thread. A full queue drops the shot; a Reset on a full queue
        // still goes through and discards the queue.
        public bool Trigger(RideAudioShot shot, float level, float pitch, float pan)
        {
            int head = ringHead;
            // The ring has 64 slots, and & 63 wraps the index. One slot always stays empty so that
            // head == tail means empty, which leaves room for 63 pending triggers.
            int next = (head + 1) & 63;
            if (next == Volatile.Read(ref ringTail)) {
                if (shot != RideAudioShot.Reset) return false;
                // resetOverflowHead is written before the flag, and the volatile write keeps that
                // order, so an audio thread that sees the flag also sees the head.
                resetOverflowHead = head;
                Volatile.Write(ref resetOverflow, 1);
                return true;
            }
            ring[head].shot = shot;
            ring[head].level = level;
            ring[head].pitch = pitch;
            ring[head].pan = pan;
            // Stamped with the clock from the last SetFrame(f, time). The overload without a time
            // leaves that clock unchanged.
            ring[head].time = mainTime;
            // The head is published last, so the audio thread never reads a slot whose fields are
            // still being written.
            Volatile.Write(ref ringHead, next);
            return true;
        }

        public bool Trigger(in RideAudioTrigger tr)
        {
            return Trigger(tr.shot, tr.level, tr.pitch, tr.pan);
        }

        public void ClearMeters()
        {
            for (int i = 0; i < LayerCount; i++) { MeterPower[i] = 0d; MeterGain[i] = 0d; MeterPeak[i] = 0f; }
            MeterSamples = 0;
        }

        // 1..8 channels; the first two get left / right, the rest silence,
        // mono gets their mean. Audio thread.
        public void Render(float[] data, int channels)
        {
            if (data == null || channels < 1) return;
            Render(data, 0, data.Length / channels, channels);
        }

        // The loop of Render with a start offset and a frame count. Block
        // state carries over between calls.
        public void Render(float[] data, int offset, int frames, int channels)
        {
            if (data == null || channels < 1) return;
            int writeIndex = offset;
            // Clamped to what fits after offset: 1024 floats of stereo from offset 0 allow 512
            // frames even if 600 are asked for.
            int framesLeft = Math.Min(frames, (data.Length - offset) / channels);
            while (framesLeft > 0) {
                // A block starts every 16 frames whatever the callback size, and the count carries
                // over between calls.
                if (blockLeft == 0) { BeginBlock(); blockLeft = Block; }
                int n = framesLeft < blockLeft ? framesLeft : blockLeft;
                for (int i = 0; i < n; i++) {
                    Sample(out float outL, out float outR);
                    // Mono gets the mean of left and right; channels past the second are silenced.
                    if (channels == 1) data[writeIndex] = 0.5f * (outL + outR);
                    else {
                        data[writeIndex] = outL;
                        data[writeIndex + 1] = outR;
                        for (int c = 2; c < channels; c++) data[writeIndex + c] = 0f;
                    }
                    writeIndex += channels;
                }
                blockLeft -= n;
                framesLeft -= n;
            }
        }

        // ------------------------------------------------------------------
        // AUDIO THREAD, top of every block: triggers, tone smoothing, the
        // recorded mix and the voices' per-block state.
        // ------------------------------------------------------------------
        private void BeginBlock()
        {
            Dequeue();
            // One copy per block, so all the tone inputs of a block come from the same frame.
            RideAudioFrame f = target;
            // At 48000 Hz this is 21600 Hz.
            float half = 0.45f * fs;   // under Nyquist with margin
            sGlideTop += toneA * (Tone(f.glideTopHz, 20f, half, sGlideTop) - sGlideTop);
            sGlideGrain += toneA * (Tone(f.glideGrainRate, 0f, 0.5f * fs, sGlideGrain) - sGlideGrain);
            sCarveHz += toneA * (Tone(f.carveHz, 20f, half, sCarveHz) - sCarveHz);
            sGrowl += toneA * (Tone(f.carveGrowl, 0f, 1f, sGrowl) - sGrowl);
            sGrowlHz += toneA * (Tone(f.carveGrowlHz, 0f, 200f, sGrowlHz) - sGrowlHz);
            sPan += toneA * (Tone(f.carvePan, -1f, 1f, sPan) - sPan);
            sScrapeTop += toneA * (Tone(f.scrapeTopHz, 20f, half, sScrapeTop) - sScrapeTop);
            sScrapeGrain += toneA * (Tone(f.scrapeGrainRate, 0f, 0.5f * fs, sScrapeGrain) - sScrapeGrain);
            sWhistle += toneA * (Tone(f.windWhistle, 0f, 1f, sWhistle) - sWhistle);
            sWhistleHz += toneA * (Tone(f.windWhistleHz, 20f, half, sWhistleHz) - sWhistleHz);
            sClothRate += toneA * (Tone(f.clothRateHz, 0f, 200f, sClothRate) - sClothRate);
            sRailPitch += toneA * (Tone(f.railPitch, 0.25f, 4f, sRailPitch) - sRailPitch);

            // Fade the recorded-versus-synthetic mix toward the frame's choice,
            // a block at a time over RecordedFadeMs. At exactly zero the
            // recorded voices are not even fed.
            float wantRec = sHiss != null && f.recorded > 0.5f ? 1f : 0f;
            if (recMix != wantRec)
                SetRecordedMix(wantRec > recMix ? Math.Min(wantRec, recMix + recStep)
                                                    : Math.Max(wantRec, recMix - recStep));
            if (synOn) {
                glide.Block(sGlideTop, sGlideGrain);
                carve.Block(sCarveHz, sGrowl, sGrowlHz);
                scrape.Block(sScrapeTop, sScrapeGrain);
            }
            if (recOn) {
                sHiss.Block(sGlideTop);
                sCarve.Block(sCarveHz);
                sScrape.Block(sScrapeTop, Gain(f.ploughGain));
            }
            wind.Block(sWhistle, sWhistleHz);
            cloth.Block(sClothRate);
            rail.Block(sRailPitch);
            // The press voice is only told whether its gain is above 0.0001.
            press.Block(f.pressGain > 0.0001f);
            street.Block();

            // Lateral position, precomputed once per block.
            panL = (float)Math.Sqrt(1.0 - sPan);
            panR = (float)Math.Sqrt(1.0 + sPan);
        }

        // Constant-power cross-fade weights; at either endpoint only one side
        // renders.
        private void SetRecordedMix(float m)
        {
            recMix = m;
            // These gate which voices tick: at m = 1 the synthetic voices do not run at all, and
            // at m = 0 the recorded ones do not.
            synOn = m < 1f;
            recOn = m > 0f;
            // cos² + sin² = 1 keeps the summed power steady; at m = 0.5 both weights are about
            // 0.707.
            wSyn = m <= 0f ? 1f : m >= 1f ? 0f : (float)Math.Cos(1.5707964f * m);
            wRec = m <= 0f ? 0f : m >= 1f ? 1f : (float)Math.Sin(1.5707964f * m);
        }

        // A NaN input holds the previous value; anything else is clamped.
        private static float Tone(float x, float lo, float hi, float fallback)
        {
            // A NaN holds the smoothed value. Clamping keeps the frequencies inside 20 Hz..0.45 *
            // fs.
            return float.IsNaN(x) ? fallback : Math.Min(Math.Max(x, lo), hi);
        }

        // The smoothed tone state and the pan are all finite.
        public bool StateFinite
        {
            get
            {
                float s = sGlideTop + sGlideGrain + sCarveHz + sGrowl + sGrowlHz + sPan
                        + sScrapeTop + sScrapeGrain + sWhistle + sWhistleHz + sClothRate
                        + sRailPitch + panL + panR;
                return !float.IsNaN(s) && !float.IsInfinity(s);
            }
        }

        // ------------------------------------------------------------------
        // Audio thread, one stereo sample.
        // ------------------------------------------------------------------
        private void Sample(out float outL, out float outR)
        {
            ref RideAudioFrame f = ref target;
            int mask = LayerMask;
            bool metering = Metering;
            float bL = 0f, bR = 0f;   // the bus: summed, then scaled ONCE

            float glideGain = gGlide.Step(Gain(f.glideGain));
            // Only the sides that are on get ticked. Both tick and cross-fade only partway through
            // a fade.
            float glideOut = glideGain * (!recOn ? glide.Tick() : !synOn ? sHiss.Tick() : wSyn * glide.Tick() + wRec * sHiss.Tick());
            if (metering) Meter(RideAudioLayer.Glide, glideOut, glideOut, glideGain);
            if ((mask & 1) != 0) { bL += glideOut; bR += glideOut; }

            float carveGain = gCarve.Step(Gain(f.carveGain));
            float carveOut = carveGain * (!recOn ? carve.Tick() : !synOn ? sCarve.Tick() : wSyn * carve.Tick() + wRec * sCarve.Tick());
            float ceL = carveOut * panL, ceR = carveOut * panR;
            if (metering) Meter(RideAudioLayer.Carve, ceL, ceR, carveGain);
            if ((mask & 2) != 0) { bL += ceL; bR += ceR; }

            // Scrape and plough share the asphalt bank: they sum as one layer.
            float scrapeGain = gScrape.Step(Gain(f.scrapeGain));
            float ploughGain = gPlough.Step(Gain(f.ploughGain));
            float scr;
            if (!recOn) {
                scr = scrapeGain * scrape.TickScrape() + ploughGain * scrape.TickPlough();
            } else if (!synOn) {
                scr = scrapeGain * sScrape.TickScrape() + ploughGain * sScrape.TickPlough();
            } else {
                float sc = wSyn * scrape.TickScrape() + wRec * sScrape.TickScrape();
                scr = scrapeGain * sc + ploughGain * (wSyn * scrape.TickPlough() + wRec * sScrape.TickPlough());
            }
            // This layer's gain meter is the sum of the scrape and plough gains.
            if (metering) Meter(RideAudioLayer.Scrape, scr, scr, scrapeGain + ploughGain);
            if ((mask & 4) != 0) { bL += scr; bR += scr; }

            float windGain = gWind.Step(Gain(f.windGain));
            float wL, wR;
            wind.Tick(out wL, out wR);
            wL *= windGain; wR *= windGain;
            if (metering) Meter(RideAudioLayer.Wind, wL, wR, windGain);
            if ((mask & 8) != 0) { bL += wL; bR += wR; }

            float clothGain = gCloth.Step(Gain(f.clothGain));
            float clothOut = clothGain * cloth.Tick();
            if (metering) Meter(RideAudioLayer.Cloth, clothOut, clothOut, clothGain);
            if ((mask & 16) != 0) { bL += clothOut; bR += clothOut; }

            float railGain = gRail.Step(Gain(f.railGain));
            float railOut = railGain * rail.Tick();
            if (metering) Meter(RideAudioLayer.Rail, railOut, railOut, railGain);
            if ((mask & 32) != 0) { bL += railOut; bR += railOut; }

            float pressGain = gPress.Step(Gain(f.pressGain));
            float pressOut = pressGain * press.Tick();
            if (metering) Meter(RideAudioLayer.Press, pressOut, pressOut, pressGain);
            if ((mask & 64) != 0) { bL += pressOut; bR += pressOut; }

            float streetGain = gStreet.Step(Gain(f.streetGain));
            float stL, stR;
            street.Tick(out stL, out stR);
            stL *= streetGain; stR *= streetGain;
            if (metering) Meter(RideAudioLayer.Street, stL, stR, streetGain);
            if ((mask & 128) != 0) { bL += stL; bR += stR; }

            // THE SHOT BUS: linear-interpolated cursors over the bank's buffers,
            // added after the trim.
            float dpL = 0f, dpR = 0f;
            for (int k = 0; k < MaxShotVoices; k++) {
                if (!shots[k].active) continue;
                float[] buf = shots[k].buf;
                float pos = shots[k].pos;
                int i0k = (int)pos;
                // A voice ends once the interpolation would need a sample past the end of the
                // buffer.
                if (i0k + 1 >= buf.Length) { shots[k].active = false; shots[k].buf = null; continue; }
                float fr = pos - i0k;
                // A pos of 10.25 reads buf[10] + 0.25 * (buf[11] - buf[10]).
                float x = buf[i0k] + (buf[i0k + 1] - buf[i0k]) * fr;
                dpL += x * shots[k].gl;
                dpR += x * shots[k].gr;
                shots[k].pos = pos + shots[k].rate;
            }

            if (metering) Meter(RideAudioLayer.Shots, dpL, dpR, 0f);

            // The trim glides toward masterTarget, never steps.
            if (masterTrim != masterTarget) {
                float aim = masterTarget;
                masterTrim += (aim - masterTrim) * masterGlide;
                // An exponential glide never lands exactly, so within a relative 1e-6 it snaps and
                // this branch stops running.
                if (Math.Abs(aim - masterTrim) < 1e-6f * (aim + 1e-6f)) masterTrim = aim;
            }
            bL *= masterTrim; bR *= masterTrim;   // ONE scale, after summing
            // Shots join after the trim, so SetMasterDb does not scale them, while the master
            // fade, the duck and the limiter still do.
            if ((mask & 256) != 0) { bL += dpL; bR += dpR; }
            if (metering) MeterSamples++;

            float sl = AudioMath.Finite(f.master, 0f) > 0.5f ? 1f : 0f, sm = master.Step(sl, masterStep);

            // A pending reset ducks the output to zero first, then resets and
            // fades back in.
            if (resetPending) {
                duck -= duckStep;
                if (duck <= 0f) { duck = 0f; FinishReset(); }
            }
            else if (duck < 1f) duck = Math.Min(1f, duck + duckStep);
            sm *= duck;

            bL *= sm;
            bR *= sm;
            float absBusL = bL < 0f ? -bL : bL;
            float absBusR = bR < 0f ? -bR : bR;
            // A runaway or NaN bus panics.
            if (!(absBusL < PanicLevel) || !(absBusR < PanicLevel)) { Panic(); bL = bR = 0f; }

            limiter.Process(ref bL, ref bR);
            outL = bL;
            outR = bR;
        }

        private void Meter(RideAudioLayer layer, float l, float r, float gain)
        {
            int i = (int)layer;
            // The mean square of the two channels, summed; divide by MeterSamples for the average
            // power.
            MeterPower[i] += 0.5 * (l * l + r * r);
            MeterGain[i] += gain;
            float a = l < 0f ? -l : l, b = r < 0f ? -r : r;
            if (a > MeterPeak[i]) MeterPeak[i] = a;
            if (b > MeterPeak[i]) MeterPeak[i] = b;
        }

        // Audio thread, top of a block. A Reset that found the queue full
        // discards the queue; a shot older than shotMaxAge is counted and
        // dropped.
        private void Dequeue()
        {
            if (Interlocked.Exchange(ref resetOverflow, 0) != 0) {
                // Moving the tail to the head recorded at overflow discards every trigger queued
                // before the Reset, and no shot starts this block.
                Volatile.Write(ref ringTail, resetOverflowHead);
                OverflowResets++;
                resetPending = true;
                return;
            }

            double now = Volatile.Read(ref mainTime);
            // Once a Reset is taken the loop stops. Later triggers wait in the queue until
            // FinishReset runs, then face the age test.
            while (!resetPending) {
                int t = ringTail;
                if (t == Volatile.Read(ref ringHead)) return;
                RideAudioTrigger tr = ring[t];
                Volatile.Write(ref ringTail, (t + 1) & 63);
                if (tr.shot == RideAudioShot.Reset) { resetPending = true; return; }

                // With shotMaxAgeMs at 100, a trigger stamped at 0.25 s and dequeued when mainTime
                // is 0.40 s is 0.15 s old and is dropped.
                if (now - tr.time > shotMaxAge) StaleShots++;
                else Start(in tr);
            }
        }

        private void Start(in RideAudioTrigger tr)
        {
            int n = bank.Variations(tr.shot);
            if (n <= 0) return;
            // One seeded draw; a repeat of the last variation is moved on by a
            // second draw within the same range.
            int v = rng.Range(n);
            // If Range(k) yields 0..k-1, the offset runs 1..n-1 and never lands back on v: with n
            // = 4 and v = 2 it gives 3, 0 or 1.
            if (n > 1 && v == lastVariation[(int)tr.shot]) v = (v + 1 + rng.Range(n - 1)) % n;
            lastVariation[(int)tr.shot] = v;

            // A free slot, or else the voice closest to its end.
            int slot = -1;
            float srot = float.MaxValue;

            for (int k = 0; k < MaxShotVoices; k++) {
                if (!shots[k].active) { slot = k; break; }
                // Output samples left are the source samples left divided by the rate, so 4800
                // left at rate 2 is 2400. With no free slot, the voice nearest its end is taken.
                float left = (shots[k].buf.Length - shots[k].pos) / shots[k].rate;
                if (left < srot) { srot = left; slot = k; }
            }

            float level = Math.Min(Math.Max(AudioMath.Finite(tr.level, 0f), 0f), 2f);
            float pan = Math.Min(Math.Max(AudioMath.Finite(tr.pan, 0f), -1f), 1f);
            shots[slot].buf = bank.Get(tr.shot, v);
            shots[slot].pos = 0f;
            shots[slot].rate = Math.Min(Math.Max(AudioMath.Finite(tr.pitch, 1f), 0.25f), 4f);
            // Equal-power pan keeps gl² + gr² = 2 * level² at any pan. Pan 0 gives 1 and 1; pan 1
            // gives 0 and 1.414.
            shots[slot].gl = level * (float)Math.Sqrt(1.0 - pan);
            shots[slot].gr = level * (float)Math.Sqrt(1.0 + pan);
            shots[slot].active = true;
        }

        // At the bottom of the duck: drops the shot voices, zeroes the gain
        // smoothers, rearms the recorded scrape and clears the limiter.
        private void FinishReset()
        {
            for (int i = 0; i < MaxShotVoices; i++) { shots[i].active = false; shots[i].buf = null; }
            // Zeroed smoothers make every layer rise again from silence at its rise time.
            gGlide.value = gCarve.value = gScrape.value = gPlough.value = gWind.value = gCloth.value = gRail.value = gPress.value = gStreet.value = 0f;
            if (sScrape != null) sScrape.Rearm();
            limiter.Reset();
            resetPending = false;
        }

        // A runaway bus: reset at once and fade back in from silence.
        private void Panic()
        {
            Panics++;
            FinishReset();
            // Unlike a queued Reset there is no fade down: output restarts from zero and rises at
            // duckStep.
            duck = 0f;
        }

        // Gains outside (0, 4), NaN included, are silence.
        private static float Gain(float g) { return (g > 0f && g < 4f) ? g : 0f; }

        private void SnapTones()
        {
            ref var f = ref target;
            sGlideTop = f.glideTopHz; sGlideGrain = f.glideGrainRate;
            sCarveHz = f.carveHz; sGrowl = f.carveGrowl; sGrowlHz = f.carveGrowlHz; sPan = f.carvePan;
            sScrapeTop = f.scrapeTopHz; sScrapeGrain = f.scrapeGrainRate;
            sWhistle = f.windWhistle; sWhistleHz = f.windWhistleHz;
            sClothRate = f.clothRateHz; sRailPitch = f.railPitch;
        }

        // Half a second of voices, so the first rendered block does not start
        // them from a cold state.
        private void Prime()
        {
            // At 48000 Hz this is 24000 samples, or 1500 blocks; the output is thrown away.
            int warm = fs / 2;   // 0.5 s
            for (int i = 0; i < warm; i++) {
                // Priming uses fixed control values apart from the snapped pitches, and it leaves
                // the recorded voices unprimed.
                if (i % Block == 0) { glide.Block(sGlideTop, 200f); carve.Block(sCarveHz, 0f, 10f); scrape.Block(sScrapeTop, 300f); wind.Block(0.2f, 1500f); cloth.Block(20f); rail.Block(1f); press.Block(false); street.Block(); }
                glide.Tick(); carve.Tick(); scrape.TickScrape(); scrape.TickPlough();
                float dump;
                wind.Tick(out dump, out dump); cloth.Tick(); rail.Tick(); press.Tick(); street.Tick(out dump, out dump);
            }
        }


        private struct ShotVoice
        {
            public float[] buf;
            public float pos;
            public float rate;
            public float gl;
            public float gr;
            public bool active;
        }
    }
}
