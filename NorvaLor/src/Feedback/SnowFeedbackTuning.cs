/*
 * Holds every tuning value for the snow feedback as one serializable set of public float and int
 * fields, grouped under inspector headers with tooltips. The groups cover the spray particles, the
 * surface track ribbon, the cut round the board, a butter's contact patch, and gamepad rumble. The
 * class has no logic beyond Clone, so a value only takes effect where a reader consumes it, and
 * each default is simply its field initializer. Two constants state the particle and ring caps.
 * Clone lets a reader take its own copy and change it without touching the shared instance.
 */
using System;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The snow feedback's own feel, one place. Every value the spray, the surface track and the
    /// rumble read lives here.
    ///
    /// It is MonoBehaviour-free plain data, so any instance can be passed in.
    /// </summary>
    [Serializable]
    public class SnowFeedbackTuning
    {
        // ---- Look ---------------------------------------------------------------------------

        [Header("Look")]
        [Tooltip("Multiplier on every spray rate and burst count (1 = as shipped). The 1,500 cap still holds.")]
        public float sprayAmount = 1f;

        /// <summary>
        /// This is a multiplier over the per-system size ranges further down. At 2, a carve flake's
        /// 0.04..0.08 m becomes 0.08..0.16 m, and at 0 every particle would have no size.
        /// </summary>
        [Tooltip("Multiplier on every spray particle's size (1 = as shipped).")]
        public float spraySize = 1f;

        /// <summary>
        /// Scales the life ranges below. At 1.5, the carve range of 0.4..0.7 s becomes 0.6..1.05 s
        /// before the fall-back limit set by lifeGroundClamp cuts it.
        /// </summary>
        [Tooltip("Multiplier on every spray particle's life (1 = as shipped). A flake still fades " +
                 "before it would fall back into the snow.")]
        public float sprayLife = 1f;

        /// <summary>
        /// The tint is kept as three 0..255 floats rather than a Color. Dividing by 255 gives about
        /// 0.871, 0.918 and 1.0 for the defaults, a faint blue-white. Nothing in this class clamps
        /// values outside 0..255.
        /// </summary>
        [Tooltip("RGB (0..255) tint of the flakes and puffs before the scene's light.")]
        public float sprayTintR = 222f;
        [Tooltip("RGB (0..255) tint of the flakes and puffs before the scene's light.")]
        public float sprayTintG = 234f;
        [Tooltip("RGB (0..255) tint of the flakes and puffs before the scene's light.")]
        public float sprayTintB = 255f;

        /// <summary>
        /// Powder's 1.5 is higher than the flakes' 1.2, so puffs lose speed sooner than flakes and
        /// stay nearer to where they were thrown.
        /// </summary>
        [Tooltip("1/s, drag on the flakes (limitVelocityOverLifetime.drag) and on the powder puffs.")]
        public float flakeDrag = 1.2f;
        [Tooltip("1/s, drag on the flakes (limitVelocityOverLifetime.drag) and on the powder puffs.")]
        public float powderDrag = 1.5f;

        /// <summary>
        /// This acts on the whole ribbon at once, so a change also shows on track already laid.
        /// trackWidthScale below only reaches new points.
        /// </summary>
        [Tooltip("Multiplier on the track's opacity, so on how dark it reads against the snow " +
                 "(1 = as shipped; it acts on the whole ribbon at once).")]
        public float trackOpacity = 1f;

        /// <summary>
        /// Because only newly laid points take the new width, changing this mid-run leaves a
        /// visible step in the ribbon where the new value begins.
        /// </summary>
        [Tooltip("Multiplier on the width of the ribbon laid from now on (1 = as shipped; landing " +
                 "patches and scuffs keep their size).")]
        public float trackWidthScale = 1f;

        /// <summary>
        /// This is a gain on the light received, not an added glow. With the default, a flake lit
        /// at 0.6 reads at about 0.87, and a flake that receives no light stays at 0.
        /// </summary>
        [Tooltip("Gain on the light the flakes and puffs take (_BaseColor of their lit material, " +
                 "through a property block). A camera-facing billboard turns its face away from the " +
                 "dusk sun, which lights the snow from behind the camera, so it gets the ambient " +
                 "light only and reads darker than the snow it came from; this gain puts it back. " +
                 "It scales the scene's light, so a flake in a lamp's pool is still brighter than one " +
                 "in shadow, and one in the dark is still dark.")]
        public float sprayLightGain = 1.45f;

        /// <summary>
        /// It is kept below sprayLightGain (1.1 against 1.45), so soft puffs are brightened less
        /// than flakes.
        /// </summary>
        [Tooltip("Gain on the light the soft puffs take (landing cloud, pop puff, mist), as " +
                 "sprayLightGain is for the flakes.")]
        public float puffLightGain = 1.1f;

        /// <summary>
        /// Sparks use an unlit material, so unlike the two gains above, this value is not scaled by
        /// the scene's light; it is the colour's brightness on its own.
        /// </summary>
        [Tooltip("Brightness of the rail sparks (_BaseColor of their unlit material): above 1 they " +
                 "pass the bloom's threshold and glow, as a hot spark should.")]
        public float sparkGlow = 2.5f;

        /// <summary>
        /// This int acts as a switch, and the tooltip defines only 1 and 0. The same form is used
        /// by useGapAnchor, boardCut and butterTrack.
        /// </summary>
        [Tooltip("1 = the flakes and puffs receive the sun's shadows (a puff in a house's shade is " +
                 "darker); 0 = they do not.")]
        public int sprayReceiveShadows = 1;

        /// <summary>
        /// The default of 1 gives flat, camera-facing discs. Lowering it trades that for rounder
        /// shading on the puffs.
        /// </summary>
        [Tooltip("0..1, the particle renderers' normalDirection: 1 = the normals face the camera " +
                 "(flat discs), lower = they bend out toward the corners, so a puff is lit like a ball " +
                 "(its top takes the light).")]
        public float sprayNormalDirection = 1f;

        /// <summary>
        /// At 0.03 s, a flake moving at 4 m/s is stretched about 0.12 m. That is roughly one and a
        /// half to three times a 0.04..0.08 m carve flake, so it reads as a short streak.
        /// </summary>
        [Tooltip("0 = round flakes; above 0, flakes are stretched along their velocity by this many " +
                 "seconds (ParticleSystemRenderer.velocityScale): streaks that read as thrown snow.")]
        public float flakeStretch = 0.03f;

        // ---- Edge mist -------------------------------------------------------------------------

        [Header("Edge mist")]
        [Tooltip("Share of the edge spray's flakes (carve sheet, skid plume, brake plough) that also " +
                 "throw a soft puff of fine snow on the powder system: the body of the spray that still " +
                 "reads at the chase camera's distance. 0 = none.")]
        public float mistShare = 0.25f;

        /// <summary>
        /// Mist puffs are several times the carve flake's size (0.18..0.35 m against 0.04..0.08 m),
        /// which is what keeps them visible at the chase camera's distance.
        /// </summary>
        [Tooltip("m, size range of a mist puff.")]
        public float mistSizeMin = 0.18f;
        [Tooltip("m, size range of a mist puff.")]
        public float mistSizeMax = 0.35f;
        /// <summary>
        /// Each Min/Max pair in this class is a range. Every default keeps min at or below max, and
        /// edits should keep it that way.
        /// </summary>
        [Tooltip("s, life range of a mist puff.")]
        public float mistLifeMin = 0.35f;
        [Tooltip("s, life range of a mist puff.")]
        public float mistLifeMax = 0.6f;
        /// <summary>
        /// The mist's 0.15..0.3 alpha sits just under the landing cloud's 0.2..0.35, so edge mist
        /// stays fainter than a landing cloud.
        /// </summary>
        [Tooltip("0..1, alpha range of a mist puff.")]
        public float mistAlphaMin = 0.15f;
        [Tooltip("0..1, alpha range of a mist puff.")]
        public float mistAlphaMax = 0.3f;
        /// <summary>
        /// For example, with mistShare at 0.25, an edge spray of 700 flakes/s adds about 175 mist
        /// puffs/s. A flake leaving at 3.2 m/s gives its puff 0.45 × 3.2 = 1.44 m/s.
        /// </summary>
        [Tooltip("Share of its flake's velocity a mist puff starts with (it hangs nearer the board).")]
        public float mistSpeedShare = 0.45f;

        /// <summary>
        /// This 0.05..0.3 m/s is well under the cloud's own speed range of 0.3..1 m/s, so a landing
        /// cloud spreads out more than it climbs.
        /// </summary>
        [Tooltip("m/s, the landing cloud's upward speed range (it should settle, not rise like smoke).")]
        public float cloudUpMin = 0.05f;
        [Tooltip("m/s, the landing cloud's upward speed range (it should settle, not rise like smoke).")]
        public float cloudUpMax = 0.3f;

        /// <summary>
        /// At 0.45, each end narrows over 45% of the length, leaving a full-width middle of 10%.
        /// For the 0.55 m push scuff that middle is 0.055 m. At 0.5 the two tapers would meet.
        /// </summary>
        [Tooltip("Share of a landing patch's and a push scuff's length over which each end narrows " +
                 "(0 = a hard-ended rectangle). 0.45 (the most allowed) since 2026-11-17: at 0.3 the " +
                 "kicker's landing patch still read as a cut-out.")]
        public float stampTaper = 0.45f;

        // ---- Board geometry ------------------------------------------------------------------

        [Header("Board")]
        [Tooltip("m, nose to tail (the proxy board is 1.48 m).")]
        public float boardLength = 1.48f;

        /// <summary>
        /// A flat board's track footprint is the whole base (see edgeFlatDeg), so with these
        /// defaults a flat glide lays a 0.29 m wide ribbon.
        /// </summary>
        [Tooltip("m, edge to edge.")]
        public float boardWidth = 0.29f;

        // ---- Spray budget ----------------------------------------------------------------------

        [Header("Spray budget")]
        [Tooltip("Seed of the spray's own random generator: the same input gives the same particles.")]
        public int seed = 20261117;

        /// <summary>
        /// The defaults add to 900 + 450 + 150 = 1500, exactly MaxAlive. Raising one budget leaves
        /// no headroom under that cap unless another budget is lowered.
        /// </summary>
        [Tooltip("Most flakes alive at once (edge spray, fan, scrapes, bail chunks, tail trail). " +
                 "The three budgets together are capped at 1,500.")]
        public int budgetFlakes = 900;

        /// <summary>
        /// Both the landing cloud and the powder share of a bail burst draw from these 450 puffs.
        /// </summary>
        [Tooltip("Most powder puffs alive at once (landing cloud, pop puff, bail powder).")]
        public int budgetPowder = 450;

        /// <summary>
        /// At 10 m/s on a rail, sparkRate gives 180 sparks/s. With lives of up to 0.45 s, about 81
        /// are alive at once, well inside 150.
        /// </summary>
        [Tooltip("Most rail sparks alive at once.")]
        public int budgetSparks = 150;

        /// <summary>
        /// A 0.25 s hitch counts as 0.1 s. At an edge rate of 1000 flakes/s, that frame emits about
        /// 100 flakes instead of 250.
        /// </summary>
        [Tooltip("s, longest frame the spray treats as one step (a hitch must not spit a burst).")]
        public float maxStep = 0.1f;

        /// <summary>
        /// The default gives a gravityModifier of 9 / 9.81 ≈ 0.917. Under plain projectile motion,
        /// a flake thrown up at u m/s is back at its start height after 2u / 9 s.
        /// </summary>
        [Tooltip("m/s², the gravity the flake system uses (its gravityModifier is this / 9.81). " +
                 "A flake's life is cut to the time it needs to fall back to the snow, because the " +
                 "particles do not collide.")]
        public float flakeGravity = 9f;

        /// <summary>
        /// For example, a carve flake at carveUpSpeed 1.8 m/s returns after 2 × 1.8 / 9 = 0.4 s
        /// (ignoring the small sprayLift). Times 0.9 that is 0.36 s, below carveLifeMin's 0.4 s, so
        /// here the clamp, not the life range, sets the life.
        /// </summary>
        [Tooltip("Share of the time to fall back that a flake may live (0.9 = it fades just before " +
                 "it would reach the snow).")]
        public float lifeGroundClamp = 0.9f;

        [Header("Anchor to the snow")]
        [Tooltip("1 = put the spray and the track on the snow under the root, using RideSignals.gapNose " +
                 "and gapTail (the root's height above the snow, measured by the motor's two vertical " +
                 "rays). 0 = use the root's own position (a source that does not fill the gaps).")]
        public int useGapAnchor = 1;

        /// <summary>
        /// atan(0.45 / 1.2) is about 20.6 deg, which matches the slope given. Example: a nose gap
        /// of 0.02 m and a tail gap of 0.6 m differ by 0.58 m, so the anchor uses 0.02 m instead of
        /// the 0.31 m mean.
        /// </summary>
        [Tooltip("m: when the nose and tail gaps differ by more than this (about 20 deg of slope over " +
                 "the board's 1.2 m ray spacing) the surface is not a plane, the end of a kicker or a " +
                 "step: the lower gap is used instead of the mean, and a board in that state counts as " +
                 "hovering (half of it is over the edge).")]
        public float gapSpreadMax = 0.45f;

        /// <summary>
        /// Example: a board still Grounded with gaps of 0.08 m and 0.12 m has a lower gap above
        /// 0.05 m, so no track or spray comes from it that frame.
        /// </summary>
        [Tooltip("m: while the board is on snow by the motor's state but the lower of the two gaps is " +
                 "above this, the root is floating (it keeps its 'Grounded' state for a moment after a " +
                 "lip) and nothing is laid or thrown. A landing's own burst and stamp are not held back.")]
        public float hoverGap = 0.05f;

        // ---- Edge spray ------------------------------------------------------------------------

        [Header("Edge spray")]
        [Tooltip("m/s, below this speed on the surface nothing is thrown.")]
        public float sprayMinSpeed = 1f;

        /// <summary>
        /// A 3.5 g compression therefore feeds the rates as 2 g. With skidRate, a 5 m/s slip tops
        /// out at 120 × 5 × 2 = 1200 flakes/s.
        /// </summary>
        [Tooltip("g, the load factor is clamped to this before it scales a rate.")]
        public float loadCap = 2f;

        /// <summary>
        /// Example: 5 m/s of side-slip at 1.2 g gives 120 × 5 × 1.2 = 720 flakes/s, before
        /// maxEdgeRate and the budget apply.
        /// </summary>
        [Tooltip("flakes/s per (m/s of side-slip x g): the wide plume of a skid.")]
        public float skidRate = 120f;

        /// <summary>
        /// Example: a full brake (1) at 10 m/s and 1 g gives 100 × 10 × 1 × 1 = 1000 flakes/s.
        /// </summary>
        [Tooltip("flakes/s per (m/s x brake 0..1 x g): braking plough.")]
        public float brakeRate = 100f;

        /// <summary>
        /// Example: 20 deg of edge at 10 m/s and 1.5 g gives 2.5 × 20 × 10 × 1.5 = 750 flakes/s.
        /// </summary>
        [Tooltip("flakes/s per (deg of edge x m/s x g): the carve's thin sheet.")]
        public float carveRate = 2.5f;

        /// <summary>
        /// This sits below edgeFlatDeg's 5 deg. A board at 4.5 deg of edge throws a thin sheet
        /// while its track is still the full-base footprint.
        /// </summary>
        [Tooltip("deg, edge angle below which a carve throws nothing (a flat glide has a few degrees).")]
        public float carveEdgeDeadband = 4f;

        /// <summary>
        /// At 1400 flakes/s with carve lives of 0.4..0.7 s, a steady plume would keep about
        /// 560..980 flakes alive. That can exceed budgetFlakes' 900, so the budget may bind before
        /// this ceiling.
        /// </summary>
        [Tooltip("flakes/s, ceiling of the edge spray's rate before the budget.")]
        public float maxEdgeRate = 1400f;

        /// <summary>
        /// Example: at 0.5 m/s of side-slip the slide direction picks the side, while at 0.2 m/s
        /// the edge angle does, as long as it clears edgeSideDeadband.
        /// </summary>
        [Tooltip("m/s of side-slip above which the slide direction, not the edge, says which side " +
                 "the spray leaves from.")]
        public float slideSideSpeed = 0.35f;

        /// <summary>
        /// This sits below carveEdgeDeadband, so an edge of 2..4 deg names a side but throws no
        /// carve sheet.
        /// </summary>
        [Tooltip("deg, an edge angle under this does not say which side is outside the turn.")]
        public float edgeSideDeadband = 2f;

        // 2026-11-17: the snow's own brake snow, which is an edge spray like the others, now leaves
        // from the edge of the board it touches the snow with (rig rule, E5SkidCheck.e5ToeLean).
        [Tooltip("deg of lean toward the toes (RideSignals.inclination) above which a brake with no " +
                 "measured slide is a toe brake (its snow leaves the heel side); below it is a heel " +
                 "brake (toe side). The rig's rule (E5SkidCheck e5ToeLean).")]
        public float brakeToeLeanDeg = 5f;

        /// <summary>
        /// With the defaults, read as a half-band, the side switches to toe brake above 6 deg of
        /// lean and back to heel brake below 4 deg. Between the two it keeps whatever it last had.
        /// </summary>
        [Tooltip("deg, hysteresis half-band around brakeToeLeanDeg, so the side cannot flip from " +
                 "frame to frame on noise.")]
        public float brakeToeBandDeg = 1f;

        /// <summary>
        /// This tests the size of the lean in either direction. A brake at −3 deg or +3 deg throws
        /// no sheet, while one at ±6 deg does.
        /// </summary>
        [Tooltip("deg of |inclination| under which a brake throws no carve sheet (the motor adds " +
                 "10 deg of edge in a brake, so a straight brake would otherwise look like a carve).")]
        public float brakeSheetMinLean = 5f;

        /// <summary>
        /// Example: at 10 m/s on the surface, a flake starts with 4 m/s of the rider's velocity,
        /// and the thrown speeds below are added to it.
        /// </summary>
        [Tooltip("Share of the rider's velocity (on the surface) a flake starts with.")]
        public float inheritVelocity = 0.4f;

        /// <summary>
        /// This is slightly above the track's 0.015 m trackLift, so flakes start just over the
        /// ribbon.
        /// </summary>
        [Tooltip("m above the snow where a flake starts.")]
        public float sprayLift = 0.02f;

        /// <summary>
        /// Example: at 10 m/s, 1.2 m/s is thrown against the travel.
        /// </summary>
        [Tooltip("Share of the travel speed thrown back (against the travel).")]
        public float backShare = 0.12f;

        // ---- Edge spray: knobs ----------------------------------------------------------------

        [Header("Carve sheet")]
        [Tooltip("m/s sideways at 0 speed, plus carveSideSpeedPerMs per m/s; a thin fast sheet.")]
        public float carveSideSpeed = 2f;
        /// <summary>
        /// Example: at 10 m/s the sheet leaves sideways at 2 + 0.12 × 10 = 3.2 m/s, and carveJitter
        /// then spreads that across about 2.08..4.32 m/s.
        /// </summary>
        [Tooltip("(m/s)/(m/s).")]
        public float carveSideSpeedPerMs = 0.12f;
        /// <summary>
        /// With the default carveJitter of 0.35, the 1.8 m/s up speed ranges over about 1.17..2.43
        /// m/s.
        /// </summary>
        [Tooltip("m/s up, +- jitter share below.")]
        public float carveUpSpeed = 1.8f;
        [Tooltip("Share, random +- on every speed of the sheet.")]
        public float carveJitter = 0.35f;
        [Tooltip("m, flake size range.")]
        public float carveSizeMin = 0.04f;
        [Tooltip("m, flake size range.")]
        public float carveSizeMax = 0.08f;
        [Tooltip("s, life range.")]
        public float carveLifeMin = 0.4f;
        [Tooltip("s, life range.")]
        public float carveLifeMax = 0.7f;
        /// <summary>
        /// On the 1.48 m board, 0.6 of the length is about 0.89 m, so the sheet leaves within about
        /// ±0.44 m of the centre.
        /// </summary>
        [Tooltip("Share of the board's length (centred) the sheet leaves along.")]
        public float carveAlongShare = 0.6f;

        [Header("Skid plume")]
        [Tooltip("m/s sideways at no slip, plus skidSideSpeedPerSlip per m/s of slip.")]
        public float skidSideSpeed = 1.2f;
        /// <summary>
        /// Example: a 5 m/s slip throws 1.2 + 0.22 × 5 = 2.3 m/s sideways and 1.6 + 0.1 × 5 = 2.1
        /// m/s up.
        /// </summary>
        [Tooltip("(m/s)/(m/s).")]
        public float skidSideSpeedPerSlip = 0.22f;
        [Tooltip("m/s up, plus skidUpPerSlip per m/s of slip.")]
        public float skidUpSpeed = 1.6f;
        [Tooltip("(m/s)/(m/s).")]
        public float skidUpPerSlip = 0.1f;
        /// <summary>
        /// A 35 deg half-angle makes the plume a 70 deg cone around the slide direction.
        /// </summary>
        [Tooltip("deg, half-angle of the plume's cone about the slide direction.")]
        public float skidSpreadDeg = 35f;
        [Tooltip("m, flake size range.")]
        public float skidSizeMin = 0.05f;
        [Tooltip("m, flake size range.")]
        public float skidSizeMax = 0.1f;
        [Tooltip("s, life range.")]
        public float skidLifeMin = 0.5f;
        [Tooltip("s, life range.")]
        public float skidLifeMax = 0.9f;

        // ---- Tail trail and glide dust ---------------------------------------------------------

        [Header("Tail trail and glide dust")]
        [Tooltip("m/s, the thin trail off the trailing end starts here.")]
        public float trailMinSpeed = 12f;

        /// <summary>
        /// Example: at 16 m/s and 1 g, the trail emits 30 × (16 − 12) × 1 = 120 flakes/s, and it
        /// emits nothing at or below 12 m/s.
        /// </summary>
        [Tooltip("flakes/s per (m/s above the start x g).")]
        public float trailRate = 30f;

        [Tooltip("m/s, the faint dust of an ordinary glide starts here.")]
        public float dustMinSpeed = 2f;

        /// <summary>
        /// Example: a 10 m/s glide at 1 g gives 3 × 10 × 1 = 30 flakes/s, a small fraction of a
        /// carve's rate.
        /// </summary>
        [Tooltip("flakes/s per (m/s x g): a few fine flakes off the tail so a glide is not dead.")]
        public float dustRate = 3f;

        /// <summary>
        /// These are the smallest flakes in the set (0.035..0.06 m against the carve's 0.04..0.08
        /// m), so the trail and dust stay fine.
        /// </summary>
        [Tooltip("m, flake size range of trail and dust.")]
        public float trailSizeMin = 0.035f;
        [Tooltip("m, flake size range of trail and dust.")]
        public float trailSizeMax = 0.06f;
        [Tooltip("s, life range of trail and dust.")]
        public float trailLifeMin = 0.35f;
        [Tooltip("s, life range of trail and dust.")]
        public float trailLifeMax = 0.7f;

        // ---- Bursts --------------------------------------------------------------------------

        [Header("One-shot bursts")]
        [Tooltip("m/s into the surface below which a landing throws nothing.")]
        public float landingMinSpeed = 0.6f;

        /// <summary>
        /// Example: hitting the surface at 5 m/s gives 14 + 20 × 5 = 114 fan flakes.
        /// </summary>
        [Tooltip("Flakes of the landing fan: base + perSpeed x speed into the surface, capped.")]
        public float fanBase = 14f;
        [Tooltip("Flakes of the landing fan: base + perSpeed x speed into the surface, capped.")]
        public float fanPerSpeed = 20f;
        /// <summary>
        /// The cap is reached at (170 − 14) / 20 = 7.8 m/s into the surface. Any harder landing
        /// throws the same 170 flakes.
        /// </summary>
        [Tooltip("Flakes of the landing fan: base + perSpeed x speed into the surface, capped.")]
        public float fanMax = 170f;

        [Tooltip("Powder puffs of the landing cloud: base + perSpeed x speed, capped.")]
        public float cloudBase = 4f;
        /// <summary>
        /// Example: at 5 m/s the cloud is 4 + 3.5 × 5 = 21.5 puffs. It caps at 30 from about 7.4
        /// m/s.
        /// </summary>
        [Tooltip("Powder puffs of the landing cloud: base + perSpeed x speed, capped.")]
        public float cloudPerSpeed = 3.5f;
        [Tooltip("Powder puffs of the landing cloud: base + perSpeed x speed, capped.")]
        public float cloudMax = 30f;

        /// <summary>
        /// Example: a sketchy 5 m/s landing gives 114 × 1.25 = 142.5 fan flakes and 21.5 × 1.25 ≈
        /// 26.9 cloud puffs.
        /// </summary>
        [Tooltip("Multiplier on both when the landing is sketchy.")]
        public float sketchyBoost = 1.25f;

        [Tooltip("m/s outward and up of the fan: base + perSpeed x speed into the surface.")]
        public float fanOutBase = 1f;
        /// <summary>
        /// Example: at 5 m/s the fan leaves outward at 1 + 0.35 × 5 = 2.75 m/s and up at 1.5 + 0.18
        /// × 5 = 2.4 m/s.
        /// </summary>
        [Tooltip("m/s outward and up of the fan: base + perSpeed x speed into the surface.")]
        public float fanOutPerSpeed = 0.35f;
        [Tooltip("m/s outward and up of the fan: base + perSpeed x speed into the surface.")]
        public float fanUpBase = 1.5f;
        [Tooltip("m/s outward and up of the fan: base + perSpeed x speed into the surface.")]
        public float fanUpPerSpeed = 0.18f;

        /// <summary>
        /// 100 deg either side covers a 200 deg arc. That passes square sideways and reaches a
        /// little behind the travel on both sides.
        /// </summary>
        [Tooltip("deg, the fan covers this much either side of the travel direction (sideways " +
                 "spray is the biggest part).")]
        public float fanHalfAngleDeg = 100f;

        [Tooltip("m, flake size range of the fan.")]
        public float fanSizeMin = 0.05f;
        [Tooltip("m, flake size range of the fan.")]
        public float fanSizeMax = 0.1f;
        [Tooltip("s, life range of the fan.")]
        public float fanLifeMin = 0.45f;
        [Tooltip("s, life range of the fan.")]
        public float fanLifeMax = 0.9f;

        /// <summary>
        /// These puffs are about four to seven times the fan's flake sizes (0.3..0.55 m against
        /// 0.05..0.1 m), and the system grows them further over their life.
        /// </summary>
        [Tooltip("m, puff size range of the cloud (the system grows it over its life).")]
        public float cloudSizeMin = 0.3f;
        [Tooltip("m, puff size range of the cloud (the system grows it over its life).")]
        public float cloudSizeMax = 0.55f;
        [Tooltip("s, life range of the cloud: it hangs for about a second.")]
        public float cloudLifeMin = 0.9f;
        /// <summary>
        /// This outlasts every flake life range in the set, so the cloud is still hanging after the
        /// fan has faded.
        /// </summary>
        [Tooltip("s, life range of the cloud: it hangs for about a second.")]
        public float cloudLifeMax = 1.4f;
        [Tooltip("m/s, speed range of the cloud (slow).")]
        public float cloudSpeedMin = 0.3f;
        [Tooltip("m/s, speed range of the cloud (slow).")]
        public float cloudSpeedMax = 1f;
        [Tooltip("0..1 alpha range of the cloud's puffs.")]
        public float cloudAlphaMin = 0.2f;
        [Tooltip("0..1 alpha range of the cloud's puffs.")]
        public float cloudAlphaMax = 0.35f;

        [Tooltip("Pop puff: base + perStrength x pop strength puffs at the tail.")]
        public float popBase = 8f;
        /// <summary>
        /// Example: a pop of strength 1 gives 8 + 14 = 22 puffs, and a pop of strength 0 still
        /// gives 8.
        /// </summary>
        [Tooltip("Pop puff: base + perStrength x pop strength puffs at the tail.")]
        public float popPerStrength = 14f;
        [Tooltip("m, size range of a pop puff; s, life range.")]
        public float popSizeMin = 0.25f;
        [Tooltip("m, size range of a pop puff; s, life range.")]
        public float popSizeMax = 0.45f;
        [Tooltip("m, size range of a pop puff; s, life range.")]
        public float popLifeMin = 0.5f;
        [Tooltip("m, size range of a pop puff; s, life range.")]
        public float popLifeMax = 0.9f;

        // 2026-11-17 review: 0.6 to 1.4 at first (the pop puff rose and hung as a ball above the lip;
        // seen in the game).
        [Tooltip("m/s, the pop puff's upward speed range (0.6 to 1.4 at first: it rose and hung as a " +
                 "ball above the lip; seen in the game).")]
        public float popUpMin = 0.15f;
        /// <summary>
        /// 0.15..0.5 m/s is near the cloud's settle speeds, so a pop puff stays low at the tail
        /// rather than climbing.
        /// </summary>
        [Tooltip("m/s, the pop puff's upward speed range (0.6 to 1.4 at first: it rose and hung as a " +
                 "ball above the lip; seen in the game).")]
        public float popUpMax = 0.5f;

        /// <summary>
        /// This is a fixed count per push, not a rate, so it does not change with speed.
        /// </summary>
        [Tooltip("Push scrape: flakes thrown by the pushing foot.")]
        public float pushCount = 30f;
        [Tooltip("m toward the toe side (the side the rider faces) of the board's centre where the " +
                 "foot scrapes, and m behind the centre.")]
        public float pushSide = 0.45f;
        /// <summary>
        /// With these defaults the scrape starts 0.45 m toward the toe side and 0.3 m behind the
        /// board's centre. That is past the 0.145 m half-width of a 0.29 m board.
        /// </summary>
        [Tooltip("m toward the toe side (the side the rider faces) of the board's centre where the " +
                 "foot scrapes, and m behind the centre.")]
        public float pushBack = 0.3f;

        [Tooltip("Bail burst: base + perSpeed x speed flakes and powder where the body hits, capped.")]
        public float bailBase = 30f;
        /// <summary>
        /// Example: a bail at 10 m/s gives 30 + 8 × 10 = 110 particles. The 140 cap is reached at
        /// 13.75 m/s.
        /// </summary>
        [Tooltip("Bail burst: base + perSpeed x speed flakes and powder where the body hits, capped.")]
        public float bailPerSpeed = 8f;
        [Tooltip("Bail burst: base + perSpeed x speed flakes and powder where the body hits, capped.")]
        public float bailMax = 140f;
        /// <summary>
        /// Of the 110 in that example, 0.3 × 110 = 33 are powder and the other 77 are flakes.
        /// </summary>
        [Tooltip("Share of the bail burst that is powder.")]
        public float bailPowderShare = 0.3f;
        [Tooltip("m/s of the bail burst's outward and up speed, plus perSpeed x speed.")]
        public float bailOut = 1.5f;
        /// <summary>
        /// Example: at 10 m/s the burst leaves outward at 1.5 + 0.25 × 10 = 4 m/s and up at 1.5 +
        /// 0.15 × 10 = 3 m/s.
        /// </summary>
        [Tooltip("m/s of the bail burst's outward and up speed, plus perSpeed x speed.")]
        public float bailOutPerSpeed = 0.25f;
        [Tooltip("m/s of the bail burst's outward and up speed, plus perSpeed x speed.")]
        public float bailUp = 1.5f;
        [Tooltip("m/s of the bail burst's outward and up speed, plus perSpeed x speed.")]
        public float bailUpPerSpeed = 0.15f;

        [Tooltip("flakes/s per m/s while the body drags on the snow; it stops below " +
                 "bailDragMinSpeed (m/s).")]
        public float bailDragRate = 14f;
        /// <summary>
        /// Example: a body dragging at 3 m/s throws 14 × 3 = 42 flakes/s, and one sliding at 0.5
        /// m/s throws none.
        /// </summary>
        [Tooltip("flakes/s per m/s while the body drags on the snow; it stops below " +
                 "bailDragMinSpeed (m/s).")]
        public float bailDragMinSpeed = 0.8f;
        /// <summary>
        /// A 0.35 m half-width spreads the flakes over 0.7 m, wider than the 0.45 m bailWidth drag
        /// mark they fall around.
        /// </summary>
        [Tooltip("m, half-width of the area the dragging body throws from.")]
        public float bailDragHalfWidth = 0.35f;

        [Header("Rail sparks")]
        [Tooltip("m/s along the rail below which there are no sparks.")]
        public float sparkMinSpeed = 1f;
        /// <summary>
        /// Example: 5 m/s along the rail gives 18 × 5 = 90 sparks/s.
        /// </summary>
        [Tooltip("sparks/s per m/s along the rail.")]
        public float sparkRate = 18f;
        [Tooltip("m, spark size range; s, life range.")]
        public float sparkSizeMin = 0.03f;
        [Tooltip("m, spark size range; s, life range.")]
        public float sparkSizeMax = 0.06f;
        [Tooltip("m, spark size range; s, life range.")]
        public float sparkLifeMin = 0.2f;
        [Tooltip("m, spark size range; s, life range.")]
        public float sparkLifeMax = 0.45f;
        [Tooltip("m/s up and sideways of a spark, back share of the rail speed.")]
        public float sparkUp = 1.8f;
        [Tooltip("m/s up and sideways of a spark, back share of the rail speed.")]
        public float sparkSide = 0.8f;
        /// <summary>
        /// Example: at 5 m/s along the rail, a spark is thrown back at 0.4 × 5 = 2 m/s, on top of
        /// 1.8 m/s up and 0.8 m/s sideways.
        /// </summary>
        [Tooltip("m/s up and sideways of a spark, back share of the rail speed.")]
        public float sparkBack = 0.4f;

        // ---- The surface track -----------------------------------------------------------------

        [Header("Track: sampling")]
        [Tooltip("m, a point at least this often along the path while the board is on snow.")]
        public float trackSpacing = 0.15f;

        /// <summary>
        /// Points come at least every 0.15 m on a straight path. This tolerance only adds more
        /// points on bends.
        /// </summary>
        [Tooltip("m, the polyline may stray this far from the real path (chord error); " +
                 "extra points are added where it bends.")]
        public float trackChordTol = 0.02f;

        /// <summary>
        /// At the 0.15 m spacing, 4096 segments hold at least about 614 m of straight track before
        /// the oldest are overwritten. The default equals MaxSegments.
        /// </summary>
        [Tooltip("Live segments of the ring (at most 4,096); the oldest are overwritten.")]
        public int trackMaxSegments = 4096;

        /// <summary>
        /// This is below sprayLift's 0.02 m and below boardCutHeight, which is why a board lying on
        /// its own track falls inside the cut's whole range.
        /// </summary>
        [Tooltip("m above the surface along its normal (the ribbon is transparent with no depth " +
                 "write, so this only has to clear the snow's own mesh).")]
        public float trackLift = 0.015f;

        /// <summary>
        /// This sits well below sprayMinSpeed's 1 m/s, so a slow roll at 0.5 m/s extends the track
        /// but throws no edge spray.
        /// </summary>
        [Tooltip("m/s on the surface below which the track is not extended (standing still, pivoting).")]
        public float trackMinSpeed = 0.3f;

        /// <summary>
        /// Example: at 20 m/s with a 1/60 s frame, the expected step is about 0.33 m, so a jump of
        /// more than about 2.5 + 0.67 = 3.17 m breaks the ribbon.
        /// </summary>
        [Tooltip("m: a move of the root bigger than this plus twice the expected step is a teleport " +
                 "and breaks the ribbon.")]
        public float teleportDistance = 2.5f;

        /// <summary>
        /// With the defaults, the footprint is the full 0.29 m base at 5 deg of edge or less and
        /// has narrowed to the 0.05 m line by 20 deg.
        /// </summary>
        [Header("Track: width")]
        [Tooltip("deg of edge: at and below the first the footprint is the whole base; it narrows to " +
                 "the line width at the second.")]
        public float edgeFlatDeg = 5f;
        [Header("Track: width")]
        [Tooltip("deg of edge: at and below the first the footprint is the whole base; it narrows to " +
                 "the line width at the second.")]
        public float edgeLineDeg = 20f;
        /// <summary>
        /// From 20 deg to 46 deg the line runs from lineWidth 0.05 m down to lineWidthMax 0.025 m.
        /// Despite its name, lineWidthMax is the thinner value.
        /// </summary>
        [Tooltip("deg, edge angle at which the line is thinnest.")]
        public float edgeMaxDeg = 46f;
        [Tooltip("m, the pencil line at edgeLineDeg and at edgeMaxDeg.")]
        public float lineWidth = 0.05f;
        [Tooltip("m, the pencil line at edgeLineDeg and at edgeMaxDeg.")]
        public float lineWidthMax = 0.025f;
        [Tooltip("deg of slip: under the first a carve's own slip adds no width; at the second the " +
                 "footprint is the board sliding sideways. The motor calls a ride a skid above 6 deg " +
                 "(RideSignalDefaults.BreakSlip) and its held carves in the lab sit at 3 to 5 deg, so a " +
                 "carve stays a pencil line up to the skid latch and the swath is full at 15 deg.")]
        public float slipDeadDeg = 6f;
        /// <summary>
        /// This 6..15 deg span is measured in degrees of slip, unlike the edge degrees above. A 10
        /// deg skid sits partway between the line and the full sideways swath.
        /// </summary>
        [Tooltip("deg of slip: under the first a carve's own slip adds no width; at the second the " +
                 "footprint is the board sliding sideways. The motor calls a ride a skid above 6 deg " +
                 "(RideSignalDefaults.BreakSlip) and its held carves in the lab sit at 3 to 5 deg, so a " +
                 "carve stays a pencil line up to the skid latch and the swath is full at 15 deg.")]
        public float slipFullDeg = 15f;
        /// <summary>
        /// At 0.4 m, this is wider than the 0.29 m board, so even a straight brake reads as a
        /// plough rather than a board's print.
        /// </summary>
        [Tooltip("m, a brake (input 1) leaves at least this wide (the plough).")]
        public float brakeMinWidth = 0.4f;
        [Tooltip("m, the width of a bailing body's drag mark.")]
        public float bailWidth = 0.45f;
        /// <summary>
        /// The default is a little over five board widths, which bounds every case above, including
        /// the full sideways swath of the 1.48 m board.
        /// </summary>
        [Tooltip("m, no track is wider than this.")]
        public float trackMaxWidth = 1.6f;
        /// <summary>
        /// This is more than three times the 0.05 m line, so a hard carve is drawn at 0.18 m while
        /// the modelled width stays 0.05 m.
        /// </summary>
        [Tooltip("m, the trench is drawn at least this wide (the ride's path only): on a high edge the " +
                 "tilted base presses a packed floor inside the edge's cut, its real contact, so a carve " +
                 "reads as a trench from the chase camera and not as a pencil line. Drawing only: the " +
                 "path's width the model decides (Widths) is unchanged.")]
        public float trenchMinWidth = 0.18f;

        [Header("Track: depth and darkness")]
        [Tooltip("m, groove depth range (it tilts the ribbon's vertex normals so the light shades " +
                 "the groove).")]
        public float depthMin = 0.004f;
        /// <summary>
        /// The 0.004..0.03 m range is a shading cue only, since it tilts normals rather than moving
        /// the ribbon down.
        /// </summary>
        [Header("Track: depth and darkness")]
        [Tooltip("m, groove depth range (it tilts the ribbon's vertex normals so the light shades " +
                 "the groove).")]
        public float depthMax = 0.03f;
        /// <summary>
        /// Example: at 2 g (load term full, 0.3) and 25 deg of slip (slip term full, 0.2), darkness
        /// is 0.32 + 0.3 + 0.2 = 0.82 before the edge term. A full edge term of 0.25 would give
        /// 1.07, which clamps to 1.
        /// </summary>
        [Tooltip("0..1 darkness = base + load x loadNorm + edge x edgeNorm + slip x slipNorm, clamped.")]
        public float darkBase = 0.32f;
        [Tooltip("0..1 darkness = base + load x loadNorm + edge x edgeNorm + slip x slipNorm, clamped.")]
        public float darkLoad = 0.3f;
        [Tooltip("0..1 darkness = base + load x loadNorm + edge x edgeNorm + slip x slipNorm, clamped.")]
        public float darkEdge = 0.25f;
        [Tooltip("0..1 darkness = base + load x loadNorm + edge x edgeNorm + slip x slipNorm, clamped.")]
        public float darkSlip = 0.2f;
        /// <summary>
        /// Example: at 1 g the load term is half, adding 0.3 × 0.5 = 0.15.
        /// </summary>
        [Tooltip("g of load at which the load term is full.")]
        public float loadFull = 2f;
        [Tooltip("deg of slip at which the slip term is full.")]
        public float slipNormDeg = 25f;
        /// <summary>
        /// Example: a line whose darkness would be 0.45 reads at 0.65 with this boost.
        /// </summary>
        [Tooltip("0..1, a thin line is darkened by this much so it still reads.")]
        public float lineDarkBoost = 0.2f;
        /// <summary>
        /// Divided by 255, the defaults are about 0.588, 0.647 and 0.784, a noticeably bluer and
        /// darker colour than the spray's tint.
        /// </summary>
        [Tooltip("RGB (0..255) tint of the ribbon's vertex colour, the snow's own blue in shadow.")]
        public float tintR = 150f;
        [Tooltip("RGB (0..255) tint of the ribbon's vertex colour, the snow's own blue in shadow.")]
        public float tintG = 165f;
        [Tooltip("RGB (0..255) tint of the ribbon's vertex colour, the snow's own blue in shadow.")]
        public float tintB = 200f;

        /// <summary>
        /// This sits between landingMinSpeed's 0.6 m/s and rumbleLandMinSpeed's 1 m/s. A landing at
        /// 0.7 m/s throws spray but leaves no patch and gives no pulse.
        /// </summary>
        [Header("Track: stamps")]
        [Tooltip("m/s into the surface below which a landing leaves no patch.")]
        public float stampMinSpeed = 0.8f;
        /// <summary>
        /// Example: at 8.7 m/s the patch's depth is 0.002 × 8.7 ≈ 0.017 m, inside the 0.03 m
        /// depthMax.
        /// </summary>
        [Tooltip("m of groove depth per m/s of landing speed (the depth tilts the patch's normals; " +
                 "at 0.006 the kicker's patch shaded like a box with walls).")]
        public float stampDepthPerSpeed = 0.002f;

        // 2026-11-17 review: 0.35 base and 0.1 per m/s took a landing patch to full darkness at 8.7 m/s.
        // Packed snow reads darker a little, not as a hole cut to underlay.
        [Tooltip("darkness of a landing patch: base + perSpeed x speed (0.37 at the kicker's 8.7 m/s, " +
                 "about the darkness of the path beside it: packed snow, not a hole; was 0.35 + 0.1 v, " +
                 "1.0 there).")]
        public float stampDarkBase = 0.2f;
        /// <summary>
        /// Worked: 0.2 + 0.02 × 8.7 = 0.374. The patch stays below 1 up to 40 m/s of landing speed.
        /// </summary>
        [Tooltip("darkness of a landing patch: base + perSpeed x speed (0.37 at the kicker's 8.7 m/s, " +
                 "about the darkness of the path beside it: packed snow, not a hole; was 0.35 + 0.1 v, " +
                 "1.0 there).")]
        public float stampDarkPerSpeed = 0.02f;

        /// <summary>
        /// As a multiplier on the 0.29 m board, 1.25 gives a patch about 0.36 m wide.
        /// </summary>
        [Tooltip("Share of the board's width a landing patch is wider than the board (wider is also a " +
                 "wider soft edge: the strip's feather is a share of its width).")]
        public float stampWidthScale = 1.25f;

        [Tooltip("m length and m width of the push scuff; darkness 0..1.")]
        public float scuffLength = 0.55f;
        [Tooltip("m length and m width of the push scuff; darkness 0..1.")]
        public float scuffWidth = 0.12f;
        /// <summary>
        /// At 0.5, the scuff is darker than the path's 0.32 base darkness with no load, edge or
        /// slip.
        /// </summary>
        [Tooltip("m length and m width of the push scuff; darkness 0..1.")]
        public float scuffDark = 0.5f;

        // ---- The cut round the board ------------------------------------------------------

        // The drawn board is cut out of the ribbon where the board's base is down at the snow (SNOW_LIGHT_SPEC
        // section 5, "the cut round the board"). The ribbon lies trackLift above the snow, so a board lying
        // flatter than that on its own track had the strip drawn through it. The cut comes back beyond the
        // margin, feathered; the height test's two levels are how close the base must be to the ribbon.
        [Header("Track: the cut round the board")]
        [Tooltip("1 = the ribbon is cut out softly round the drawn board's outline where the board's base is " +
                 "down at it (Docs/SNOW_LIGHT_SPEC.md section 5, 'the cut round the board'): the ribbon lies " +
                 "trackLift above the snow, so a board lying flatter than that on its own track had the strip " +
                 "drawn over it. 0 = no cut (the picture as before).")]
        public int boardCut = 1;

        // 0.015 at first: with the 0.05 feather it left a band of plain snow round the drawn board at the
        // results camera.
        [Tooltip("m outside the board's outline that is still fully cut (covers the edge's bevel and the " +
                 "tips' rounding). 0.015 at first: with the 0.05 feather it left a band of plain snow " +
                 "round the board at the results camera.")]
        public float boardCutMargin = 0.005f;

        /// <summary>
        /// The ribbon is fully cut within 0.005 m of the outline, feathers back over the next 0.025
        /// m, and is whole again 0.03 m outside the board.
        /// </summary>
        [Tooltip("m over which the ribbon comes back past the margin (the soft edge; 0.05 at first).")]
        public float boardCutFeather = 0.025f;

        /// <summary>
        /// Example: with the ribbon 0.03 m below the base the cut is whole, at 0.075 m it is partly
        /// faded, and from 0.1 m on there is no cut.
        /// </summary>
        [Tooltip("m: the cut is whole where the ribbon is up to this far below the board's base (along the " +
                 "board's up), and gone at twice this, so a board in the air or on a rail over an old track, " +
                 "or a butter's raised end, cuts no hole.")]
        public float boardCutHeight = 0.05f;

        // ---- The butter track --------------------------------------------------------------

        // In a butter the track's newest point and the spray come from where the board touches the snow
        // (RiderRig.ButterContactPoint), blended in and out with the rig's own contact weight.
        [Header("Track and spray: a butter's pressed end")]
        [Tooltip("1 = in a butter the track's newest point and the spray come from where the board " +
                 "touches the snow, its pressed end (the rig's contact, RiderRig.ButterContactPoint), " +
                 "blended in and out with the rig's own contact weight (Docs/SNOW_LIGHT_SPEC.md " +
                 "section 5, the track in a butter). 0 = from the snow under the board's centre and " +
                 "along its length, as before.")]
        public int butterTrack = 1;

        /// <summary>
        /// This is much shorter than the 1.48 m board. A board across the travel in a butter lays
        /// only a 0.12 m track.
        /// </summary>
        [Tooltip("m, the pressed end's patch on the snow along the board: the track's width when the " +
                 "board is across the travel.")]
        public float butterPatchLength = 0.12f;

        [Tooltip("m, the pressed end's patch across the board (the end is narrower than the waist): " +
                 "the track's width when the board points along the travel.")]
        public float butterPatchWidth = 0.26f;

        /// <summary>
        /// Example: with a ride depth of 0.01 m, the trench leans to 0.01 + 0.6 × (0.03 − 0.01) =
        /// 0.022 m.
        /// </summary>
        [Tooltip("0..1, how far a butter's trench leans from the ride's depth toward depthMax (the " +
                 "rider's whole weight on a small patch).")]
        public float butterDepthLean = 0.6f;

        /// <summary>
        /// Example: a trench at 0.5 darkness reads at 0.6 in a butter.
        /// </summary>
        [Tooltip("0..1, darkness added to a butter's trench (packed by the weight on the small patch).")]
        public float butterDarkAdd = 0.1f;

        /// <summary>
        /// 0.3 m is about a fifth of the 1.48 m board, so the contact has to jump well along the
        /// board to count as the pressed end changing.
        /// </summary>
        [Tooltip("m: a move of the contact along the board in one frame, beyond the travel's, bigger " +
                 "than this is the pressed end changing (a transfer through flat): the trench ends, " +
                 "the board's footprint is laid where it lay flat, and a new trench starts at the " +
                 "new end.")]
        public float butterTransferJump = 0.3f;

        // ---- Rumble --------------------------------------------------------------------------

        [Header("Rumble")]
        [Tooltip("Master scale of both motors, 0 to 1.")]
        public float rumbleStrength = 1f;
        /// <summary>
        /// These ceilings are applied together with rumbleStrength. At a strength of 0.5, the low
        /// motor cannot exceed 0.45 if the two multiply.
        /// </summary>
        [Tooltip("Ceilings of the low (heavy) and high (light) motor, 0 to 1.")]
        public float rumbleMaxLow = 0.9f;
        [Tooltip("Ceilings of the low (heavy) and high (light) motor, 0 to 1.")]
        public float rumbleMaxHigh = 0.8f;

        /// <summary>
        /// This sits above stampMinSpeed's 0.8 m/s, so light landings can mark the snow without a
        /// pulse.
        /// </summary>
        [Tooltip("m/s into the surface below which a landing gives no pulse.")]
        public float rumbleLandMinSpeed = 1f;
        /// <summary>
        /// Example: a 5 m/s landing gives the low motor 0.12 + 0.06 × 5 = 0.42. Only from (0.9 −
        /// 0.12) / 0.06 = 13 m/s does it reach rumbleMaxLow.
        /// </summary>
        [Tooltip("Landing pulse on the low motor: base + perSpeed x speed, and on the high motor; " +
                 "s, how fast it dies (time constant).")]
        public float rumbleLandLow = 0.12f;
        [Tooltip("Landing pulse on the low motor: base + perSpeed x speed, and on the high motor; " +
                 "s, how fast it dies (time constant).")]
        public float rumbleLandLowPerSpeed = 0.06f;
        [Tooltip("Landing pulse on the low motor: base + perSpeed x speed, and on the high motor; " +
                 "s, how fast it dies (time constant).")]
        public float rumbleLandHigh = 0.3f;
        /// <summary>
        /// As a time constant, 0.18 s means the pulse is down to about 37% after 0.18 s and about
        /// 5% after 0.54 s.
        /// </summary>
        [Tooltip("Landing pulse on the low motor: base + perSpeed x speed, and on the high motor; " +
                 "s, how fast it dies (time constant).")]
        public float rumbleLandTau = 0.18f;

        /// <summary>
        /// Example: 10 m/s on a rail gives 0.18 + 0.01 × 10 = 0.28. The 0.35 cap is reached at 17
        /// m/s.
        /// </summary>
        [Tooltip("Rail buzz on the high motor: base + perSpeed x m/s, capped.")]
        public float rumbleRailBase = 0.18f;
        [Tooltip("Rail buzz on the high motor: base + perSpeed x m/s, capped.")]
        public float rumbleRailPerSpeed = 0.01f;
        [Tooltip("Rail buzz on the high motor: base + perSpeed x m/s, capped.")]
        public float rumbleRailMax = 0.35f;

        /// <summary>
        /// Full pressure needs both 25 deg of edge and 1.8 g. The defaults put this just past the
        /// 20 deg where the track has already become a line.
        /// </summary>
        [Tooltip("Hard carve pressure on the low motor at full: deg of edge and g of load that make " +
                 "it full; value.")]
        public float rumbleCarveEdge = 25f;
        [Tooltip("Hard carve pressure on the low motor at full: deg of edge and g of load that make " +
                 "it full; value.")]
        public float rumbleCarveLoad = 1.8f;
        [Tooltip("Hard carve pressure on the low motor at full: deg of edge and g of load that make " +
                 "it full; value.")]
        public float rumbleCarveLow = 0.22f;

        /// <summary>
        /// The slip is measured in m/s here, unlike slipDeadDeg and slipFullDeg, which use degrees.
        /// </summary>
        [Tooltip("Skid rattle: m/s of side-slip that makes it full, low and high motor values, " +
                 "rattle rate Hz.")]
        public float rumbleSkidSlip = 6f;
        [Tooltip("Skid rattle: m/s of side-slip that makes it full, low and high motor values, " +
                 "rattle rate Hz.")]
        public float rumbleSkidLow = 0.3f;
        [Tooltip("Skid rattle: m/s of side-slip that makes it full, low and high motor values, " +
                 "rattle rate Hz.")]
        public float rumbleSkidHigh = 0.2f;
        /// <summary>
        /// At 28 Hz, one rattle cycle lasts about 36 ms.
        /// </summary>
        [Tooltip("Skid rattle: m/s of side-slip that makes it full, low and high motor values, " +
                 "rattle rate Hz.")]
        public float rumbleSkidHz = 28f;

        /// <summary>
        /// The low motor's 0.9 equals rumbleMaxLow, so a bail thud starts at that ceiling.
        /// </summary>
        [Tooltip("Bail thud: low and high motor, time constants s.")]
        public float rumbleBailLow = 0.9f;
        [Tooltip("Bail thud: low and high motor, time constants s.")]
        public float rumbleBailHigh = 0.4f;
        [Tooltip("Bail thud: low and high motor, time constants s.")]
        public float rumbleBailLowTau = 0.3f;
        [Tooltip("Bail thud: low and high motor, time constants s.")]
        public float rumbleBailHighTau = 0.1f;

        /// <summary>
        /// At 0.07 s, the knock falls to about 37% in 70 ms, against 0.18 s for a landing pulse.
        /// </summary>
        [Tooltip("Bonk knock (JIB_SPEC §3): low and high motor, time constant s (short and sharp: " +
                 "a knock, not a landing).")]
        public float rumbleBonkLow = 0.35f;
        [Tooltip("Bonk knock (JIB_SPEC §3): low and high motor, time constant s (short and sharp: " +
                 "a knock, not a landing).")]
        public float rumbleBonkHigh = 0.55f;
        [Tooltip("Bonk knock (JIB_SPEC §3): low and high motor, time constant s (short and sharp: " +
                 "a knock, not a landing).")]
        public float rumbleBonkTau = 0.07f;

        /// <summary>
        /// This is higher than sprayMinSpeed's 1 m/s, so a slow carve between 1 and 1.5 m/s shows
        /// spray but gives no rumble.
        /// </summary>
        [Tooltip("m/s on the surface below which carve and skid rumble is off.")]
        public float rumbleMinSpeed = 1.5f;

        /// <summary>
        /// Example: a fading pulse at 0.004 is sent as 0 instead.
        /// </summary>
        [Tooltip("Motor speeds below this snap to 0, so the pad is told zero once and not left " +
                 "holding a tiny value for ever.")]
        public float rumbleSnap = 0.005f;

        /// <summary>
        /// Example: at 0.06 s of smoothing, a layer switched fully on takes a few tenths of a
        /// second to settle rather than jumping in one frame.
        /// </summary>
        [Tooltip("s, smoothing of the continuous layers (carve pressure, skid, rail) so they do " +
                 "not click on and off.")]
        public float rumbleSmooth = 0.06f;

        // Caps: particles alive across the three budgets, and live segments of the track's ring.
        public const int MaxAlive = 1500;
        /// <summary>
        /// Both constants are static and compile-time, so Clone does not copy them and a tuning
        /// instance cannot change them.
        /// </summary>
        public const int MaxSegments = 4096;

        /// <summary>
        /// MemberwiseClone copies fields one by one. Every instance field here is a float or an
        /// int, so the copy shares nothing with the original and can be changed freely.
        /// </summary>
        public SnowFeedbackTuning Clone() { return (SnowFeedbackTuning)MemberwiseClone(); }
    }
}
