/*
 * Runs an offline check pass when the player starts with -feedbackLab. A bootstrap adds a
 * persistent component, Awake reads the output folder and the optional scenario filter, and Start
 * waits one frame, runs every check, writes the files and quits with an exit code. RunAll renders
 * each selected scenario at 30, 60 and 120 fps and folds every render into running totals for the
 * clean-signal, air and frame-rate gates. It keeps the 60 fps render for the wave file, the level
 * CSV, the scenario table and the wind and landing gates. Each gate becomes a Row, and WriteReport
 * turns the rows into report.md and metrics.json.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Feedback lab checks (Docs/FEEDBACK_SPEC.md §6), one launch:
    ///   -feedbackLab [-labOut DIR] [-labOnly NAME,NAME]
    /// Renders the scenarios, runs the gates and the registered probes, writes the report and quits with the exit code.
    /// </summary>
    public sealed class FeedbackLab : MonoBehaviour
    {
        /// <summary>
        /// Order here sets the order of rendering and of the scenario table; -labOnly entries are
        /// matched against these names after lowercasing.
        /// </summary>
        public static readonly string[] ScenarioNames = {
            "glide", "s_turns", "carve_sweep_v2", "speed_check", "kicker", "land_flat_4ms", "landing_hard",
            "rail_5050", "butter_tail", "bail_heel", "steady_wind", "land_flat_light"
        };
        /// <summary>
        /// The 30 and 120 fps renders feed the frame-rate comparison; only the 60 fps render is
        /// kept for files, tables and the per-scenario gates.
        /// </summary>
        static readonly int[] Rates = { 30, 60, 120 };
        /// <summary>
        /// Static, so probes registered before RunAll are seen: each gets Scenario for every
        /// scenario and rate it renders, then Gates once after all renders.
        /// </summary>
        public static readonly List<IFeedbackLabProbe> Probes = new List<IFeedbackLabProbe>();

        /// <summary>
        /// Set in Awake once the lab component exists; nothing shown resets it.
        /// </summary>
        public static bool Active { get; private set; }

        string outDir;
        /// <summary>
        /// Null means no filter; otherwise it holds trimmed, lowercased scenario names.
        /// </summary>
        HashSet<string> only;
        readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// fails counts FAIL rows from Add and from probe rows; notMeasured counts only rows that
        /// went through Add, so a probe's NOT MEASURED row leaves it unchanged.
        /// </summary>
        int fails, notMeasured;

        /// <summary>
        /// WriteReport calls Replace on value, so every row needs a non-null value.
        /// </summary>
        public struct Row { public string area, gate, result, value; }

        /// <summary>
        /// Runs after the first scene loads and adds the lab only when the -feedbackLab flag is on
        /// the command line.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            if (Array.IndexOf(args, "-feedbackLab") < 0) return;
            var go = new GameObject("FeedbackLab");
            // Keeps the component and its Start coroutine alive if the scene changes during the
            // run.
            DontDestroyOnLoad(go);
            go.AddComponent<FeedbackLab>();
        }

        /// <summary>
        /// Returns the token after the first occurrence of key, or null when the key is absent or
        /// is the last argument; "-labOut" as the final token falls back to the default folder.
        /// </summary>
        static string Arg(string key)
        {
            var a = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(a, key);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        void Awake()
        {
            Active = true;
            Application.runInBackground = true;
            // Without -labOut the output goes to a feedbacklab folder under the persistent data
            // path.
            outDir = Arg("-labOut") ?? Path.Combine(Application.persistentDataPath, "feedbacklab");
            string only = Arg("-labOnly");
            if (!string.IsNullOrEmpty(only))
            {
                this.only = new HashSet<string>();
                // "-labOnly Glide, kicker,," yields {"glide", "kicker"}: blank entries are dropped
                // and case is ignored.
                foreach (var s in only.Split(',')) if (s.Trim().Length > 0) this.only.Add(s.Trim().ToLowerInvariant());
            }
        }

        System.Collections.IEnumerator Start()
        {
            // Yields one frame, so the work begins after the first frame rather than during
            // startup.
            yield return null;
            // Stays 4 when creating the folder or RunAll throws; otherwise it holds RunAll's
            // result.
            int code = 4;
            try
            {
                Directory.CreateDirectory(outDir);
                code = RunAll();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                try
                {
                    // On failure metrics.json holds only the exception message, with double quotes
                    // turned into single quotes so they cannot end the JSON string early.
                    File.WriteAllText(Path.Combine(outDir, "metrics.json"),
                        "{\"error\": \"" + e.Message.Replace("\"", "'") + "\"}\n");
                }
                catch (Exception e2)
                {
                    Debug.LogException(e2);
                }
            }
            Debug.Log("[FeedbackLab] done, exit " + code + ": " + outDir);
            Application.Quit(code);
        }

        /// <summary>
        /// An unmeasured verdict reads NOT MEASURED whatever its pass flag; only measured failures
        /// count toward fails.
        /// </summary>
        void Add(string area, string gate, FeedbackSoundRun.Verdict v)
        {
            var r = new Row { area = area, gate = gate };
            r.result = !v.measured ? "NOT MEASURED" : (v.pass ? "PASS" : "FAIL");
            r.value = v.value;
            if (v.measured && !v.pass) fails++;
            if (!v.measured) notMeasured++;
            rows.Add(r);
        }

        /// <summary>
        /// Rows added here never touch the counters, so MISSING, INFO, ON THE REAL RUN and NOT RUN
        /// YET rows do not change the exit code.
        /// </summary>
        void AddInfo(string area, string gate, string result, string value)
        {
            rows.Add(new Row { area = area, gate = gate, result = result, value = value });
        }

        int RunAll()
        {
            // The loaded tuning drives every render and supplies the light and heavy landing
            // thresholds used below.
            var tuning = RideAudioOutput.LoadTuning(new RideAudioTuning());

            // ---- Renders: every scenario at every rate ----
            var s60 = new Dictionary<string, FeedbackSoundRun>();
            // Totals across every render at every rate, reported in the Cost rows.
            double renderS = 0, audioS = 0;
            float worstStep = 0; string worstStepWho = "";
            bool cleanAll = true; var cleanFails = new List<string>();
            // Clean-signal totals summed over all renders; maxAbs and maxDc keep the worst single
            // render.
            int bad = 0, over1 = 0, panics = 0; float maxAbs = 0; double maxDc = 0;
            var frDetail = new List<string>(); bool frOk = true; float frWorst = 0;
            var airDetail = new List<string>(); bool airQuiet = true; int airFlights = 0;
            // landX and landWho are parallel lists: entry i is a (speed into the surface, peak
            // dBFS) pair and the scenario that produced it.
            var landX = new List<KeyValuePair<float, float>>();
            var landWho = new List<string>();
            // The header is written once; each scenario with a 60 fps render appends one row.
            scenarioTable.Append("| Scenario | Length | Frames (60 fps) | Flights | Landings: speed into the surface → shot peak | Loudest layer RMS (dB) | Output peak (dBFS) |\n| --- | --- | --- | --- | --- | --- | --- |\n");
            foreach (var name in ScenarioNames)
            {
                if (only != null && !only.Contains(name)) continue;
                var byRate = new Dictionary<int, FeedbackSoundRun>();
                foreach (int rate in Rates)
                {
                    var f = FeedbackLabAdapter.Frames(name, rate);
                    // A missing scenario breaks out of the rate loop, so nothing else is done for
                    // it apart from this row.
                    if (f == null) { AddInfo("Lab", "scenario " + name, "MISSING", "the rig lab has no scenario of that name"); break; }
                    // Probes receive the same frames before the sound render, at every rate.
                    foreach (var probe in Probes) probe.Scenario(name, rate, f, outDir);
                    var r = FeedbackSoundRun.Render(name, f, rate, false, tuning, rate == 60, -1);
                    byRate[rate] = r;
                    renderS += r.RenderSeconds; audioS += r.AudioSeconds;
                    float st; string stw; var c = r.Clean(out st, out stw);
                    bad += r.BadSamples; over1 += r.OverOne; panics += r.Panics;
                    if (r.MaxAbs > maxAbs) maxAbs = r.MaxAbs;
                    // DC is each channel's sum divided by the sample count, taking the larger
                    // channel; for example SumL of 0.48 over 48000 samples gives 0.00001.
                    // Math.Max(1, …) keeps an empty render from dividing by zero.
                    maxDc = Math.Max(maxDc, Math.Max(Math.Abs(r.SumL), Math.Abs(r.SumR)) / Math.Max(1, r.Samples));
                    if (!c.pass) { cleanAll = false; cleanFails.Add(name + "@" + rate + ": " + c.value); }
                    // Keeps the largest gain step of any render and records its scenario, rate and
                    // step details for the report.
                    if (st > worstStep) { worstStep = st; worstStepWho = name + "@" + rate + " " + stw; }
                    int flights; var air = r.AirQuiet(out flights);
                    // Renders without a flight add nothing to the air gate; detail text is kept
                    // only for 60 fps to keep the row short.
                    if (flights > 0)
                    {
                        airFlights += flights;
                        if (!air.pass) airQuiet = false;
                        if (rate == 60) airDetail.Add(name + ": " + air.value);
                    }
                }
                // Files, tables and per-scenario gates come only from the 60 fps render.
                if (byRate.ContainsKey(60))
                {
                    var r = byRate[60];
                    s60[name] = r;
                    // Writes 48 kHz stereo; Samples counts frames, so Samples * 2 interleaved
                    // floats cover both channels.
                    using (var w = new WavWriter(Path.Combine(outDir, name + ".wav"), 48000, 2, true))
                        w.Write(r.Out, 0, (int)(r.Samples * 2));
                    File.WriteAllText(Path.Combine(outDir, name + ".levels.csv"), r.LevelsCsv(1));

                    float frDb;
                    // Compares the 30 and 120 fps renders; frDb carries the level difference, and
                    // the worst one across scenarios is reported.
                    var fr = FeedbackSoundRun.FrameRate(byRate[30], byRate[120], out frDb);
                    if (fr.measured)
                    {
                        frWorst = Math.Max(frWorst, frDb);
                        if (!fr.pass) frOk = false;
                        frDetail.Add(name + " " + F2(frDb));
                    }

                    var peaks = r.LandingPeaks();
                    // Each landing is added to both parallel lists so the indexes stay aligned.
                    foreach (var p in peaks) { landX.Add(p); landWho.Add(name); }

                    // -200 starts below any level a layer can realistically reach, so the first
                    // window read replaces it.
                    float loudest = -200f; string loudestLayer = "";
                    // Scans all eight layers over every window and keeps the single loudest window
                    // level and its layer.
                    for (int layer = 0; layer < 8; layer++)
                        for (int win = 0; win < r.Windows; win++)
                        {
                            float db = r.LayerDb(win, (RideAudioLayer)layer);
                            if (db > loudest) { loudest = db; loudestLayer = ((RideAudioLayer)layer).ToString(); }
                        }
                    var lands = new StringBuilder();
                    foreach (var p in peaks) lands.Append(F1(p.Key)).Append(" m/s → ").Append(F1(p.Value)).Append(" dBFS; ");
                    // Output peak is the render's largest absolute sample converted to dBFS;
                    // landings are listed as speed → peak pairs, or "-" when there are none.
                    scenarioTable.AppendFormat(Ci, "| {0} | {1:0.00} s | {2} | {3} | {4} | {5} {6} | {7} |\n",
                        name, r.AudioSeconds, r.Inputs.Count, r.Flights().Count,
                        lands.Length > 0 ? lands.ToString().TrimEnd(' ', ';') : "-",
                        loudestLayer, F1(loudest), F1(FeedbackSoundRun.DbAmp(r.MaxAbs)));
                }
            }

            // Clean-signal gate, one row, every scenario at three rates
            Add("Sound", "Clean signal: no NaN, no sample past ±1, DC under 0.001, no gain step over 1 dB per 10 ms (every scenario at 30, 60, 120 fps)",
                FeedbackSoundRun.Verdict.Of(cleanAll,
                    "NaN/Inf " + bad + "; past ±1 " + over1 + " (max |x| " + F1(FeedbackSoundRun.DbAmp(maxAbs)) + " dBFS); max |DC| " +
                    maxDc.ToString("0.000000", Ci) + "; panics " + panics + "; worst gain step " + F2(worstStep) + " dB (" + worstStepWho +
                    ")" + (cleanFails.Count > 0 ? "; failing: " + string.Join(" / ", cleanFails) : "")));

            // Flights are counted across all three rates; with none at all the gate is NOT
            // MEASURED rather than passing.
            Add("Sound", "Air is quiet: glide, carve, scrape under −50 dB from 60 ms after the takeoff; the wind is not",
                airFlights == 0
                    ? FeedbackSoundRun.Verdict.NotMeasured("no flight in the scenarios run")
                    : FeedbackSoundRun.Verdict.Of(airQuiet, airFlights + " flights at 30/60/120 fps. " + string.Join("; ", airDetail)));

            // Wind gates read only the 60 fps renders.
            WindGates(s60);

            // ---- Sound gates from the specific scenarios ----
            if (s60.TryGetValue("s_turns", out var cs))
            {
                // Mean carve level over windows with edge angle magnitude between 3 and 7°,
                // compared with 27 to 33° below; n5 and n30 count the windows used.
                float db5 = cs.MeanDb(RideAudioLayer.Carve,
                    i => Mathf.Abs(i.signals.edgeAngle) >= 3f && Mathf.Abs(i.signals.edgeAngle) <= 7f, out int n5);
                float db30 = cs.MeanDb(RideAudioLayer.Carve,
                    i => Mathf.Abs(i.signals.edgeAngle) >= 27f && Mathf.Abs(i.signals.edgeAngle) <= 33f, out int n30);
                // Both bands need at least one window, otherwise the difference would be
                // meaningless.
                bool measured = n5 > 0 && n30 > 0;
                Add("Sound", "Edge is heard: carve layer at 30° of edge ≥ 6 dB over 5°, same speed (s_turns, 9 m/s)",
                    measured
                        ? FeedbackSoundRun.Verdict.Of(db30 - db5 >= 6f, (db30 - db5).ToString("0.0", Ci) + " dB (5°: " + F1(db5) + " dB over " + n5 + " windows; 30°: " + F1(db30) + " dB over " + n30 + " windows)")
                        : FeedbackSoundRun.Verdict.NotMeasured("s_turns has no windows at 3 to 7° or 27 to 33°"));
            }
            else Add("Sound", "Edge is heard", FeedbackSoundRun.Verdict.NotMeasured("s_turns not run"));

            // Landings: heavy ≥ solid ≥ light, 4 dB apart (peak dB)
            {
                // NaN marks "no landing of this kind seen yet" until the first one sets the value.
                float lightPeak = float.NaN, solidPeak = float.NaN, heavyQuiet = float.NaN, solidQuiet = float.NaN;
                var sb = new StringBuilder();
                for (int i = 0; i < landX.Count; i++)
                {
                    float v = landX[i].Key, db = landX[i].Value;
                    // With landLightMax 2 and landHeavyMin 5, 1.5 m/s is light, 2.0 and 5.0 are
                    // solid, and 5.1 is heavy.
                    string kind = v < tuning.landLightMax ? "light" : v <= tuning.landHeavyMin ? "solid" : "heavy";
                    sb.Append(landWho[i] + " " + F1(v) + " m/s " + kind + " " + F1(db) + " dBFS; ");
                    // Light keeps its loudest peak, solid keeps both its loudest and its quietest,
                    // heavy keeps its quietest, so each gate compares the closest pair of classes.
                    if (kind == "light") lightPeak = float.IsNaN(lightPeak) ? db : Math.Max(lightPeak, db);
                    if (kind == "solid") { solidPeak = float.IsNaN(solidPeak) ? db : Math.Max(solidPeak, db); solidQuiet = float.IsNaN(solidQuiet) ? db : Math.Min(solidQuiet, db); }
                    if (kind == "heavy") heavyQuiet = float.IsNaN(heavyQuiet) ? db : Math.Min(heavyQuiet, db);
                }
                // Quietest heavy −10 dBFS against loudest solid −15 dBFS gives 5 dB, which passes
                // the 4 dB rule.
                if (!float.IsNaN(heavyQuiet) && !float.IsNaN(solidPeak))
                    Add("Sound", "Landings scale: heavy ≥ solid + 4 dB (peak)", FeedbackSoundRun.Verdict.Of(
                        heavyQuiet - solidPeak >= 4f, "quietest heavy " + F1(heavyQuiet) + " − loudest solid " + F1(solidPeak) + " = " + F1(heavyQuiet - solidPeak) + " dB. " + sb.ToString().TrimEnd(' ', ';')));
                else Add("Sound", "Landings scale: heavy ≥ solid + 4 dB", FeedbackSoundRun.Verdict.NotMeasured("no heavy or no solid landing: " + sb.ToString()));
                // Either class missing makes the solid-over-light gate NOT MEASURED.
                if (float.IsNaN(lightPeak) || float.IsNaN(solidQuiet))
                    Add("Sound", "Landings scale: solid ≥ light + 4 dB (peak)", FeedbackSoundRun.Verdict.NotMeasured("no light or no solid landing: " + sb.ToString().TrimEnd(' ', ';')));
                else Add("Sound", "Landings scale: solid ≥ light + 4 dB (peak)", FeedbackSoundRun.Verdict.Of(
                    solidQuiet - lightPeak >= 4f, "quietest solid " + F1(solidQuiet) + " − loudest light " + F1(lightPeak) + " = " + F1(solidQuiet - lightPeak) + " dB"));
            }

            // Sound frame-rate independence: layer levels 30 vs 120 within 1 dB, every scenario
            Add("Sound", "Frame rate: layer levels at 30 and 120 fps within 1 dB", frDetail.Count == 0
                ? FeedbackSoundRun.Verdict.NotMeasured("no steady window")
                : FeedbackSoundRun.Verdict.Of(frOk, "worst " + F2(frWorst) + " dB; per scenario: " + string.Join(", ", frDetail)));

            // An info row only: loudness is not measured by the lab.
            AddInfo("Sound", "Loudness: test run −22 to −16 LUFS, true peak under −1 dBFS", "ON THE REAL RUN", "measured on the recorded `line` run with ffmpeg ebur128 (Docs/TEST_LOG.md)");

            // ---- Cost of the renders ----
            Cost(renderS, audioS);

            // ---- The other probes ----
            foreach (var probe in Probes)
            {
                // Each probe fills its own list; FAIL rows from it raise fails before being
                // appended in probe order.
                var rs = new List<Row>();
                probe.Gates(rs);
                foreach (var r in rs) if (r.result == "FAIL") fails++;
                rows.AddRange(rs);
            }
            // Areas without a registered probe get a NOT RUN YET placeholder row.
            bool sprayProbe = Probes.Exists(p => p.Area == "Spray"),
                 tracksProbe = Probes.Exists(p => p.Area == "Tracks");
            if (!sprayProbe) AddInfo("Spray", "None in the air; more in speed_check than glide; never over 1,500 alive", "NOT RUN YET",
                "spray is not in the scene yet (the next pass registers its probe in FeedbackLab.Probes)");
            if (!tracksProbe) AddInfo("Tracks", "On snow only; speed_check width ≥ 4 × carve_sweep_v2's high-edge rows", "NOT RUN YET",
                "tracks are not in the scene yet (the next pass registers its probe in FeedbackLab.Probes)");

            WriteReport(tuning);
            // Any FAIL or any NOT MEASURED from Add gives 2; otherwise 0. Start uses 4 when an
            // exception occurred.
            return fails > 0 ? 2 : notMeasured > 0 ? 2 : 0;
        }

        /// <summary>
        /// Filled by RunAll and written out by WriteReport.
        /// </summary>
        readonly StringBuilder scenarioTable = new StringBuilder();

        // Wind gates: wind level and applied gain per whole m/s of air speed the scenarios hold
        void WindGates(Dictionary<string, FeedbackSoundRun> runs)
        {
            // Buckets are keyed by whole speed and kept sorted, so the rising check below walks
            // from slow to fast.
            var air = new SortedDictionary<int, double[]>(); // speed -> {sum power, sum gain², count}
            foreach (var run in runs.Values)
            {
                for (int w = 0; w < run.Windows; w++)
                {
                    // FrameAt maps a window to its input frame; a negative index means no frame
                    // applies and the window is skipped.
                    int idx = run.FrameAt(w);
                    if (idx < 0) continue;
                    var i = run.Inputs[idx];
                    if (i.state != RideState.Air) continue;
                    // Negative dynamic pressure is clamped to 0 before the square root.
                    float kmh = Mathf.Sqrt(2f * Mathf.Max(0f, i.signals.dynamicPressure) / 1.27f);
                    int k = Mathf.RoundToInt(kmh);
                    // Only windows within 0.25 of a whole speed are kept: 9.2 joins bucket 9,
                    // while 9.4 is dropped.
                    if (Mathf.Abs(kmh - k) > 0.25f) continue;
                    if (!air.TryGetValue(k, out var acc)) air[k] = acc = new double[3];
                    // Sums the wind layer's power, its squared applied gain and the window count.
                    acc[0] += run.PowerW[w][(int)RideAudioLayer.Wind]; acc[1] += Math.Pow(run.GainW[w][(int)RideAudioLayer.Wind], 2); acc[2]++;
                }
            }
            var sb = new StringBuilder();
            float prev = -999f; bool monotonic = true; int points = 0;
            foreach (var kv in air)
            {
                // Buckets with fewer than 5 windows are left out of both the listing and the
                // rising check.
                if (kv.Value[2] < 5) continue;
                // Mean power gives the level in dB; mean squared gain gives the applied gain in
                // dB.
                float dbLevel = FeedbackSoundRun.Db(kv.Value[0] / kv.Value[2]);
                float dbGain = FeedbackSoundRun.Db(kv.Value[1] / kv.Value[2]);
                sb.Append(kv.Key + " m/s " + F1(dbLevel) + " dB; ");
                // The rise must be strict: an equal gain at the next speed fails. prev starts at
                // −999, so the first bucket always passes.
                if (dbGain <= prev) monotonic = false;
                prev = dbGain; points++;
            }
            // Both the 5 and 15 m/s buckets need at least 5 windows.
            bool has5 = air.TryGetValue(5, out var a5) && a5[2] >= 5, has15 = air.TryGetValue(15, out var a15) && a15[2] >= 5;
            if (has5 && has15)
            {
                // For example, −28 dB at 15 m/s minus −40 dB at 5 m/s gives 12 dB, which passes.
                float gap = FeedbackSoundRun.Db(a15[0] / a15[2]) - FeedbackSoundRun.Db(a5[0] / a5[2]);
                Add("Sound", "Wind follows speed: at least 6 dB more wind at 15 m/s than at 5 m/s", FeedbackSoundRun.Verdict.Of(gap >= 6f, F1(gap) + " dB. " + sb.ToString().TrimEnd(' ', ';')));
            }
            else Add("Sound", "Wind follows speed: 15 vs 5 m/s", FeedbackSoundRun.Verdict.NotMeasured("no steady riding at 5 or 15 m/s: " + sb.ToString()));
            // Fewer than three qualifying speeds cannot show a trend, so the gate is NOT MEASURED.
            Add("Sound", "Wind follows speed: rising all the way (the applied gain, per 1 m/s of air speed the scenarios ride at)", points < 3
                ? FeedbackSoundRun.Verdict.NotMeasured("fewer than 3 speeds")
                : FeedbackSoundRun.Verdict.Of(monotonic, points + " speeds, " + (monotonic ? "rising at every one" : "NOT rising")));
        }

        void Cost(double renderS, double audioS)
        {
            string mode = "Mono";
            string where = Application.isEditor ? "editor" : "player";
            // Render time as a percentage of audio length: 0.5 s to render 100 s of audio gives
            // 0.50 %. No audio gives 0.
            double ratio = audioS > 0 ? 100.0 * renderS / audioS : 0;
            AddInfo("Cost", "The lab's renders (offline, " + where + ", " + mode + ", meters on, 80-sample pieces)", "INFO",
                ratio.ToString("0.00", Ci) + " % of real time (" + renderS.ToString("0.000", Ci) + " s for " + audioS.ToString("0.0", Ci) + " s of 48 kHz stereo)");
            // Real-time shape: 800-sample pieces, meters off, carve_sweep_v2 at 60 fps
            {
                var t = new RideAudioTuning();
                var engine = new RideAudioEngine(48000, t, 1) { Metering = false };
                var state = RideAudioModelState.Create(1);
                var res = new RideAudioTriggerList();
                var f = FeedbackLabAdapter.Frames("carve_sweep_v2", 60);
                // 800 stereo frames per 1/60 s frame equals 48000 frames a second, matching the
                // engine's rate.
                var buf = new float[1600]; // 800 stereo frames
                var sw = new System.Diagnostics.Stopwatch();
                // Each ride frame is stepped, set and triggered, then one buffer is rendered; only
                // Render is timed.
                for (int i = 0; i < f.Count; i++)
                {
                    var input = f[i];
                    var fr = RideAudioModel.Step(ref state, in input, t, res);
                    engine.SetFrame(in fr, i / 60.0);
                    for (int k = 0; k < res.Count; k++) engine.Trigger(res.items[k]);
                    sw.Start();
                    engine.Render(buf, 2);
                    sw.Stop();
                }
                // Ride length in seconds from the frame count at 60 fps; 600 frames give 10 s.
                double render60 = f.Count / 60.0;
                double ratio2 = 100.0 * sw.Elapsed.TotalSeconds / render60;
                Add("Cost", "Render under 5 % of real time (as live play runs it: meters off, 800-sample buffers, main thread, " + where + ", " + mode + ")",
                    FeedbackSoundRun.Verdict.Of(ratio2 < 5, ratio2.ToString("0.00", Ci) + " % (" + sw.Elapsed.TotalSeconds.ToString("0.000", Ci) + " s for " + render60.ToString("0.0", Ci) + " s of carve_sweep_v2)"));
            }
            // Allocation per frame: Step + SetFrame + Trigger + Render, 600 frames, 0 bytes
            if (!AllocationProbe.Valid)
            {
                string reason;
                AllocationProbe.SelfTest(out reason, true);
            }
            if (AllocationProbe.Valid)
            {
                {
                    var t = new RideAudioTuning();
                    var engine = new RideAudioEngine(48000, t, 1) { Metering = false };
                    var state = RideAudioModelState.Create(1);
                    var res = new RideAudioTriggerList();
                    var f = FeedbackLabAdapter.Frames("kicker", 60);
                    var buf = new float[2048];
                    // Sixty warm-up frames run before counting, so allocations made in them stay
                    // out of the measured total.
                    for (int i = 0; i < 60; i++)
                    {
                        // Frames wrap with the modulo when the scenario is shorter than the loop.
                        var input = f[i % f.Count];
                        var fr = RideAudioModel.Step(ref state, in input, t, res);
                        engine.SetFrame(in fr, i);
                        engine.Render(buf, 2);
                    }
                    // The gate passes only if the byte counter is exactly the same after 600
                    // frames.
                    long before = AllocationProbe.Bytes();
                    for (int i = 0; i < 600; i++)
                    {
                        var input = f[i % f.Count];
                        var fr = RideAudioModel.Step(ref state, in input, t, res);
                        engine.SetFrame(in fr, i / 60.0);
                        for (int k = 0; k < res.Count; k++) engine.Trigger(res.items[k]);
                        engine.Render(buf, 2);
                    }
                    long after = AllocationProbe.Bytes();
                    Add("Cost", "No allocation per frame or per buffer (600 frames of Step, SetFrame, Trigger, Render(1024))",
                        FeedbackSoundRun.Verdict.Of(after - before == 0, (after - before) + " bytes (" + AllocationProbe.SourceName + ")"));
                }
            }
            else Add("Cost", "No allocation per frame or per buffer", FeedbackSoundRun.Verdict.NotMeasured("no allocation counter works in this runtime"));
            // An info row only: these costs are not measured by the lab.
            AddInfo("Cost", "Main thread at most 0.15 ms a frame; Render on the live audio thread; the frame at 1080p", "ON THE REAL RUN", "measured in the built player on the `line` run (autopilot feedback.txt and frametime.txt; Docs/TEST_LOG.md)");
        }

        void WriteReport(RideAudioTuning tuning)
        {
            var sb = new StringBuilder();
            sb.Append("# Feedback lab (Docs/FEEDBACK_SPEC.md §6)\n\n");
            // The header stamps local time, editor or player, the engine version and the CPU name.
            sb.AppendFormat(Ci, "{0:yyyy-MM-dd HH:mm} · {1} · Unity {2} · {3} · 48 kHz stereo, offline. Scenarios from the rig lab's scripts through FeedbackLabAdapter.\n\n",
                DateTime.Now, Application.isEditor ? "editor" : "player", Application.unityVersion, SystemInfo.processorType);
            sb.Append("| Area | Gate | Result | Value |\n| --- | --- | --- | --- |\n");
            foreach (var r in rows)
                sb.AppendFormat("| {0} | {1} | {2} | {3} |\n", r.area, r.gate, r.result, r.value.Replace("|", "/"));
            sb.Append("\n## Scenarios (60 fps renders)\n\n");
            sb.Append(scenarioTable);
            sb.Append("\n## What the rig lab's scripts cannot express\n\n");
            sb.Append("- A landing under ").Append(F1(tuning.landLightMax)).Append(" m/s into the surface (a light landing): no rig-lab script lands one, so the lab adds its own, land_flat_light (land_flat_4ms with 1.5 m/s of impact); the test run has none either (its lightest is 2.13 m/s).\n");
            sb.Append("- Pushes, scored, banked and lost points, the run's finish, a landing judged a bail, and the bail's speed before a crash (the lab gives the frame's speed): their shots are judged on the test run.\n");
            sb.Append("- A continuous 5 to 15 m/s ride: \"rising all the way\" reads the speeds the scenarios hold (3, 5, 6, 8, 9, 10, 15 m/s and the 10 to 15 m/s ramp); the test run sweeps the rest.\n");
            sb.Append("- The older scenarios (glide, butter_tail, landing_hard) carry no ride signals; the adapter derives load, edge and slip from the script's kinematics.\n");
            sb.Append("\nFiles: NAME.wav (60 fps), NAME.levels.csv (10 ms rows: the ride as the frame in force shows it, each layer's RMS in dB before the master, the shot bus and output peaks).\n");
            File.WriteAllText(Path.Combine(outDir, "report.md"), sb.ToString());
            // Everything other than PASS or FAIL, including NOT MEASURED, INFO and MISSING rows,
            // counts as other.
            int pass = 0, fail = 0, other = 0;
            foreach (var r in rows) { if (r.result == "PASS") pass++; else if (r.result == "FAIL") fail++; else other++; }
            // On a successful run this replaces metrics.json with the row counts.
            File.WriteAllText(Path.Combine(outDir, "metrics.json"),
                "{\"pass\": " + pass + ", \"fail\": " + fail + ", \"other\": " + other + ", \"notMeasured\": " + notMeasured + "}\n");
            Debug.Log("[FeedbackLab] " + pass + " pass, " + fail + " fail, " + other + " other; report " + Path.Combine(outDir, "report.md"));
        }

        /// <summary>
        /// Invariant culture keeps "." as the decimal mark in every report number, whatever the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo Ci = CultureInfo.InvariantCulture;
        static string F1(double x) { return x.ToString("0.0", Ci); }
        static string F2(double x) { return x.ToString("0.00", Ci); }
    }
}
