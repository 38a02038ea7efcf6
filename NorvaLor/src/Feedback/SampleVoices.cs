/*
 * Plays a recorded ride's audio. RideAudioSamples parses a JSON manifest, reads each referenced
 * WAV once, slices it into gain-scaled cuts and groups them by role. Each voice wraps one or more
 * SampleChain walkers over a role's cuts. Once per block a voice sets the chain's Rate, in native
 * samples per output sample, from a frequency target; it then calls Tick once per output sample. A
 * chain draws a new cut when a visit's hold budget runs out and crossfades into it along a sine
 * curve; the plough path instead plays a one-shot brake gesture and hands it off to a second
 * scrape chain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace NorvaLor.Feedback
{
    // A chain walker over the cuts of ONE role: cuts are drawn at random (never the one on
    // air), with equal-power fades between them. A loop cut starts at a random point and
    // holds for a drawn time; a one-shot runs through to its end.
    public sealed class SampleChain
    {
        /// <summary>
        /// Resolution of the fade curve: a fade's position is mapped onto 0..CurveSize and
        /// interpolated between neighbouring entries.
        /// </summary>
        private const int CurveSize = 1024;

        // The fade curve: a quarter sine from 0 to 1, read forwards for the incoming cut
        // and backwards for the outgoing one.
        private static readonly float[] Curve = BuildCurve();

        /// <summary>
        /// The array has two entries past CurveSize; the Min clamps both to sin(pi/2) = 1, so the
        /// i+1 read at i = CurveSize-1 stays inside the table.
        /// </summary>
        private static float[] BuildCurve()
        {
            var c = new float[CurveSize + 2];
            // Entry 512 is sin(pi/4) ≈ 0.707, so at mid-fade both cuts sit near -3 dB and their
            // squared gains sum to 1.
            for (int i = 0; i <= CurveSize + 1; i++) c[i] = Mathf.Sin(Mathf.PI / 2f * Mathf.Min(i, CurveSize) / CurveSize);
            return c;
        }

        private readonly float[][] seg;     // one role's cuts, manifest order
        private readonly bool[] loop;
        private readonly int count;
        private readonly float fadeLen;     // samples at the native rate
        private readonly float minHold;     // how long a loop holds
        private readonly float maxHold;
        private AudioRng rng;               // one stream per chain
        private int a;                      // the cut on air
        private int b;                      // the fade's target
        /// <summary>
        /// Fractional read positions, in native samples, into cut a and cut b; Read advances each
        /// by Rate per call.
        /// </summary>
        private double pa;
        private double pb;
        /// <summary>
        /// Counts down by Rate on each holding tick. For a one-shot it is sized so the fade ends
        /// just as the cut reaches its last sample.
        /// </summary>
        private float hold;                 // native-sample budget for the visit
        private float fadePos = -1f;        // <0 holding; else fade position in samples

        /// <summary>
        /// Incremented once per StartFade, including a fade from a single cut into itself.
        /// </summary>
        public int Switches { get; private set; }
        /// <summary>
        /// During a fade the incoming cut is reported, not the one fading out.
        /// </summary>
        public int Current => fadePos >= 0 ? b : a;

        /// <summary>Native samples read per processing sample.</summary>
        public float Rate = 1f;

        /// <summary>
        /// Seconds are converted to native samples with materialRate. The first cut is drawn at
        /// random; a loop starts at a random position, a one-shot at 0.
        /// </summary>
        public SampleChain(float[][] segments, bool[] isLoop, float fadeSeconds, float minHoldSeconds,
                           float maxHoldSeconds, int materialRate, uint seed)
        {
            seg = segments;
            loop = isLoop;
            count = segments.Length;
            rng = new AudioRng(seed);
            float shortest = float.MaxValue;
            for (int i = 0; i < count; i++) shortest = Mathf.Min(shortest, segments[i].Length);
            // The fade length is capped just under half the shortest cut and floored at 16
            // samples. With 0.15 s at 48000 Hz (7200) and a shortest cut of 10000 samples, the cap
            // of 4998 wins.
            fadeLen = Mathf.Max(16f, Mathf.Min(fadeSeconds * materialRate, 0.5f * shortest - 2f));
            minHold = minHoldSeconds * materialRate;
            // maxHold is raised to minHold when smaller, so the draw range is never inverted.
            maxHold = Mathf.Max(minHold, maxHoldSeconds * materialRate);
            a = rng.Range(count);
            pa = loop[a] ? rng.Next01() * (seg[a].Length - 1) : 0.0;
            // b equals a while holding, so Current reports a.
            b = a;
            fadePos = -1f;
            hold = HoldFor(a, pa);
        }

        /// <summary>
        /// A loop holds for rng.Range(minHold, maxHold), capped at 80% of its length. A one-shot
        /// holds for what remains after p, less fadeLen: with length 10000, p 0 and fadeLen 2000 it
        /// holds 7999.
        /// </summary>
        private float HoldFor(int s, double p)
        {
            if (loop[s]) return Mathf.Min(rng.Range(minHold, maxHold), 0.8f * seg[s].Length);
            return Mathf.Max(0f, (float)(seg[s].Length - 1 - p) - fadeLen);
        }

        /// <summary>
        /// Linearly interpolates the cut at fractional position p, then advances p by Rate.
        /// </summary>
        private float Read(int s, ref double p)
        {
            var c = seg[s];
            int len = c.Length;
            int i = (int)p;
            float frac = (float)(p - i);
            float x;
            if (loop[s])
            {
                // In a loop, the sample after the last one is sample 0, so interpolation across
                // the seam blends the end into the start.
                int k = i + 1 < len ? i + 1 : 0;
                x = c[i] + (c[k] - c[i]) * frac;
                p += Rate;
                if (p >= len) p -= len;                  // the loop seam wraps
            }
            else
            {
                // p is not advanced here, so a finished one-shot keeps returning its final sample
                // until it is faded out.
                if (i >= len - 1) return c[len - 1];     // one-shots hold their last sample
                x = c[i] + (c[i + 1] - c[i]) * frac;
                p += Rate;
            }
            return x;
        }

        /// <summary>
        /// Returns one output sample: the cut on air and, during a fade, the incoming cut weighted
        /// by the curve. When the fade completes, b becomes a, keeps the position reached during
        /// the fade, and draws a new hold.
        /// </summary>
        public float Tick()
        {
            float x = Read(a, ref pa);
            if (fadePos >= 0)
            {
                float y = Read(b, ref pb);
                // t maps fadePos onto 0..CurveSize; for example fadeLen 2000 and fadePos 500 give
                // t = 256.
                float t = fadePos / fadeLen * CurveSize;
                int i = (int)t;
                // Clamping keeps Curve[i + 1] inside the table.
                if (i >= CurveSize) i = CurveSize - 1;
                float frac = t - i;
                float gin = Curve[i] + (Curve[i + 1] - Curve[i]) * frac;
                // gout reads the curve mirrored, Curve[CurveSize - t], which is the cosine of the
                // same angle; gin² + gout² therefore stays near 1 across the fade.
                int iOut = CurveSize - i;
                float gout = Curve[iOut] + (Curve[iOut - 1] - Curve[iOut]) * frac;
                x = x * gout + y * gin;
                fadePos += Rate;
                if (fadePos >= fadeLen)
                {
                    // The outgoing position pa is dropped; the new cut carries on from where the
                    // fade left it.
                    a = b; pa = pb; fadePos = -1f; hold = HoldFor(a, pa);
                }
                return x;
            }
            // A holding tick: the countdown runs in native samples, so a higher Rate shortens the
            // hold in output time.
            hold -= Rate;
            if (hold <= 0f) StartFade();
            return x;
        }

        private void StartFade()
        {
            // Offsets from a by 1 plus a draw over count-1, modulo count, so the cut on air is
            // never redrawn. For example, count 4, a 2 and a draw of 2 give (2+1+2)%4 = 1. With a
            // single cut, the chain fades into itself.
            int d = count > 1 ? (a + 1 + rng.Range(count - 1)) % count : a;
            b = d;
            // An incoming loop starts at a random point, a one-shot at 0.
            pb = loop[d] ? rng.Next01() * (seg[d].Length - 1) : 0.0;
            fadePos = 0f;
            Switches++;
        }
    }

    /// <summary>Continuous air hiss from the hiss role's cuts: two low-pass stages at the
    /// top frequency, level compensated from the top table, 0.97-1.03 rate wiggle. The
    /// filter state is flushed every block.</summary>
    public sealed class HissSampleVoice
    {
        private readonly SampleChain chain;
        private readonly float[] table;
        private readonly float fs;
        /// <summary>
        /// Native samples per output sample at nominal pitch; 48000 Hz material at 44100 Hz output
        /// gives about 1.088.
        /// </summary>
        private readonly float baseRate;
        private readonly float lowHz;
        private readonly float highHz;
        private Svf lp1;
        private Svf lp2;
        /// <summary>
        /// Stays at 1 until the first Block call sets it from the table.
        /// </summary>
        private float comp = 1f;

        /// <summary>
        /// Hiss cuts fade over 150 ms and loops hold 0.8 to 2.2 s. The compensation table is built,
        /// or taken from the bank's cache, for this output rate.
        /// </summary>
        public HissSampleVoice(RideAudioSamples s, RideAudioTuning t, int sampleRate, uint seed)
        {
            fs = sampleRate;
            baseRate = (float)s.SampleRate / sampleRate;
            lowHz = t.glideTopHzLow;
            highHz = t.glideTopHzHigh;
            chain = Chain(s, RideAudioSamples.Role.Hiss, 0.150f, 0.8f, 2.2f, seed);
            table = s.HissTopTable(sampleRate);
        }

        /// <summary>
        /// Copies each cut's data reference and loop flag into the parallel arrays SampleChain
        /// walks. The sample arrays themselves are shared, so every chain on one role reads the
        /// same data.
        /// </summary>
        internal static SampleChain Chain(RideAudioSamples s, RideAudioSamples.Role role,
                                          float fade, float minHold, float maxHold, uint seed)
        {
            var cuts = s.Of(role);
            var segs = new float[cuts.Length][];
            var loops = new bool[cuts.Length];
            for (int i = 0; i < cuts.Length; i++) { segs[i] = cuts[i].data; loops[i] = cuts[i].IsLoop; }
            return new SampleChain(segs, loops, fade, minHold, maxHold, s.SampleRate, seed);
        }

        /// <summary>
        /// Returns hz's place between lo and hi on a log scale, clamped to 0..1; lo 1000, hi 4000
        /// and hz 2000 give 0.5. Values below 1 Hz count as 1.
        /// </summary>
        internal static float Unit(float hz, float lo, float hi) =>
            Mathf.Clamp01(Mathf.Log(Mathf.Max(1f, hz) / lo) / Mathf.Log(hi / lo));

        /// <summary>Once per block: filter setpoints, the table's compensation (interpolated
        /// on the log-spaced points), the native-rate aim.</summary>
        public void Block(float topHz)
        {
            // 0.541 and 1.307 are the Q pair of a fourth-order Butterworth cascade. HissTopTable
            // uses the same pair, so the table matches this filter.
            lp1.Set(topHz, 0.541f, fs);
            lp2.Set(topHz, 1.307f, fs);
            // pos places topHz on the table's log axis: log(hz/400)/log(60) spans 0..1 over
            // 400..24000 Hz and is scaled to 0..23. For example, 4000 Hz gives about 12.94.
            float pos = Mathf.Log(Mathf.Clamp(topHz, RideAudioSamples.TopTableHz(0),
                RideAudioSamples.TopTableHz(RideAudioSamples.TopTablePoints - 1)) / 400f) / Mathf.Log(60f)
                * (RideAudioSamples.TopTablePoints - 1);
            // k stops at 22 so that k+1 stays in the table. At the top end pos is 23, the weight
            // becomes 1, and the result is the last point.
            int k = Mathf.Min((int)pos, RideAudioSamples.TopTablePoints - 2);
            comp = table[k] + (table[k + 1] - table[k]) * (pos - k);
            // Playback speed moves from 0.97 to 1.03 of nominal as topHz goes from the low to the
            // high bound.
            chain.Rate = baseRate * (0.97f + 0.06f * Unit(topHz, lowHz, highHz));
            lp1.Flush(); lp2.Flush();
        }

        /// <summary>
        /// The chain's output passes through both low-pass stages, and comp scales it back so its
        /// energy matches the raw recording's.
        /// </summary>
        public float Tick() => comp * lp2.LowPass(lp1.LowPass(chain.Tick()));
    }

    /// <summary>The carve swell: fade-chained carve cuts whose rate follows the carve
    /// frequency.</summary>
    public sealed class CarveSampleVoice
    {
        private readonly SampleChain chain;
        private readonly float baseRate;
        private readonly float lowHz;
        private readonly float highHz;

        public CarveSampleVoice(RideAudioSamples s, RideAudioTuning t, int sampleRate, uint seed)
        {
            baseRate = (float)s.SampleRate / sampleRate;
            lowHz = t.carveLowHz;
            highHz = t.carveHighHz;
            // Carve cuts fade over 80 ms and pass 0 for both hold bounds.
            chain = HissSampleVoice.Chain(s, RideAudioSamples.Role.Carve, 0.080f, 0f, 0f, seed);
        }

        public void Block(float carveHz) =>
            chain.Rate = baseRate * (0.97f + 0.06f * HissSampleVoice.Unit(carveHz, lowHz, highHz));

        public float Tick() => chain.Tick();
    }

    /// <summary>The grounded noises. Scrape is continuous: fade-chained scrape cuts.
    /// Plough is discrete gestures: a gesture is drawn when the target turns on and plays
    /// once from sample 0, then crossfades into a looping chain at its handoff point.
    /// A few quiet blocks re-arm the trigger, and a new draw never repeats the gesture
    /// that just played.</summary>
    public sealed class ScrapeSampleVoice
    {
        /// <summary>
        /// Both chains walk the same scrape cuts with different seeds. scrape is the continuous
        /// noise; brakeLoops is the loop that plough gestures hand off into.
        /// </summary>
        private readonly SampleChain scrape;
        private readonly SampleChain brakeLoops;
        private readonly float[][] gestures;
        private readonly int[] handoff;
        private readonly float baseRate;
        private readonly float lowHz;
        private readonly float highHz;
        private readonly float xfadeLen;       // native samples
        /// <summary>
        /// The number of quiet blocks before a new gesture may be drawn: 0.15 s worth of blocks, at
        /// least 1. A blockRate of 100 gives 15.
        /// </summary>
        private readonly int rearmBlocks;
        private AudioRng rng;
        private int quiet;
        private int g = -1;     // the gesture on air, -1 = rearmed
        private int last = -1;  // the last drawn, so the next draw can't repeat it
        private double pos;
        private float xf = -1f; // <0 not fading yet; else position into the handoff fade
        private bool looping;   // the fade is done; only the loop plays

        public int Gestures { get; private set; }

        public ScrapeSampleVoice(RideAudioSamples s, RideAudioTuning t, int sampleRate,
                                 float blockRate, uint seed)
        {
            baseRate = (float)s.SampleRate / sampleRate;
            lowHz = t.scrapeTopHzLow;
            highHz = t.scrapeTopHzHigh;
            rng = new AudioRng(seed);
            // The two chains get seeds seed*3+1 and seed*3+2, which always differ, so they draw
            // different walks over the same cuts.
            scrape = HissSampleVoice.Chain(s, RideAudioSamples.Role.Scrape, 0.060f, 0.25f, 0.6f, seed * 3u + 1u);
            brakeLoops = HissSampleVoice.Chain(s, RideAudioSamples.Role.Scrape, 0.060f, 0.25f, 0.6f, seed * 3u + 2u);
            var gs = s.Of(RideAudioSamples.Role.Brake);
            gestures = new float[gs.Length][];
            handoff = new int[gs.Length];
            for (int i = 0; i < gs.Length; i++) { gestures[i] = gs[i].data; handoff[i] = gs[i].handoff; }
            // The handoff fade lasts a fixed 120 ms of native samples.
            xfadeLen = 0.120f * s.SampleRate;
            rearmBlocks = Mathf.Max(1, (int)(0.15f * blockRate));
        }

        /// <summary>Once per block: the scrape chain takes its pitch target, the loop chain
        /// the native rate, and plough draws a gesture when it turns on.</summary>
        public void Block(float scrapeTopHz, float ploughTarget)
        {
            scrape.Rate = baseRate * (0.97f + 0.06f * HissSampleVoice.Unit(scrapeTopHz, lowHz, highHz));
            // The loop chain plays at nominal speed; only scrape follows scrapeTopHz.
            brakeLoops.Rate = baseRate;
            // Any target above 0.0001 counts as on and resets the quiet count, even in the middle
            // of a gesture.
            if (ploughTarget > 0.0001f)
            {
                quiet = 0;
                if (g < 0)
                {
                    int gc = gestures.Length;
                    // The first draw (last < 0), or a bank with a single gesture, uses a plain
                    // draw. Otherwise the draw offsets from last by 1 plus a draw over gc-1, which
                    // skips the gesture just played.
                    g = gc > 1 && last >= 0 ? (last + 1 + rng.Range(gc - 1)) % gc : rng.Range(gc);
                    last = g;
                    pos = 0.0;
                    xf = -1f;
                    looping = false;
                    Gestures++;
                }
            }
            else if (g >= 0 && ++quiet >= rearmBlocks)
            {
                // g returns to -1 only after rearmBlocks consecutive quiet blocks. Until then the
                // gesture or its loop keeps sounding, and a target that comes back sooner does not
                // restart it.
                g = -1;
            }
        }

        /// <summary>Arms plough at once.</summary>
        public void Rearm() { g = -1; quiet = 0; }

        public float TickScrape() => scrape.Tick();

        /// <summary>
        /// Returns silence while rearmed, and only the loop once the handoff fade has finished.
        /// </summary>
        public float TickPlough()
        {
            // brakeLoops is ticked on every call, armed or not, so its walk keeps moving between
            // gestures.
            float loop = brakeLoops.Tick();
            if (g < 0 || looping) return g >= 0 ? loop : 0f;
            var gs = gestures[g];
            int k = (int)pos;
            // Past the gesture's second-to-last sample the gesture contributes 0, so a handoff
            // near its end fades from silence into the loop.
            float v = k + 1 < gs.Length ? gs[k] + (gs[k + 1] - gs[k]) * (float)(pos - k) : 0f;
            // A gesture advances at baseRate, not at a pitch-tracking rate.
            pos += baseRate;
            if (xf < 0 && pos >= handoff[g]) xf = 0f;
            if (xf >= 0)
            {
                // An equal-power handoff: cos and sin of 0..pi/2 across xfadeLen. Halfway through,
                // both weights are about 0.707.
                float k2 = Mathf.PI / 2f * Mathf.Min(1f, xf / xfadeLen);
                v = v * Mathf.Cos(k2) + loop * Mathf.Sin(k2);
                xf += baseRate;
                // looping stays set until the next gesture draw clears it.
                if (xf >= xfadeLen) looping = true;
            }
            return v;
        }
    }

    /// <summary>The recorded ride's bank: five roles — hiss, carve, scrape, brake and
    /// ratchet — each loaded from the manifest's cut inventory. The bank is complete when
    /// hiss, carve, scrape and brake are non-empty.</summary>
    public sealed class RideAudioSamples
    {
        /// <summary>
        /// Role, RoleNames and byRole share this index order; the enum value and the name's
        /// position convert between them.
        /// </summary>
        public const int RoleCount = 5;
        public const string ManifestFile = "manifest.json";

        public static readonly string[] RoleNames = { "hiss", "carve", "scrape", "brake", "ratchet" };
        public enum Role { Hiss, Carve, Scrape, Brake, Ratchet }

        // The hiss voice's 24-point top table.
        public const int TopTablePoints = 24;

        /// <summary>The shared bank of a samples-only ride.</summary>
        public static RideAudioSamples Shared;

        /// <summary>
        /// The native rate of every cut, taken from the manifest.
        /// </summary>
        public readonly int SampleRate;
        /// <summary>
        /// Every kept cut, in manifest order, across all roles.
        /// </summary>
        public readonly List<Cut> Cuts = new List<Cut>();
        /// <summary>
        /// Filled only at the end of a successful Load.
        /// </summary>
        private readonly Cut[][] byRole = new Cut[RoleCount][];

        private RideAudioSamples(int sampleRate) { SampleRate = sampleRate; }

        /// <summary>
        /// Returns the bank's own array and Cut objects, not a copy.
        /// </summary>
        public Cut[] Of(Role r) => byRole[(int)r];

        /// <summary>One-line summary: cut count and seconds per role.</summary>
        public string Describe()
        {
            var sb = new StringBuilder();
            sb.Append(SampleRate).Append(" Hz:");
            for (int i = 0; i < RoleCount; i++)
            {
                var cs = byRole[i];
                double secs = 0;
                // Seconds are length over the native rate; 96000 samples at 48000 Hz adds 2.00 s.
                foreach (var c in cs) secs += (double)c.length / SampleRate;
                sb.Append(' ').Append(RoleNames[i]).Append(' ').Append(cs.Length)
                  .Append(" (").Append(secs.ToString("0.00", CultureInfo.InvariantCulture)).Append(" s)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Ratchet may be empty.
        /// </summary>
        public bool Complete => Of(Role.Hiss).Length > 0 && Of(Role.Carve).Length > 0
                            && Of(Role.Scrape).Length > 0 && Of(Role.Brake).Length > 0;

        /// <summary>Single parse over the manifest text; readFile returns one WAV's mono f32
        /// samples.</summary>
        public static RideAudioSamples Load(string manifestJson, Func<string, float[]> readFile, out string error)
        {
            // Any exception inside, including the FormatExceptions from Num and MiniJson, becomes
            // the error text and a null bank.
            error = null;
            try
            {
                var root = MiniJson.Parse(manifestJson) as Dictionary<string, object>;
                if (root == null) { error = "manifest is not an object"; return null; }
                // sampleRate is required; the cast truncates a fractional value.
                int rate = (int)Num(root, "sampleRate");
                if (rate < 8000) { error = "manifest sampleRate " + rate; return null; }
                var bank = new RideAudioSamples(rate);
                // One read per WAV, however many cuts each file holds.
                var files = new Dictionary<string, float[]>();

                // cuts must be a JSON array; any other type counts as missing.
                var cuts = root.TryGetValue("cuts", out var cv) ? cv as List<object> : null;
                if (cuts == null) { error = "manifest has no cuts"; return null; }
                var buckets = new List<Cut>[RoleCount];
                for (int i = 0; i < RoleCount; i++) buckets[i] = new List<Cut>();
                foreach (object ocut in cuts)
                {
                    if (!(ocut is Dictionary<string, object> oc)) { error = "a cut is not an object"; return null; }
                    // Str returns empty for a missing or non-string role. That matches no name, so
                    // the cut is skipped like any unknown role.
                    int roleIdx = Array.IndexOf(RoleNames, Str(oc, "role"));
                    if (roleIdx < 0) continue;   // other roles are skipped
                    // Num throws for a missing field, so index, offset, length, t0, t1, rmsDb,
                    // peakDb and unitDb are all required. handoff is optional and defaults to 0;
                    // file, kind and source default to empty.
                    var c = new Cut
                    {
                        role = (Role)roleIdx,
                        index = (int)Num(oc, "index"),
                        file = Str(oc, "file"),
                        kind = Str(oc, "kind"),
                        source = Str(oc, "source"),
                        offset = (int)Num(oc, "offset"),
                        length = (int)Num(oc, "length"),
                        handoff = oc.ContainsKey("handoff") ? (int)Num(oc, "handoff") : 0,
                        t0 = Num(oc, "t0"),
                        t1 = Num(oc, "t1"),
                        rmsDb = (float)Num(oc, "rmsDb"),
                        peakDb = (float)Num(oc, "peakDb"),
                        unitDb = (float)Num(oc, "unitDb"),
                    };
                    // Files are cached by name, so several cuts from one WAV read it only once. A
                    // null from readFile fails the whole load.
                    if (!files.TryGetValue(c.file, out var file))
                    {
                        file = readFile(c.file);
                        if (file == null) { error = "no samples for " + c.file; return null; }
                        files[c.file] = file;
                    }
                    // A cut needs at least 2 samples, which SampleChain.Read interpolates between,
                    // and must lie wholly inside its file. For example, offset 1000 with length
                    // 500 needs at least 1500 samples.
                    if (c.length < 2 || c.offset < 0 || c.offset + c.length > file.Length)
                    {
                        error = c.file + ": cut " + RoleNames[roleIdx] + "[" + c.index + "] ("
                              + c.offset + " + " + c.length + ") is past the file's " + file.Length + " samples";
                        return null;
                    }
                    // A brake handoff must fall strictly inside the gesture, so that TickPlough's
                    // fade starts while the gesture still has samples.
                    if (c.role == Role.Brake && (c.handoff <= 0 || c.handoff >= c.length))
                    {
                        error = "brake[" + c.index + "] handoff " + c.handoff + " outside the gesture";
                        return null;
                    }
                    // A unitDb of -6 gives norm ≈ 0.501. The slice is copied and scaled, so the
                    // file's samples are left as read.
                    float norm = Mathf.Pow(10f, c.unitDb / 20f);   // unitDb is the cut's own gain
                    c.data = new float[c.length];
                    for (int i = 0; i < c.length; i++) c.data[i] = file[c.offset + i] * norm;
                    buckets[roleIdx].Add(c);
                    bank.Cuts.Add(c);
                }
                // byRole is assigned only after every cut has passed its checks.
                for (int i = 0; i < RoleCount; i++) bank.byRole[i] = buckets[i].ToArray();
                return bank;
            }
            catch (Exception e) { error = e.Message; return null; }
        }

        /// <summary>
        /// Reads the manifest from dir and resolves each cut's file name relative to dir. A missing
        /// WAV reaches Load as null.
        /// </summary>
        public static RideAudioSamples FromDirectory(string dir, out string error)
        {
            string mp = Path.Combine(dir, ManifestFile);
            if (!File.Exists(mp)) { error = "no " + mp; return null; }
            return Load(File.ReadAllText(mp), name =>
            {
                string p = Path.Combine(dir, name);
                // ReadWav's rate is discarded, so every cut is taken to be at the manifest's
                // sampleRate.
                return File.Exists(p) ? ReadWav(p, out _) : null;
            }, out error);
        }

        /// <summary>16- or 24-bit PCM or 32-bit float WAV → f32, channels averaged to mono.
        /// Anything else → null.</summary>
        public static float[] ReadWav(string path, out int rate)
        {
            // rate stays 0 if no fmt chunk comes before data.
            rate = 0;
            byte[] b = File.ReadAllBytes(path);
            if (b.Length < 12 || b[0] != 82 || b[1] != 73 || b[2] != 70 || b[3] != 70   // RIFF
                || b[8] != 87 || b[9] != 65 || b[10] != 86 || b[11] != 69) return null;   // WAVE
            int pos = 12;
            int fmt = 0, channels = 0, bits = 0;
            // Walks the RIFF chunks: each is a 4-byte id and a 4-byte size, followed by the body.
            while (pos + 8 <= b.Length)
            {
                int size = BitConverter.ToInt32(b, pos + 4);
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int body = pos + 8;
                if (id == "fmt ")
                {
                    // Standard fmt layout: format tag at 0, channel count at 2, sample rate at 4,
                    // bits per sample at 14.
                    fmt = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    // For the extensible tag, the first two bytes of the sub-format at body+24
                    // hold the real code: 1 for PCM, 3 for float.
                    if (fmt == unchecked((short)0xFFFE)) fmt = BitConverter.ToInt16(b, body + 24);   // WAVE_FORMAT_EXTENSIBLE
                }
                else if (id == "data")
                {
                    // A data chunk met before fmt, or with zero channels, yields null.
                    if (channels < 1) return null;
                    int bps = bits / 8;
                    // The frame count is the chunk size, clipped to the bytes actually present,
                    // over the bytes per frame. 96000 bytes of 16-bit stereo give 24000 frames.
                    int n = Math.Min(size, b.Length - body) / (bps * channels);
                    var f = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float acc = 0f;
                        for (int c = 0; c < channels; c++)
                        {
                            int o = body + (i * channels + c) * bps;
                            // 16-bit samples are divided by 32768. For 24-bit, three bytes are
                            // assembled and the shift pair sign-extends bit 23: bytes 00 00 80
                            // give -8388608, which is -1.0. Any other format returns null at the
                            // first sample.
                            if (fmt == 1 && bits == 16) acc += BitConverter.ToInt16(b, o) / 32768f;
                            else if (fmt == 1 && bits == 24) acc += ((b[o] | b[o + 1] << 8 | b[o + 2] << 16) << 8 >> 8) * (1f / 8388608f);
                            else if (fmt == 3 && bits == 32) acc += BitConverter.ToSingle(b, o);
                            else return null;
                        }
                        // Channels are averaged rather than summed, so the mono result stays in
                        // the same range.
                        f[i] = acc / channels;
                    }
                    return f;
                }
                // An odd-sized chunk is followed by a pad byte, which the size & 1 term skips.
                pos = body + size + (size & 1);
            }
            // Reached when no data chunk is found.
            return null;
        }

        /// <summary>The 24 top-table points' frequencies: geometric 400..24000 Hz.</summary>
        public static float TopTableHz(int i) => 400f * Mathf.Pow(60f, i / (float)(TopTablePoints - 1));

        /// <summary>For each top-table point: the hiss role's ratio sqrt(E_raw/E_filt)
        /// over up to 1 s of each cut after a short lead-in.</summary>
        public float[] HissTopTable(int fs)
        {
            // Cached per output rate; a call with a different fs rebuilds the table and replaces
            // the cache.
            if (topTable != null && topTableRate == fs) return topTable;
            var tb = new float[TopTablePoints];
            var hiss = Of(Role.Hiss);
            for (int i = 0; i < TopTablePoints; i++)
            {
                var l1 = new Svf();
                var l2 = new Svf();
                l1.Set(TopTableHz(i), 0.541f, fs);
                l2.Set(TopTableHz(i), 1.307f, fs);
                double eRaw = 0, eOut = 0;
                foreach (var cut in hiss)
                {
                    // from skips a lead-in, a quarter of the cut or 50 ms, whichever is shorter;
                    // to then covers up to 1 s of native samples. A 20000-sample cut at 48000 Hz
                    // gives from = 2400 and to = 17600.
                    int from = Mathf.Min(cut.length / 4, SampleRate / 20);
                    int to = Mathf.Min(cut.length - from, SampleRate);
                    // Each cut starts from cleared filter state, so one cut's tail does not spill
                    // into the next.
                    l1.Clear(); l2.Clear();
                    for (int k = 0; k < from + to; k++)
                    {
                        float raw = cut.data[k];
                        float filtered = l2.LowPass(l1.LowPass(raw));
                        // Energies are summed over every hiss cut before the ratio is taken, so
                        // longer cuts weigh more.
                        if (k >= from) { eRaw += raw * raw; eOut += filtered * filtered; }
                    }
                }
                // The ratio of raw to filtered RMS; a point whose filtered energy is essentially
                // zero gets 1.
                tb[i] = eOut > 1e-12 ? (float)Math.Sqrt(eRaw / eOut) : 1f;
            }
            topTable = tb;
            topTableRate = fs;
            return tb;
        }

        /// <summary>
        /// The cache for HissTopTable; topTableRate is the fs it was built for.
        /// </summary>
        private float[] topTable;
        private int topTableRate;

        /// <summary>
        /// MiniJson returns every number as a double, so any other type, including a string, bool
        /// or null, is rejected.
        /// </summary>
        private static double Num(Dictionary<string, object> d, string k)
        {
            if (!d.TryGetValue(k, out var v)) throw new FormatException("manifest: no " + k);
            if (v is double x) return x;
            throw new FormatException("manifest: " + k + " is not a number");
        }
        private static string Str(Dictionary<string, object> d, string k) =>
            d.TryGetValue(k, out var v) && v is string s ? s : "";

        /// <summary>
        /// One slice of a WAV at the bank's native rate. data is the scaled copy made by Load; the
        /// other fields hold the manifest values as read.
        /// </summary>
        public sealed class Cut
        {
            public Role role;
            public int index;
            public string file;
            public string kind;
            public string source;
            public int offset;
            public int length;
            public int handoff;   // brake gestures: the sample where the loop takes over
            public double t0;
            public double t1;
            public float rmsDb;
            public float peakDb;
            public float unitDb;   // this cut's own gain in dB
            public float[] data;
            /// <summary>
            /// Only the kind "loop" loops; any other kind plays as a one-shot.
            /// </summary>
            public bool IsLoop => kind == "loop";
        }

        /// <summary>A tiny JSON reader for the manifest's flat schema: objects, arrays,
        /// strings, numbers, true/false/null.</summary>
        public static class MiniJson
        {
            /// <summary>
            /// The whole text must be one value with nothing but whitespace after it.
            /// </summary>
            public static object Parse(string s)
            {
                int i = 0;
                object v = Value(s, ref i);
                Ws(s, ref i);
                if (i != s.Length) throw new FormatException("json: text after the value at " + i);
                return v;
            }

            private static void Ws(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

            private static object Value(string s, ref int i)
            {
                Ws(s, ref i);
                if (i >= s.Length) throw new FormatException("json: unexpected end");
                char c = s[i];
                switch (c)
                {
                    case '{':
                    {
                        var map = new Dictionary<string, object>();
                        i++;
                        Ws(s, ref i);
                        if (s[i] == '}') { i++; return map; }
                        for (;;)
                        {
                            Ws(s, ref i);
                            string key = Text(s, ref i);
                            Ws(s, ref i);
                            if (s[i++] != ':') throw new FormatException("json: ':' expected at " + (i - 1));
                            // A repeated key keeps its last value.
                            map[key] = Value(s, ref i);
                            Ws(s, ref i);
                            char sep = s[i++];
                            if (sep == '}') break;
                            if (sep != ',') throw new FormatException("json: ',' or '}' expected at " + (i - 1));
                        }
                        return map;
                    }
                    case '[':
                    {
                        var list = new List<object>();
                        i++;
                        Ws(s, ref i);
                        if (s[i] == ']') { i++; return list; }
                        for (;;)
                        {
                            list.Add(Value(s, ref i));
                            Ws(s, ref i);
                            char sep = s[i++];
                            if (sep == ']') break;
                            if (sep != ',') throw new FormatException("json: ',' or ']' expected at " + (i - 1));
                        }
                        return list;
                    }
                    case '"':
                        return Text(s, ref i);
                    default:
                        // Literals are matched by prefix.
                        if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
                        if (s.Length - i >= 5 && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
                        if (s.Length - i >= 4 && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
                        // Scans any run of sign, digit, dot and exponent characters and leaves
                        // validation to double.Parse. The invariant culture makes '.' the decimal
                        // point.
                        int start = i;
                        while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                        if (start == i) throw new FormatException("json: unexpected '" + c + "' at " + i);
                        return double.Parse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
            }

            private static string Text(string s, ref int i)
            {
                if (s[i] != '"') throw new FormatException("json: string expected at " + i);
                var sb = new StringBuilder();
                i++;
                for (;;)
                {
                    char c = s[i++];
                    if (c == '"') break;
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 't': sb.Append('\t'); break;
                        case 'r': sb.Append('\r'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        // Takes exactly the next four characters as hex, so a surrogate pair
                        // arrives as two separate chars.
                        case 'u': sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                        default: sb.Append(e); break;   // " \ /
                    }
                }
                return sb.ToString();
            }
        }
    }
}
