/*
 * Holds the ride audio's tuning as one serializable object: public fields with defaults, grouped
 * by Header and explained by Tooltip. The voices in RideAudioVoices keep a reference to the
 * instance they are built with. They read some fields once in their constructors, such as
 * glideLowHz, scrapeLowHz, ploughLowHz, the wind body band, the gust rates and clothHz. They read
 * others in each Block call, such as glideToneDrift, glideFlutter, carveQ, windGustDb,
 * windWhistleQ and the plough band. Clone gives a separate copy to edit, and ApplySnowSounds maps
 * a command line word onto snowSounds.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// Everything in Docs/FEEDBACK_SPEC.md that asks for tuning, in one place:
    /// levels, filter points, timings, rates. The units are in the names (dB,
    /// Hz, ms, m/s, dBFS …), so the panel reads as the table the spec was
    /// written as and the feel pass sits on numbers, not numbers hidden in a
    /// synth.
    /// </summary>
    [System.Serializable]
    public class RideAudioTuning
    {
        [Tooltip("The ride sound on or off (the tuning panel's first Sound row). Off fades the live output to silence in 10 ms and on brings it back the same way; the engine keeps running, so nothing restarts. Offline rendering (recordings, the lab) ignores it.")]
        public bool soundOn = true;
        /// <summary>
        /// The master trims and timings below default to the values written here, so a freshly
        /// constructed instance and one made by the serializer start with the same sound.
        /// </summary>
        [Header("Master")]
        [Tooltip("dB: trim on the continuous layers before the limiter (sets the run's loudness, §6 Loudness). The one-shots are not trimmed: their levels are the §2.3 output peaks.")]
        public float masterDb = -6f;
        [Tooltip("ms: the pause fade, out and back in (§2.4).")]
        public float pauseFadeMs = 50f;
        [Tooltip("ms: the layer gains rise toward a new target with this time constant (§2.1: 5 to 30 ms).")]
        public float gainRiseMs = 20f;
        /// <summary>
        /// With a 6 ms time constant, a layer falls to e^-10 of its gain after 60 ms, about -87 dB.
        /// If the takeoff is seen 33 ms late (one 30 fps frame), the remaining 27 ms is still about
        /// 4.5 time constants, roughly -39 dB.
        /// </summary>
        [Tooltip("ms: and fall with this one; short so the hiss is gone within 60 ms of a takeoff (§2.2) even when the takeoff is seen a 30 fps frame late.")]
        public float gainFallMs = 6f;
        [Tooltip("ms: smoothing of filter frequencies and pans.")]
        public float toneMs = 30f;
        [Tooltip("ms: smoothing of the wind (its +3 dB in the air is a swell, not a step).")]
        public float windMs = 30f;
        /// <summary>
        /// -2 dBFS is a linear ceiling of about 0.79.
        /// </summary>
        [Tooltip("dBFS: the lookahead limiter's ceiling, on samples and the midpoints between them; 1 dB under -1 dBFS for what the midpoint estimate misses of the true peak (§2.4).")]
        public float limiterThresholdDb = -2f;
        [Tooltip("ms: limiter release.")]
        public float limiterReleaseMs = 120f;
        [Tooltip("ms: the reset's duck: every voice is faded over this before it is cleared (§2.4: at once, without a click).")]
        public float resetFadeMs = 4f;
        [Tooltip("ms: a one-shot still waiting this long after its frame (the audio thread stalled) is dropped instead of piling onto the next buffer with every other late shot. A reset is never dropped.")]
        public float shotMaxAgeMs = 100f;

        /// <summary>
        /// These trims carry no initializer, so each starts at 0 dB and changes nothing until set.
        /// A trim of -6 dB roughly halves the layer's amplitude.
        /// </summary>
        [Header("Layer levels (0 dB = as shipped)")]
        [Tooltip("dB added to the glide layer (the board's hiss) on top of glideDbAt10 / glideDbAt18.")]
        public float glideTrimDb;
        [Tooltip("dB added to the carve layer (the edge biting).")]
        public float carveTrimDb;
        [Tooltip("dB added to the scrape layer and the brake's plough (skids, pivots, braking).")]
        public float scrapeTrimDb;
        [Tooltip("dB added to the wind.")]
        public float windTrimDb;
        [Tooltip("dB added to the cloth (the anorak flapping).")]
        public float clothTrimDb;
        [Tooltip("dB added to the rail grind.")]
        public float railTrimDb;
        [Tooltip("dB added to the butter's press.")]
        public float pressTrimDb;
        [Tooltip("dB added to the street bed.")]
        public float streetTrimDb;
        [Tooltip("dB added to every landing shot (light, solid, heavy and the sketchy scrape), so their order is kept.")]
        public float landingTrimDb;

        /// <summary>
        /// The two default points are 6 dB apart over 8 m/s of speed.
        /// </summary>
        [Tooltip("dB RMS at 10 m/s on the surface, load 1.")]
        public float glideDbAt10 = -32f;
        [Tooltip("dB RMS at 18 m/s, load 1 (with the 10 m/s value this sets the slope).")]
        public float glideDbAt18 = -26f;
        [Tooltip("m/s: silent below.")]
        public float glideMinSpeed = 0.5f;
        [Tooltip("m/s: the fade-in from glideMinSpeed is complete here.")]
        public float glideFullSpeed = 2f;
        [Tooltip("Exponent on the load factor (g) for the glide's level.")]
        public float glideLoadExp = 0.5f;
        [Tooltip("g: the load is clamped here for every layer (a landing's spike must not blow the hiss up).")]
        public float maxLoad = 2.5f;
        /// <summary>
        /// GlideVoice reads this only in its constructor, where it sets both high pass stages (Q
        /// 0.541 and 1.307, a fourth-order Butterworth pair). A change therefore reaches only
        /// voices built afterwards.
        /// </summary>
        [Tooltip("Hz: the glide's low edge (high pass).")]
        public float glideLowHz = 800f;
        [Tooltip("Hz: the top of the band at glideTopSpeedLow.")]
        public float glideTopHzLow = 2500f;
        [Tooltip("Hz: the top of the band at glideTopSpeedHigh.")]
        public float glideTopHzHigh = 9000f;
        [Tooltip("m/s")]
        public float glideTopSpeedLow = 3f;
        [Tooltip("m/s")]
        public float glideTopSpeedHigh = 20f;
        /// <summary>
        /// GlideVoice.Block multiplies the layer by 1 + glideFlutter times its flutter drift once
        /// per control block, so the value can be changed live.
        /// </summary>
        [Tooltip("Share: the slow random level flutter (±, about 10 %).")]
        public float glideFlutter = 0.12f;
        /// <summary>
        /// Read in each GlideVoice.Block: the top frequency passed in is scaled by 1 +
        /// glideToneDrift times a slow drift before both low pass stages are set.
        /// </summary>
        [Tooltip("Share: the slow random wander of the band's top (±).")]
        public float glideToneDrift = 0.1f;
        /// <summary>
        /// GlideVoice turns a grain rate into a per-sample chance of rate / sampleRate. For
        /// example, 40 + 18 × 10 = 220 grains per second at 10 m/s gives about 0.0046 per sample at
        /// 48 kHz.
        /// </summary>
        [Tooltip("Grains per second at rest (the crackle of crystals under the base).")]
        public float glideGrainBase = 40f;
        [Tooltip("Grains per second added per m/s.")]
        public float glideGrainPerSpeed = 18f;
        [Tooltip("Share of the glide kept while buttering (the press layer takes over).")]
        public float glideInButter = 0.25f;

        /// <summary>
        /// At the reference edge, load and speed, every ratio is 1, so no exponent changes the
        /// level and the carve sits at carveDbRef.
        /// </summary>
        [Tooltip("dB RMS at the reference edge, load and speed below.")]
        public float carveDbRef = -18f;
        [Tooltip("deg")]
        public float carveRefEdge = 30f;
        [Tooltip("g")]
        public float carveRefLoad = 1.5f;
        [Tooltip("m/s")]
        public float carveRefSpeed = 12f;
        [Tooltip("Exponent on |edge| / carveRefEdge.")]
        public float carveEdgeExp = 1f;
        [Tooltip("Exponent on load / carveRefLoad.")]
        public float carveLoadExp = 0.7f;
        [Tooltip("Exponent on speed / carveRefSpeed.")]
        public float carveSpeedExp = 0.6f;
        [Tooltip("m/s: below this the edge makes no sound; it fades in over the next 2 m/s.")]
        public float carveMinSpeed = 1f;
        [Tooltip("dB: the carve never goes more than this over carveDbRef.")]
        public float carveMaxDbOver = 3f;
        /// <summary>
        /// CarveVoice splits the centre across its two band passes at 0.94 and 1.06 times it. A
        /// 1200 Hz centre becomes 1128 and 1272 Hz.
        /// </summary>
        [Tooltip("Hz: centre at a flat edge or low speed.")]
        public float carveLowHz = 1200f;
        [Tooltip("Hz: centre at a high edge and speed.")]
        public float carveHighHz = 2500f;
        /// <summary>
        /// CarveVoice reads carveQ in each Block, so a new Q takes effect from the next control
        /// block.
        /// </summary>
        [Tooltip("Band pass Q (two in series).")]
        public float carveQ = 1.6f;
        [Tooltip("g: the growl starts above this load.")]
        public float carveGrowlLoad = 1.5f;
        [Tooltip("g over carveGrowlLoad at which the growl is full.")]
        public float carveGrowlRange = 0.8f;
        /// <summary>
        /// In CarveVoice.Tick a growl depth d scales the gain by 1 - d + 2d × (raised cosine of the
        /// phase) × the cycle's random depth. With d = 0.75 the trough drops to 0.25. A peak
        /// reaches 1.75 when the cycle depth draws 1, and 0.925 when it draws 0.45.
        /// </summary>
        [Tooltip("0..1: depth of the growl's amplitude chatter when full.")]
        public float carveGrowlDepth = 0.75f;
        /// <summary>
        /// Each chatter cycle's length is also scaled by a random 0.92 to 1.08, so the rate passed
        /// in is only the centre of the rate heard.
        /// </summary>
        [Tooltip("Hz: chatter rate at low speed.")]
        public float carveGrowlHzMin = 8f;
        [Tooltip("Hz: chatter rate at high speed.")]
        public float carveGrowlHzMax = 14f;
        [Tooltip("-1..1: how far the carve leans toward the engaged edge's side of the screen at full edge.")]
        public float carvePan = 0.35f;
        [Tooltip("m/s of side slip where the carve starts handing over to the scrape.")]
        public float carveSlipFadeStart = 1.5f;
        [Tooltip("m/s of side slip where the carve is gone.")]
        public float carveSlipFadeEnd = 4f;
        [Tooltip("Share of the carve kept while buttering.")]
        public float carveInButter = 0.3f;

        [Tooltip("dB RMS at scrapeRefSlip, load 1.")]
        public float scrapeDbRef = -14f;
        [Tooltip("m/s of side slip.")]
        public float scrapeRefSlip = 5f;
        /// <summary>
        /// Worked at a 1.5 m/s skid: (1.5 / 5)^0.7 ≈ 0.43, about -7.3 dB under the reference,
        /// against 0.3 (-10.5 dB) with exponent 1. That is roughly 3 dB gained.
        /// </summary>
        [Tooltip("Exponent on slip / scrapeRefSlip. 0.7 (was 1): the game's skids slide 1.2 to 1.8 m/s, not the 5 m/s the first values assumed; linear from 5 m/s left the scrape 5 to 6 dB under the carve in them (Docs/FEEDBACK_SPEC.md \"As built\").")]
        public float scrapeSlipExp = 0.7f;
        [Tooltip("Exponent on the load.")]
        public float scrapeLoadExp = 0.5f;
        [Tooltip("m/s of slip: silent below.")]
        public float scrapeMinSlip = 0.3f;
        [Tooltip("m/s of slip: fade-in complete.")]
        public float scrapeFullSlip = 1.2f;
        [Tooltip("dB: the scrape never goes more than this over scrapeDbRef.")]
        public float scrapeMaxDbOver = 2f;
        [Tooltip("Hz: the scrape's low edge.")]
        public float scrapeLowHz = 2000f;
        [Tooltip("Hz: its top at a light slip.")]
        public float scrapeTopHzLow = 6000f;
        [Tooltip("Hz: its top at scrapeRefSlip and over.")]
        public float scrapeTopHzHigh = 10000f;
        /// <summary>
        /// ScrapeVoice uses rate / sampleRate as its per-sample grain chance. The plough's clumps
        /// run at a fixed 45 per second and take nothing from here.
        /// </summary>
        [Tooltip("Grains per second at the lightest slip.")]
        public float scrapeGrainBase = 150f;
        [Tooltip("Grains per second added per m/s of slip.")]
        public float scrapeGrainPerSlip = 70f;

        [Tooltip("dB RMS of the plough band at full brake and ploughFullSpeed, load 1.")]
        public float ploughDb = -17f;
        [Tooltip("m/s: the plough is silent below.")]
        public float ploughMinSpeed = 1f;
        [Tooltip("m/s: full plough at and above.")]
        public float ploughFullSpeed = 5f;
        /// <summary>
        /// ScrapeVoice sets its plough high pass at 0.8 times this value (240 Hz by default), and
        /// only in its constructor. The band's centre, by contrast, is recomputed in each Block.
        /// </summary>
        [Tooltip("Hz: plough band.")]
        public float ploughLowHz = 300f;
        /// <summary>
        /// Each ScrapeVoice.Block sets the plough's low pass here and centres its band pass at
        /// sqrt(low × high). The defaults give sqrt(300 × 900) ≈ 520 Hz, wandering by up to 15 % of
        /// a slow drift.
        /// </summary>
        [Tooltip("Hz")]
        public float ploughHighHz = 900f;
        [Tooltip("dB RMS of the plough band for a bailed body sliding at bailSlideRefSpeed.")]
        public float bailSlideDb = -19f;
        [Tooltip("m/s")]
        public float bailSlideRefSpeed = 8f;

        /// <summary>
        /// The two default points are 14 dB apart over 15 m/s of air speed.
        /// </summary>
        [Tooltip("dB RMS at 5 m/s of air speed.")]
        public float windDbAt5 = -30f;
        [Tooltip("dB RMS at 20 m/s (with the 5 m/s value this sets the slope).")]
        public float windDbAt20 = -16f;
        [Tooltip("m/s of air speed: silent below; fades in over the next 2 m/s.")]
        public float windMinSpeed = 1f;
        [Tooltip("m/s: the curve is held flat above (a fall from a roof must not scream).")]
        public float windMaxSpeed = 30f;
        [Tooltip("dB added in the air: the flight is the hiss stopping and the wind staying.")]
        public float windAirDb = 3f;
        /// <summary>
        /// WindVoice.Block converts windGustDb times the gust drift to a linear gain each block,
        /// and applies it to both body and whistle on both channels.
        /// </summary>
        [Tooltip("dB: the slow gusts (±).")]
        public float windGustDb = 2f;
        /// <summary>
        /// WindVoice reads both gust rates only in its constructor, as periods 1 / max(0.05, Hz).
        /// The defaults give periods from 1 s to about 3.3 s, and the clamp keeps a zero rate from
        /// dividing by zero.
        /// </summary>
        [Tooltip("Hz: the gusts' slowest rate.")]
        public float windGustHzMin = 0.3f;
        [Tooltip("Hz: their fastest.")]
        public float windGustHzMax = 1f;
        /// <summary>
        /// Read only when WindVoice is built, to set the left and right high and low passes at Q
        /// 0.707.
        /// </summary>
        [Tooltip("Hz: the low body's band.")]
        public float windBodyLowHz = 150f;
        [Tooltip("Hz")]
        public float windBodyHighHz = 900f;
        /// <summary>
        /// The whistle is detuned across the channels, at 0.97 and 1.03 times its centre (970 and
        /// 1030 Hz at 1000), after a wander of up to 12 %.
        /// </summary>
        [Tooltip("Hz: the whistle's centre at low air speed.")]
        public float windWhistleLowHz = 1000f;
        [Tooltip("Hz: its centre at 25 m/s.")]
        public float windWhistleHighHz = 3000f;
        [Tooltip("Whistle band pass Q.")]
        public float windWhistleQ = 5f;
        /// <summary>
        /// WindVoice splits a whistle share s as amplitudes sqrt(s) and sqrt(1 - s), so power is
        /// kept. A share of 0.15 gives about 0.39 for the whistle (before its gust swell) and 0.92
        /// for the body.
        /// </summary>
        [Tooltip("0..1: the whistle's share of the wind's power, upright.")]
        public float windWhistleBase = 0.15f;
        [Tooltip("0..1: share added in a full tuck.")]
        public float windWhistleTuck = 0.3f;

        [Tooltip("dB RMS: the cloth's ceiling (subtle).")]
        public float clothDbMax = -30f;
        [Tooltip("m/s: silent below.")]
        public float clothMinSpeed = 8f;
        [Tooltip("m/s: full above.")]
        public float clothFullSpeed = 18f;
        [Tooltip("Share of the ceiling on the snow; the air gets all of it.")]
        public float clothGroundShare = 0.5f;
        /// <summary>
        /// ClothVoice scales each flap's length by a random 0.85 to 1.15. At 15 Hz a single flap
        /// lasts about 58 to 78 ms.
        /// </summary>
        [Tooltip("Hz: the flap rate at clothMinSpeed.")]
        public float clothRateMin = 15f;
        [Tooltip("Hz: at clothFullSpeed.")]
        public float clothRateMax = 30f;
        /// <summary>
        /// ClothVoice sets its band pass from this, at Q 0.8, only in its constructor.
        /// </summary>
        [Tooltip("Hz: the flap's band centre.")]
        public float clothHz = 900f;

        [Tooltip("dB RMS while grinding at railFullSpeed and over.")]
        public float railDb = -16f;
        [Tooltip("m/s along the rail: silent below.")]
        public float railMinSpeed = 0.5f;
        [Tooltip("m/s: full above.")]
        public float railFullSpeed = 3f;
        /// <summary>
        /// Read as a speed-driven pitch rise: 0.006 per m/s above 6 m/s reaches the 0.06 cap at 16
        /// m/s, lifting 1100 Hz to about 1166 Hz.
        /// </summary>
        [Tooltip("Hz: the four resonances at railPitchSpeed.")]
        public float railRes1Hz = 1100f;
        public float railRes2Hz = 2700f;
        public float railRes3Hz = 4300f;
        public float railRes4Hz = 6900f;
        [Tooltip("Q of the resonances.")]
        public float railQ = 45f;
        [Tooltip("m/s at which the resonances sit at their listed frequencies.")]
        public float railPitchSpeed = 6f;
        [Tooltip("Share per m/s the resonances rise with speed.")]
        public float railPitchPerSpeed = 0.006f;
        [Tooltip("Largest rise (share).")]
        public float railPitchMax = 0.06f;
        [Tooltip("Hz: the low scrape's centre (150 to 300 Hz band).")]
        public float railLowHz = 220f;
        [Tooltip("0..1: the low scrape's share of the rail's power.")]
        public float railLowShare = 0.3f;

        [Tooltip("dB RMS while buttering.")]
        public float pressDb = -24f;
        [Tooltip("m/s: silent below; fades in over the next metre per second.")]
        public float pressMinSpeed = 0.3f;
        [Tooltip("Hz: the muffled glide's top.")]
        public float pressLowpassHz = 1100f;
        /// <summary>
        /// Read as a random wait drawn between the two bounds, so creaks come between 0.6 and 1.6 s
        /// apart.
        /// </summary>
        [Tooltip("s: shortest wait between creaks.")]
        public float pressCreakMin = 0.6f;
        [Tooltip("s: longest wait.")]
        public float pressCreakMax = 1.6f;
        [Tooltip("Creak peak relative to the press's RMS gain (noise peaks sit about 10 dB over its RMS; the creak has to clear them).")]
        public float pressCreakLevel = 3f;

        /// <summary>
        /// -48 dB is a linear gain of about 0.004.
        /// </summary>
        [Tooltip("dB RMS of the city bed, always (snow muffles a city: nearly unnoticed).")]
        public float streetDb = -48f;

        [Header("One-shots (loudest level)")]
        [Tooltip("dBFS peak of a full-strength pop.")]
        public float popDb = -10f;
        /// <summary>
        /// With the defaults, a pop at strength 0 peaks at -10 + -6 = -16 dBFS.
        /// </summary>
        [Tooltip("dB relative to popDb at strength 0.")]
        public float popWeakDb = -6f;
        [Tooltip("dBFS: the lip's fwip (a takeoff without a pop).")]
        public float lipDb = -20f;
        [Tooltip("m/s: no fwip below.")]
        public float lipMinSpeed = 3f;
        /// <summary>
        /// The three thresholds split impact speed into light (under 2 m/s), solid (2 to 4.5) and
        /// heavy (over 4.5). Heavy stops growing at 7 m/s.
        /// </summary>
        [Tooltip("m/s into the surface: light below.")]
        public float landLightMax = 2f;
        [Tooltip("m/s: heavy above.")]
        public float landHeavyMin = 4.5f;
        [Tooltip("m/s: the heavy landing's level stops rising.")]
        public float landHeavyTop = 7f;
        [Tooltip("dBFS peak of a light landing at 0.3 m/s and at landLightMax.")]
        public float landLightDbLow = -17f;
        public float landLightDbHigh = -15f;
        [Tooltip("dBFS peak of a solid landing at its two ends.")]
        public float landSolidDbLow = -10f;
        public float landSolidDbHigh = -9f;
        [Tooltip("dBFS peak of a heavy landing at landHeavyMin and landHeavyTop.")]
        public float landHeavyDbLow = -5f;
        public float landHeavyDbHigh = -4f;
        [Tooltip("dBFS: the extra scrape of a sketchy landing.")]
        public float landScrapeDb = -15f;
        [Tooltip("dBFS: a bail at bailRefSpeed (the speed before the bail, RideFeedbackInput.bailSpeed, not the frame's: a crash has lost it to the contact by then).")]
        public float bailDb = -8f;
        [Tooltip("m/s")]
        public float bailRefSpeed = 10f;
        [Tooltip("dBFS: the clank onto a rail.")]
        public float railOnDb = -10f;
        [Tooltip("dBFS: the ting off it.")]
        public float railOffDb = -17f;
        [Tooltip("dBFS: a glove on the board.")]
        public float grabDb = -20f;
        [Tooltip("dBFS: a foot scraping the snow.")]
        public float pushDb = -17f;
        [Tooltip("dBFS: the board's knock on something it bonks (JIB_SPEC §3).")]
        public float bonkDb = -11f;
        [Tooltip("dBFS peak: the binding ratchet at the start (and restart) of a run, recorded snow sounds only; about a light landing.")]
        public float ratchetDb = -16f;
        [Tooltip("dBFS: the score placeholders (pure taste; Tobin will redo them).")]
        public float uiDb = -18f;

        /// <summary>
        /// The cut only lowers a shot. The closest gap between landing sizes, -15 dBFS light top to
        /// -10 solid bottom, is 5 dB, far wider than 0.8.
        /// </summary>
        [Tooltip("dB: random level cut per shot (0 to this, never louder, so the landing sizes keep their order).")]
        public float levelJitterDb = 0.8f;
        [Tooltip("Share: random pitch per shot (±).")]
        public float pitchJitter = 0.03f;

        /// <summary>
        /// ApplySnowSounds is the path that sets this from text.
        /// </summary>
        [Tooltip("Snow sounds (the tuning panel's second Sound row): Recorded plays the owner's ski recordings for the board's hiss, the edge and the skid and brake (Assets/Game/Art/Audio/Snow, cut by Tools/feedback/samples/prepare.py) and a binding ratchet at the start of a run; Synthesized plays the synthesized voices, bit for bit as before the recordings. A change crossfades in 50 ms. -snowSounds recorded|synth on the command line.")]
        public RideSnowSounds snowSounds;

        /// <summary>
        /// MemberwiseClone copies each field into a new instance, and the float and bool fields are
        /// plain values. Voices built on the clone keep reading the clone, so later edits to the
        /// original do not reach them.
        /// </summary>
        public RideAudioTuning Clone()
        {
            return (RideAudioTuning)MemberwiseClone();
        }

        /// <summary>
        /// Sets snowSounds from a command line value. False when null or
        /// unrecognised; the value is left unchanged then.
        /// </summary>
        public static bool ApplySnowSounds(RideAudioTuning t, string value)
        {
            // A null instance or null value returns false before anything is read or written.
            if (t == null || value == null)
            {
                return false;
            }

            // Trimming and invariant lower-casing make " Recorded" and "RECORDED" both match,
            // whatever the machine's culture.
            string v = value.Trim().ToLowerInvariant();
            if (v == "recorded")
            {
                t.snowSounds = RideSnowSounds.Recorded;
                return true;
            }

            // Three spellings all select the synthesized voices.
            if (v == "synth" || v == "synthesized" || v == "synthesised")
            {
                t.snowSounds = RideSnowSounds.Synthesized;
                return true;
            }

            // Any other word, including an empty string, returns false and leaves the previous
            // snowSounds in place.
            return false;
        }
    }
}
