/*
 * Runs the rig through scripted scenarios and held poses to measure the two floating hood bones of
 * a spring-chain garment, then writes a verdict line for each test. HoodGatesInner first calls
 * SetUpHood. Each test then fills a fresh HSeries through HoodRun, or through StepOnce followed by
 * HoodSample, and reduces those samples to report lines in the caller's list. At the end every
 * collected line goes both to gReport and to notes, prefixed with "hood ". ReelTitle and
 * ReelWindow map a scenario name to a video caption and to a time span inside that scenario.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
    public sealed partial class RigLab : MonoBehaviour
    {
        // ------------------------------------------------------- hood swing record

        void HoodGatesInner(List<string> lines)
        {
            // Limits in degrees, listed as u+ u- v+ v-.
            string L(float[] ks) => string.Format(Inv,
                "u+{0:0.#} u-{1:0.#} v+{2:0.#} v-{3:0.#}", ks[0], ks[1], ks[2], ks[3]);
            // SetUpHood must succeed before GetGarment reads gHood; on failure the lines collected
            // so far are flushed together with the reason, so the early return still reports them.
            if (!SetUpHood())
            {
                lines.Add("Hood      NOT MEASURED: " + hoodSetup);
                foreach (string hLine in lines) { gReport.AppendLine(hLine); notes.Add("hood " + hLine); }
                return;
            }
            // The view gives the garment's limits, stored in radians and shown in degrees, and
            // state.count; a second bone's limits are printed only when count is above 1,
            // otherwise "-".
            gSprings.GetGarment(gHood, out SpringChains.GarmentView view);
            lines.Add("Hood      " + hoodSetup + "; preset " + view.garment.preset);
            lines.Add(string.Format(Inv,
                "          limits in use: bone 1 {0}; bone 2 {1} (deg, +u = toward the head / toward the back)",
                L(new[] { view.garment.limUPos[0] * Mathf.Rad2Deg, view.garment.limUNeg[0] * Mathf.Rad2Deg,
                          view.garment.limVPos[0] * Mathf.Rad2Deg, view.garment.limVNeg[0] * Mathf.Rad2Deg }),
                view.state.count > 1
                    ? L(new[] { view.garment.limUPos[1] * Mathf.Rad2Deg, view.garment.limUNeg[1] * Mathf.Rad2Deg,
                                view.garment.limVPos[1] * Mathf.Rad2Deg, view.garment.limVNeg[1] * Mathf.Rad2Deg })
                    : "-"));

            // ---- holding the riding pose ------------------------------
            {
                var series = new HSeries();
                // The forced pose is cleared again right after the run, so it cannot carry over
                // into the scenario runs below.
                rig.ForcePose("Idle_Stand");
                HoodRun(ScriptedRigInput.Hold("Idle_Stand", RigState.Grounded, 0f, 0f, 0f, 0f, false, 0, StudioOrigin, 2.2f), PoseFps, series);
                rig.ForcePose(null);
                int n = series.u1.Count;
                // The final PoseFps samples form the window labelled "last 1 s"; Max clamps the
                // start to 0 when the run is shorter.
                int last = Mathf.Max(0, n - PoseFps);
                float u1End = series.M(n - 1, 0), v1End = series.M(n - 1, 1);
                // The larger of the two bones' peak-to-peak swings is only reported; the verdict
                // depends on the two end values both being at most 1 degree.
                float swing = Mathf.Max(SwingPP(series.u1, series.v1, last, n), SwingPP(series.u2, series.v2, last, n));
                lines.Add(string.Format(Inv,
                    "HoodRest  {0}  standing 2.2 s: bone 1 {1:0.00} deg, bone 2 {2:0.00} deg from rest (<= 1); peak to peak over the last 1 s {3:0.000} deg; chest tilt {4:0.0} deg",
                    PF(u1End <= 1f && v1End <= 1f), u1End, v1End, swing, series.tilt[n - 1]));
            }

            // ---- S-turns (free input, every turn) -----------------
            // Both floating bones must stay within 3 degrees of their riding rest through the turns.
            {
                var sSeries = new HSeries();
                GSeries s = HoodRun(ScriptedRigInput.Scenario("s_turns_out", StudioOrigin), 120, sSeries);
                int ns = sSeries.u1.Count;
                // MaxMag with index 0 and index 1 gives bone 1 and bone 2 respectively, despite
                // the names su1 and sv1; both must stay under 3 degrees over the whole run.
                float su1 = MaxMag(sSeries, 0, 0, ns), sv1 = MaxMag(sSeries, 1, 0, ns);
                lines.Add(string.Format(Inv,
                    "HoodTurns {0}  s-turns (chest roll +/-40 deg): largest swing bone 1 {1:0.00} deg (u {2:+0.0;-0.0}..{3:+0.0;-0.0}, v {4:+0.0;-0.0}..{5:+0.0;-0.0}), bone 2 {6:0.00} deg (< 3); chest tilt up to {7:0.0} deg",
                    PF(su1 < 3f && sv1 < 3f), su1, Min(sSeries.u1, 0, ns), Max(sSeries.u1, 0, ns),
                    Min(sSeries.v1, 0, ns), Max(sSeries.v1, 0, ns), sv1, Max(sSeries.tilt, 0, ns)));
                lines.Add("          s-turns " + sSeries.ARoot(0, ns));
                // All three traces start at the sample IndexAt gives for 1.2 s, with the same 0.1
                // s spacing, so their columns line up.
                lines.Add("          s-turns every 0.1 s from 1.2 s: chest tilt" + HTrace(s, sSeries.tilt, IndexAt(s, 1.2f), 0.1f, 5f));
                lines.Add("          bone 1 u" + HTrace(s, sSeries.u1, IndexAt(s, 1.2f), 0.1f, 5f));
                lines.Add("          bone 2 u" + HTrace(s, sSeries.u2, IndexAt(s, 1.2f), 0.1f, 5f));
            }

            // ---- steady wind (free input) -------------------
            // From 1 s on, both floating bones must stay within 3 degrees of their riding rest.
            {
                var wSeries = new HSeries();
                GSeries w = HoodRun(ScriptedRigInput.Scenario("steady_wind", StudioOrigin), 120, wSeries);
                int n = wSeries.u1.Count;
                // Measurement starts at the sample for 1 s, so the first second of the run is left
                // out of every wind figure.
                int dip = IndexAt(w, 1f);
                float u1 = MaxMag(wSeries, 0, dip, n), v1 = MaxMag(wSeries, 1, dip, n);
                float sw = Mathf.Max(SwingPP(wSeries.u1, wSeries.v1, dip, n), SwingPP(wSeries.u2, wSeries.v2, dip, n));
                lines.Add("          wind " + wSeries.ARoot(dip, n));
                lines.Add(string.Format(Inv,
                    "HoodWind  {0}  steady 15 m/s from 1 s: largest swing bone 1 {1:0.00} deg, bone 2 {2:0.00} deg (< 3); peak to peak {3:0.00} deg; chest tilt {4:0.0} deg",
                    PF(u1 < 3f && v1 < 3f), u1, v1, sw, Mean(wSeries.tilt, dip, n)));
            }

            // ---- landing (free input, both bones) --
            // The body's settle sets the clock: each bone may swing at most 6 degrees from its riding
            // rest with at most one bounce over a degree, and must be back within half a degree of
            // that rest no later than half a second after the body is done.
            {
                var lSeries = new HSeries();
                GSeries l = HoodRun(ScriptedRigInput.Scenario("land_flat_4ms_long", StudioOrigin), 120, lSeries);
                // td is the first airborne sample and liRaw the first later sample that is not
                // airborne, i.e. touchdown; Max(0, td) keeps the start valid when td is -1.
                int td = FirstState(l, RigState.Airborne, 0);
                int liRaw = FirstNotState(l, RigState.Airborne, Mathf.Max(0, td));
                if (liRaw < 0) { lines.Add("HoodLand  NOT MEASURED (no touchdown)"); }
                else
                {
                    // grace is the half-width, in samples, of the central difference used for hip
                    // vertical speed.
                    int n = l.t.Count, grace = 6;
                    float tdT = l.t[liRaw];
                    // The body is done at the last frame its hips still move vertically at 0.1 m/s or more.
                    float tBody = 0f;
                    // Walks back from the end and stops at the last sample where the hips move at
                    // 0.1 m/s or more. For example, a 0.012 m drop over 0.1 s is 0.12 m/s and
                    // counts as moving. The bounds keep i ± grace in range, and tBody stays 0 if
                    // no sample qualifies.
                    for (int i = n - 1 - grace; i > liRaw + grace; i--)
                        if (Mathf.Abs((l.hipsY[i + grace] - l.hipsY[i - grace]) / (l.t[i + grace] - l.t[i - grace])) >= 0.1f) { tBody = l.t[i] - tdT; break; }
                    // The mean over the final 0.4 s serves as each bone's riding rest.
                    int tail = IndexAt(l, l.t[n - 1] - 0.4f);
                    var bones = new StringBuilder();
                    bool allOk = true;
                    for (int b = 0; b < 2; b++)
                    {
                        List<float> bu = b == 0 ? lSeries.u1 : lSeries.u2, bv = b == 0 ? lSeries.v1 : lSeries.v2;
                        float ruU = Mean(bu, tail, n), ruV = Mean(bv, tail, n);
                        // "before" is the mean u over up to 12 samples just before touchdown.
                        float preU = Mean(bu, Mathf.Max(0, liRaw - 12), liRaw);
                        var da = new List<float>(n);
                        // da is the distance in the (u, v) plane from the riding rest; for
                        // example, u 3 above and v 4 below gives 5 degrees.
                        for (int i = 0; i < n; i++) da.Add(Mathf.Sqrt((bu[i] - ruU) * (bu[i] - ruU) + (bv[i] - ruV) * (bv[i] - ruV)));
                        // Peak and bounce count are taken only from touchdown on, and a bounce
                        // must rise above 1 degree to count.
                        float peakD = Max(da, liRaw, n); int peaks = CountPeaks(da, liRaw, n, 1f);
                        float settle = 0f;
                        // settle is the touchdown-relative time of the last sample still more than
                        // 0.5 degrees from rest. For example, if the body is done at 0.8 s and
                        // settle is 1.2 s, the difference of 0.4 s passes.
                        for (int i = n - 1; i >= liRaw; i--)
                            if (da[i] > 0.5f) { settle = l.t[i] - tdT; break; }
                        bool ok = peakD <= 6f && peaks <= 1 && settle - tBody <= 0.5f;
                        allOk &= ok;
                        bones.Append(string.Format(Inv,
                            "{0}bone {1}: before {2:+0.0;-0.0} deg, largest swing from its riding rest {3:0.00} deg (u {4:+0.0;-0.0}..{5:+0.0;-0.0}), {6} bounce(s) over 1 deg, within 0.5 deg of its riding rest ({7:+0.0;-0.0}) from {8:0.00} s = {9:+0.00;-0.00} s after the body",
                            b == 0 ? "" : "; ", b + 1, preU, peakD, Min(bu, liRaw, n), Max(bu, liRaw, n), peaks, ruU, settle, settle - tBody));
                    }
                    // The landing traces start 0.2 s before touchdown and step every 0.05 s.
                    lines.Add("          landing every 0.05 s from 0.2 s before touchdown: chest tilt" + HTrace(l, lSeries.tilt, IndexAt(l, tdT - 0.2f), 0.05f, 1.6f));
                    lines.Add("          bone 1 u" + HTrace(l, lSeries.u1, IndexAt(l, tdT - 0.2f), 0.05f, 1.6f));
                    lines.Add("          bone 2 u" + HTrace(l, lSeries.u2, IndexAt(l, tdT - 0.2f), 0.05f, 1.6f));
                    lines.Add(string.Format(Inv,
                        "HoodLand  {0}  4 m/s landing (body done {1:0.00} s after touchdown; chest tilt up to {2:0.0} deg): {3} (one bounce <= 6 deg, settled <= 0.5 s after the body)",
                        PF(allOk), tBody, Max(lSeries.tilt, liRaw, n), bones));
                }
            }

            // ---- mid-air and held poses (free input, both bones) -
            {
                var air = new HSeries();
                GSeries w = HoodRun(ScriptedRigInput.Scenario("air_indy_tailbone", StudioOrigin), 120, air);
                int fa = FirstState(w, RigState.Airborne, 0);
                int fi = FirstNotState(w, RigState.Airborne, Mathf.Max(0, fa));
                if (fa < 0) { lines.Add("HoodAir   NOT MEASURED (no air)"); }
                else
                {
                    // Without a touchdown, fin is n, so the in-air window runs to the end of the
                    // run.
                    int n = w.t.Count, fin = fi < 0 ? n : fi;
                    // The bones are read at the moment of the largest chest tilt in the air.
                    int mx = ArgMax(air.tilt, fa, fin);
                    lines.Add(string.Format(Inv,
                        "HoodAir   air_indy_tailbone ({0:0.00} s in the air): chest tilt up to {1:0.0} deg; at that moment bone 1 u {2:+0.0;-0.0} v {3:+0.0;-0.0}, bone 2 u {4:+0.0;-0.0} v {5:+0.0;-0.0} deg; in the air bone 1 u {6:+0.0;-0.0}..{7:+0.0;-0.0}, bone 2 u {8:+0.0;-0.0}..{9:+0.0;-0.0}; after touchdown largest bone 1 {10:0.0}, bone 2 {11:0.0} deg; at the end {12:0.0} / {13:0.0} deg",
                        w.t[fin - 1] - w.t[fa], air.tilt[mx], air.u1[mx], air.v1[mx], air.u2[mx], air.v2[mx],
                        Min(air.u1, fa, fin), Max(air.u1, fa, fin), Min(air.u2, fa, fin), Max(air.u2, fa, fin),
                        MaxMag(air, 0, fin, n), MaxMag(air, 1, fin, n), air.M(n - 1, 0), air.M(n - 1, 1)));
                    // The trace starts 24 samples before the first airborne sample, which the
                    // label gives as 0.2 s before takeoff.
                    lines.Add("          air_indy every 0.05 s from 0.2 s before takeoff: chest tilt" + HTrace(w, air.tilt, fa - 24, 0.05f, 2f));
                    lines.Add("          bone 1 u" + HTrace(w, air.u1, fa - 24, 0.05f, 2f));
                    lines.Add("          bone 2 u" + HTrace(w, air.u2, fa - 24, 0.05f, 2f));
                }

                // Each grab and the crouch is held for 3 s from a reset rig; the last second is measured.
                var dreadTips = new List<Vector3>();
                foreach (string pose in new[] { "Grab_Indy", "Grab_Method", "Grab_Mute", "Ride_Crouch" })
                {
                    RiderPose pp = lib.Find(pose);
                    // A pose missing from the library is skipped without writing a line.
                    if (pp == null) continue;
                    RigState st = ParseState(pp.labState);
                    // The crouch is not in GrabPoses, so its IndexOf of -1 is clamped to 0.
                    PoseHold(pose, st, out float roll, out float rb, out float pitch, out float lean);
                    bool grab = pose.StartsWith("Grab_", StringComparison.Ordinal);
                    var probe = ScriptedRigInput.Hold(pose, st, roll, rb, pitch, lean, grab,
                        Mathf.Max(0, Array.IndexOf(PoseLibrary.GrabPoses, pose)), StudioOrigin, 3.2f);
                    // Clearing the pose, resetting state, forcing the new pose and only then
                    // attaching the input gives each hold the same starting rig.
                    rig.ForcePose(null);
                    rig.ResetState();
                    rig.ForcePose(pose);
                    rig.SetInputSource(probe);
                    // measuring is saved and restored around the steps, so the caller's setting
                    // survives the hold.
                    bool wasMeasuring = measuring;
                    measuring = false;   // the held-pose steps stay out of the run's own measurements
                    BeginRun("hood " + pose);
                    var series = new HSeries();
                    // 180 fixed steps of 1/PoseFps each, with one HoodSample after every step.
                    for (int s = 0, steps = 180; s < steps; s++) { StepOnce(probe, 1f / PoseFps); HoodSample(series); }
                    measuring = wasMeasuring;
                    int nn = series.u1.Count, last = nn - PoseFps;

                    // The hood's highest point above the line of the upper back, with the spring chain
                    // live and with it frozen, and their ratio; then how far any hood vertex rises
                    // into the head or neck beyond the frozen chain.
                    var hbuf = new float[2 * hoodVerts.Count];
                    var fbuf = new float[2 * hoodVerts.Count];
                    // hipsY holds the hood height with the live chain and spineY the height with
                    // the chain frozen; each buffer holds two values per hood vertex.
                    float hipsY = HoodHeight(live: true, hbuf), spineY = HoodHeight(live: false, fbuf);
                    float overspine = 0f; string overBone = "";
                    // Slot 0 is reported as head and slot 1 as neck; if live never exceeds frozen,
                    // overspine stays 0 and overBone stays empty.
                    for (int i = 0; i < hoodVerts.Count; i++) for (int j = 0; j < 2; j++)
                    {
                        float d = hbuf[2 * i + j] - fbuf[2 * i + j];
                        if (d > overspine) { overspine = d; overBone = j == 0 ? "head" : "neck"; }
                    }
                    // The ratio is NaN when the frozen height is at most 0.0001, and a NaN ratio
                    // fails the 0.6 test.
                    float gate = spineY > 0.0001f ? hipsY / spineY : float.NaN;

                    // The dread tips against the hood collider's surface.
                    string clearance = string.Empty;
                    // The clearance text appears only when HoodCollider reports a collider; depth
                    // is the distance from its centre minus its radius, so negative values are
                    // inside.
                    if (gSprings.HoodCollider(out Vector3 hp, out float hr, out _))
                    {
                        gSprings.DreadTips(dreadTips);
                        int inside = 0; float worst = float.PositiveInfinity;
                        foreach (var tip in dreadTips)
                        {
                            float dep = (tip - hp).magnitude - hr;
                            worst = Mathf.Min(worst, dep);
                            // Only tips more than 2 mm inside are counted; with no tips, worst
                            // stays positive infinity.
                            if (dep < -2e-3f) inside++;
                        }
                        clearance = string.Format(Inv, "; dread tips inside the hood collider {0} of {1} (closest {2:+0.0;-0.0} mm from its surface)",
                            inside, dreadTips.Count, worst * 1000f);
                    }

                    // u1 and v1 hold the peak-to-peak swings of bone 1 and bone 2, not u and v.
                    float u1 = SwingPP(series.u1, series.v1, last, nn), v1 = SwingPP(series.u2, series.v2, last, nn);
                    lines.Add("          " + pose + " " + series.ARoot(last, nn));
                    bool indy = pose == "Grab_Indy";
                    float tilt = Mean(series.tilt, last, nn);
                    // Passing needs the live/frozen ratio at most 0.6 or a chest tilt below
                    // AirKneeMin, at most 12 mm beyond the frozen chain, and both swings under 0.5
                    // degrees. Only Grab_Indy prints its verdict; the other poses show blanks.
                    bool pass = (gate <= 0.6f || tilt < AirKneeMin) && overspine <= 0.012f && u1 < 0.5f && v1 < 0.5f;
                    string label = pose == "Grab_Indy" ? "HoodIndy " : pose == "Grab_Method" ? "HoodMeth " : pose == "Grab_Mute" ? "HoodMute " : "HoodCrch ";
                    lines.Add(string.Format(Inv,
                        "{0}{1}  {2} held 3 s (chest tilt {3:0.0} deg): bone 1 u {4:+0.00;-0.00} v {5:+0.00;-0.00} deg, bone 2 u {6:+0.00;-0.00} v {7:+0.00;-0.00} deg (mean of the last 1 s); peak to peak over the last 1 s {8:0.000} / {9:0.000} deg (< 0.5); hood's highest point above the line of the upper back {10:0.00} cm live, {11:0.00} cm frozen: ratio {12:0.000}{13}; deepest a hood vertex goes into the head or neck beyond the frozen chain {14:0.0} mm ({15}; <= 12){16}",
                        label, indy ? PF(pass) : "    ", pose, tilt,
                        Mean(series.u1, last, nn), Mean(series.v1, last, nn), Mean(series.u2, last, nn), Mean(series.v2, last, nn),
                        u1, v1, hipsY * 100f, spineY * 100f, gate,
                        indy ? (tilt < AirKneeMin ? " (below the fold: chest under 60 deg)" : " (<= 0.6)") : "",
                        overspine * 1000f, string.IsNullOrEmpty(overBone) ? "-" : overBone, clearance));
                    rig.ForcePose(null);
                }
            }

            // This flush mirrors the early-return path, so the report and the notes get the same
            // lines either way.
            foreach (string hLine in lines) { gReport.AppendLine(hLine); notes.Add("hood " + hLine); }
        }


        // ----------------------------------------------------------- the reel

        static string ReelTitle(string scn) => scn switch
        {
            "kicker" => "KICKER: FLIGHT AND LANDING",
            "land_flat_4ms" => "LANDING AT 4 M/S",
            "s_turns" => "S-TURNS AT 9 M/S",
            _ => "STEADY WIND 10 TO 15 M/S",
        };

        // The part of a scenario that a review video shows, in scenario time: the kicker runs from
        // just before its takeoff marker to a little after its landing marker (read off the scenario
        // program), the landing from 0.3 s on, the s-turns from 1.2 s to 4.8 s, and anything else
        // its last 5 s.
        void ReelWindow(string scn, ScriptedRigInput probe, out float tA, out float tB)
        {
            // Defaults cover the whole scenario, and each case narrows one or both bounds.
            tA = 0f; tB = probe.Duration;
            switch (scn)
            {
                case "kicker":
                    // For example, takeoff at 2.0 s, landing at 3.1 s and a 5 s duration give 1.6
                    // to 4.0 s; a missing marker leaves that bound at 0 or at the duration.
                    if (probe.TryMarker("takeoff", out float to)) tA = Mathf.Max(0f, to - 0.4f);
                    tB = probe.TryMarker("landing", out float la) ? Mathf.Min(probe.Duration, la + 0.9f) : probe.Duration;
                    break;
                case "land_flat_4ms": tA = 0.3f; break;
                case "s_turns": tA = 1.2f; tB = Mathf.Min(probe.Duration, 4.8f); break;
                // A scenario shorter than 5 s is shown from its start.
                default: tA = Mathf.Max(0f, probe.Duration - 5f); break;
            }
        }
    }
}
