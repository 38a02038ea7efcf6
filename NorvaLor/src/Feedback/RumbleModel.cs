using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Section 8 as code: what the board is doing, as two motor magnitudes.
    ///
    /// Landings, bails and bonks are transients that decay exponentially; carving, skidding and
    /// grinding are continuous terms eased toward their targets. Anything below the snap floor is
    /// set to exactly 0, so the motors end in true silence rather than a faint residual.
    ///
    /// Input is the shared RideFeedbackInput, so this stays testable from raw frames; RideRumble
    /// owns the Gamepad and calls this once per LateUpdate with the render frame's measured dt.
    /// </summary>
    public sealed class RumbleModel
    {
        readonly SnowFeedbackTuning t;
        SnowRandom rng;
        float landLow, landHigh;
        float bailLow, bailHigh;
        float bonkLow, bonkHigh;
        float contLow, contHigh;
        float rattleTimer;
        /// <summary>
        /// Starts at 1; replaced from the random stream at the skid rate.
        /// </summary>
        float rattle = 1f;

        public RumbleModel(SnowFeedbackTuning tuning)
        {
            t = tuning ?? new SnowFeedbackTuning();
            // The seed is mixed with a fixed constant, and the same seed always gives the same
            // rattle sequence.
            rng = new SnowRandom(t.seed ^ 0x5bd1e995);
        }

        public void Silence()
        {
            landLow = landHigh = bailLow = bailHigh = bonkLow = bonkHigh = contLow = contHigh = 0f;
            rattle = 1f;
            rattleTimer = 0f;
        }

        /// <summary>A value below the floor is not small: it is silence.</summary>
        static float Snap(float x, float below) => x < below ? 0f : x;

        public void Step(in RideFeedbackInput inp, out float low, out float high)
        {
            // A reset, a pause or a frame without time silences everything the model holds.
            if (inp.Has(RideFeedbackEvents.Reset) || inp.paused || inp.dt <= 0f)
            {
                Silence();
                low = high = 0f;
                return;
            }
            float dt = Mathf.Min(inp.dt, 0.1f);     // a frame that crossed a pause is no excuse to build twice
            SnowFrame s = SnowFrame.From(inp, true, 0.45f);
            bool onSnow = (inp.state == RideState.Grounded || inp.state == RideState.Buttering)
                && inp.signals.contactState != RideContactState.Air;

            // A landing below the minimum speed adds nothing. A second landing takes the larger
            // value; it does not add. With base 0.2, 0.05 per speed and speed 6, low is 0.5.
            if (inp.Has(RideFeedbackEvents.Landed) && inp.landingSpeed >= t.rumbleLandMinSpeed)
            {
                landLow = Mathf.Max(landLow, Mathf.Min(1f, t.rumbleLandLow + t.rumbleLandLowPerSpeed * inp.landingSpeed));
                // A landing speed of 5 gives exactly rumbleLandHigh; both are capped at 1.
                landHigh = Mathf.Max(landHigh, Mathf.Min(1f, t.rumbleLandHigh * (0.5f + 0.1f * inp.landingSpeed)));
            }

            // A bail overwrites its terms instead of taking the larger.
            if (inp.Has(RideFeedbackEvents.Bailed)) { bailLow = t.rumbleBailLow; bailHigh = t.rumbleBailHigh; }
            if (inp.Has(RideFeedbackEvents.Bonked)) { bonkLow = Mathf.Max(bonkLow, t.rumbleBonkLow); bonkHigh = Mathf.Max(bonkHigh, t.rumbleBonkHigh); }

            // Exponential decay with tau floored at 1 ms: dt 0.1 with tau 0.1 keeps 37%. landHigh
            // uses 0.6 of the land tau, so it dies sooner than landLow.
            bonkLow *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleBonkTau));
            bonkHigh *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleBonkTau));
            landLow *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleLandTau));
            landHigh *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleLandTau * 0.6f));
            bailLow *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleBailLowTau));
            bailHigh *= Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleBailHighTau));

            float lt = 0f, hi = 0f;
            if (onSnow && s.speed >= t.rumbleMinSpeed)
            {
                // 0 up to 10 of edge angle, 1 at rumbleCarveEdge. With rumbleCarveEdge 40, an edge
                // of 25 gives 0.5.
                float lean = Mathf.Clamp01((Mathf.Abs(inp.signals.edgeAngle) - 10f) / Mathf.Max(1f, t.rumbleCarveEdge - 10f));
                // A load factor of 1 gives 0; carving rumbles only when both lean and load are
                // above their starts.
                float load = Mathf.Clamp01((inp.signals.loadFactor - 1f) / Mathf.Max(0.1f, t.rumbleCarveLoad - 1f));
                lt += t.rumbleCarveLow * lean * load;

                // Skid rumble: sideways slip as a fraction of the skid threshold
                float skid = Mathf.Clamp01(Mathf.Abs(s.vr) / Mathf.Max(0.1f, t.rumbleSkidSlip));
                // Adding the interval instead of setting it keeps the average rate at
                // rumbleSkidHz. A long frame still draws only once.
                rattleTimer -= dt;
                if (rattleTimer <= 0f)
                {
                    rattle = rng.Range(0.3f, 1f);
                    rattleTimer += 1f / Mathf.Max(1f, t.rumbleSkidHz);
                }
                lt += t.rumbleSkidLow * skid * rattle;
                hi += t.rumbleSkidHigh * skid * (1.3f - rattle); // opposite phase between the two motors
            }

            // Rail rumble goes to the high motor only, and only above a rail speed of 1.
            if (inp.state == RideState.Grinding && inp.railSpeed > 1f)
                hi += Mathf.Min(t.rumbleRailMax, t.rumbleRailBase + t.rumbleRailPerSpeed * inp.railSpeed);

            // Ease the continuous targets so a state edge does not step the motors; transients stay raw.
            float em = 1f - Mathf.Exp(-dt / Mathf.Max(0.001f, t.rumbleSmooth));
            contLow += (lt - contLow) * em;
            contHigh += (hi - contHigh) * em;

            // True silence, not a residual: once a term has relaxed below the floor it snaps to exactly 0.
            float floor = Mathf.Max(0f, t.rumbleSnap);
            landLow = Snap(landLow, floor); landHigh = Snap(landHigh, floor);
            bailLow = Snap(bailLow, floor); bailHigh = Snap(bailHigh, floor);
            bonkLow = Snap(bonkLow, floor); bonkHigh = Snap(bonkHigh, floor);
            // A continuous term snaps only when its target is zero, so a small live target is not
            // cut mid-ease.
            if (lt <= 0f) contLow = Snap(contLow, floor);
            if (hi <= 0f) contHigh = Snap(contHigh, floor);

            float k = Mathf.Clamp01(t.rumbleStrength);
            // The sum is capped before strength scales it, and the scaled result below the floor
            // is 0.
            low = Snap(Mathf.Min(t.rumbleMaxLow, contLow + landLow + bailLow + bonkLow) * k, floor);
            high = Snap(Mathf.Min(t.rumbleMaxHigh, contHigh + landHigh + bailHigh + bonkHigh) * k, floor);
        }
    }
}
