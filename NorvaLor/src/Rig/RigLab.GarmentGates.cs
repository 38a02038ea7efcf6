/*
 * Runs the rig lab's garment checks as a coroutine. Each block feeds a scripted scenario through
 * GRun and reads the recorded series, such as hem height, lift, back hem offset, probe
 * displacements and chest roll. It judges numbers derived from them against fixed bands, then
 * writes a pass/fail line to lines, trace rows to tr and the raw figures to res. The local Tally
 * counts gates and passes, and the totals reach res only after the last block. Guarded and
 * GuardedProbe step such coroutines one frame per inner step and differ in how they handle an
 * exception. The classes after RigLab hold report rows and sampled probe channels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace NorvaLor.Rig
{
	public sealed partial class RigLab : MonoBehaviour
	{
		// ------------------------------------------------------------------ gates

		// Garment gates: rest, flutter at rest, float, frame-rate independence, slam, billow, flutter
		// in wind, the 9 m/s reading and sway. One phase per frame.
		private IEnumerator RenderGates(List<string> lines, GResult res, StringBuilder tr)
		{
			// Series values are in metres, and this factor turns them into centimetres for the
			// report text.
			float cm = 100f;
			int pass = 0;
			int total = 0;

			// Every call adds one gate and counts a pass only when ok is true. When all blocks
			// run, total ends at 8: rest, still flutter, float, frame rate, slam, billow, wind
			// flutter and sway.
			void Tally(bool ok)
			{
				total++;
				if (ok)
				{
					pass++;
				}
			}

			// rest and flutter while standing
			{
				ScriptedRigInput stand = ScriptedRigInput.Hold("Idle_Stand", RigState.Grounded, 0f, 0f, 0f, 0f, false, 0, StudioOrigin, 2.2f);
				// The pose is forced only for this standing run and cleared right after, so the
				// later scenarios run unforced.
				rig.ForcePose("Idle_Stand");
				GSeries still = GRun(stand, PoseFps, null);
				rig.ForcePose(null);
				gSprings.GarmentRestDeviation(out float restDeg, out string restWhere, out float restLift);
				int n = still.t.Count;
				// The run is sampled at PoseFps, so the last PoseFps samples cover the final
				// second. Max with 0 keeps a run shorter than that from giving a negative start.
				int from = Mathf.Max(0, n - PoseFps);
				float flutter = PeakToPeak(still.backOut, from, n);
				// Rest needs both the worst garment bone within 1 degree and the lift within
				// FootPosLimit. Still flutter is judged as a separate gate, in millimetres.
				bool restOk = restDeg <= 1f && restLift <= FootPosLimit;
				Tally(restOk);
				Tally(flutter * 1000f < 1f);
				lines.Add(string.Format(Inv, "Rest      {0}  standing 2 s: worst garment bone {1:0.000} deg ({2}), lift {3:0.00} mm (limits 1 deg, 1 mm)",
					PF(restOk), restDeg, restWhere, restLift * 1000f));
				lines.Add(string.Format(Inv, "Flutter0  {0}  standing still, back hem peak to peak over the last 1 s {1:0.000} mm (limit < 1 mm)",
					PF(flutter * 1000f < 1f), flutter * 1000f));
			}
			yield return null;

			// float over the kicker, and the same jump at 30 and 120 fps
			{
				GSeries kick = GRun(ScriptedRigInput.Scenario("kicker", StudioOrigin), 120, null);
				int takeoff = FirstState(kick, RigState.Airborne, 0);
				// The search for landing starts at takeoff, clamped to 0 when no airborne sample
				// was found. When landing is not positive, the apex window and the swing table run
				// to the end of the series.
				int landing = FirstNotState(kick, RigState.Airborne, Mathf.Max(0, takeoff));
				int apex = ArgMax(kick.rootY, takeoff, landing > 0 ? landing : kick.t.Count);
				// With no apex, the hem values stay NaN. Every comparison with NaN is false, so
				// floatOk then fails.
				float hemApex = apex >= 0 ? kick.hemUp[apex] : float.NaN;
				int later = apex >= 0 ? IndexAt(kick, kick.t[apex] + CostLimitMs) : -1;
				float hemLater = later >= 0 ? kick.hemUp[later] : float.NaN;
				float liftMax = Max(kick.lift, 0, kick.t.Count);
				// The travel falls back to 6 cm when gLift is negative. Otherwise the garment's
				// effective travels are used, and travelNeg is kept in res for the slam block.
				float travel = 0.06f;
				if (gLift >= 0)
				{
					gSprings.GetGarment(gLift, out SpringChains.GarmentView view);
					travel = view.garment.TravelPosEff;
					res.travelPos = travel;
					res.travelNeg = view.garment.TravelNegEff;
				}
				// Lift gets 0.1 mm of slack, so with a 6 cm travel a lift max of 6.005 cm still
				// passes.
				bool floatOk = hemApex >= 0.03f && hemLater >= GrabLimit && liftMax <= travel + 0.0001f;
				Tally(floatOk);
				res.floatApex = hemApex;
				res.float03 = hemLater;
				res.liftMax = liftMax;
				lines.Add(string.Format(Inv, "Float     {0}  kicker: hem {1:+0.00;-0.00} cm at the apex (t {2:0.00} s), {3:+0.00;-0.00} cm 0.3 s later{4}; lift max {5:0.00} cm of {6:0.00}; air {7:0.00} s; most limit used {8:0.00} ({9})",
					PF(floatOk), hemApex * cm, apex >= 0 ? kick.t[apex] : 0f, hemLater * cm,
					later >= 0 && kick.state[later] != RigState.Airborne ? " (landed by then)" : "",
					liftMax * cm, travel * cm, takeoff >= 0 && landing > takeoff ? kick.t[landing] - kick.t[takeoff] : 0f,
					kick.maxRho, kick.maxRhoWhere));
				// Traces start 12 samples before takeoff, so the lines show the hem just before
				// leaving the ground.
				tr.AppendLine("kicker hem (cm) every 0.05 s from takeoff: " + Trace(kick, kick.hemUp, takeoff - 12, 0.05f, 2.2f, cm));
				tr.AppendLine("kicker lift (cm) every 0.05 s from takeoff: " + Trace(kick, kick.lift, takeoff - 12, 0.05f, 2.2f, cm));
				tr.AppendLine("kicker swings in the air (deg; lift cm): " + SwingTable(kick, takeoff, landing > 0 ? landing : kick.t.Count));

				List<Vector3[]> at30 = new List<Vector3[]>();
				List<Vector3[]> at120 = new List<Vector3[]>();
				// The same scenario runs at 30 and at 120 fps. At 120 only every fourth step is
				// kept, so index f in both lists falls at the same time (120 / 4 = 30).
				GRun(ScriptedRigInput.Scenario("kicker", StudioOrigin), 30, (step, time) => at30.Add(TipPositions()));
				GRun(ScriptedRigInput.Scenario("kicker", StudioOrigin), 120, (step, time) =>
				{
					if (step % 4 == 0)
					{
						at120.Add(TipPositions());
					}
				});
				// Only the frames both runs produced are compared, matching tips by index k.
				int frames = Mathf.Min(at30.Count, at120.Count);
				double sumSq = 0d;
				int count = 0;
				float worst = 0f;
				string worstWhere = "";
				string[] tips = TipNames();
				for (int f = 0; f < frames; f++)
				{
					for (int k = 0; k < at30[f].Length; k++)
					{
						float d = (at30[f][k] - at120[f][k]).magnitude;
						sumSq += d * d;
						count++;
						if (d > worst)
						{
							worst = d;
							worstWhere = tips[k] + " at " + (f / GrabFoldMax).ToString("0.00", Inv) + " s";
						}
					}
				}
				// RMS over every tip and frame. For example, two samples of 3 mm and 4 mm give
				// sqrt((9 + 16) / 2) ≈ 3.54 mm, which passes the 5 mm limit. With no samples the
				// result is NaN, and the gate fails.
				float rms = count > 0 ? (float)Math.Sqrt(sumSq / count) : float.NaN;
				res.frameRms = rms;
				Tally(rms <= 0.005f);
				lines.Add(string.Format(Inv, "FrameRate {0}  kicker, every garment tip and the lift at 30 vs 120 fps: RMS {1:0.00} mm (limit 5), worst {2:0.00} mm ({4}), {3} samples",
					PF(rms <= 0.005f), rms * 1000f, worst * 1000f, count, worstWhere));
			}
			yield return null;

			// slam on a 4 m/s landing
			{
				GSeries slam = GRun(ScriptedRigInput.Scenario("land_flat_4ms_long", StudioOrigin), 120, null);
				int takeoff = FirstState(slam, RigState.Airborne, 0);
				int touch = FirstNotState(slam, RigState.Airborne, Mathf.Max(0, takeoff));
				// A missing touchdown still counts as one failed gate, so total stays comparable
				// between runs.
				if (touch < 0)
				{
					lines.Add("Slam      NOT MEASURED (no touchdown)");
					Tally(false);
				}
				else
				{
					float touchT = slam.t[touch];
					int early = IndexAt(slam, touchT + 0.15f);
					// The slam minimum is searched from touchdown through the sample 0.15 s later,
					// inclusive. The overall lowest point is searched to the end of the run.
					int minAt = ArgMin(slam.hemUp, touch, early + 1);
					float hemMin = slam.hemUp[minAt];
					int lowestAt = ArgMin(slam.hemUp, touch, slam.t.Count);
					float lowest = slam.hemUp[lowestAt];
					// This uses the lift's downward travel stored by the float block, or 3 cm when
					// none is positive. For example, a lowest of -3.5 cm with 3 cm of travel gives
					// 0.5 cm past travel, within the 1 cm band.
					float down = res.travelNeg > 0f ? res.travelNeg : 0.03f;
					float pastTravel = Mathf.Max(0f, -lowest - down);
					// Rebound is the highest hem from the minimum onward. The count of rebound
					// peaks over 2 mm is only reported.
					float rebound = Max(slam.hemUp, minAt, slam.t.Count);
					int rebounds = CountPeaks(slam.hemUp, minAt, slam.t.Count, 0.002f);
					float bodyDone = float.NaN;
					int n = slam.t.Count;
					int half = 6;
					// Scans back from the end using a centred difference over ±6 samples. The
					// first hit is the latest time the hips' vertical speed reached 0.1 m/s, so
					// from then on it stays below. The loop stops above touch + 6, so both sides
					// of the difference lie after touchdown.
					for (int i = n - 1 - half; i > touch + half; i--)
					{
						if (Mathf.Abs((slam.hipsY[i + half] - slam.hipsY[i - half]) / (slam.t[i + half] - slam.t[i - half])) >= 0.1f)
						{
							bodyDone = slam.t[i] - touchT;
							break;
						}
					}
					if (float.IsNaN(bodyDone))
					{
						bodyDone = 0f;
					}
					// The window rounds to 52 samples. Each smoothed value averages hemUp from i -
					// 26 to i + 25, skipping indices outside the series. Near the ends it divides
					// by the number actually used.
					int gust = Mathf.RoundToInt(52.173916f);
					List<float> smoothed = new List<float>(n);
					for (int i = 0; i < n; i++)
					{
						float sum = 0f;
						int used = 0;
						for (int j = i - gust / 2; j < i - gust / 2 + gust; j++)
						{
							if (j >= 0 && j < n)
							{
								sum += slam.hemUp[j];
								used++;
							}
						}
						smoothed.Add(sum / Mathf.Max(1, used));
					}
					// The riding rest is the mean hem over the run's last 0.4 s.
					float ridingRest = Mean(slam.hemUp, IndexAt(slam, slam.t[n - 1] - 0.4f), n);
					float settled = 0f;
					float settledStanding = 0f;
					// Starts 26 samples before the end, where the window is still full on the
					// right, and walks back to touchdown. The first smoothed value more than 3 mm
					// from the riding rest gives the settle time after touchdown. If none is found
					// it stays 0. The loop that follows does the same against zero, meaning the
					// standing rest.
					for (int i = n - 1 - gust / 2; i >= touch; i--)
					{
						if (Mathf.Abs(smoothed[i] - ridingRest) > 0.003f)
						{
							settled = slam.t[i] - touchT;
							break;
						}
					}
					for (int i = n - 1 - gust / 2; i >= touch; i--)
					{
						if (Mathf.Abs(smoothed[i]) > 0.003f)
						{
							settledStanding = slam.t[i] - touchT;
							break;
						}
					}
					float afterBody = settled - bodyDone;
					// The run must last bodyDone + 0.5 + CostLimitMs past touchdown. Otherwise the
					// settle check has no room, and the gate fails with a note.
					bool longEnough = slam.t[n - 1] - touchT >= bodyDone + 0.5f + CostLimitMs;
					bool slamOk = hemMin <= -0.02f && pastTravel <= 0.01f && rebound <= 0.015f && afterBody <= 0.5f && longEnough;
					Tally(slamOk);
					res.slamMin = hemMin;
					res.slamLowest = lowest;
					res.slamPastTravel = pastTravel;
					res.slamRebound = rebound;
					res.slamSettleAfterBody = afterBody;
					res.bodyAbsorbed = bodyDone;
					lines.Add(string.Format(Inv, "Slam      {0}  4 m/s landing: hem {1:+0.00;-0.00} cm at {2:0.000} s after touchdown (<= -2.0 within 0.15 s); lowest {3:+0.00;-0.00} cm, {4:0.00} cm past the lift's downward travel of {5:0.00} (<= 1); rebound {6:+0.00;-0.00} cm (<= 1.5), {7} rebound(s) over 2 mm; body done absorbing at {8:0.00} s (hips' vertical speed under 0.1 m/s from then on), hem within 3 mm of its riding rest ({12:+0.00;-0.00} cm) from {9:0.00} s = {10:+0.00;-0.00} s after the body (<= 0.5), of the standing rest from {13:0.00} s{11}",
						PF(slamOk), hemMin * cm, slam.t[minAt] - touchT, lowest * cm, pastTravel * cm, down * cm, rebound * cm,
						rebounds, bodyDone, settled, afterBody, longEnough ? "" : " (scenario too short)", ridingRest * cm, settledStanding));
					tr.AppendLine("slam hem (cm) every 0.025 s from 0.3 s before touchdown: " + Trace(slam, slam.hemUp, IndexAt(slam, touchT - CostLimitMs), 0.025f, 2.4f, cm));
					tr.AppendLine("slam lift (cm) every 0.025 s from 0.3 s before touchdown: " + Trace(slam, slam.lift, IndexAt(slam, touchT - CostLimitMs), 0.025f, 2.4f, cm));
					// Hip heights are shifted so the trace reads zero at touchdown.
					tr.AppendLine("slam hips height (cm, from touchdown) every 0.05 s: " + Trace(slam, Offset(slam.hipsY, slam.hipsY[touch]), touch, 0.05f, 2.2f, cm));
					tr.AppendLine("slam swings in the 0.6 s after touchdown (deg; lift cm): " + SwingTable(slam, touch, IndexAt(slam, touchT + 0.6f)));
				}
			}
			yield return null;

			// billow and flutter at 15 m/s
			{
				GSeries wind = GRun(ScriptedRigInput.Scenario("steady_wind", StudioOrigin), 120, null);
				int n = wind.t.Count;
				// Only the last PoseSeconds of the run are measured, leaving out the build-up of
				// the wind.
				int from = IndexAt(wind, wind.t[n - 1] - PoseSeconds);
				float back = Mean(wind.backOut, from, n);
				float legL = Mean(wind.legL, from, n);
				float legR = Mean(wind.legR, from, n);
				// front is the lowest front-panel share and must not pass -1, with a tiny
				// tolerance. The report shows -min(0, front), which is 0 when the panel never
				// moved inward.
				float front = Min(wind.frontShare, from, n);
				bool billowOk = back >= GrabLimit && back <= 0.06f && legL >= 0.015f && legL <= 0.06f && legR >= 0.015f && legR <= 0.06f && front >= -1.0001f;
				Tally(billowOk);
				res.back15 = back;
				res.legL15 = legL;
				res.legR15 = legR;
				res.frontShare = front;
				lines.Add(string.Format(Inv, "Billow    {0}  15 m/s: back hem out {1:0.00} cm (2-6), pant legs downwind out L {2:0.00} / R {3:0.00} cm (1.5-6); front panel inward at most {4:0.00} of its limit",
					PF(billowOk), back * cm, legL * cm, legR * cm, -Mathf.Min(0f, front)));
				// Peak to peak and the dominant frequency are both taken from the detrended
				// window. The frequency is searched between 1 and 12 Hz at 120 samples per second.
				float peak = PeakToPeak(Detrend(wind.backOut, from, n), 0, n - from);
				float hz = DominantHz(Detrend(wind.backOut, from, n), 120f, 1f, 12f);
				bool flutterOk = peak >= 0.005f && peak <= 0.025f && hz >= 2f && hz <= 6f;
				Tally(flutterOk);
				res.pp15 = peak;
				res.hz15 = hz;
				lines.Add(string.Format(Inv, "Flutter   {0}  15 m/s: back hem {1:0.00} cm peak to peak (0.5-2.5) at {2:0.0} Hz (2-6), last 1.5 s detrended",
					PF(flutterOk), peak * cm, hz));
				tr.AppendLine("steady_wind back hem out (cm) every 0.05 s, last 1.5 s: " + Trace(wind, wind.backOut, from, 0.05f, PoseSeconds, cm));
				tr.AppendLine("steady_wind swings, last 1.5 s (deg; lift cm): " + SwingTable(wind, from, n));
			}
			yield return null;

			// 9 m/s, reported only
			{
				// No Tally call in this block: the 9 m/s figures go to res and the report only.
				GSeries wind9 = GRun(ScriptedRigInput.Scenario("steady_wind_9", StudioOrigin), 120, null);
				int n = wind9.t.Count;
				int from = IndexAt(wind9, wind9.t[n - 1] - PoseSeconds);
				res.back9 = Mean(wind9.backOut, from, n);
				res.pp9 = PeakToPeak(Detrend(wind9.backOut, from, n), 0, n - from);
				res.hz9 = DominantHz(Detrend(wind9.backOut, from, n), 120f, 1f, 12f);
				StringBuilder stirText = new StringBuilder();
				float stirMin = float.PositiveInfinity;
				foreach (string probe in new string[] { "GatherL", "GatherR", "ShinL", "ShinR", "SleeveL", "SleeveR", "ThighL", "ThighR" })
				{
					// stir is the peak to peak of the probe's 3D displacement, using window 1.
					// held is the magnitude of the mean displacement vector and stays 0 when
					// ProbeIndex returns a negative index.
					float stir = PeakToPeak3(wind9, ProbeIndex(probe), from, n, 1);
					float held = 0f;
					int index = ProbeIndex(probe);
					if (index >= 0)
					{
						Vector3 sum = Vector3.zero;
						for (int i = from; i < n; i++)
						{
							sum += wind9.pd[i][index];
						}
						held = (sum / Mathf.Max(1, n - from)).magnitude;
					}
					stirText.Append(string.Format(Inv, "{0} {1:0.00} (held {2:0.00}); ", probe, stir * cm, held * cm));
					// Only the gather and shin probes feed stirMin. If neither is found by name,
					// it stays positive infinity.
					if (probe.StartsWith("Gather", StringComparison.Ordinal) || probe.StartsWith("Shin", StringComparison.Ordinal))
					{
						stirMin = Mathf.Min(stirMin, stir);
					}
				}
				res.stirMin9 = stirMin;
				res.stir9 = string.Format(Inv, "{0:0.00} {1:0.00} {2:0.00} {3:0.00}",
					PeakToPeak3(wind9, ProbeIndex("GatherL"), from, n, 1) * cm,
					PeakToPeak3(wind9, ProbeIndex("GatherR"), from, n, 1) * cm,
					PeakToPeak3(wind9, ProbeIndex("ShinL"), from, n, 1) * cm,
					PeakToPeak3(wind9, ProbeIndex("ShinR"), from, n, 1) * cm);
				lines.Add(string.Format(Inv, "At 9 m/s  (13 item 11, not a 12.5 gate): back hem out {0:0.00} cm, flutter {1:0.00} cm peak to peak at {2:0.0} Hz; free-end stir, peak to peak over the last 1.5 s (mean displacement held): {3}",
					res.back9 * cm, res.pp9 * cm, res.hz9, stirText.ToString().TrimEnd(' ', ';')));
				tr.AppendLine("steady_wind_9 back hem out (cm) every 0.05 s, last 1.5 s: " + Trace(wind9, wind9.backOut, from, 0.05f, PoseSeconds, cm));
			}
			yield return null;

			// sway through s-turns and the settle after them
			{
				ScriptedRigInput input = ScriptedRigInput.Scenario("s_turns_out", StudioOrigin);
				// The end of the turns comes from the scenario's marker, or 5.4 s when the marker
				// is absent.
				float turnsEnd = input.TryMarker("turns_end", out float marker) ? marker : 5.4f;
				GSeries turns = GRun(input, 120, null);
				int n = turns.t.Count;
				int from = IndexAt(turns, 1.2f);
				int to = IndexAt(turns, turnsEnd);
				// The turning window runs from 1.2 s to the end of the turns. Sway is the 95th
				// percentile of the outside panel's offset there. LagMs compares roll with the
				// side signal and also returns their correlation.
				float sway = Percentile(turns.outside, from, to, 0.95f);
				float lag = LagMs(turns.roll, turns.sideSig, from, to, 120f, out float corr);
				Dictionary<string, int> outsideShare = new Dictionary<string, int>();
				// Samples per outside panel name, skipping empty names. Each share is a percentage
				// of the window, so 180 of 480 samples prints as 38%.
				for (int i = from; i < to; i++)
				{
					if (!string.IsNullOrEmpty(turns.outsideName[i]))
					{
						outsideShare.TryGetValue(turns.outsideName[i], out int seen);
						outsideShare[turns.outsideName[i]] = seen + 1;
					}
				}
				StringBuilder outsideText = new StringBuilder();
				foreach (KeyValuePair<string, int> pair in outsideShare)
				{
					outsideText.Append(pair.Key).Append(' ').Append((100f * pair.Value / Mathf.Max(1, to - from)).ToString("0", Inv)).Append("% ");
				}
				// The final roll is the mean over the last 30 samples. settled is the latest time
				// after the turns where roll strays more than 3 degrees from it, or the turns' end
				// if it never does.
				float rollRest = Mean(turns.roll, n - 30, n);
				float settled = turnsEnd;
				for (int i = n - 1; i >= to; i--)
				{
					if (Mathf.Abs(turns.roll[i] - rollRest) > 3f)
					{
						settled = turns.t[i];
						break;
					}
				}
				int after = IndexAt(turns, settled + 0.5f);
				float swingLeft = 0f;
				string swingWhere = "";
				int gust = Mathf.RoundToInt(52.173916f);
				// From 0.5 s after settling, each probe's peak to peak is taken with a 52-sample
				// window. The largest value and its chain name are kept.
				for (int p = 0; p < gProbes.Count; p++)
				{
					float swing = PeakToPeak3(turns, p, after, n, gust);
					if (swing > swingLeft)
					{
						swingLeft = swing;
						swingWhere = gProbes[p].chain;
					}
				}
				// At least 0.4 s must remain after settled + 0.5 s, or the swing check is judged
				// too short.
				bool longEnough = turns.t[n - 1] - (settled + 0.5f) >= 0.4f;
				bool swayOk = sway >= 0.015f && sway <= 0.07f && lag >= AirKneeMin && lag <= 200f && corr >= 0.9f && swingLeft <= 0.005f && longEnough;
				Tally(swayOk);
				res.swayPeak = sway;
				res.swayLag = lag;
				res.swayCorr = corr;
				res.swingAfter = swingLeft;
				res.swingAfterWhere = swingWhere;
				lines.Add(string.Format(Inv, "Sway      {0}  s-turns: outside panel out {1:0.00} cm (95th percentile; 1.5-7; outside: {5}), lag behind the chest's roll {2:0} ms (60-200), correlation {3:0.00} (>= 0.9); chest roll +/-{4:0} deg; after the last turn the body settles at {6:0.00} s (turns end {7:0.00} s), from 0.5 s later the largest swing left is {8:0.00} cm ({9}; peak to peak of the cloth averaged over one gust period; limit 0.5){10}",
					PF(swayOk), sway * cm, lag, corr, Percentile(Abs(turns.roll), from, to, 0.95f), outsideText.ToString().Trim(),
					settled, turnsEnd, swingLeft * cm, swingWhere, longEnough ? "" : " (too short to judge)"));
				tr.AppendLine("s_turns outside panel out (cm) every 0.05 s from 1.2 s: " + Trace(turns, turns.outside, from, 0.05f, 2.4f, cm));
				tr.AppendLine("s_turns panels out along the turn's side axis (cm) every 0.05 s from 1.2 s: " + Trace(turns, turns.sideSig, from, 0.05f, 2.4f, cm));
				tr.AppendLine("s_turns chest roll (deg) every 0.05 s from 1.2 s: " + Trace(turns, turns.roll, from, 0.05f, 2.4f, 1f));
				tr.AppendLine("s_turns_out panels out along the side axis (cm) every 0.05 s from the end of the turns: " + Trace(turns, turns.sideSig, to, 0.05f, PoseSeconds, cm));
				tr.AppendLine("s_turns swings from 1.2 s (deg; lift cm): " + SwingTable(turns, from, to));
			}
			yield return null;

			// Stored only after every block has run.
			res.pass = pass;
			res.total = total;
		}

		// Steps a lab; an exception fails the whole lab run and ends this lab.
		private IEnumerator Guarded(IEnumerator inner, string what)
		{
			// MoveNext runs inside try because C# forbids yield return within a try that has a
			// catch. Values the inner coroutine yields are dropped, and each of its steps becomes
			// one frame here.
			while (true)
			{
				bool more;
				try
				{
					more = inner.MoveNext();
				}
				catch (Exception e)
				{
					// The text is trimmed to 700 characters. labFailed marks the whole lab run as
					// failed before this lab stops.
					errors.Add(what + ": " + Trim(e.ToString(), 700));
					labFailed = true;
					Debug.LogError("[RigLab] " + what + " failed: " + e);
					yield break;
				}
				if (!more)
				{
					yield break;
				}
				yield return null;
			}
		}

		// Steps a probe; an exception is counted and noted, and the run goes on.
		private IEnumerator GuardedProbe(IEnumerator inner, string what)
		{
			while (true)
			{
				bool more;
				try
				{
					more = inner.MoveNext();
				}
				catch (Exception e)
				{
					// Unlike Guarded, this leaves labFailed alone. It raises the failure count,
					// adds a note trimmed to 600 characters and logs only a warning.
					probeFailures = probeFailures + 1;
					notes.Add("probe failure in " + what + ": " + Trim(e.ToString(), 600));
					Debug.LogWarning("[RigLab] " + what + " failed: " + e);
					yield break;
				}
				if (!more)
				{
					yield break;
				}
				yield return null;
			}
		}

		private struct SkinBind
		{
			public Transform[] bones;
			public Matrix4x4[] bp;
			public Matrix4x4 M;
		}

		enum Gate { Pass, Fail, NotMeasured, NA }
	}

	// A measured gate is a row: what it is, the number, the unit, the band it must be in, and
	// whether it is in. A block a run did not measure carries status "not yet gated" and no rows.

	public sealed class FormRow
	{
		public string id = "";               // stable technical key
		public string name = "";             // what it is
		public float value = float.NaN;
		public string unit = "";
		public string band = "";             // rendered as is
		/// <summary>
		/// Rows that carry no band keep the default of -1.
		/// </summary>
		public int inBand = -1;              // 1 in band, 0 out, -1 not a band row
		public string note = "";             // anything that qualifies the number
	}

	public sealed class FormBlock
	{
		public string status = "not yet gated";
		public readonly List<FormRow> rows = new List<FormRow>();
		public readonly Dictionary<string, float> scalars = new Dictionary<string, float>();
		public readonly List<string> notes = new List<string>();

		/// <summary>
		/// A null note is stored as empty. The row is appended and also returned, so the caller can
		/// change it afterwards.
		/// </summary>
		public FormRow Add(string id, string name, float value, string unit, string band, int inBand, string note)
		{
			FormRow row = new FormRow { id = id, name = name, value = value, unit = unit, band = band,
				inBand = inBand, note = note ?? "" };
			rows.Add(row);
			return row;
		}
	}

	public sealed class ProbeRun
	{
		public string name = "";
		public readonly List<MaskFrame> masks = new List<MaskFrame>();
		// Samples taken every `dt` from t = 0.
		public float dt;
		public int capacity;
		public int count;
		public float[][] ch;
		/// <summary>
		/// Converts a sample index to seconds. With dt = 1/120, sample 60 is at 0.5 s.
		/// </summary>
		public float Time(int k) => k * dt;
	}

	public sealed class MaskFrame
	{
		public int step;
		public float time;
		/// <summary>
		/// Each frame holds a fixed array of 11 values.
		/// </summary>
		public readonly float[] v = new float[11];
	}
}
