/*
 * Turns one frame of rider input into the engine's continuous layer gains and tones, plus this
 * frame's one-shot triggers. Step starts from Silent's resting frame and overwrites only what the
 * rider's state calls for: the snow layers (glide, carve, scrape, plough) on snow when not bailed,
 * a plough-only slide when bailed in contact, wind and cloth every frame, the rail on metal
 * grinds, the press while buttering. Levels are worked in dB from the tuning, turned into linear
 * gain and scaled by 0..1 fades. The caller's RideAudioModelState carries the jitter RNG and the
 * started flag between steps.
 */
using System;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The sound model: one RideFeedbackInput in, one RideAudioFrame and this frame's one-shots
    /// out, by the tables in RideAudioTuning. Every level follows the frame's own signals (the
    /// engine's smoothers do the gliding), so the result does not depend on the frame rate. No
    /// allocation: the triggers go into the caller's list, cleared at every step.
    /// </summary>
    public static class RideAudioModel
    {
        /// <summary>Every layer silent, the tones at their resting values, the master on.</summary>
        public static RideAudioFrame Silent(RideAudioTuning t)
        {
            // A null tuning falls back to a default one, so neither Silent nor Step reads through
            // null.
            t = t ?? new RideAudioTuning();
            // Fields left out stay 0, so every layer gain, carveGrowl and carvePan start silent or
            // centred; only the tones, the recorded switch and master get resting values.
            return new RideAudioFrame
            {
                glideTopHz = t.glideTopHzLow, glideGrainRate = t.glideGrainBase,
                carveHz = t.carveLowHz, carveGrowlHz = t.carveGrowlHzMin,
                scrapeTopHz = t.scrapeTopHzLow, scrapeGrainRate = t.scrapeGrainBase,
                windWhistle = t.windWhistleBase, windWhistleHz = t.windWhistleLowHz,
                clothRateHz = t.clothRateMin, railPitch = 1f,
                recorded = t.snowSounds == RideSnowSounds.Recorded ? 1f : 0f,
                master = 1f,
            };
        }

        /// <summary>
        /// Clears shots first, so the list holds only this step's triggers; st is updated in place,
        /// which is how the RNG and the started flag carry over.
        /// </summary>
        public static RideAudioFrame Step(ref RideAudioModelState st, in RideFeedbackInput i, RideAudioTuning t, RideAudioTriggerList shots)
        {
            t = t ?? new RideAudioTuning();
            shots.Count = 0;
            var f = Silent(t);
            var s = i.signals;
            var state = i.state;
            bool air = state == RideState.Airborne;
            bool grind = state == RideState.Grinding;
            bool butter = state == RideState.Buttering;
            bool bailed = state == RideState.Bailed;
            // Contact needs both the ride state and the signals' contact state to be off the air;
            // on snow means grounded, buttering, or grinding a snow rail, all with contact.
            bool contact = !air && s.contactState != RideContactState.Airborne;
            bool onSnow = contact && (state == RideState.Grounded || butter || (grind && i.grindSnow));

            // Speed source: the rail speed while grinding, else vParallel when positive, else the
            // velocity's magnitude.
            float v = Fin(grind ? i.railSpeed : s.vParallel > 0f ? s.vParallel : i.Speed);
            // Load is clamped to 0..maxLoad, with 1 as the fallback passed to Fin.
            float load = Math.Min(Math.Max(Fin(s.loadFactor, 1f), 0f), t.maxLoad);
            float edge = Math.Abs(Fin(s.edgeAngle));
            float slip = Math.Abs(Fin(s.sideSlipSpeed));

            if (onSnow && !bailed)
            {
                // The hiss: a line in dB through the 10 and 18 m/s levels.
                float glideDb = t.glideDbAt10 + (v - 10f) * (t.glideDbAt18 - t.glideDbAt10) / 8f + t.glideTrimDb;
                // The dB line has no clamp and extends past 10 and 18 m/s; only the Fade gates low
                // speeds. At v = 14 the level sits halfway between the two table values.
                f.glideGain = Db(glideDb) * Pow(load, t.glideLoadExp) * Fade(v, t.glideMinSpeed, t.glideFullSpeed) * (butter ? t.glideInButter : 1f);
                // The hiss's top frequency climbs linearly between two speeds and is clamped
                // outside them.
                f.glideTopHz = Lerp(t.glideTopHzLow, t.glideTopHzHigh, Inv(t.glideTopSpeedLow, t.glideTopSpeedHigh, v));
                f.glideGrainRate = t.glideGrainBase + t.glideGrainPerSpeed * v;

                // The edge: a power law in edge, load and speed, capped, handing over to the scrape as the board slides.
                if (edge > 0f && v > 0f && load > 0f)
                {
                    // Each factor is a ratio to its reference raised to its exponent, so lin is
                    // exactly 1 when edge, load and speed all equal their references; the guard
                    // above keeps every base positive.
                    float lin = Pow(edge / t.carveRefEdge, t.carveEdgeExp) * Pow(load / t.carveRefLoad, t.carveLoadExp) * Pow(v / t.carveRefSpeed, t.carveSpeedExp);
                    float carveDb = Math.Min(t.carveDbRef + AudioMath.GainToDb(lin), t.carveDbRef + t.carveMaxDbOver) + t.carveTrimDb;
                    // The slip term is 1 below carveSlipFadeStart and 0 above carveSlipFadeEnd, so
                    // the carve fades out as the scrape takes over.
                    f.carveGain = Db(carveDb) * Fade(v, t.carveMinSpeed, t.carveMinSpeed + 2f)
                                * (1f - Inv(t.carveSlipFadeStart, t.carveSlipFadeEnd, slip)) * (butter ? t.carveInButter : 1f);
                }
                // Edge and speed are each clamped to 0..1 of their reference, so carveHz reaches
                // carveHighHz only when both are at or past their references.
                float reach = Clamp01(edge / t.carveRefEdge) * Clamp01(v / t.carveRefSpeed);
                f.carveHz = Lerp(t.carveLowHz, t.carveHighHz, reach);
                // The growl's depth fades in as load rises from carveGrowlLoad over
                // carveGrowlRange.
                f.carveGrowl = t.carveGrowlDepth * Inv(t.carveGrowlLoad, t.carveGrowlLoad + t.carveGrowlRange, load);
                f.carveGrowlHz = Lerp(t.carveGrowlHzMin, t.carveGrowlHzMax, Clamp01(v / t.carveRefSpeed));
                // The pan takes the sign of the edge angle; Math.Sign gives 0 for a flat board, so
                // the carve is centred.
                f.carvePan = t.carvePan * Math.Sign(Fin(s.edgeAngle)) * Clamp01(edge / t.carveRefEdge);

                // The skid: side slip over the reference, capped.
                if (slip > 0f)
                {
                    // Unlike the carve, the load enters raw here, not as a ratio to a reference.
                    float lin = Pow(slip / t.scrapeRefSlip, t.scrapeSlipExp) * Pow(load, t.scrapeLoadExp);
                    float scrapeDb = Math.Min(t.scrapeDbRef + AudioMath.GainToDb(lin), t.scrapeDbRef + t.scrapeMaxDbOver) + t.scrapeTrimDb;
                    f.scrapeGain = Db(scrapeDb) * Fade(slip, t.scrapeMinSlip, t.scrapeFullSlip);
                }
                // The scrape tones are set on snow even with zero slip, so the voice rests at its
                // low values.
                f.scrapeTopHz = Lerp(t.scrapeTopHzLow, t.scrapeTopHzHigh, Clamp01(slip / t.scrapeRefSlip));
                f.scrapeGrainRate = t.scrapeGrainBase + t.scrapeGrainPerSlip * slip;

                // The brake's plough.
                f.ploughGain = Db(t.ploughDb + t.scrapeTrimDb) * Clamp01(Fin(i.brake)) * Pow(load, t.scrapeLoadExp)
                             * Fade(v, t.ploughMinSpeed, t.ploughFullSpeed);
            }
            else if (bailed && contact)
            {
                // A bailed body sliding on the snow.
                float sp = Fin(i.Speed);
                // The slide level scales with speed over the reference, capped at 1.5 times, with
                // the divisor floored at 0.1 so a zero reference cannot divide by zero.
                f.ploughGain = Db(t.bailSlideDb + t.scrapeTrimDb) * Math.Min(1.5f, sp / Math.Max(0.1f, t.bailSlideRefSpeed)) * Fade(sp, t.ploughMinSpeed, t.ploughFullSpeed);
            }

            // The wind follows the air speed, louder in the air, flat above windMaxSpeed.
            float q = Fin(s.dynamicPressure);
            // Inverts q = ½·1.27·v² for the air speed: q = 254 gives sqrt(2·254/1.27) = 20 m/s.
            // With no positive pressure it falls back to the body's speed.
            float airSpeed = q > 0f ? (float)Math.Sqrt(2f * q / 1.27f) : Fin(i.Speed);
            float ws = Math.Min(airSpeed, t.windMaxSpeed);
            // A dB line through the 5 and 20 m/s levels on the capped speed, plus windAirDb while
            // airborne.
            float windDb = t.windDbAt5 + (ws - 5f) * (t.windDbAt20 - t.windDbAt5) / 15f + (air ? t.windAirDb : 0f) + t.windTrimDb;
            f.windGain = Db(windDb) * Fade(airSpeed, t.windMinSpeed, t.windMinSpeed + 2f);
            f.windWhistle = Clamp01(t.windWhistleBase + t.windWhistleTuck * Clamp01(Fin(s.tuck01)));
            // The whistle's pitch reaches windWhistleHighHz at 25 m/s and stays there.
            f.windWhistleHz = Lerp(t.windWhistleLowHz, t.windWhistleHighHz, Clamp01(airSpeed / 25f));

            // The anorak: all of it in the air, a share on the snow.
            float cloth = Inv(t.clothMinSpeed, t.clothFullSpeed, airSpeed);
            // Full cloth in the air, a share on contact, and none when the state is not airborne
            // but the signals report no contact.
            f.clothGain = Db(t.clothDbMax + t.clothTrimDb) * cloth * (air ? 1f : contact ? t.clothGroundShare : 0f);
            f.clothRateHz = Lerp(t.clothRateMin, t.clothRateMax, cloth);

            // The grind, on metal only.
            if (grind && !i.grindSnow)
            {
                float rs = Fin(i.railSpeed);
                f.railGain = Db(t.railDb + t.railTrimDb) * Fade(rs, t.railMinSpeed, t.railFullSpeed);
                // Pitch is 1 plus a clamped offset from railPitchSpeed: with 0.02 per m/s, 15 m/s
                // against 10 gives 1.1, unless railPitchMax is lower.
                f.railPitch = 1f + Math.Min(t.railPitchMax, Math.Max(-t.railPitchMax, t.railPitchPerSpeed * (rs - t.railPitchSpeed)));
            }

            // The butter's press.
            if (butter && contact) f.pressGain = Db(t.pressDb + t.pressTrimDb) * Fade(v, t.pressMinSpeed, t.pressMinSpeed + 1f);

            // The street layer is a constant level, whatever the rider does.
            f.streetGain = Db(t.streetDb + t.streetTrimDb);
            // Pausing only zeroes master; every layer gain above is still computed.
            f.master = i.paused ? 0f : 1f;

            // ---- one-shots ----
            if (!st.started || i.Has(RideFeedbackEvents.Reset))
            {
                // The Reset shot goes in at level 0, since only the engine's restart matters; the
                // first step without a Reset event queues only the ratchet.
                if (i.Has(RideFeedbackEvents.Reset)) Add(ref st, shots, RideAudioShot.Reset, 0f, t, false);
                if (t.snowSounds == RideSnowSounds.Recorded) Add(ref st, shots, RideAudioShot.Ratchet, t.ratchetDb, t);
                st.started = true;
            }
            // A pop on the same frame as a takeoff suppresses the lip. A weak pop adds popWeakDb
            // scaled by 1 − strength: strength 0.25 adds 0.75 of it.
            if (i.Has(RideFeedbackEvents.Popped))
                Add(ref st, shots, RideAudioShot.Pop, t.popDb + t.popWeakDb * (1f - Clamp01(Fin(i.popStrength))), t);
            else if (i.Has(RideFeedbackEvents.Takeoff) && Fin(i.Speed) >= t.lipMinSpeed)
                Add(ref st, shots, RideAudioShot.Lip, t.lipDb, t);
            if (i.Has(RideFeedbackEvents.Landed))
            {
                float lv = Math.Max(0f, Fin(i.landingSpeed));
                // Three tiers by landing speed: below landLightMax light, up to landHeavyMin
                // inclusive solid, above that heavy; each interpolates its own dB range, the light
                // one from 0.3 m/s.
                if (lv < t.landLightMax)
                    Add(ref st, shots, RideAudioShot.LandLight, Lerp(t.landLightDbLow, t.landLightDbHigh, Inv(0.3f, t.landLightMax, lv)) + t.landingTrimDb, t);
                else if (lv <= t.landHeavyMin)
                    Add(ref st, shots, RideAudioShot.LandSolid, Lerp(t.landSolidDbLow, t.landSolidDbHigh, Inv(t.landLightMax, t.landHeavyMin, lv)) + t.landingTrimDb, t);
                else
                    Add(ref st, shots, RideAudioShot.LandHeavy, Lerp(t.landHeavyDbLow, t.landHeavyDbHigh, Inv(t.landHeavyMin, t.landHeavyTop, lv)) + t.landingTrimDb, t);
                // A sketchy landing adds a scrape on top of its tier's shot.
                if (i.landingQuality == LandingQuality.Sketchy)
                    Add(ref st, shots, RideAudioShot.LandScrape, t.landScrapeDb + t.landingTrimDb, t);
            }
            if (i.Has(RideFeedbackEvents.Bailed))
                Add(ref st, shots, RideAudioShot.Bail, t.bailDb + AudioMath.GainToDb(Math.Min(1.5f, Math.Max(0.25f, Fin(i.bailSpeed) / Math.Max(0.1f, t.bailRefSpeed)))), t);
            // Each remaining event is tested on its own, so one step can queue several shots, in
            // this order.
            if (i.Has(RideFeedbackEvents.RailStart)) Add(ref st, shots, RideAudioShot.RailOn, t.railOnDb, t);
            if (i.Has(RideFeedbackEvents.RailEnd)) Add(ref st, shots, RideAudioShot.RailOff, t.railOffDb, t);
            if (i.Has(RideFeedbackEvents.GrabStart)) Add(ref st, shots, RideAudioShot.Grab, t.grabDb, t);
            if (i.Has(RideFeedbackEvents.Pushed)) Add(ref st, shots, RideAudioShot.Push, t.pushDb, t);
            if (i.Has(RideFeedbackEvents.Bonked)) Add(ref st, shots, RideAudioShot.Bonk, t.bonkDb, t);
            if (i.Has(RideFeedbackEvents.TrickScored)) Add(ref st, shots, RideAudioShot.Scored, t.uiDb, t);
            if (i.Has(RideFeedbackEvents.PointsBanked)) Add(ref st, shots, RideAudioShot.Banked, t.uiDb, t);
            if (i.Has(RideFeedbackEvents.PointsLost)) Add(ref st, shots, RideAudioShot.Lost, t.uiDb, t);
            if (i.Has(RideFeedbackEvents.RunFinished)) Add(ref st, shots, RideAudioShot.Finished, t.uiDb, t);
            return f;
        }

        // A shot at a peak in dBFS, cut by up to levelJitterDb and pitched by up to ±pitchJitter.
        static void Add(ref RideAudioModelState st, RideAudioTriggerList shots, RideAudioShot shot, float db, RideAudioTuning t, bool audible = true)
        {
            // A full list drops the shot without drawing from the RNG.
            if (shots.Count >= shots.items.Length) return;
            float cut = t.levelJitterDb * st.rng.Next01();
            // Every added shot, even the silent Reset, draws twice from the RNG, so later jitter
            // depends on every shot before it; pan is always 0.
            float pitch = 1f + t.pitchJitter * st.rng.NextSigned();
            shots.items[shots.Count++] = new RideAudioTrigger { shot = shot, level = audible ? Db(db - cut) : 0f, pitch = pitch, pan = 0f };
        }

        static float Db(float db) => AudioMath.DbToGain(db);
        static float Fin(float x, float fallback = 0f) => AudioMath.Finite(x, fallback);
        /// <summary>
        /// A zero or negative base gives 0 instead of NaN, which silences that layer.
        /// </summary>
        static float Pow(float x, float e) => x <= 0f ? 0f : (float)Math.Pow(x, e);
        static float Clamp01(float x) => x < 0f ? 0f : x > 1f ? 1f : x;
        static float Lerp(float a, float b, float k) => a + (b - a) * Clamp01(k);
        /// <summary>
        /// For b &gt; a, the clamped position of x between them: Inv(10, 18, 14) = 0.5. When b ≤ a
        /// it becomes a step at b.
        /// </summary>
        static float Inv(float a, float b, float x) => b > a ? Clamp01((x - a) / (b - a)) : x >= b ? 1f : 0f;
        // 0 below lo, 1 from full up, linear between.
        static float Fade(float x, float lo, float full) => Inv(lo, full, x);
    }
}
