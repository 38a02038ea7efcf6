using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// One rendered scenario linking what each layer was told to do to what
    /// the sound did: per window, the power each layer carried and the gain
    /// it travelled at.
    /// </summary>
    public sealed class FeedbackSoundRun
    {
        /// <summary>The renderer's sample rate and the analysis window, in samples.</summary>
        public const int Fs = 48000;
        /// <summary>
        /// At 48 kHz, 480 samples is exactly 10 ms.
        /// </summary>
        public const int Win = 480;

        /// <summary>One analysis window, in seconds.</summary>
        public const float WinSeconds = (float)Win / Fs;

        /// <summary>All metered layers, and the leading ones checked for continuity (all but the shots).</summary>
        public const int Layers = 9;
        /// <summary>
        /// Layers 0..7 are continuous and 8 is shots. The code casts these indices straight to
        /// RideAudioLayer, so the enum order must match.
        /// </summary>
        public const int ContinuousLayers = 8;

        /// <summary>The shots layer, whose peaks mark landings.</summary>
        private const int ShotsLayer = 8;

        /// <summary>Invariant culture for numbers in exports and report lines.</summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>
        /// This order is the meter index order and the CSV column order.
        /// </summary>
        private static readonly string[] LayerNames = { "glide", "carve", "scrape", "wind", "cloth", "rail", "press", "street", "shots" };

        public string Name = "";
        public int Fps;
        public bool CaptureMode;
        /// <summary>Interleaved stereo, kept only when Render is asked to keep it.</summary>
        public float[] Out;
        public long Samples;

        /// <summary>Per window: mean power (amplitude²), mean gain, max instantaneous power.</summary>
        public readonly List<double[]> PowerW = new List<double[]>();
        public readonly List<double[]> GainW = new List<double[]>();
        public readonly List<float[]> PeakW = new List<float[]>();
        public readonly List<float> OutPeakW = new List<float>();
        /// <summary>The input and the targets, one per frame, with each frame's end time.</summary>
        public readonly List<RideFeedbackInput> Inputs = new List<RideFeedbackInput>();
        public readonly List<RideAudioFrame> Targets = new List<RideAudioFrame>();
        public readonly List<double> FrameEnd = new List<double>();

        public int BadSamples;
        public int OverOne;
        public float MaxAbs;
        public double SumL;
        public double SumR;
        public double RenderSeconds;
        public int Panics;

        public int Windows => PowerW.Count;
        public double AudioSeconds => Samples / (double)Fs;

        private int[] frameOfWindow;
        private RideAudioOffline off;
        private Sink sink;
        private float[] scratch;
        private Stopwatch watch;

        /// <summary>
        /// One airborne stretch: the end time of its first airborne frame
        /// through the end time of the frame that left the air.
        /// </summary>
        public struct Flight
        {
            public double start;
            public double end;
        }

        public RideAudioOffline Offline => off;

        /// <summary>
        /// Starts a take: creates the offline renderer and the sink that
        /// meters every window it is fed.
        /// </summary>
        public static FeedbackSoundRun Begin(string name, int fps, bool capture, RideAudioTuning tuning,
                                    bool keepOut, IAudioSink tee = null, int layerMask = -1)
        {
            var run = new FeedbackSoundRun
            {
                Name = name,
                Fps = fps,
                CaptureMode = capture,
            };
            // The take is rendered in capture mode at the frame rate only when asked. Otherwise 0
            // is passed.
            run.off = new RideAudioOffline(Fs, tuning ?? new RideAudioTuning(), 1u, capture ? fps : 0);
            run.off.Engine.LayerMask = layerMask;
            run.off.Engine.Metering = true;
            // Meters are cleared here so the first window holds nothing from before the take.
            run.off.Engine.ClearMeters();
            run.sink = new Sink { run = run, engine = run.off.Engine, keep = keepOut, tee = tee };
            run.scratch = new float[160];
            run.watch = new Stopwatch();
            return run;
        }

        /// <summary>
        /// One frame: a frame's worth of audio, with the input, its targets
        /// and the frame's end time recorded.
        /// </summary>
        public void Step(in RideFeedbackInput i)
        {
            // Only the render call is timed, not the bookkeeping around it.
            watch.Start();
            off.RenderFrame(in i, scratch, sink);
            watch.Stop();
            Inputs.Add(i);
            Targets.Add(off.LastFrame);
            // The frame end time is the running sample count at this frame rate, so it stays exact
            // across frame rates.
            FrameEnd.Add(off.SamplesRendered / (double)Fs);
        }

        public void End()
        {
            // This flushes a partly filled window. Its means divide by the frames it got, so a
            // short last window still averages correctly.
            sink.Close();
            RenderSeconds = watch.Elapsed.TotalSeconds;
            Panics = off.Engine.Panics;
        }

        /// <summary>
        /// Renders the whole frame list as one continuous take and keeps the
        /// per-window measurements.
        /// </summary>
        public static FeedbackSoundRun Render(string name, IList<RideFeedbackInput> frames, int fps,
                                     bool capture, RideAudioTuning tuning, bool keepOut, int layerMask = -1)
        {
            var run = Begin(name, fps, capture, tuning, keepOut, null, layerMask);
            for (int f = 0; f < frames.Count; f++)
            {
                var i = frames[f];
                run.Step(in i);
            }
            run.End();
            return run;
        }

        private sealed class Sink : IAudioSink
        {
            public FeedbackSoundRun run;
            public RideAudioEngine engine;
            public bool keep;
            public IAudioSink tee;
            private readonly double[] pw = new double[Layers];
            private readonly double[] gw = new double[Layers];
            private readonly float[] pk = new float[Layers];
            private float outPk;
            private int fill;

            public void Write(float[] data, int offset, int count)
            {
                if (tee != null)
                {
                    // The tee receives the raw block before any metering or counting.
                    tee.Write(data, offset, count);
                }
                // The count is interleaved stereo samples, so two samples make one frame.
                int frames = count / 2;
                var e = engine;
                for (int k = 0; k < Layers; k++)
                {
                    pw[k] += e.MeterPower[k];
                    gw[k] += e.MeterGain[k];
                    if (e.MeterPeak[k] > pk[k])
                    {
                        pk[k] = e.MeterPeak[k];
                    }
                }
                // Meters are cleared after each block, so every block's meter readings are added
                // to the window exactly once.
                e.ClearMeters();
                for (int k = 0; k < count; k++)
                {
                    float v = data[offset + k];
                    // NaN and Inf samples are counted and kept out of the peak, |x| and DC sums.
                    if (float.IsNaN(v) || float.IsInfinity(v))
                    {
                        run.BadSamples++;
                        continue;
                    }
                    float a = v < 0f ? -v : v;
                    if (a > 1f) run.OverOne++;
                    if (a > outPk) outPk = a;
                    if (a > run.MaxAbs) run.MaxAbs = a;
                    // An even offset within the block is left and an odd one is right, which holds
                    // as long as blocks start on a left sample.
                    if ((k & 1) == 0) run.SumL += v;
                    else run.SumR += v;
                }
                if (keep)
                {
                    long end = (run.Samples + frames) * 2;
                    // The buffer starts at 8 s of stereo (768000 floats) and then at least
                    // doubles, so growth stays amortised.
                    if (run.Out == null) run.Out = new float[System.Math.Max(end, Fs * 2L * 8)];
                    if (run.Out.Length < end) Array.Resize(ref run.Out, (int)System.Math.Max(end, run.Out.Length * 2L));
                    Array.Copy(data, offset, run.Out, run.Samples * 2, count);
                }
                run.Samples += frames;
                fill += frames;
                // A block crossing the boundary stays whole in this window, so a window holds at
                // least Win frames.
                if (fill >= Win) Close();
            }

            public void Close()
            {
                if (fill == 0) return;
                var pwArr = new double[Layers];
                var gwArr = new double[Layers];
                var pkArr = new float[Layers];
                for (int k = 0; k < Layers; k++)
                {
                    pwArr[k] = pw[k] / fill;
                    gwArr[k] = gw[k] / fill;
                    pkArr[k] = pk[k];
                    pw[k] = gw[k] = 0;
                    pk[k] = 0;
                }
                run.PowerW.Add(pwArr);
                run.GainW.Add(gwArr);
                run.PeakW.Add(pkArr);
                run.OutPeakW.Add(outPk);
                outPk = 0;
                fill = 0;
            }
        }

        /// <summary>Power in dB from a mean-square value.</summary>
        public static float Db(double power)
        {
            // Anything at or below 1e-14 is floored to -140 dB, which is 10·log10 of that bound,
            // so silence stays finite.
            return power <= 1e-14 ? -140f : 10f * (float)System.Math.Log10(power);
        }

        /// <summary>Amplitude in dB from a gain or peak.</summary>
        public static float DbAmp(double amp)
        {
            // The amplitude floor of 1e-7 meets the same -140 dB as the power floor.
            return amp <= 1e-7 ? -140f : 20f * (float)System.Math.Log10(amp);
        }

        public float LayerDb(int w, RideAudioLayer l) => Db(PowerW[w][(int)l]);
        public float GainDb(int w, RideAudioLayer l) => DbAmp(GainW[w][(int)l]);

        public double WindowStart(int w) => w * (double)WinSeconds;

        /// <summary>The last input frame ending at or before a window's start; -1 before the first frame ends.</summary>
        public int FrameAt(int w)
        {
            // The cache is rebuilt whenever the window count changes, such as after more frames
            // were rendered.
            if (frameOfWindow == null || frameOfWindow.Length != Windows)
            {
                frameOfWindow = new int[Windows];
                int f = -1;
                for (int i = 0; i < Windows; i++)
                {
                    // The 1e-9 margin lets a frame ending exactly on a window start count despite
                    // rounding.
                    double t = WindowStart(i) + 1e-9;
                    while (f + 1 < FrameEnd.Count && FrameEnd[f + 1] <= t) f++;
                    frameOfWindow[i] = f;
                }
            }
            return frameOfWindow[w];
        }

        /// <summary>The target behind each layer — the one mapping the engine and the matrix read.</summary>
        public static float Target(in RideAudioFrame f, RideAudioLayer l)
        {
            switch (l)
            {
                case RideAudioLayer.Glide: return f.glideGain;
                case RideAudioLayer.Carve: return f.carveGain;
                // Scrape and plough drive one layer and add in quadrature. For example, 0.3 and
                // 0.4 give 0.5.
                case RideAudioLayer.Scrape: return Mathf.Sqrt(f.scrapeGain * f.scrapeGain + f.ploughGain * f.ploughGain);
                case RideAudioLayer.Wind: return f.windGain;
                case RideAudioLayer.Cloth: return f.clothGain;
                case RideAudioLayer.Rail: return f.railGain;
                case RideAudioLayer.Press: return f.pressGain;
                case RideAudioLayer.Street: return f.streetGain;
                default: return 0f;
            }
        }

        /// <summary>
        /// Times where a gain or power step should not be counted — one-tick
        /// edges, state switches, pause toggles — as handed to every
        /// measurement.
        /// </summary>
        public List<double> Marks()
        {
            // The take's start is always marked, so the first gain ramp is never counted as a
            // step.
            var marks = new List<double> { 0.0 };
            for (int i = 0; i < Inputs.Count; i++)
            {
                bool changed = i > 0 && Inputs[i].state != Inputs[i - 1].state;
                if (Inputs[i].events != RideFeedbackEvents.None || changed
                    || (i > 0 && Inputs[i].paused != Inputs[i - 1].paused))
                {
                    // A frame is marked at its end time when it carries an event, changes state or
                    // toggles pause.
                    marks.Add(FrameEnd[i]);
                }
            }
            return marks;
        }

        private static bool Near(List<double> marks, double t0, double t1, double radius)
        {
            foreach (double m in marks)
            {
                // This is true when any mark lies within the interval widened by the radius on
                // both sides.
                if (m >= t0 - radius && m <= t1 + radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Spread of the target behind a layer over a time range, in dB — a
        /// rule that is still moving there is not promised a smooth gain.
        /// </summary>
        private float TargetRangeDb(RideAudioLayer l, double t0, double t1)
        {
            float lo = float.MaxValue;
            float hi = float.MinValue;
            for (int i = 0; i < FrameEnd.Count; i++)
            {
                double end = FrameEnd[i];
                // A frame's target holds from its end until the next frame's end. The last frame's
                // target is treated as holding forever.
                double start = i + 1 < FrameEnd.Count ? FrameEnd[i + 1] : double.MaxValue;
                // Only frames whose whole span lies inside the range count.
                if (start < t0 || end > t1) continue;
                float d = DbAmp(Target(Targets[i], l));
                if (d < lo) lo = d;
                if (d > hi) hi = d;
            }
            // When no frame counts, the spread is 0, so the range is treated as steady.
            return hi >= lo ? hi - lo : 0f;
        }

        private static string F1(double x)
        {
            return x.ToString("0.0", Ci);
        }

        private static string F2(double x)
        {
            return x.ToString("0.00", Ci);
        }

        /// <summary>A check's outcome: whether it passed, whether anything was measured, and its report line.</summary>
        public struct Verdict
        {
            public bool pass;
            public bool measured;
            public string value;

            public static Verdict Of(bool pass, string value)
            {
                return new Verdict { pass = pass, measured = true, value = value };
            }

            public static Verdict NotMeasured(string why)
            {
                return new Verdict { pass = false, measured = false, value = why };
            }
        }

        /// <summary>The output never clipped, never went invalid, kept its DC under 0.001,
        /// held every continuous layer's gain steady to 1 dB apart from the announced
        /// edges, and the engine never panicked.</summary>
        public Verdict Clean(out float worstStep, out string worstWhere)
        {
            // DC is the mean per channel over every sample frame in the take.
            double dcL = Samples > 0 ? SumL / Samples : 0;
            double dcR = Samples > 0 ? SumR / Samples : 0;
            double dc = System.Math.Max(System.Math.Abs(dcL), System.Math.Abs(dcR));
            var marks = Marks();
            worstStep = 0;
            worstWhere = "";
            int checkedPairs = 0;
            int announced = 0;
            for (int w = 1; w < Windows; w++)
            {
                double t0 = WindowStart(w - 1);
                // Each pair covers the earlier window's start through the later window's end, so
                // 20 ms.
                double t1 = WindowStart(w) + WinSeconds;
                // Any mark within 150 ms of the pair exempts all layers for that pair.
                bool eventNear = Near(marks, t0, t1, 0.15);
                for (int k = 0; k < ContinuousLayers; k++)
                {
                    var layer = (RideAudioLayer)k;
                    float a = GainDb(w - 1, layer);
                    float b = GainDb(w, layer);
                    // Pairs where both windows are below -60 dB gain are ignored as silence.
                    if (a < -60f && b < -60f) continue;
                    // An announced edge or a still-moving rule is behaviour, not a step.
                    if (eventNear || TargetRangeDb(layer, t0 - 0.06, t1) > 1f)
                    {
                        announced++;
                        continue;
                    }
                    checkedPairs++;
                    float d = (float)System.Math.Abs(b - a);
                    if (d > worstStep)
                    {
                        worstStep = d;
                        worstWhere = layer + " " + WindowStart(w).ToString("0.00", Ci) + " s";
                    }
                }
            }
            // Every condition must hold at once, and a step of exactly 1 dB still passes.
            bool pass = BadSamples == 0 && OverOne == 0 && dc < 0.001 && worstStep <= 1f && Panics == 0;
            return Verdict.Of(pass, string.Format(Ci,
                "NaN/Inf {0}; past ±1 {1} (max |x| {2} dBFS); DC {3:0.000000}; gain step max {4} dB over {5} window pairs ({6}; {7} pairs where the input moved or an event was near left out); panics {8}",
                BadSamples, OverOne, F1(DbAmp(MaxAbs)), dc, F2(worstStep), checkedPairs,
                worstWhere.Length > 0 ? worstWhere : "-", announced, Panics));
        }

        public List<Flight> Flights()
        {
            var flights = new List<Flight>();
            int f = 0;
            while (f < Inputs.Count)
            {
                if (Inputs[f].state != RideState.Airborne)
                {
                    f++;
                    continue;
                }
                int first = f;
                while (f < Inputs.Count && Inputs[f].state == RideState.Airborne) f++;
                flights.Add(new Flight
                {
                    start = FrameEnd[first],
                    // A flight still running when the take ends is measured
                    // through its last frame.
                    end = f < Inputs.Count ? FrameEnd[f] : FrameEnd[f - 1],
                });
            }
            return flights;
        }

        /// <summary>
        /// In every flight's measurable body, all three contact layers are
        /// silent (their loudest window under -50 dB) while wind is still
        /// there. The body starts 60 ms past takeoff, so the takeoff's last
        /// gain may settle first.
        /// </summary>
        public Verdict AirQuiet(out int flights)
        {
            var fl = Flights();
            flights = 0;
            float loudest = -200f;
            float windMin = 200f;
            string where = "";
            for (int i = 0; i < fl.Count; i++)
            {
                // This rounds up to the first whole window starting at least 60 ms after the
                // flight starts. A start of 1.003 s gives window 107.
                int w0 = (int)System.Math.Ceiling((fl[i].start + 0.06) / WinSeconds);
                // This is the last window that ends by the flight's end. An end of 1.50 s gives
                // window 149, which covers 1.49–1.50 s.
                int w1 = (int)System.Math.Floor(fl[i].end / WinSeconds) - 1;
                if (w1 < w0) continue;
                flights++;
                // The bound on Windows keeps a flight running past the last metered window from
                // reading beyond the lists.
                for (int w = w0; w <= w1 && w < Windows; w++)
                {
                    foreach (var l in new[] { RideAudioLayer.Glide, RideAudioLayer.Carve, RideAudioLayer.Scrape })
                    {
                        float d = LayerDb(w, l);
                        if (d > loudest)
                        {
                            loudest = d;
                            where = l + " " + WindowStart(w).ToString("0.00", Ci) + " s";
                        }
                    }
                    // Wind must stay above -50 dB in every measured window, not just on average.
                    windMin = System.Math.Min(windMin, LayerDb(w, RideAudioLayer.Wind));
                }
            }
            // Flights too short to leave a body are skipped, so a take of only short hops reports
            // as not measured instead of passing.
            if (flights == 0) return Verdict.NotMeasured("no flight long enough (60 ms after the takeoff)");
            return Verdict.Of(loudest < -50f && windMin > -50f, string.Format(Ci,
                "{0} flights: loudest contact layer {1} dB ({2}); quietest wind window {3} dB",
                flights, F1(loudest), where, F1(windMin)));
        }

        /// <summary>Per landed event: the landing speed and the loudest shots peak in the 30 windows after.</summary>
        public List<KeyValuePair<float, float>> LandingPeaks()
        {
            var rows = new List<KeyValuePair<float, float>>();
            for (int i = 0; i < Inputs.Count; i++)
            {
                if (!Inputs[i].Has(RideFeedbackEvents.Landed)) continue;
                // The bounds are inclusive, so up to 31 windows (about 310 ms) are scanned,
                // clipped at the take's end.
                int w0 = (int)System.Math.Floor(FrameEnd[i] / WinSeconds);
                int w1 = System.Math.Min(Windows - 1, w0 + 30);
                float pk = 0f;
                for (int w = w0; w <= w1; w++) pk = System.Math.Max(pk, PeakW[w][ShotsLayer]);
                rows.Add(new KeyValuePair<float, float>(Inputs[i].landingSpeed, DbAmp(pk)));
            }
            return rows;
        }

        /// <summary>Mean power of a layer averaged over windows whose frame passes the predicate, in dB.</summary>
        public float MeanDb(RideAudioLayer l, Func<RideFeedbackInput, bool> pick, out int count, bool gain = false)
        {
            double sum = 0;
            count = 0;
            for (int w = 0; w < Windows; w++)
            {
                int f = FrameAt(w);
                // Windows before the first frame ends have no input and are skipped.
                if (f >= 0 && pick(Inputs[f]))
                {
                    // Gains are squared so they average in the power domain, like the power
                    // meters.
                    sum += gain ? GainW[w][(int)l] * GainW[w][(int)l] : PowerW[w][(int)l];
                    count++;
                }
            }
            // NaN means no window matched, which is not the same as silence.
            return count > 0 ? Db(sum / count) : float.NaN;
        }

        /// <summary>
        /// Compares two takes of a scenario at different frame rates: each
        /// continuous layer's mean level over 250 ms blocks. Blocks near an
        /// event, a state switch or a pause, and blocks where either target
        /// moves by more than 3 dB, do not count. Passes when the worst level
        /// difference between the two takes stays within 1 dB.
        /// </summary>
        public static Verdict FrameRate(FeedbackSoundRun a, FeedbackSoundRun b, out float worst)
        {
            var marks = a.Marks();
            marks.AddRange(b.Marks());
            // Blocks are 25 windows, or 250 ms. Only full blocks that both takes have are
            // compared.
            int n = System.Math.Min(a.Windows, b.Windows) / 25;
            worst = 0;
            string where = "";
            int checkedPairs = 0;
            int announced = 0;
            for (int i = 0; i < n; i++)
            {
                // Blocks are aligned by window index, so the two takes are compared over the same
                // audio time.
                double t0 = i * 25 * WinSeconds;
                double t1 = t0 + 0.25;
                // Marks from both takes exempt a block for every layer.
                if (Near(marks, t0, t1, 0.1))
                {
                    announced++;
                    continue;
                }
                for (int k = 0; k < ContinuousLayers; k++)
                {
                    var layer = (RideAudioLayer)k;
                    double pa = 0;
                    double pb = 0;
                    for (int j = i * 25; j < (i + 1) * 25; j++)
                    {
                        pa += a.PowerW[j][k];
                        pb += b.PowerW[j][k];
                    }
                    float da = Db(pa / 25);
                    float db = Db(pb / 25);
                    // Blocks where both takes are below -50 dB are ignored as silence.
                    if (da < -50f && db < -50f) continue;
                    if (a.TargetRangeDb(layer, t0, t1) > 3f || b.TargetRangeDb(layer, t0, t1) > 3f)
                    {
                        announced++;
                        continue;
                    }
                    checkedPairs++;
                    float d = (float)System.Math.Abs(da - db);
                    if (d > worst)
                    {
                        worst = d;
                        where = layer + " " + t0.ToString("0.00", Ci) + " s";
                    }
                }
            }
            // When every block was exempt or silent, the result is not measured rather than a
            // pass.
            if (checkedPairs == 0) return Verdict.NotMeasured("no steady window");
            return Verdict.Of(worst <= 1f, string.Format(Ci,
                "{0} fps vs {1} fps: worst {2} dB over {3} layer-windows of 250 ms ({4}); {5} left out (event, state change or input swing)",
                a.Fps, b.Fps, F2(worst), checkedPairs, where.Length > 0 ? where : "-", announced));
        }

        public string LevelsCsv(int every = 1)
        {
            var sb = new StringBuilder("t,frame,state,speed,vSurf,edge,slip,load,brake,airSpeed,events");
            foreach (var n in LayerNames) sb.Append(',').Append(n);
            sb.Append(",shotsPeak,outPeak\n");
            // Only whole groups of `every` windows are written. A trailing remainder is dropped.
            for (int w = 0; w + every <= Windows; w += every)
            {
                int f = FrameAt(w);
                // Rows before the first frame ends show default inputs with frame -1.
                var fr = f >= 0 ? Inputs[f] : default(RideFeedbackInput);
                // This inverts ½ · 1.27 · v² back to a speed, with negatives clamped. A value of
                // 63.5 gives 10 m/s.
                float pdyn = Mathf.Sqrt(2f * Mathf.Max(0f, fr.signals.dynamicPressure) / 1.27f);
                var events = RideFeedbackEvents.None;
                // Events are gathered from frames ending inside this row's span.
                for (int i = System.Math.Max(0, f); i < Inputs.Count && FrameEnd[i] < WindowStart(w + every); i++)
                {
                    if (FrameEnd[i] >= WindowStart(w)) events |= Inputs[i].events;
                }
                sb.Append(F2(WindowStart(w))).Append(',')
                  .Append(f).Append(',')
                  .Append(fr.state).Append(',')
                  .Append(F2(fr.Speed)).Append(',')
                  .Append(F2(fr.signals.vParallel)).Append(',')
                  .Append(F1(fr.signals.edgeAngle)).Append(',')
                  .Append(F2(fr.signals.sideSlipSpeed)).Append(',')
                  .Append(F2(fr.signals.loadFactor)).Append(',')
                  .Append(F2(fr.brake)).Append(',')
                  .Append(F2(pdyn)).Append(',')
                  .Append(events == RideFeedbackEvents.None ? "" : events.ToString().Replace(", ", "|"));
                for (int k = 0; k < Layers; k++)
                {
                    double p = 0;
                    for (int j = w; j < w + every; j++) p += PowerW[j][k];
                    // Power is averaged across the group before converting to dB, not the dB
                    // values themselves.
                    sb.Append(',').Append(F1(Db(p / every)));
                }
                float pk = 0;
                float op = 0;
                for (int j = w; j < w + every; j++)
                {
                    pk = System.Math.Max(pk, PeakW[j][ShotsLayer]);
                    op = System.Math.Max(op, OutPeakW[j]);
                }
                sb.Append(',').Append(F1(DbAmp(pk))).Append(',').Append(F1(DbAmp(op))).Append('\n');
            }
            return sb.ToString();
        }
    }
}
