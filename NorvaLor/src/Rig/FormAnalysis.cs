// Reduces one probe run into form rows keyed by requirement ids (E1 to E14,
// P1 to P5, G11, ARM, W, GRAB, AIR, LAND). Each row carries a value, a unit,
// a band and a pass state (1 inside, 0 outside, -1 recorded or unreadable).
// Which rows are computed depends on the script that produced the run.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// The data-only half of the analysis, separated from the scene building
    /// so the metric code can be tested off a canned run.
    /// </summary>
    public static class FormAnalysis
    {
        // ---- elementary reads over a run ----

        static int Idx(ProbeRun r, float t)
        {
            // Rounds a time to its nearest sample index and clamps it into the run, so times
            // before zero or past the end read the first or last sample. With dt 0.02, t 1.013
            // gives 50.65 and index 51. An empty run yields index 0.
            return Mathf.Clamp(Mathf.RoundToInt(t / r.dt), 0, Mathf.Max(0, r.count - 1));
        }

        static float At(ProbeRun r, int ch, float t)
        {
            // An empty run has nothing to interpolate, so the reading is NaN and any band check on
            // it reports -1.
            if (r.count == 0) return float.NaN;
            // Fractional sample position, clamped to the recorded span so times outside the run
            // return the end samples rather than extrapolating.
            float f = Mathf.Clamp(t / r.dt, 0f, r.count - 1f);
            // Caps the lower index at count-2 so i0+1 stays inside the array. At the last sample f
            // is count-1, i0 is count-2 and the blend factor is exactly 1.
            int i0 = Mathf.Min(Mathf.FloorToInt(f), Mathf.Max(0, r.count - 2));
            // A single sample has no neighbour to blend with, so it is returned as is.
            if (r.count == 1) return r.ch[ch][0];
            // Linear blend of neighbouring samples. With dt 0.02 and t 0.05, f is 2.5 and the
            // result lies halfway between samples 2 and 3.
            return Mathf.Lerp(r.ch[ch][i0], r.ch[ch][i0 + 1], f - i0);
        }

        static float Mean(ProbeRun r, int ch, float t0, float t1)
        {
            // Both ends are inclusive sample indices from Idx, so a window covers at least one
            // sample unless t1 rounds below t0.
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            // Sums in double so a long window of floats keeps its precision; n counts only the
            // readable samples.
            double s = 0; int n = 0;
            for (int i = i0; i <= i1; i++)
            {
                float x = r.ch[ch][i];
                // NaN samples drop out of both the sum and the count, so gaps in a channel do not
                // pull the mean toward zero.
                if (!float.IsNaN(x)) { s += x; n++; }
            }
            // NaN when every sample in the window was unreadable, or when the window was empty.
            return n > 0 ? (float)(s / n) : float.NaN;
        }

        static float Max(ProbeRun r, int ch, float t0, float t1)
        {
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            // Starts as NaN so the first readable sample becomes the maximum and an all-NaN window
            // stays NaN.
            float m = float.NaN;
            for (int i = i0; i <= i1; i++)
            {
                float x = r.ch[ch][i];
                if (!float.IsNaN(x) && (float.IsNaN(m) || x > m)) m = x;
            }
            return m;
        }

        static float Min(ProbeRun r, int ch, float t0, float t1)
        {
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            // Mirror of Max: the smallest readable sample, NaN when none is readable.
            float m = float.NaN;
            for (int i = i0; i <= i1; i++)
            {
                float x = r.ch[ch][i];
                if (!float.IsNaN(x) && (float.IsNaN(m) || x < m)) m = x;
            }
            return m;
        }

        static float MaxAbs(ProbeRun r, int ch, float t0, float t1)
        {
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            float m = float.NaN;
            for (int i = i0; i <= i1; i++)
            {
                // The absolute value of NaN is still NaN, so the same skip test works on the
                // magnitude.
                float x = Mathf.Abs(r.ch[ch][i]);
                if (!float.IsNaN(x) && (float.IsNaN(m) || x > m)) m = x;
            }
            return m;
        }

        // Wraps an angle difference into (-180, 180].
        static float Wrap(float a)
        {
            while (a > 180f) a -= 360f;
            while (a < -180f) a += 360f;
            // Each loop removes one full turn until the value is in range: 340 becomes -20 and
            // -400 becomes -40.
            return a;
        }

        /// <summary>Yaw difference of two yaw channels, wrapped.</summary>
        static float YawDiff(ProbeRun r, int a, int b, int i)
        {
            // Compares the two channels at the same sample. The wrap keeps headings near ±180 from
            // reading as almost a full turn, so 175 against -175 gives -10, not 350.
            return Wrap(r.ch[a][i] - r.ch[b][i]);
        }

        // ---- pass and fail against a band ----

        /// <summary>1 inside the band, 0 outside, -1 unreadable.</summary>
        static int InBand(float v, float lo, float hi)
        {
            // An unreadable reading is never counted as a fail; it shows as -1, the same state as
            // a recorded-only row.
            if (float.IsNaN(v)) return -1;
            // Both bounds are inclusive, so a value exactly on lo or hi passes.
            return v >= lo && v <= hi ? 1 : 0;
        }

        /// <summary>
        /// One-sided bands use infinite bounds, so only the given side is tested and NaN still maps
        /// to -1.
        /// </summary>
        static int AtMost(float v, float hi) { return InBand(v, float.NegativeInfinity, hi); }
        static int AtLeast(float v, float lo) { return InBand(v, lo, float.PositiveInfinity); }

        static string F(float v, string fmt)
        {
            // The invariant culture keeps the decimal point fixed whatever the machine locale. NaN
            // prints as n/a in the notes.
            return float.IsNaN(v) ? "n/a" : v.ToString(fmt, CultureInfo.InvariantCulture);
        }

        // ---- zero crossings with hysteresis, by linear sub-sample interpolation ----

        /// <summary>Zero crossings of ch inside [t0, t1], in seconds. A crossing
        /// is a sign change beyond a hysteresis band.</summary>
        public static List<float> ZeroCrossings(ProbeRun r, int ch, float hyst, float t0, float t1)
        {
            var list = new List<float>();
            float[] x = r.ch[ch];
            // Window bounds as inclusive sample indices; crossings are only looked for inside
            // them.
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            int sgn = 0;   // last confirmed sign, 0 unknown
            for (int i = i0; i <= i1; i++)
            {
                float v = x[i];
                // Unreadable samples are passed over without resetting the confirmed sign.
                if (float.IsNaN(v)) continue;
                // Samples within ±hyst of zero are neutral. With hyst 3, values of 2.5 or -1
                // neither confirm nor flip the sign, so noise around zero gives one crossing
                // rather than many.
                int s = v > hyst ? 1 : (v < -hyst ? -1 : 0);
                if (s == 0) continue;
                // The first confirmed sign after the window start only sets sgn; a crossing needs
                // an earlier confirmed sign of the other kind.
                if (sgn != 0 && s != sgn)
                {
                    // crossing: the last sample of the old sign to this one.
                    int j = i - 1;
                    while (j > i0 && (x[j] > 0 ? 1 : -1) != sgn) j--;
                    // The walk back from i-1 stops at the last sample whose raw sign matches the
                    // old sign, or at the window start; zero and NaN count as negative there. The
                    // interpolation then spans the actual zero rather than the hysteresis edge.
                    // The Min keeps j+1 inside the run.
                    float a = x[j], b = x[Mathf.Min(j + 1, r.count - 1)];
                    // Fraction along the pair where the straight line from a to b meets zero: a
                    // 0.4 and b -0.6 give 0.4. Clamp01 keeps it inside the pair, and an almost
                    // flat pair falls back to 0.
                    float frac = Mathf.Abs(b - a) > 1e-9f ? Mathf.Clamp01(-a / (b - a)) : 0f;
                    // Times are absolute run seconds: j 10 with frac 0.4 at dt 0.01 records 0.104
                    // s.
                    list.Add((j + frac) * r.dt);
                }
                // Updated on every confirmed sample, so later samples of the new sign add no
                // further crossings.
                sgn = s;
            }
            return list;
        }

        // ---- cross-correlation lag ----

        /// <summary>
        /// Lag in seconds of b behind a, by cross-correlation on the de-meaned
        /// signals over [t0, t1], searching [-maxLag, maxLag]. Sub-sample
        /// refinement by a parabola through the three best points.
        /// </summary>
        public static float Lag(float[] a, float[] b, int i0, int i1, float dt, float maxLag,
                                out float peakCorr)
        {
            peakCorr = float.NaN;
            // Inclusive sample count of the window.
            int n = i1 - i0 + 1;
            // Under 8 samples the lag and peakCorr both stay NaN.
            if (n < 8) return float.NaN;
            double ma = 0, mb = 0;
            // Window means are removed before correlating, so a constant offset between the
            // signals does not bias the peak.
            for (int i = i0; i <= i1; i++) { ma += a[i]; mb += b[i]; }
            ma /= n; mb /= n;
            // Search range in samples, at least one; with maxLag 0.25 and dt 0.01 it is 25 shifts
            // each way.
            int maxShift = Mathf.Max(1, Mathf.RoundToInt(maxLag / dt));
            var corr = new double[2 * maxShift + 1];
            for (int s = -maxShift; s <= maxShift; s++)
            {
                double num = 0, da = 0, db = 0;
                for (int i = i0; i <= i1; i++)
                {
                    // At shift s, a[i] is paired with b[i+s]. A copy of a delayed by d samples
                    // peaks at s = d, so the result is positive when b trails a.
                    int j = i + s;
                    // Only pairs with both indices inside the window contribute, so larger shifts
                    // have fewer overlapping samples.
                    if (j < i0 || j > i1) continue;
                    double xa = a[i] - ma, xb = b[j] - mb;
                    num += xa * xb; da += xa * xa; db += xb * xb;
                }
                // Normalised by the energies of the overlapping parts only, giving a coefficient
                // in [-1, 1]. A flat segment gives 0 instead of a division by zero.
                corr[s + maxShift] = (da > 1e-12 && db > 1e-12) ? num / Math.Sqrt(da * db) : 0;
            }
            int best = 0;
            // The strict comparison keeps the first maximum, the most negative shift, on ties.
            for (int k = 1; k < corr.Length; k++) if (corr[k] > corr[best]) best = k;
            // peakCorr is reported even when the lag itself is rejected below.
            peakCorr = (float)corr[best];
            // A peak at or below zero means no positive alignment within the search range, so no
            // lag is returned.
            if (corr[best] <= 0) return float.NaN;
            float refine = 0f;
            // The peak is refined only when it has a neighbour on both sides; a peak at the edge
            // of the search range stays at whole-sample resolution.
            if (best > 0 && best < corr.Length - 1)
            {
                double y0 = corr[best - 1], y1 = corr[best], y2 = corr[best + 1];
                double den = y0 - 2 * y1 + y2;
                // Vertex of the parabola through the three points. With 0.8, 1.0 and 0.9 the
                // denominator is -0.3 and the offset is about +0.17 samples, toward the larger
                // neighbour.
                if (Math.Abs(den) > 1e-12) refine = (float)(0.5 * (y0 - y2) / den);
            }
            // Converts the shift from samples to seconds.
            return (best - maxShift + refine) * dt;
        }

        static float Std(float[] x, int i0, int i1)
        {
            int n = i1 - i0 + 1;
            // Sample standard deviation with an n-1 divisor, so at least two samples are needed.
            if (n < 2) return float.NaN;
            double m = 0;
            for (int i = i0; i <= i1; i++) m += x[i];
            m /= n;
            double s = 0;
            for (int i = i0; i <= i1; i++) s += (x[i] - m) * (x[i] - m);
            return (float)Math.Sqrt(s / (n - 1));
        }

        static float Rms(float[] x, int i0, int i1)
        {
            int n = i1 - i0 + 1;
            // Root mean square about zero, not about the mean, so a steady offset in the signal
            // adds to it.
            if (n < 1) return float.NaN;
            double s = 0;
            for (int i = i0; i <= i1; i++) s += x[i] * x[i];
            return (float)Math.Sqrt(s / n);
        }

        // ---------------------------------------------------------------

        /// <summary>
        /// The form block of one run, keyed by the rig document's requirement
        /// names. Reads the script's markers and info where present and the
        /// probe body's own geometry as well.
        /// </summary>
        public static FormBlock Run(RigProbes probes, ProbeRun r, ScriptedRigInput sc, RigTuning tuning)
        {
            var fb = new FormBlock();
            // Fewer than four samples counts as no run: the block carries only a note, with no
            // rows or scalars.
            if (r == null || r.count < 4)
            {
                fb.notes.Add("no probe run recorded");
                return fb;
            }
            // Leg length is kept as a scalar so readers can relate metre values to it.
            float L = probes.LegLength;
            fb.scalars["leg_length_m"] = L;

            // The script name alone decides which requirement rows follow the generic ones.
            string name = sc.Name;

            // -------- generic rows, every run --------
            float T = r.Time(r.count - 1);
            // Generic and air rows are tried for every script. AirRows adds nothing unless the
            // script marks a take-off and a landing.
            GenericRows(fb, r, T);
            AirRows(fb, r, sc, name);

            // Names not listed below get only the generic and air rows.
            switch (name)
            {
                case "carve_sweep":
                    E2(fb, r, L);
                    // A null script leaves out the overshoot rows that are windowed at flip
                    // markers.
                    E13(fb, r, T, null);
                    // With no script and turns false, Arms adds only the mirror, stillness and
                    // range rows.
                    Arms(fb, r, null, false);
                    break;
                case "carve_sweep_v2":
                    E1Carve(fb, r, sc, tuning);
                    E13(fb, r, T, null);
                    int stepCount;
                    // Step response of channel 26 at fixed 3 s row changes; stepCount receives how
                    // many changes were large enough to use.
                    float overshoot = RowStepOvershoot(r, 26, out stepCount);
                    fb.Add("E13.overshoot_step", "chest roll past its plateau after a row change (step response; D1C ground, recorded)",
                        overshoot, "%", "recorded", -1, stepCount.ToString() + " steps");
                    P1(fb, r, sc);
                    BootRule(fb, r);
                    // With turns true and no script, Arms adds a row-step overshoot and a lag, but
                    // no flip-windowed reading.
                    Arms(fb, r, null, true);
                    break;
                case "traverse_slope":
                    E1Traverse(fb, r, sc, T);
                    break;
                case "s_turns":
                    E3(fb, r, sc, L);
                    // Given the script, E13 also reads the chest overshoot at the script's flip
                    // markers.
                    E13(fb, r, T, sc);
                    P5(fb, r, sc);
                    Arms(fb, r, sc, true);
                    break;
                case "speed_check":
                    E5(fb, r, sc);
                    break;
                case "switch_ride":
                    E6(fb, r, T);
                    break;
                case "pop_air_land":
                    E7(fb, r, sc);
                    P1(fb, r, sc);
                    break;
                case "glide":
                    P1(fb, r, sc);
                    Arms(fb, r, null, false);
                    break;
                case "crouch_sweep":
                    P2(fb, r);
                    break;
                case "head_sweep":
                    P3(fb, r);
                    break;
                case "kicker":
                    E8(fb, r, sc, L);
                    break;
                case "spin360_indy":
                case "spin180_fs_flat":
                case "spin180_bs_flat":
                case "spin360_fs_kicker":
                case "spin360_flat_grab":
                case "spin360_bs_kicker":
                case "spin_max":
                    // Only spin360_indy is read as the core spin, with a fixed positive sign and a
                    // 360 target; the others take both from script info.
                    E9(fb, r, sc, name == "spin360_indy");
                    break;
                case "air_shifty":
                case "air_indy_tailbone":
                    // Only air_shifty takes the shifty branch of E10; the other grab scripts read
                    // hold, release and knees.
                    E10(fb, r, sc, name == "air_shifty");
                    break;
                case "air_method":
                case "air_mute":
                case "air_tail":
                case "air_nose":
                case "air_melon":
                case "air_stalefish":
                    E10(fb, r, sc, false);
                    break;
                case "spin360_method":
                case "spin360_mute":
                case "spin360_tail":
                case "spin360_nose":
                case "spin360_stalefish":
                case "spin360_melon":
                case "spin360_kicker_indy":
                    E9(fb, r, sc, false);
                    // Grabbed spins get both the spin rows and the grab rows.
                    E10(fb, r, sc, false);
                    break;
                case "land_slope_4ms":
                case "land_kicker_v2":
                case "land_kicker_v1":
                case "landing_hard":
                case "land_flat_4ms":
                    E11(fb, r, sc, L);
                    break;
                case "rail_boardslide":
                case "rail_5050":
                    // The flag picks the 50-50 yaw row instead of the boardslide capture row.
                    E12Rail(fb, r, sc, name == "rail_5050");
                    ArmsRail(fb, r, sc);
                    break;
                case "butter_nose":
                case "butter_tail":
                case "press_tail":
                    // The name picks both the marker and the tip channel inside E12Press.
                    E12Press(fb, r, sc, probes, name);
                    break;
                case "bail_toe":
                case "bail_heel":
                    // bail_toe is read as the forward fall, the only case where the hands row gets
                    // a pass state.
                    E14(fb, r, sc, name == "bail_toe");
                    break;
                case "steady_wind":
                    Wind(fb, r, sc, probes);
                    break;
            }

            return fb;
        }

        // GRAB rows over the frames the hand is on the locator, AIR rows over
        // the end of the flight (knee flexion, start of the leg extension,
        // hand height) and LAND rows on the head pitch after contact.
        static void AirRows(FormBlock fb, ProbeRun r, ScriptedRigInput sc, string name)
        {
            float a0, a1;
            // Both markers are needed and the flight must last more than 0.2 s; otherwise no GRAB,
            // AIR or LAND rows are added.
            if (!sc.TryMarker("takeoff", out a0) || !sc.TryMarker("landing", out a1) || a1 <= a0 + 0.2f)
                return;
            // Inclusive sample bounds of the flight.
            int bg = Idx(r, a0), ed = Idx(r, a1);

            // GRAB, over every frame the hand is on the locator
            int grabbed = 0;
            // The minimums start at MaxValue so the first locked frame sets them. errMax can start
            // at 0 because only positive values reach it.
            float foldSum = 0f, headBoard = float.MaxValue, headOver = float.MaxValue, errMax = 0f;
            for (int i = bg; i <= ed; i++)
            {
                float g = r.ch[34][i];
                // A positive channel 34 marks a locked frame, and its value is taken as the palm
                // error in metres. Zero, negative and NaN frames are skipped.
                if (!(g > 0f)) continue;
                grabbed++;
                foldSum += r.ch[27][i];
                headBoard = Mathf.Min(headBoard, r.ch[58][i]);
                // Per frame, head height minus the shoulders' midpoint height; the smallest is
                // kept.
                headOver = Mathf.Min(headOver, r.ch[57][i] - r.ch[56][i]);
                errMax = Mathf.Max(errMax, g);
            }
            // GRAB rows appear only when at least one frame was locked. The note gives the locked
            // time as frame count times dt.
            if (grabbed > 0)
            {
                fb.Add("GRAB.fold", "chest forward fold while the hand is on the locator (mean)",
                    foldSum / grabbed, "deg", "<= 30", AtMost(foldSum / grabbed, 30f),
                    F(grabbed * r.dt, "0.00") + " s locked");
                fb.Add("GRAB.head_board", "head joint from the board plane while locked (smallest)",
                    headBoard, "m", ">= 0.60", AtLeast(headBoard, 0.6f), "");
                fb.Add("GRAB.head_over_shoulder", "head joint above the shoulders' midpoint while locked (smallest)",
                    headOver, "m", "> 0", AtLeast(headOver, 1e-4f), "");
                // Stored in metres and compared in centimetres: 0.015 reads 1.5 cm and passes.
                fb.Add("GRAB.err", "palm to locator while locked (largest)", errMax * 100f, "cm",
                    "<= 2", AtMost(errMax * 100f, 2f), "");
            }

            // AIR, the last 0.30 s of the flight: knees flexed, hands below the shoulders
            float kneeMin = float.MaxValue, kneePeak = 0f;
            // Negative infinity so that any wrist height becomes the highest.
            float handHigh = float.NegativeInfinity;
            // The range is half-open, so the touchdown sample itself is left out of the window.
            for (int i = Idx(r, a1 - 0.30f); i < Idx(r, a1); i++)
            {
                // Per frame the smaller of the two knee channels, then the smallest over the
                // window.
                kneeMin = Mathf.Min(kneeMin, Mathf.Min(r.ch[13][i], r.ch[14][i]));
                float hh = Mathf.Max(r.ch[59][i], r.ch[60][i]);
                handHigh = Mathf.Max(handHigh, hh);
            }
            // peak mean knee over the last 0.5 s of the flight
            for (int i = Idx(r, a1 - 0.5f); i < Idx(r, a1); i++)
                kneePeak = Mathf.Max(kneePeak, 0.5f * (r.ch[13][i] + r.ch[14][i]));

            // start of the extension: the last instant the mean knee is still
            // within 5 deg of its peak
            int i1 = Idx(r, a1 - 0.5f);
            // Starts at the window's first sample, so an empty window reads as an extension
            // starting at its start.
            int startIdx = i1;
            // Keeps overwriting with later qualifying samples, so the result is the last sample
            // still within 5 deg of the peak, not the first to fall below it.
            for (int i = i1; i < Idx(r, a1); i++)
                if (0.5f * (r.ch[13][i] + r.ch[14][i]) >= kneePeak - 5f) startIdx = i;
            // Seconds from that sample to touchdown. With touchdown at 2.00 s, dt 0.01 and a last
            // qualifying index of 181, it is 0.19 s, inside the band.
            float extendStart = a1 - startIdx * r.dt;

            // kneeMin still at MaxValue means the 0.30 s window held no samples, so the AIR rows
            // are skipped.
            if (kneeMin < float.MaxValue)
            {
                fb.Add("AIR.knee_last", "smallest knee flexion in the last 0.30 s before touchdown (both legs)",
                    kneeMin, "deg", ">= 30", AtLeast(kneeMin, 30f),
                    "at contact front " + F(At(r, 13, a1), "0") + ", rear " + F(At(r, 14, a1), "0"));
                fb.Add("AIR.extend_start", "time before touchdown the legs start to extend (mean knee 5 deg below its last-0.5 s peak)",
                    extendStart, "s", "0.15 to 0.25", InBand(extendStart, 0.15f, 0.25f),
                    "peak mean knee " + F(kneePeak, "0"));
                fb.Add("AIR.hands_over_shoulder", "highest wrist above its own shoulder joint in the last 0.30 s",
                    handHigh, "m", "<= 0.05", AtMost(handHigh, 0.05f), "");
            }

            // HEAD: pitch from contact to 0.8 s after, against its contact and riding values
            int iTail = r.count - 1;
            // Riding pitch is the mean of the last 0.30 s of the whole run, taken as the settled
            // value after landing.
            float ridePitch = Mean(r, 17, r.Time(iTail) - 0.30f, r.Time(iTail));
            // Interpolated pitch at the touchdown time itself.
            float atTd = At(r, 17, a1);
            // Only excursions outside the band between the contact and riding pitches count. With
            // contact -5 and riding -12, a dip to -20 is a drop of 8 deg.
            float dipLo = Mathf.Min(atTd, ridePitch), dipHi = Mathf.Max(atTd, ridePitch);
            // drop and rise start at zero, so a pitch that stays inside the band reports 0 rather
            // than a negative margin.
            float drop = 0f, rise = 0f, minAfter = float.MaxValue, maxAfter = float.MinValue;
            // The window ends 0.8 s after touchdown or at the last sample, whichever comes first.
            int tAfter = Mathf.Min(iTail, Idx(r, a1 + 0.8f));
            for (int i = Idx(r, a1); i <= tAfter; i++)
            {
                float p = r.ch[17][i];
                drop = Mathf.Max(drop, dipLo - p);
                rise = Mathf.Max(rise, p - dipHi);
                minAfter = Mathf.Min(minAfter, p);
                maxAfter = Mathf.Max(maxAfter, p);
            }
            fb.Add("LAND.head_pitch", "head world pitch below both its contact and riding values, contact to 0.8 s after (largest drop)",
                drop, "deg", "<= 10", AtMost(drop, 10f),
                "riding " + F(ridePitch, "0") + ", at contact " + F(atTd, "0") + ", range " + F(maxAfter - minAfter, "0"));
            fb.Add("LAND.head_chin_up", "head world pitch above both its contact and riding values after contact (chin-up overshoot)",
                rise, "deg", "<= 5", AtMost(rise, 5f), "");
        }

        // ---- generic readings, every run ----
        // E4 (shank lean on the snow, run min/max) and the peak bone rate.
        static void GenericRows(FormBlock fb, ProbeRun r, float T)
        {
            // shank on the snow, min / max over the run, both thighs
            float mn = float.NaN, mx = float.NaN;
            for (int i = 0; i < r.count; i++)
            {
                // Frames where channel 48 is nonzero are skipped; only frames where it reads 0
                // count, which the row's note calls grounded.
                if ((int)r.ch[48][i] != 0) continue;
                for (int leg = 0; leg < 2; leg++)
                {
                    // Channels 15 and 16 are both read in each frame, so one min and one max span
                    // both shanks.
                    float a = r.ch[leg == 0 ? 15 : 16][i];
                    if (float.IsNaN(a)) continue;
                    if (float.IsNaN(mn) || a < mn) mn = a;
                    if (float.IsNaN(mx) || a > mx) mx = a;
                }
            }
            // A pass needs the whole observed range inside [11, 31]; no usable frame gives -1.
            int band = (!float.IsNaN(mn) && !float.IsNaN(mx)) ? (mn >= 11f && mx <= 31f ? 1 : 0) : -1;
            // The row value is the maximum; the minimum appears only in the note and in the
            // shank_min scalar.
            fb.Add("E4.shank_range", "shank lean on the snow, min / max over the run", mx, "deg",
                "within [11, 31]", band, "min " + F(mn, "0.0") + ", max " + F(mx, "0.0") +
                " (grounded frames, both legs)");
            fb.scalars["shank_min"] = mn;
            fb.scalars["shank_max"] = mx;

            float peakBone = 0f;
            // Largest channel 36 value from the second sample on, with a floor of 0.
            for (int i = 1; i < r.count; i++) peakBone = Mathf.Max(peakBone, r.ch[36][i]);
            fb.scalars["peak_bone_speed_deg_s"] = peakBone;
        }

        // -------- E1: straight line on a traverse, lean equal to inclination --------
        static void E1Traverse(FormBlock fb, ProbeRun r, ScriptedRigInput sc, float T)
        {
            // Skips the opening settle: 1.5 s, or 40% of the run if that is shorter, so a 3 s run
            // starts at 1.2 s.
            float t0 = Mathf.Min(1.5f, T * 0.4f);
            float lean = Mean(r, 2, t0, T);
            float incl = Mean(r, 1, t0, T);
            float motorIncl = Mean(r, 42, t0, T);
            // The row is judged on the largest absolute lean in the span; the mean goes only into
            // the note.
            float worst = MaxAbs(r, 2, t0, T);
            fb.Add("E1.traverse", "body lean against world up on the 10 deg traverse", worst, "deg",
                "<= 2 (today about 10)", AtMost(worst, 2f),
                "mean " + F(lean, "0.0") + ", worst |.| " + F(worst, "0.0") +
                "; lean against F.up " + F(incl, "0.0") + " vs motor inclination " + F(motorIncl, "0.0"));
            fb.scalars["traverse_lean_world_deg"] = lean;
        }

        // ============ E1: the edge carve ============
        // Steady-state lean against the motor inclination, and board roll
        // against min(|edgeAngle|, edgeVisualMax), worst over the rows.
        static void E1Carve(FormBlock fb, ProbeRun r, ScriptedRigInput sc, RigTuning tuning)
        {
            // Row length and row count fall back to 3 s and 8 rows when the script gives no info.
            float rowSec = sc.InfoOr("row_seconds", 3f);
            int rows = Mathf.RoundToInt(sc.InfoOr("rows", 8f));
            // A fixed 46 deg cap on the wanted roll; the E1.roll note records it as assumed.
            const float edgeVisualMax = 48f - 2f;

            float leanWorst = 0f, rollWorst = 0f, massWorst = 0f;
            string lRow = "", dRow = "", steadyRow = "";
            for (int k = 0; k < rows; k++)
            {
                // The window is the second half of each row and ends 0.02 s before the next row.
                // With 3 s rows, row 2 reads 7.5 to 8.98 s.
                float a = k * rowSec + 0.5f * rowSec;
                float b = (k + 1) * rowSec - 0.02f;
                // A row whose window runs past the end of the recording is not read, and neither
                // is any later row.
                if (b > r.Time(r.count - 1)) break;
                float lean = Mean(r, 1, a, b);                    // body lean against world up
                float incl = Mean(r, 42, a, b);                   // the motor's own inclination
                float steady = Mean(r, 68, a, b);                 // estimated centre of mass lean
                float roll = Mean(r, 3, a, b);                    // rendered board roll
                float edgeTarget = Mean(r, 43, a, b);

                float d = lean - incl;
                // The target roll keeps the sign of the edge target and caps its size: -52 becomes
                // -46 and 30 stays 30.
                float wantRoll = Mathf.Sign(edgeTarget) * Mathf.Min(Mathf.Abs(edgeTarget), edgeVisualMax);
                float dres = roll - wantRoll;

                // Worst cases are kept as magnitudes, so over- and under-lean count alike.
                if (Mathf.Abs(d) > leanWorst) leanWorst = Mathf.Abs(d);
                if (Mathf.Abs(dres) > rollWorst) rollWorst = Mathf.Abs(dres);
                lRow += "row" + k + " motor " + F(incl, "0.0") + " body " + F(lean, "0.0") + "; ";
                steadyRow += "row" + k + " " + F(steady, "0.0") + "; ";
                // The centre-of-mass lean is compared with the same motor inclination and kept as
                // its own worst case.
                if (Mathf.Abs(steady - incl) > massWorst) massWorst = Mathf.Abs(steady - incl);
                dRow += "row" + k + " board " + F(roll, "0.0") + " want " + F(wantRoll, "0.0") + "; ";
            }
            fb.Add("E1.lean", "steady-state body lean against the motor's inclination, worst of 8 rows", leanWorst, "deg",
                "<= 3", AtMost(leanWorst, 3f), lRow);
            fb.Add("E1.lean_mass", "steady-state lean of the estimated centre of mass against the motor's inclination, worst of 8 rows", massWorst, "deg",
                "recorded (D1C ground)", -1, steadyRow);
            fb.Add("E1.roll", "rendered board roll against min(|edgeAngle|, edgeVisualMax), worst of 8 rows", rollWorst, "deg",
                "<= 1", AtMost(rollWorst, 1f), dRow + "edgeVisualMax assumed " + F(edgeVisualMax, "0") +
                " (default boot-out 48 minus the 2 deg margin; the rig measures it at Bind)");

            // time for the body to reach 90% of the body-lean step after the
            // motor's inclination does, held to 2 * inclineResponse + 0.05
            if (sc.TryMarker("row3", out float mk))
            {
                // Level before the marked change, from 1.0 s to 0.05 s ahead of row3. The after
                // level skips the first 1.5 s of the new row.
                float preB = Mean(r, 1, mk - 1.0f, mk - 0.05f);
                float postB = Mean(r, 1, mk + 1.5f, mk + 2.9f);
                float preT = Mean(r, 42, mk - 1.0f, mk - 0.05f);
                float postT = Mean(r, 42, mk + 1.5f, mk + 2.9f);
                // Both crossing times are absolute run seconds, so their difference is the body's
                // delay behind the motor.
                float tB = Cross90(r, 1, mk, preB, postB);
                float tT = Cross90(r, 42, mk, preT, postT);
                // NaN if either step was under a degree or never reached 90%, which leaves the row
                // at -1.
                float lag = tB - tT;
                // Without tuning, 0.12 s is used, which gives a bound of 0.29 s.
                float bound = 2f * (tuning != null ? tuning.inclineResponse : 0.12f) + 0.05f;
                fb.Add("E1.step", "time for the body lean to reach 90% of the edge-change step, after the motor's inclination does",
                    lag, "s", "<= 2 x inclineResponse + 0.05 = " + F(bound, "0.00"),
                    AtMost(lag, bound),
                    "body lean " + F(preB, "0.0") + " -> " + F(postB, "0.0") + " (90% at " + F(tB, "0.000") +
                    " s), motor " + F(preT, "0.0") + " -> " + F(postT, "0.0") + " (90% at " + F(tT, "0.000") + " s)");
            }
        }

        /// <summary>The first time ch reaches 90 percent of the way from from to
        /// to after t0; NaN when either level is missing or the step is under a
        /// degree.</summary>
        static float Cross90(ProbeRun r, int ch, float t0, float from, float to)
        {
            if (float.IsNaN(from) || float.IsNaN(to) || Mathf.Abs(to - from) < 1f) return float.NaN;
            // The threshold sits 90% of the way: a step from 10 to 30 gives 28, and a step from 30
            // to 10 gives 12.
            float lo = from + 0.9f * (to - from);
            // The direction sign lets rising and falling steps share one test.
            float positive = Mathf.Sign(to - from);
            // Scans from t0 and returns the first sample on or past the threshold, as absolute
            // time at whole-sample resolution.
            for (int i = Idx(r, t0); i < r.count; i++)
                if ((r.ch[ch][i] - lo) * positive >= 0f) return i * r.dt;
            // The threshold was never reached before the run ended.
            return float.NaN;
        }

        // E2: fore-aft hip shift range over the sweep, and its sign around
        // each lean peak.
        static void E2(FormBlock fb, ProbeRun r, float L)
        {
            int i0 = Idx(r, 0.5f);        // past the settle of the first row change
            int i1 = r.count - 1;
            float minCarry = float.MaxValue, maxCarry = float.MinValue;
            for (int i = i0; i <= i1; i++)
            {
                float c = r.ch[11][i];
                if (c < minCarry) minCarry = c;
                if (c > maxCarry) maxCarry = c;
            }
            float amp = maxCarry - minCarry;          // peak-to-peak, metres
            // Metres are turned into centimetres for the band; min and max go into the note.
            fb.Add("E2.shift_range", "fore-aft hip shift range over the sweep (frame K)", amp * 100f, "cm",
                "4 to 10", InBand(amp * 100f, 4f, 10f), "min " + F(minCarry * 100f, "0.0") + ", max " + F(maxCarry * 100f, "0.0") + " cm");

            // sign with the lean: shift above +60% before each peak, below -60% after it
            var peaks = Peaks(r, 1, 15f, 0.4f, 0.8f);
            // Counts the peaks whose before window, and separately whose after window, holds a run
            // of at least 0.1 s.
            int before = 0, after = 0;
            // Centre and half-range used to normalise; the 1e-6 floor keeps a flat channel from
            // causing a division by zero.
            float mid = 0.5f * (maxCarry + minCarry), halfCarry = Mathf.Max(1e-6f, 0.5f * amp);
            for (int p = 0; p < peaks.Count; p++)
            {
                float t = peaks[p];
                // Before: from 0.50 s to 0.05 s ahead of the peak, looking for values above mid +
                // 0.6 half-range. After: the mirrored window past the peak, looking for values
                // below mid - 0.6 half-range.
                float run1 = LongestRun(r, 11, mid, halfCarry, 0.6f, true, t - 0.50f, t - 0.05f);
                float run2 = LongestRun(r, 11, mid, halfCarry, -0.6f, false, t + 0.05f, t + 0.50f);
                if (run1 >= 0.10f) before++;
                if (run2 >= 0.10f) after++;
            }
            // The value is the weaker of the two counts as a fraction of the peaks. A pass needs
            // every peak on both sides, and no peaks gives -1.
            fb.Add("E2.sign", "nose-shift above +60% of range >= 0.1 s before each |lean| peak, below -60% after it", peaks.Count > 0 ? (float)Mathf.Min(before, after) / peaks.Count : float.NaN,
                "fraction", "all peaks (1.0)", peaks.Count == 0 ? -1 : (before == peaks.Count && after == peaks.Count ? 1 : 0),
                peaks.Count + " peaks; before " + before + ", after " + after + " (peaks away from the ends only)");
        }

        /// <summary>Local maxima of |ch| above minHeight, separated in time.</summary>
        static List<float> Peaks(ProbeRun r, int ch, float minHeight, float window, float spacing)
        {
            var list = new List<float>();
            // Neighbourhood half-width in samples, at least 1; a 0.4 s window at dt 0.01 is 40
            // samples each side.
            int w = Mathf.Max(1, Mathf.RoundToInt(window / r.dt));
            // -10 s so the spacing test never rejects the first qualifying peak.
            float lastAccepted = -10f;
            // Samples within w of either end are never tested, because their whole neighbourhood
            // must lie inside the run.
            for (int i = w; i < r.count - w; i++)
            {
                float a = Mathf.Abs(r.ch[ch][i]);
                if (a < minHeight) continue;
                // A sample is a peak when no neighbour within w samples has a larger magnitude.
                // Equal neighbours do not disqualify it, so a flat top yields its first sample and
                // the spacing test drops the rest within spacing.
                bool isPeak = true;
                for (int j = i - w; j <= i + w; j++)
                    if (Mathf.Abs(r.ch[ch][j]) > a) { isPeak = false; break; }
                if (!isPeak) continue;
                float t = i * r.dt;
                // A peak closer than spacing to the last accepted one is dropped, and the earlier
                // one is kept.
                if (t - lastAccepted < spacing) continue;
                list.Add(t);
                lastAccepted = t;
            }
            return list;
        }

        /// <summary>Longest run length (s) of samples beyond a threshold
        /// fraction of half-range around mid, in a time window.</summary>
        static float LongestRun(ProbeRun r, int ch, float mid, float half, float thr, bool above,
                                float t0, float t1)
        {
            int i0 = Idx(r, t0), i1 = Idx(r, t1);
            int best = 0, cur = 0;
            for (int i = i0; i <= i1; i++)
            {
                // Normalised position: with mid 0 and half 0.03, a value of 0.024 reads 0.8.
                float v = (r.ch[ch][i] - mid) / half;
                // Any sample that fails the test resets the current run, NaN included.
                cur = (above ? v > thr : v < thr) ? cur + 1 : 0;
                if (cur > best) best = cur;
            }
            // Length in seconds, as the sample count times dt.
            return best * r.dt;
        }

        // E3: the lead of one zero-crossing over the other at each edge change,
        // and the hip height at the edge change against at the lean peaks.
        static void E3(FormBlock fb, ProbeRun r, ScriptedRigInput sc, float L)
        {
            float a0 = 0.3f;                              // past the first settle
            float T = r.Time(r.count - 1);
            // Crossings of channels 1 and 3 with a 3 deg hysteresis, from 0.3 s to the end.
            var edge = ZeroCrossings(r, 1, 3f, a0, T);
            var body = ZeroCrossings(r, 3, 3f, a0, T);
            double sumGap = 0; int n = 0; string gaps = "";
            // for each edge crossing take the nearest body crossing
            var leads = new List<float>();
            for (int i = 0; i < edge.Count; i++)
            {
                // Matching radius is 0.3 s; a channel 1 crossing with no channel 3 crossing closer
                // than that is dropped. One channel 3 crossing may be matched more than once.
                int best = -1; float bestD = 0.3f;
                for (int b = 0; b < body.Count; b++)
                {
                    float d = Mathf.Abs(body[b] - edge[i]);
                    if (d < bestD) { bestD = d; best = b; }
                }
                if (best < 0) continue;
                // Positive when the channel 1 crossing comes after its matched channel 3 crossing.
                float gap = edge[i] - body[best];
                leads.Add(gap); sumGap += gap; n++;
                gaps += F(gap * 1000f, "0") + " ";
            }
            // NaN when nothing matched; the row is recorded only, with state -1.
            float meanGap = n > 0 ? (float)(sumGap / n) : float.NaN;
            fb.Add("E3.gap", "edge zero-crossing leads the body lean zero-crossing by", meanGap * 1000f, "ms",
                "100-140 at crossStyle +1, body leads 100-140 at -1 (default +0.3: about 36)", -1,
                n + " pairs, ms: " + gaps);
            fb.scalars["edge_lead_ms"] = meanGap * 1000f;

            // hip height change at the edge change against at the lean peaks
            double hEdge = 0; int ne = 0;
            // Interpolated hip height (channel 10) at each channel 3 crossing.
            for (int i = 0; i < body.Count; i++) { hEdge += At(r, 10, body[i]); ne++; }
            // Tighter peak settings than E2: a 0.2 s neighbourhood and 0.45 s spacing.
            var pks = Peaks(r, 1, 15f, 0.2f, 0.45f);
            double hPk = 0;
            for (int i = 0; i < pks.Count; i++) hPk += At(r, 10, pks[i]);
            // Mean height at the crossings minus mean height at the peaks, in centimetres; NaN if
            // either set is empty.
            float drop = (ne > 0 && pks.Count > 0) ? (float)(hEdge / ne - hPk / pks.Count) * 100f : float.NaN;
            fb.Add("E3.height", "hip height at the edge change minus at the lean peaks (frame K)", drop, "cm",
                "-4 to -10 at +1 (6 expected), +3 to +8 at -1", -1,
                ne + " crossings, " + pks.Count + " peaks");
            fb.scalars["transition_height_cm"] = drop;
        }

        // E13: chest roll lag behind the pelvis, head steadiness against the
        // chest, and, when a script with flip markers is given, the overshoot.
        static void E13(FormBlock fb, ProbeRun r, float T, ScriptedRigInput overshootScript)
        {
            // Skips the first 0.5 s and reads to the end of the run.
            int i0 = Idx(r, 0.5f), i1 = r.count - 1;

            // chest roll behind pelvis roll, cross-correlated on the de-meaned signals
            {
                // A positive lag means channel 26 follows channel 25; the search is limited to
                // ±0.25 s.
                float lag = Lag(r.ch[25], r.ch[26], i0, i1, r.dt, 0.25f, out float corr);
                fb.Add("E13.lag", "pelvis roll to chest roll lag (cross-correlation)", lag * 1000f, "ms",
                    "40 to 80", InBand(lag * 1000f, 40f, 80f), "peak correlation " + F(corr, "0.00"));
                fb.scalars["chest_lag_ms"] = lag * 1000f;
            }

            {
                float stdHead = Std(r.ch[17], i0, i1);
                float stdChest = Std(r.ch[18], i0, i1);
                // A chest channel with almost no movement gives NaN rather than a huge ratio.
                float ratio = stdChest > 1e-4f ? stdHead / stdChest : float.NaN;
                fb.Add("E13.head_steady", "head world-pitch std over chest world-pitch std", ratio, "ratio",
                    "<= 0.4", AtMost(ratio, 0.4f), "head " + F(stdHead, "0.00") + ", chest " + F(stdChest, "0.00") + " deg");
            }

            // overshoot: the deviation beyond the new plateau after a lean flip
            if (overshootScript != null) ChestOvershoot(fb, r, overshootScript);
        }

        /// <summary>The overshoot row (mean deviation beyond the plateau on
        /// lean reversals) with its windows taken from a script's marked
        /// flips, and the same reading at the motor's own lean flips.</summary>
        static void ChestOvershoot(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            // The half period sets the after window and the peak search span; 0.6 s when the
            // script gives none.
            float halfPeriod = sc.InfoOr("half_period", 0.6f);
            double osSum = 0; int osN = 0;
            // Reads flip1 to flip8 and stops at the first missing marker.
            for (int k = 1; k <= 8; k++)
            {
                if (!sc.TryMarker("flip" + k, out float t)) break;
                // Level just before the flip, and the new plateau just before the next half
                // period.
                float before = Mean(r, 26, t - 0.15f, t - 0.02f);
                float after = Mean(r, 26, t + halfPeriod - 0.15f, t + halfPeriod - 0.02f);
                float plateau = after - before;
                // Flips changing by less than 10 deg are skipped as too small to judge.
                if (Mathf.Abs(plateau) < 10f) continue;
                // The peak is searched in the direction of the change, from the flip to one half
                // period later.
                float peak = plateau > 0 ? Max(r, 26, t, t + halfPeriod) : Min(r, 26, t, t + halfPeriod);
                // Overshoot as a fraction of the step, clamped at zero. Before -20, after 25 and
                // peak 30 give 5/45, about 11%.
                osSum += Mathf.Max(0f, (peak - after) / plateau);
                osN++;
            }
            // Mean over the used flips as a percentage; NaN when none qualified.
            float overshoot = osN > 0 ? (float)(osSum / osN) * 100f : float.NaN;
            fb.Add("E13.overshoot", "chest roll overshoot after a lean flip (mean)", overshoot, "%", "5 to 15",
                InBand(overshoot, 5f, 15f), osN + " flips");
            // the same reading taken at the motor's own lean reversals
            float osLean = OvershootAtLeanFlips(r, 26, halfPeriod, out int leanFlips);
            // The row value comes from the lean-flip windows, not from the script's markers.
            fb.Add("E13.overshoot_lean", "chest roll overshoot after a lean flip, windows at the motor's own lean flips (D1C ground)",
                osLean, "%", "5 to 15", InBand(osLean, 5f, 15f),
                leanFlips + " flips; E13.overshoot above takes its windows at the steer flips, 0.3 s before the motor's lean turns and 0.5 s before the body's, so it reads the chest's lag behind the motor (more lag, more 'overshoot')");
        }

        // the mean deviation beyond the new plateau after each zero crossing of
        // the motor's lean variable; crossings before 0.3 s or too close to the
        // end of the run for a whole window are skipped
        static float OvershootAtLeanFlips(ProbeRun r, int ch, float half, out int n)
        {
            n = 0;
            double osSum = 0;
            float end = r.Time(r.count - 1);
            for (int i = 1; i < r.count; i++)
            {
                // The flips always come from channel 42, whatever channel is measured.
                float prev = r.ch[42][i - 1], cur = r.ch[42][i];
                float t = i * r.dt;
                // A flip is a strict sign change between consecutive samples; a sample exactly at
                // zero or NaN does not count. Flips before 0.3 s, or whose half-period window
                // would pass the end, are skipped.
                if (!(prev * cur < 0f) || t < 0.3f || t + half > end) continue;
                float before = Mean(r, ch, t - 0.15f, t - 0.02f);
                float after = Mean(r, ch, t + half - 0.15f, t + half - 0.02f);
                float plateau = after - before;
                // Same 10 deg floor on the step as at the marked flips.
                if (Mathf.Abs(plateau) < 10f) continue;
                float peak = plateau > 0 ? Max(r, ch, t, t + half) : Min(r, ch, t, t + half);
                osSum += Mathf.Max(0f, (peak - after) / plateau);
                n++;
            }
            // Mean percentage over the flips used; n reports their count.
            return n > 0 ? (float)(osSum / n) * 100f : float.NaN;
        }

        /// <summary>The step-response reading of the overshoot, windowed at
        /// the 3 s row changes of the carve sweep.</summary>
        static float RowStepOvershoot(ProbeRun r, int ch, out int n)
        {
            n = 0;
            double osSum = 0;
            float end = r.Time(r.count - 1);
            for (int k = 1; k < 8; k++)
            {
                // Row changes are taken every 3 s, at 3, 6, and so on up to 21 s.
                float t = 3 * k;
                // Stops at the first change whose after window would pass the end of the run.
                if (t + 2.95f > end) break;
                // Longer windows than the flip readings: 1 s before the change, and 1.5 to 2.95 s
                // after it for the plateau.
                float before = Mean(r, ch, t - 1.0f, t - 0.05f);
                float after = Mean(r, ch, t + 1.50f, t + 2.95f);
                float plateau = after - before;
                // A change must be at least 15 deg to count.
                if (Mathf.Abs(plateau) < 15f) continue;
                // The peak is looked for only in the first 1.5 s after the change.
                float peak = plateau > 0 ? Max(r, ch, t, t + 1.50f) : Min(r, ch, t, t + 1.50f);
                osSum += Mathf.Max(0f, (peak - after) / plateau);
                n++;
            }
            return n > 0 ? (float)(osSum / n) * 100f : float.NaN;
        }

        // ARM: the two hands never mirror, never stay still for long, and on
        // turning runs follow the lean with a lag and an overshoot.
        static void Arms(FormBlock fb, ProbeRun r, ScriptedRigInput sc, bool turns)
        {
            int i0 = Idx(r, 0.5f), i1 = r.count - 1;
            // Fewer than 8 samples after 0.5 s gives no ARM rows at all.
            if (i1 - i0 < 8) return;

            float minForkGap = float.MaxValue;
            float stillMax = 0f;                       // longest run of "both wrists still"
            float[] lo = { float.MaxValue, float.MaxValue, float.MaxValue, float.MaxValue };
            float[] hi = { float.MinValue, float.MinValue, float.MinValue, float.MinValue };
            int[] handCh = new[] { 61, 62, 64, 65 };   // lead fwd, lead up, trail fwd, trail up

            for (int i = i0; i <= i1; i++)
            {
                // Only frames where channel 48 reads 0 count toward the gaps and ranges.
                if ((int)r.ch[48][i] != 0) continue;
                float gapU = Mathf.Abs(r.ch[62][i] - r.ch[65][i]);
                float gapF = Mathf.Abs(r.ch[61][i] - r.ch[64][i]);
                // Per frame, the larger of the up and forward gaps, then the smallest of these
                // over the run; hands count as mirrored only when close in both at once.
                minForkGap = Mathf.Min(minForkGap, Mathf.Max(gapU, gapF));
                for (int c = 0; c < 4; c++)
                {
                    // Travel ranges of the four hand channels over the counted frames.
                    lo[c] = Mathf.Min(lo[c], r.ch[handCh[c]][i]);
                    hi[c] = Mathf.Max(hi[c], r.ch[handCh[c]][i]);
                }
            }
            for (int i = i0; i <= i1; i++)
                if ((int)r.ch[48][i] == 0)
                {
                    // A fresh box for each start frame, over all six channels 61 to 66.
                    float[] mn = new float[6], mx = new float[6];
                    int j = i;
                    // Extends the box from frame i for as long as channel 48 stays 0.
                    for (; j <= i1 && (int)r.ch[48][j] == 0; j++)
                    {
                        bool moved = false;
                        for (int c = 0; c < 6; c++)
                        {
                            float x = r.ch[61 + c][j];
                            if (j == i) { mn[c] = mx[c] = x; }
                            else { mn[c] = Mathf.Min(mn[c], x); mx[c] = Mathf.Max(mx[c], x); }
                            // Any channel spanning more than 2 cm ends the still run at that
                            // frame, and that frame is not counted.
                            if (mx[c] - mn[c] > 0.02f) moved = true;
                        }
                        if (moved) break;
                    }
                    // Length from i up to the breaking frame; every counted frame is tried as a
                    // start.
                    stillMax = Mathf.Max(stillMax, (j - i) * r.dt);
                }

            // No counted frame means no ARM rows at all.
            if (minForkGap == float.MaxValue) return;

            float range = 0f;
            // The largest travel of the four channels is the row value; each one goes into the
            // note.
            for (int c = 0; c < 4; c++) range = Mathf.Max(range, hi[c] - lo[c]);
            fb.Add("ARM.mirror", "smallest difference of the two hands in height or reach (chest frame), grounded frames",
                minForkGap, "m", ">= 0.10", AtLeast(minForkGap, 0.10f), "never mirrored");
            // Strictly under 1 s. The state is set directly, so this row is never -1.
            fb.Add("ARM.still", "longest time both wrists stay inside a 2 cm box in the chest's frame",
                stillMax, "s", "< 1.0", stillMax < 1.0f ? 1 : 0, "");
            fb.Add("ARM.range", "largest travel of a wrist in the chest's frame (forward or up) over the run",
                range, "m", "recorded", -1,
                "front a " + F(hi[0] - lo[0], "0.000") + " b " + F(hi[1] - lo[1], "0.000") +
                ", rear a " + F(hi[2] - lo[2], "0.000") + " b " + F(hi[3] - lo[3], "0.000"));

            // Runs without turns stop after the three rows above.
            if (!turns) return;

            // overshoot after a row change of the carve sweep
            if (sc == null)
            {
                int stepCount;
                // Step-response reading of channel 67 at the 3 s row changes.
                float osRow = RowStepOvershoot(r, 67, out stepCount);
                // Added only when some row change reached 15 deg; otherwise this run has no
                // overshoot row.
                if (stepCount > 0)
                    fb.Add("ARM.overshoot", "the hands' lean past its new plateau after a row change of carve_sweep_v2 (step response, mean)",
                        osRow, "%", "10 to 20", InBand(osRow, 10f, 20f),
                        stepCount + " steps of 15 deg or more");
            }

            // Positive when channel 67 trails channel 1, searched within ±0.4 s.
            float lag = Lag(r.ch[1], r.ch[67], i0, i1, r.dt, 0.40f, out float peakCorr);
            fb.Add("ARM.lag", "the hands' lean over the board behind the hips' (cross-correlation)", lag * 1000f,
                "ms", "80 to 150", InBand(lag * 1000f, 80f, 150f), "peak correlation " + F(peakCorr, "0.00"));

            // Without a script there are no flip markers to read.
            if (sc == null) return;
            float half = sc.InfoOr("half_period", 0.6f);
            double osSum = 0; int osN = 0;
            for (int k = 1; k <= 8; k++)
            {
                if (!sc.TryMarker("flip" + k, out float t)) break;
                float before = Mean(r, 67, t - 0.15f, t - 0.02f);
                float after = Mean(r, 67, t + half - 0.15f, t + half - 0.02f);
                float plateau = after - before;
                // Same 10 deg floor as the chest overshoot.
                if (Mathf.Abs(plateau) < 10f) continue;
                float peak = plateau > 0 ? Max(r, 67, t, t + half) : Min(r, 67, t, t + half);
                osSum += Mathf.Max(0f, (peak - after) / plateau);
                osN++;
            }
            // The flip-window reading goes only into the note; the row value is the lean-flip
            // reading.
            float osm = osN > 0 ? (float)(osSum / osN) * 100f : float.NaN;
            // the same reading taken at the motor's own lean reversals
            float osLean = OvershootAtLeanFlips(r, 67, half, out int leanFlips);
            fb.Add("ARM.overshoot", "the hands' lean past its new plateau after a lean flip, windows at the motor's lean flips (mean)",
                osLean, "%", "10 to 20", InBand(osLean, 10f, 20f),
                leanFlips + " flips; at the steer flips (E13.overshoot's windows) " + F(osm, "0.0") + " % over " + osN);
        }

        // ARM on the rail: the two hands never mirror between capture and exit.
        static void ArmsRail(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            // Both rail markers are needed.
            if (!sc.TryMarker("rail_start", out float t0) || !sc.TryMarker("rail_end", out float t1)) return;
            float minGap = float.MaxValue;
            // From 0.3 s after rail_start to 0.05 s before rail_end. The per-frame gap is the same
            // as in Arms, but it is taken over every frame, not only those where channel 48 reads
            // 0.
            for (int i = Idx(r, t0 + 0.3f); i <= Idx(r, t1 - 0.05f); i++)
                minGap = Mathf.Min(minGap, Mathf.Max(Mathf.Abs(r.ch[62][i] - r.ch[65][i]), Mathf.Abs(r.ch[61][i] - r.ch[64][i])));
            // An empty window leaves minGap at MaxValue, and no row is added.
            if (minGap < float.MaxValue)
                fb.Add("ARM.mirror", "smallest difference of the two hands in height or reach on the rail (chest frame)",
                    minGap, "m", ">= 0.10", AtLeast(minGap, 0.10f), "lead and trail arms");
        }

        /// <summary>Distance moved between sample i-1 and i by the point held
        /// in the three channels from c0.</summary>
        static float Dist3(ProbeRun r, int i, int c0)
        {
            float dx = r.ch[c0][i] - r.ch[c0][i - 1];
            float dy = r.ch[c0 + 1][i] - r.ch[c0 + 1][i - 1];
            float dz = r.ch[c0 + 2][i] - r.ch[c0 + 2][i - 1];
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // ============ E5: brake ============
        // Board direction against the travel, chest direction against the
        // travel, and the rendered edge during the brake.
        static void E5(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            // Both brake markers are needed; without them there are no E5 rows or note.
            if (!sc.TryMarker("brake_on", out float t0) || !sc.TryMarker("brake_off", out float t1)) return;
            // Skips the first 0.30 s of the brake.
            float a = t0 + 0.30f, b = t1;
            double sumD = 0, sumC = 0;
            int n = 0;
            int ibg = Idx(r, a), ie = Idx(r, b);
            // Channels 21 and 24 read once, 0.05 s before brake_on; this value goes only into the
            // note.
            float boardBrake = Mathf.Abs(YawDiff(r, 21, 24, Idx(r, t0 - 0.05f)));
            for (int i = ibg; i <= ie; i++)
            {
                // Absolute wrapped differences lie in 0 to 180, so errors on either side do not
                // cancel.
                sumD += Mathf.Abs(YawDiff(r, 23, 24, i));
                sumC += Mathf.Abs(YawDiff(r, 21, 24, i));
                n++;
            }
            // An empty window gives NaN, and the rows report -1.
            float meanD = n > 0 ? (float)(sumD / n) : float.NaN;
            float meanC = n > 0 ? (float)(sumC / n) : float.NaN;
            float meanRoll = Mean(r, 3, a, b);          // edge angle during the brake
            fb.Add("E5.board_across", "board angle to the velocity during the brake", meanD, "deg",
                "60 to 75", InBand(meanD, 60f, 75f),
                "mean over " + F(a, "0.00") + "-" + F(b, "0.00") + " s");
            fb.Add("E5.chest", "chest direction against the velocity during the brake", meanC, "deg",
                "within 25 of travel", AtMost(meanC, 25f),
                "mean |chest yaw - velocity yaw| over the brake; " + F(boardBrake, "0") +
                " deg just before it (straight riding opens the chest about 70" +
                " deg off the heading toward the toe side)");
            // Compared by magnitude, so either edge can pass.
            fb.Add("E5.edge", "rendered board edge during the brake", Mathf.Abs(meanRoll), "deg",
                "33 to 39", InBand(Mathf.Abs(meanRoll), 33f, 39f), "mean board roll " + F(meanRoll, "0.0"));
            // This note is added to every run with both brake markers.
            fb.notes.Add("E5 skid weight s (>= 0.95 from 0.25 s; 0 in carve_sweep_v2) is an internal solver value: not visible to the probes");
        }

        // -------- E6: steady-turn arm extension --------
        static void E6(FormBlock fb, ProbeRun r, float T)
        {
            // Means from 1.0 s to the end of the run.
            float leadS = Mean(r, 29, 1.0f, T);
            float trailS = Mean(r, 28, 1.0f, T);
            // along the velocity direction, leading hand positive
            fb.Add("E6.lead_hand", "leading (rear) hand toward the travel side of the chest", leadS, "m",
                ">= 0.15", AtLeast(leadS, 0.15f), "mean over 1.0 s to the end, along the velocity direction");
            // Negated so a hand on the trailing side reads positive.
            fb.Add("E6.trail_hand", "trailing (front) hand on the trailing side of the chest", -trailS, "m",
                ">= 0.10", AtLeast(-trailS, 0.10f), "front hand " + F(trailS, "0.000") + " m along travel");
        }

        // -------- E7: board pitch around the pop, tail flex at the end of the charge --------
        static void E7(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            // Without a pop marker there are no E7 rows.
            if (!sc.TryMarker("pop", out float pop)) return;
            float peak = float.NaN, peakTime = float.NaN;
            // Searches from the pop to 0.4 s after it.
            int i0 = Idx(r, pop), i1 = Idx(r, pop + 0.4f);
            for (int i = i0; i <= i1; i++)
            {
                float p = r.ch[4][i];
                // The strict comparison keeps the earliest sample of a flat peak; peakTime is
                // seconds after the pop.
                if (float.IsNaN(peak) || p > peak) { peak = p; peakTime = i * r.dt - pop; }
            }
            // Reference pitch just before the pop; the peak row is measured above it.
            float prePop = Mean(r, 4, pop - 0.2f, pop - 0.03f);
            fb.Add("E7.pitch_peak", "board pitch peak after the pop (nose up), above the pre-pop pitch", peak - prePop, "deg",
                "15 to 25", InBand(peak - prePop, 15f, 25f), "peak at " + F(peakTime * 1000f, "0") + " ms after the pop (band 80 to 120 ms)");
            fb.Add("E7.pitch_time", "time of the pitch peak after the pop", peakTime * 1000f, "ms",
                "80 to 120", InBand(peakTime * 1000f, 80f, 120f), "");
            float level = At(r, 4, pop + 0.25f);
            // Compared by magnitude, so nose-up and nose-down pitches are held to the same 4 deg.
            fb.Add("E7.level", "board pitch at 0.25 s after the pop", level, "deg",
                "|pitch| < 4", AtMost(Mathf.Abs(level), 4f), "");
            if (sc.TryMarker("charge_end", out float chargeEnd))
            {
                // Read 0.02 s before charge_end.
                float flex = At(r, 33, chargeEnd - 0.02f);
                fb.Add("E7.tail_flex", "tail flex at the end of the charge", flex, "deg",
                    ">= 6", AtLeast(flex, 6f), "read from the board bones");
            }
        }

        // -------- E8: hip height at take-off, pelvis axis on the ramp --------
        static void E8(FormBlock fb, ProbeRun r, ScriptedRigInput sc, float L)
        {
            if (!sc.TryMarker("takeoff", out float takeoff)) return;
            // Largest channel 12 value within ±40 ms of take-off.
            float hips = Max(r, 12, takeoff - 0.04f, takeoff + 0.04f);
            fb.Add("E8.hips", "hip height within 40 ms of take-off (leg lengths)", hips, "L",
                ">= 0.945", AtLeast(hips, 0.945f), "maximum of the hip-to-ankle height over take-off +-40 ms (0.958 L is the reach limit)");
            if (sc.TryMarker("ramp", out float ramp) && sc.TryMarker("lip", out float lip))
            {
                // Signed maximum from 0.25 s after the ramp marker to the lip; missing either
                // marker gives no axis row.
                float worst = Max(r, 41, ramp + 0.25f, lip);
                float mean = Mean(r, 41, ramp + 0.25f, lip);
                fb.Add("E8.axis", "pelvis axis against the ramp normal on the ramp", worst, "deg",
                    "<= 8", AtMost(worst, 8f), "mean " + F(mean, "0.0") + ", from 0.25 s into the ramp to the lip");
            }
        }

        // -------- E9: spins: yaw at contact, chest lead, head, counter-rotation --------
        static void E9(FormBlock fb, ProbeRun r, ScriptedRigInput sc, bool core)
        {
            if (!sc.TryMarker("takeoff", out float t0) || !sc.TryMarker("landing", out float t1)) return;
            // The core spin ignores script info and uses sign 1 and a 360 target.
            float sign = core ? 1f : sc.InfoOr("spin_sign", 1f);
            float target = core ? 360f : sc.InfoOr("spin_target", 360f);
            float travel0 = sc.InfoOr("travel0", 1f);
            float flight = t1 - t0;
            // Side is spin_sign times travel0, negated; a positive side is labelled FS.
            float side = sign * (-1f * travel0);
            // An odd number of half turns lands blind when side is negative, an even number when
            // it is positive. Target 180, sign 1 and travel0 1 give side -1 and BS 180 (blind
            // landing); target 360 with sign -1 gives side +1 and FS 360 (blind landing).
            bool blind = Mathf.RoundToInt(target / 180f) % 2 == 1 ? side < 0f : side > 0f;
            string spinClass = (side > 0f ? "FS " : "BS ") + Mathf.RoundToInt(target) +
                (blind ? " (blind landing)" : " (open landing)");
            fb.notes.Add("spin class: " + spinClass);
            fb.scalars["spin_blind"] = blind ? 1f : 0f;

            int iLand = Idx(r, t1);
            // Board against velocity yaw at the contact sample.
            float yaw = YawDiff(r, 23, 24, iLand);
            // Distance to the nearer of the forward and switch headings: 170 gives 10 and -165
            // gives 15.
            float yawErr = Mathf.Min(Mathf.Abs(yaw), Mathf.Abs(180f - Mathf.Abs(yaw)));
            fb.Add("E9.yaw_error", "board yaw error to the nearest legal heading at contact", yawErr, "deg",
                "<= 15", AtMost(yawErr, 15f), "board-to-velocity " + F(yaw, "0.0") + " deg");

            // First sample between take-off and contact where channel 46, signed by the spin
            // direction, reaches a quarter of the target (90 for a 360). If none does, there is no
            // chest lead row.
            float quarter = float.NaN;
            for (int i = Idx(r, t0); i <= iLand; i++)
                if (r.ch[46][i] * sign >= 0.25f * target) { quarter = i * r.dt; break; }
            if (!float.IsNaN(quarter))
            {
                // Chest minus hips yaw, signed so a lead in the spin direction reads positive.
                float lead = sign * YawDiff(r, 21, 22, Idx(r, quarter));
                fb.Add("E9.chest_lead", "chest yaw ahead of the hips at 25% of the rotation", lead, "deg",
                    "15 to 40", InBand(lead, 15f, 40f), "at " + F(quarter - t0, "0.00") + " s after take-off");
            }

            // The value is the gap from the apex to the start of the last 0.3 s. The test adds
            // 1e-4 and needs 0.001, so the gap must be at least 0.0009 s.
            if (sc.TryMarker("apex", out float apex))
                fb.Add("E9.blind_window", "the last 0.3 s of the flight starts after the apex", t1 - 0.3f - apex, "s",
                    "> 0", AtLeast(t1 - 0.3f - apex + 1e-4f, 0.001f),
                    "apex at " + F(apex - t0, "0.00") + " s of a " + F(flight, "0.00") + " s flight");

            if (!blind)
            {
                // Largest absolute channel 20 over the second half of the flight.
                float headYaw = MaxAbs(r, 20, t0 + 0.5f * flight, t1);
                fb.Add("E9.head_open", "head yaw to the travel direction over the last half of the flight (open landing)", headYaw, "deg",
                    "<= 30", AtMost(headYaw, 30f), "");
            }
            else
            {
                // Negated so a head pitched down reads positive.
                float headDown = -Mean(r, 17, t1 - 0.2f, t1);
                fb.Add("E9.head_blind", "head world pitch down over the last 0.2 s (blind landing)", headDown, "deg",
                    ">= 25", AtLeast(headDown, 25f), "");
                // Chest minus hips yaw 0.1 s after and 0.05 s before contact, signed by the spin.
                float after = sign * YawDiff(r, 21, 22, Idx(r, t1 + 0.1f));
                float before = sign * YawDiff(r, 21, 22, Idx(r, t1 - 0.05f));
                // A change against the spin counts positive: 30 before and 18 after give 12,
                // inside the band.
                float counter = -(after - before);
                fb.Add("E9.counter", "chest counter-rotation 0.1 s after contact (against the spin)", counter, "deg",
                    "8 to 20", InBand(counter, 8f, 20f),
                    "chest-minus-hips yaw " + F(before, "0.0") + " before, " + F(after, "0.0") + " after");
            }

            float peakRate = sc.InfoOr("peak_rate", float.NaN);
            // Only for scripts giving peak_rate above 600; missing info is NaN and fails the test.
            if (!float.IsNaN(peakRate) && peakRate > 600f)
            {
                // The search runs 0.3 s past landing.
                float fastest = Max(r, 36, t0, t1 + 0.3f);
                float headYawMax = MaxAbs(r, 19, t0, t1);
                fb.Add("E9.max_spin_g4", "fastest bone in the flight at " + F(peakRate, "0") + " deg/s of spin", fastest, "deg/s",
                    "< 1500", AtMost(fastest, 1500f),
                    "largest head yaw in the chest frame " + F(headYawMax, "0") + " deg (clamp 70)");
            }
            // Written for every spin run, and NaN when the script has no air_yaw_total.
            fb.scalars["air_yaw_total"] = sc.InfoOr("air_yaw_total", float.NaN);
        }

        // -------- E10: grabs: hold, release before touchdown, boned knees --------
        static void E10(FormBlock fb, ProbeRun r, ScriptedRigInput sc, bool shifty)
        {
            if (!sc.TryMarker("takeoff", out float t0) || !sc.TryMarker("landing", out float t1)) return;

            if (shifty)
            {
                // Interpolated board yaw at take-off, the reference for the excursion.
                float yaw0 = At(r, 5, t0);
                float excursion = 0f;
                for (int i = Idx(r, t0); i <= Idx(r, t1); i++)
                    excursion = Mathf.Max(excursion, Mathf.Abs(Wrap(r.ch[5][i] - yaw0)));
                // Recorded only; shifty runs return here, without hold, release or knee rows.
                fb.Add("E10.shifty", "board yaw excursion from the take-off value (shifty: 30 to 60 deg against the hips)", excursion, "deg",
                    "30 to 60 once E10 exists", -1,
                    "board yaw against the heading over the flight; the chest counter-rotation is in the chest-minus-hips yaw");
                return;
            }

            int best = 0, bestStart = -1, run = 0, runStart = 0;
            for (int i = Idx(r, t0); i <= Idx(r, t1); i++)
            {
                float err = r.ch[34][i];
                // A locked sample has channel 34 above 0 and at most 0.02, so a palm farther than
                // 2 cm breaks the run.
                if (err > 0f && err <= 0.02f)
                {
                    if (run == 0) runStart = i;
                    run++;
                    // The strict comparison keeps the earliest of equally long runs.
                    if (run > best) { best = run; bestStart = runStart; }
                }
                else run = 0;
            }
            float hold = best * r.dt;
            fb.Add("E10.hold", "longest time with the palm within 2 cm of the locator at full grab weight", hold, "s",
                ">= 0.10 (T 0.47), longer on a 1.0 s flight", AtLeast(hold, 0.10f),
                best > 0 ? "from " + F(bestStart * r.dt - t0, "0.00") + " s after take-off" : "the grab never locked");

            if (best > 0)
            {
                // Index one past the hold, as absolute seconds.
                float release = (bestStart + best) * r.dt;
                // The lead needed is the smaller of 0.28 s and 30% of the flight: a 0.8 s flight
                // needs 0.24 s and a 1.2 s flight 0.28 s.
                fb.Add("E10.release", "grab released before touchdown", t1 - release, "s",
                    ">= releaseLead (0.28 min 0.30 T)", AtLeast(t1 - release, Mathf.Min(0.28f, 0.3f * (t1 - t0))), "");

                float straightest = float.MaxValue, other = 0f;
                // Looks only at the samples of the longest hold.
                for (int i = bestStart; i < bestStart + best; i++)
                {
                    float front = r.ch[13][i], rear = r.ch[14][i];
                    float lower = Mathf.Min(front, rear);
                    // Keeps the sample where the lower knee is lowest, along with the other knee
                    // at that same sample.
                    if (lower < straightest) { straightest = lower; other = Mathf.Max(front, rear); }
                }
                // Both conditions must hold; the state is set directly, so it is never -1.
                fb.Add("E10.bone", "boned knee at its straightest during the hold (other knee at that moment)", straightest, "deg",
                    "<= 25, other >= 85", straightest <= 25f && other >= 85f ? 1 : 0, "other knee " + F(other, "0"));
            }
        }

        // -------- E11: landings: hip drop, its timing, knees, recovery --------
        static void E11(FormBlock fb, ProbeRun r, ScriptedRigInput sc, float L)
        {
            if (!sc.TryMarker("landing", out float land)) return;
            float T = r.Time(r.count - 1);
            // Interpolated hip height at contact; riding height is the mean of the last 0.3 s of
            // the run.
            float atContact = At(r, 10, land);
            float riding = Mean(r, 10, T - 0.3f, T);
            float deepest = float.MaxValue, deepTime = 0f;
            // Deepest hip height from contact to 0.9 s after, or to the end of the run; the
            // earliest sample wins on ties.
            for (int i = Idx(r, land); i <= Idx(r, Mathf.Min(T, land + 0.9f)); i++)
            {
                float h = r.ch[10][i];
                if (h < deepest) { deepest = h; deepTime = i * r.dt - land; }
            }
            float drop = atContact - deepest;
            // Normalised by leg length; a leg length under 1e-4 gives NaN.
            float dropL = L > 1e-4f ? drop / L : float.NaN;
            bool kicker = sc.Name.StartsWith("land_kicker", StringComparison.Ordinal);
            bool flat = sc.Name == "land_flat_4ms";
            // Kicker landings and the flat 4 m/s landing have bands; the other landing scripts are
            // recorded only.
            string band = kicker ? "0.32 to 0.37 L" : flat ? "0.24 to 0.30 L" : "recorded";
            int pass = kicker ? InBand(dropL, 0.32f, 0.37f) : flat ? InBand(dropL, 0.24f, 0.30f) : -1;
            fb.Add("E11.drop", "hip drop from contact to the deepest point", dropL, "L", band, pass,
                F(drop * 100f, "0.0") + " cm; riding height after " + F(riding, "0.000") + " m, at contact " + F(atContact, "0.000") + " m");
            fb.scalars["peak_drop_L"] = dropL;
            fb.Add("E11.time", "time of the deepest point after contact", deepTime * 1000f, "ms",
                "170 to 260", InBand(deepTime * 1000f, 170f, 260f), "");
            // Added only when the normalised drop is readable.
            if (!float.IsNaN(dropL))
                fb.Add("E11.no_bottom", "deepest point against |suspMin| (0.40 L): the clamp never fires", dropL, "L",
                    "< 0.39", AtMost(dropL, 0.39f), "");

            // Knee angles are interpolated at the time of the deepest point.
            float front = At(r, 13, land + deepTime);
            float rear = At(r, 14, land + deepTime);
            fb.Add("E11.rear_deeper", "rear knee minus front knee at the deepest point", rear - front, "deg",
                ">= 5", AtLeast(rear - front, 5f), "front " + F(front, "0") + ", rear " + F(rear, "0"));

            float recoverAt = kicker ? 0.9f : 0.7f;
            // Relative error against riding height, with the divisor floored at 0.1 m. Riding 0.80
            // and 0.77 at the check give 3.75%.
            float recoverErr = Mathf.Abs(At(r, 10, land + recoverAt) - riding) / Mathf.Max(0.1f, riding);
            // Added only if the check time falls inside the recording.
            if (land + recoverAt <= T)
                fb.Add("E11.recover", "hip height against riding height at " + F(recoverAt, "0.0") + " s", recoverErr * 100f, "%",
                    "<= 5", AtMost(recoverErr * 100f, 5f), "");

            if (kicker)
            {
                // Chest fold at the deepest point minus its value 0.05 s before contact.
                float fold = At(r, 27, land + deepTime) - At(r, 27, land - 0.05f);
                fb.Add("E11.chest", "chest forward fold added at the deepest point", fold, "deg",
                    "20 to 30", InBand(fold, 20f, 30f), "");
            }

            // NaN when the script gives no v_perp.
            float vPerp = sc.InfoOr("v_perp", float.NaN);
            fb.scalars["v_perp"] = vPerp;
            fb.notes.Add("v_perp scripted " + F(vPerp, "0.00") + " m/s, vertical impact " +
                F(sc.InfoOr("v_vertical_landing", float.NaN), "0.00") + " m/s");
        }

        // -------- E12: rails: board yaw, chest yaw, base roll --------
        static void E12Rail(FormBlock fb, ProbeRun r, ScriptedRigInput sc, bool fifty)
        {
            if (!sc.TryMarker("rail_start", out float t0) || !sc.TryMarker("rail_end", out float t1)) return;

            if (!fifty)
            {
                // Seconds from rail_start to the first sample whose |channel 5| is within 5 deg of
                // 90. NaN if that never happens, which leaves the row at -1.
                float capture = float.NaN;
                for (int i = Idx(r, t0); i <= Idx(r, t1) && float.IsNaN(capture); i++)
                    if (Mathf.Abs(Mathf.Abs(r.ch[5][i]) - 90f) <= 5f) capture = i * r.dt - t0;
                float meanYaw = Mathf.Abs(Mean(r, 5, t0 + 0.3f, t1 - 0.05f));
                fb.Add("E12.slide_yaw", "board yaw to the rail 90 +-5 deg within 0.15 s of the capture", capture, "s",
                    "<= 0.15", AtMost(capture, 0.15f), "mean |yaw| after 0.3 s " + F(meanYaw, "0.0") + " deg");
            }
            else
            {
                // On a 50-50 the largest absolute yaw from 0.15 s into the rail is judged.
                float yaw = MaxAbs(r, 5, t0 + 0.15f, t1 - 0.05f);
                fb.Add("E12.5050_yaw", "board yaw to the rail on a 50-50", yaw, "deg",
                    "<= 5", AtMost(yaw, 5f), "after 0.15 s");
            }

            // Starts at 0, so an empty window reads 0.
            float chest = 0f;
            for (int i = Idx(r, t0 + 0.3f); i <= Idx(r, t1 - 0.05f); i++)
                chest = Mathf.Max(chest, Mathf.Abs(YawDiff(r, 21, 24, i)));
            float roll = MaxAbs(r, 3, t0 + 0.3f, t1 - 0.05f);
            // On a 50-50 the chest row is recorded only.
            fb.Add("E12.chest", "chest yaw against the rail direction", chest, "deg",
                "<= 20 (boardslide)", fifty ? -1 : AtMost(chest, 20f),
                fifty ? "the chest faces across the board on a 50-50; band is for the boardslide" : "");
            fb.Add("E12.base_roll", "board roll on the rail", roll, "deg", "<= 3", AtMost(roll, 3f), "");
        }

        // -------- E12: presses and butters: free-tip lift --------
        static void E12Press(FormBlock fb, ProbeRun r, ScriptedRigInput sc, RigProbes probes, string name)
        {
            // press_tail uses press, butter_nose uses butter, and anything else, butter_tail here,
            // uses butter_start.
            string marker = name == "press_tail" ? "press" : name == "butter_nose" ? "butter" : "butter_start";
            if (!sc.TryMarker(marker, out float t0)) return;
            // The window ends 1.4 s after the marker or at the end of the run.
            float t1 = Mathf.Min(r.Time(r.count - 1), t0 + 1.4f);

            if (name == "butter_tail")
            {
                // The tail butter reads channel 30 from 0.3 s against the rest nose height, and
                // returns before the missing-locator check.
                float noseLift = Max(r, 30, t0 + 0.3f, t1) - probes.RestNoseTipHeight;
                fb.Add("E12.butter_lift", "free-tip (nose) lift in the tail butter", noseLift * 100f, "cm",
                    "recorded (butter pitch 15 deg)", -1, "tip locator height above the snow plane minus its rest height");
                return;
            }

            bool press = name == "press_tail";
            // The tail press lifts the nose (channel 30) and the nose butter lifts the tail
            // (channel 31), each against its own rest height.
            int tipCh = press ? 30 : 31;
            float rest = press ? probes.RestNoseTipHeight : probes.RestTailTipHeight;
            float lift = Max(r, tipCh, t0 + 0.5f, t1) - rest;
            // Max is NaN only when every sample in the window is unreadable, which is read as no
            // tip locator.
            if (float.IsNaN(lift))
            {
                fb.notes.Add("the board has no tip locator: free-tip lift not measurable");
                return;
            }
            if (press)
            {
                fb.Add("E12.press_lift", "free-tip (nose) lift in the tail press", lift * 100f, "cm",
                    "5 to 10", InBand(lift * 100f, 5f, 10f), "tip locator height above the snow plane minus its rest height");
                return;
            }
            // Absolute wrapped yaw change between the marker and the window end; it goes into the
            // note only.
            float turned = Mathf.Abs(Wrap(At(r, 5, t1) - At(r, 5, t0)));
            fb.Add("E12.butter_lift", "free-tip (tail) lift in the nose butter", lift * 100f, "cm",
                "recorded (butter pitch 15 deg)", -1, "board yaw turned " + F(turned, "0") + " deg over the butter");
        }

        // -------- E14: bails: when the hips and the hands reach the snow --------
        static void E14(FormBlock fb, ProbeRun r, ScriptedRigInput sc, bool forward)
        {
            if (!sc.TryMarker("bail", out float bail)) return;
            float hipsT = float.NaN, handsT = float.NaN;
            // Scans from the bail marker to the end; each time is the first sample under its
            // threshold, relative to the bail, and NaN if never reached.
            for (int i = Idx(r, bail); i < r.count; i++)
            {
                if (float.IsNaN(hipsT) && r.ch[37][i] <= 0.2f) hipsT = i * r.dt - bail;
                // The lower of the two wrists counts, so either hand can set the time.
                float wrist = Mathf.Min(r.ch[38][i], r.ch[39][i]);
                if (float.IsNaN(handsT) && wrist <= 0.1f) handsT = i * r.dt - bail;
            }
            fb.Add("E14.hips", "hips reach the snow (Hips bone within 0.20 m of it)", hipsT, "s",
                "0.45 to 0.70", InBand(hipsT, 0.45f, 0.70f), "contact heights are assumptions: hips 0.20 m, wrist 0.10 m");
            // Only the forward fall has a pass, which needs the hands strictly before the hips;
            // either time missing gives -1.
            fb.Add("E14.hands", "a hand reaches the snow (wrist within 0.10 m of it)", handsT, "s",
                forward ? "before the hips on a forward fall" : "recorded",
                forward ? (float.IsNaN(handsT) || float.IsNaN(hipsT) ? -1 : (handsT < hipsT ? 1 : 0)) : -1, "");
        }

        // -------- W: dread streaming angle at 10 and 15 m/s --------
        static void Wind(FormBlock fb, ProbeRun r, ScriptedRigInput sc, RigProbes probes)
        {
            // With no dread chains there are no W rows, only a note.
            if (probes.DreadChains == 0)
            {
                fb.notes.Add("no Sec_Dread chains on this character: streaming angle not measurable");
                return;
            }
            // Fixed windows, 1.5 to 3 s and 5.5 to 7 s, are read as the 10 and 15 m/s stretches.
            float stream10 = Mean(r, 55, 1.5f, 3f);
            float stream15 = Mean(r, 55, 5.5f, 7f);
            float unsigned10 = Mean(r, 40, 1.5f, 3f);
            float unsigned15 = Mean(r, 40, 5.5f, 7f);
            // The first sample serves as the standing reference and appears in the note only.
            float standing = r.count > 0 ? r.ch[55][0] : float.NaN;
            float standingUnsigned = r.count > 0 ? r.ch[40][0] : float.NaN;
            fb.Add("W.stream10", "dread streaming angle from vertical at 10 m/s, downwind in the plane of the travel", stream10, "deg",
                "25 to 40", InBand(stream10, 25f, 40f),
                probes.DreadChains + " chains; standing " + F(standing, "0.0") + " deg; unsigned from vertical (first form) " +
                F(unsigned10, "0.0") + " deg, standing " + F(standingUnsigned, "0.0"));
            fb.Add("W.stream15", "dread streaming angle from vertical at 15 m/s, downwind in the plane of the travel", stream15, "deg",
                "40 to 55", InBand(stream15, 40f, 55f), "unsigned from vertical (first form) " + F(unsigned15, "0.0") + " deg");
        }

        // ---- P1: clearance of the visible mitten against the torso mask ----
        static void P1(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            int nL = 0, nR = 0, nAll = 0;
            float maxRunL = 0f, maxRunR = 0f;
            float runL = 0f, runR = 0f;       // current consecutive time inside, per mitten
            float minL = float.NaN, minR = float.NaN;
            for (int i = 0; i < r.masks.Count; i++)
            {
                MaskFrame m = r.masks[i];
                // Each silhouette frame is tied by its time to the nearest probe sample.
                int idx = Idx(r, m.time);
                float cs = r.ch[54][idx];
                // Channel 54 above 0.5 drops the frame and resets both inside runs.
                if (cs > 0.5f) { runL = runR = 0f; continue; }
                float cl = m.v[0], cr = m.v[1];
                // Frames missing either clearance are not counted and leave the runs as they were.
                if (!float.IsNaN(cl) && !float.IsNaN(cr))
                {
                    nAll++;
                    // Each mitten passes a frame at 0.12 m or more of clearance.
                    if (cl >= 0.12f) nL++;
                    if (cr >= 0.12f) nR++;
                    // Time since the previous silhouette frame, even if that frame was skipped;
                    // the first frame adds nothing.
                    float step = i > 0 ? m.time - r.masks[i - 1].time : 0f;
                    // A negative clearance means inside. Each inside frame adds its own gap, so 11
                    // inside frames at 0.05 s spacing read 0.55 s.
                    runL = cl < 0f ? runL + step : 0f;
                    runR = cr < 0f ? runR + step : 0f;
                    maxRunL = Mathf.Max(maxRunL, runL);
                    maxRunR = Mathf.Max(maxRunR, runR);
                    if (float.IsNaN(minL) || cl < minL) minL = cl;
                    if (float.IsNaN(minR) || cr < minR) minR = cr;
                }
            }
            // These scalars are written even when no frame was usable.
            fb.scalars["p1_frames"] = nAll;
            fb.scalars["p1_ok_l"] = nL;
            fb.scalars["p1_ok_r"] = nR;
            fb.scalars["p1_run_inside_s"] = Mathf.Max(maxRunL, maxRunR);
            if (nAll == 0)
            {
                fb.notes.Add("P1: no silhouette frame (renderers not found or not readable)");
                return;
            }
            float portionL = (float)nL / nAll, portionR = (float)nR / nAll;
            // The row is judged on the worse mitten's fraction.
            float worst = Mathf.Min(portionL, portionR);
            fb.Add("P1.clearance", "mitten at least 0.12 m outside the torso mask, fraction of frames (worse mitten)",
                worst, "fraction", ">= 0.70 over glide + carve_sweep_v2 + pop_air_land", AtLeast(worst, 0.70f),
                nAll + " frames; left " + F(portionL, "0.00") + ", right " + F(portionR, "0.00") +
                "; smallest clearance " + F(Mathf.Min(minL, minR), "0.000") + " m");
            float longest = Mathf.Max(maxRunL, maxRunR);
            fb.Add("P1.inside", "longest time a mitten is inside the torso mask",
                longest, "s", "<= 0.5", AtMost(longest, 0.5f), "");
        }

        // ---- G11: the lowest boot vertex against the snow plane through the root ----
        static void BootRule(FormBlock fb, ProbeRun r)
        {
            float depth = float.NaN;
            for (int i = 0; i < r.masks.Count; i++)
            {
                // Lowest readable channel 7 value of the silhouette frames, in metres.
                float d = r.masks[i].v[7];
                if (!float.IsNaN(d) && (float.IsNaN(depth) || d < depth)) depth = d;
            }
            // Metres become millimetres. A pass allows 1 mm below the plane, and no readable frame
            // gives -1.
            fb.Add("G11.boot", "lowest boot vertex above the snow plane through the root", depth * 1000f, "mm",
                ">= 0 in every frame (sampled at the silhouette rate)", float.IsNaN(depth) ? -1 : (depth >= -0.001f ? 1 : 0),
                r.masks.Count + " frames; the snow plane passes through the root and is perpendicular to the surface normal");
        }

        // ---- P2: the visible knee angle against the bone angle ----
        static void P2(FormBlock fb, ProbeRun r)
        {
            float worst = float.NaN;
            float hide = float.NaN;
            int n = 0;
            for (int i = 0; i < r.masks.Count; i++)
            {
                float visible = r.masks[i].v[8];
                float bone = r.masks[i].v[9];
                if (float.IsNaN(visible) || float.IsNaN(bone)) continue;
                n++;
                // The ratio is taken only at bone angles of 35 deg or more; without such a frame
                // the row reads -1.
                if (bone >= 35f)
                {
                    float ratio = visible / bone;
                    if (float.IsNaN(worst) || ratio < worst) worst = ratio;
                }
                // Largest bone angle at which the visible angle stays under 10 deg.
                if (visible < 10f)
                {
                    if (float.IsNaN(hide) || bone > hide) hide = bone;
                }
            }
            // No frame with both readings: a note only, no rows.
            if (n == 0)
            {
                fb.notes.Add("P2: no side-view frame");
                return;
            }
            fb.Add("P2.ratio", "visible knee angle over the bone angle, smallest for bone angles >= 35 deg", worst, "ratio", ">= 0.6",
                AtLeast(worst, 0.6f), n + " frames of a crouch sweep");
            fb.Add("P2.hide", "largest bone knee angle at which the visible angle is below 10 deg (claim 35)",
                hide, "deg", "recorded", -1,
                float.IsNaN(hide) ? "the knee is always visible" : "");
            fb.notes.Add("P2: the sweep covers the stance range of the poses (about 30 to 90 deg), not 0 to 110; the hip-hinge readout (anorak back against the thigh) is not computed");
        }

        // ---- P3: lens offset against head yaw ----
        static void P3(FormBlock fb, ProbeRun r)
        {
            // least-squares slope of lens offset against head yaw, in head widths
            // per 10 deg, over the frames where the lens region exists
            var hy = new List<float>();
            var lx = new List<float>();
            for (int i = 0; i < r.masks.Count; i++)
            {
                // Mask value 2 is the lens offset and value 10 the head yaw; only frames with both
                // are kept.
                float y = r.masks[i].v[2];
                float u = r.masks[i].v[10];
                if (float.IsNaN(y) || float.IsNaN(u)) continue;
                hy.Add(u);
                lx.Add(y);
            }
            // At least 8 frames are needed for the fit.
            if (hy.Count < 8)
            {
                fb.notes.Add("P3: no lens region in the masks (the mannequin has no shades); head-yaw readout not measurable until a Rider_Shades mesh exists");
                return;
            }
            double mx = 0, my = 0;
            for (int i = 0; i < hy.Count; i++) { mx += hy[i]; my += lx[i]; }
            mx /= hy.Count; my /= hy.Count;
            double sxy = 0, sxx = 0;
            for (int i = 0; i < hy.Count; i++)
            {
                sxy += (hy[i] - mx) * (lx[i] - my);
                sxx += (hy[i] - mx) * (hy[i] - mx);
            }
            // Least-squares slope, times 10 for a per-10-deg figure; all-equal yaws give NaN.
            float slope = sxx > 1e-9 ? (float)(sxy / sxx) * 10f : float.NaN;     // per 10 deg
            // The pass uses the slope's magnitude, so either direction of offset counts.
            fb.Add("P3.slope", "lens offset per 10 deg of head yaw (head widths)", slope, "per 10 deg",
                ">= 0.04, monotonic over +-60", AtLeast(Mathf.Abs(slope), 0.04f), hy.Count + " frames");
        }

        // ---- P5: garment lag order by directed lags ----
        // Pants waist, anorak yoke, hem and dreads band rolls from the masks,
        // lagged against each other and against the bone chest roll lag.
        static void P5(FormBlock fb, ProbeRun r, ScriptedRigInput sc)
        {
            int nf = r.masks.Count;
            // Fewer than 16 silhouette frames: a note only.
            if (nf < 16) { fb.notes.Add("P5: too few silhouette frames"); return; }
            // The spacing of the first two silhouette frames is used as the step for every lag
            // below.
            float dt = r.masks[1].time - r.masks[0].time;
            var pl = new float[nf];
            var pa = new float[nf];
            var ha = new float[nf];
            var dr = new float[nf];
            for (int i = 0; i < nf; i++)
            {
                pl[i] = r.masks[i].v[3];
                pa[i] = r.masks[i].v[4];
                ha[i] = r.masks[i].v[5];
                dr[i] = r.masks[i].v[6];
                // One empty reading in the waist, yoke or hem masks stops P5 with a note.
                if (float.IsNaN(pl[i]) || float.IsNaN(pa[i]) || float.IsNaN(ha[i]))
                {
                    fb.notes.Add("P5: a garment mask was empty in some frames");
                    return;
                }
            }
            bool hasDreads = true;
            // Dreads are used only if every frame has a dread reading.
            for (int i = 0; i < nf; i++) if (float.IsNaN(dr[i])) hasDreads = false;

            // phases over the whole run: the cross-correlation peak
            int i0 = 0, i1 = nf - 1;
            // Lags of the yoke and hem behind the pants waist over the whole run, in milliseconds.
            float lagAnorak = Lag(pl, pa, i0, i1, dt, 0.25f, out _) * 1000f;
            float lagLegs = Lag(pl, ha, i0, i1, dt, 0.25f, out _) * 1000f;
            // Dreads get a wider ±0.35 s search.
            float lagDread = hasDreads ? Lag(pl, dr, i0, i1, dt, 0.35f, out _) * 1000f : float.NaN;
            float half = sc.InfoOr("half_period", 0.6f);
            // The window spans two half periods, at least 8 frames: half 0.6 and frame spacing
            // 0.05 give 24 frames, stepped by 12.
            int win = Mathf.Max(8, Mathf.RoundToInt(2f * half / dt));
            int passed = 0, tested = 0;
            // Windows overlap by half and stop before the last frame.
            for (int w0 = 0; w0 + win < nf; w0 += win / 2)
            {
                float da = Lag(pl, pa, w0, w0 + win, dt, 0.2f, out _);
                float db = Lag(pl, ha, w0, w0 + win, dt, 0.2f, out _);
                if (!float.IsNaN(da) && !float.IsNaN(db))
                {
                    tested++;
                    // A window passes when the yoke trails the waist and the hem trails by more.
                    if (da > 0f && db > da) passed++;
                }
            }
            // the bone chest roll lag, read as in E13
            float lagBend = Lag(r.ch[25], r.ch[26], Idx(r, 0.5f), r.count - 1, r.dt, 0.25f, out _) * 1000f;
            float yokeRoll = Rms(pa, i0, i1);
            float hemRoll = Rms(ha, i0, i1);
            float dreadRoll = hasDreads ? Rms(dr, i0, i1) : float.NaN;
            // NaN when no window could be tested, which leaves the row at -1.
            float order = tested > 0 ? (float)passed / tested : float.NaN;
            fb.Add("P5.order", "pants waist, then anorak yoke, then hem lag order, windows in order", order, "fraction",
                ">= 0.90", AtLeast(order, 0.90f),
                tested + " windows of " + F(2f * half, "0.0") + " s");
            // Passes when the yoke lag is within 20 ms of the bone chest lag.
            fb.Add("P5.yoke_lag", "anorak yoke mesh lag behind the pants waist", lagAnorak, "ms",
                "within +-20 of the bone chest lag " + F(lagBend, "0"), (float.IsNaN(lagAnorak) || float.IsNaN(lagBend)) ? -1 : (Mathf.Abs(lagAnorak - lagBend) <= 20f ? 1 : 0),
                "hem lag " + F(lagLegs, "0") + " ms");
            // Dread lag minus yoke lag, so the dreads must trail the yoke by at least 40 ms.
            fb.Add("P5.dread_lag", "dreads lag behind the yoke", lagDread - lagAnorak, "ms", ">= 40",
                hasDreads ? AtLeast(lagDread - lagAnorak, 40f) : -1,
                hasDreads ? "dread lag " + F(lagDread, "0") + " ms" : "no Sec_Dread region in the masks");
            // swamp: hem and dread roll against the yoke's
            float swamp = Mathf.Max(hemRoll, float.IsNaN(dreadRoll) ? 0f : dreadRoll) / Mathf.Max(1e-4f, yokeRoll);
            // The larger of the hem and dread RMS (dreads 0 when absent) over the yoke's, with the
            // yoke floored at 1e-4.
            fb.Add("P5.swamp", "hem and dread roll RMS over the yoke's", swamp, "ratio", "<= 2",
                AtMost(swamp, 2f), "RMS: yoke " + F(yokeRoll, "0.00") + ", hem " + F(hemRoll, "0.00") +
                ", dreads " + F(dreadRoll, "0.00") + " deg");

            fb.notes.Add("P5: band roll = major-axis angle of the band's pixels (waist = top 12% of the legs mask, yoke = top 25% and hem = bottom 15% of the torso mask, dreads = angle from the head centroid to the dread centroid)");
        }
    }
}
