/*
 * Maps each tuning value's path to a TuningHint built by H, holding a readable label, a unit and a
 * min-max range. Ride, Tricks, Camera and Fabric are separate dictionaries, one for each group of
 * values. The Fabric keys match the FabricTuning field names, and its "tuning" entry is the path
 * that FabricTuning.OnChanged checks. Entries with NaN for both bounds are the "air" and "trick"
 * camera keys that prefix dotted paths such as air.angle, plus the Fabric "tuning" choice.
 */
using System.Collections.Generic;

namespace NorvaLor
{
    /// <summary>
    /// Measured readings for each tuning value, shown next to its field so a number
    /// is felt rather than guessed: how far it reaches, how fast it moves, what it
    /// weighs.  Keyed by the value's path.
    /// </summary>
    public static class TuningLabels
    {
        // metres for distances, s for times, m/s for speeds, 1/s for gains;
        // pts a score awarded, x a multiplier, share a 0-1 fraction
        static TuningHint H(string label, string unit, float min, float max)
            => new TuningHint(label, unit, min, max);

        /// <summary>
        /// Each range bounds one value on its own. Paired values such as yawSlowSpeed (0 to 10) and
        /// yawFastSpeed (5 to 30), popMin (0 to 10) and popMax (0 to 12), or butterMinSpeed (0 to
        /// 10) and butterMaxSpeed (2 to 20) are bounded separately, so their ranges overlap. Share
        /// values mostly run from 0 to 1, but butterGripScale reaches 1.5. pushCharges is a plain
        /// count from 0 to 6 with an empty unit.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> Ride =
            new Dictionary<string, TuningHint>
            {
                { "mass", H("Rider weight", "kg", 40, 120) },
                { "probeRadius", H("Ground feeler size", "m", 0.05f, 0.4f) },
                { "groundTolerance", H("Stick-to-snow distance", "m", 0, 0.6f) },
                { "maxGroundAngle", H("Steepest rideable slope", "deg", 30, 80) },
                { "contactHysteresis", H("Ground contact grace", "s", 0, 0.3f) },
                { "yawRateSlow", H("Turn speed, going slow", "deg/s", 20, 200) },
                { "yawRateFast", H("Turn speed, going fast", "deg/s", 10, 150) },
                { "yawSlowSpeed", H("Slow means up to", "m/s", 0, 10) },
                { "yawFastSpeed", H("Fast means from", "m/s", 5, 30) },
                { "pivotRate", H("Turn speed, nearly stopped", "deg/s", 0, 180) },
                { "grip", H("Edge grip (less = slide)", "1/s", 0, 20) },
                { "maxGripAccel", H("Edge grip limit", "m/s²", 0, 40) },
                { "rollingResistance", H("Rolling resistance", "m/s²", 0, 1) },
                { "snowDrag", H("Snow and air drag", "1/s", 0, 0.5f) },
                { "brakeAccel", H("Brake strength", "m/s²", 0, 20) },
                { "softSpeed", H("Extra drag starts at", "m/s", 5, 30) },
                { "softDrag", H("Extra drag above that", "1/s", 0, 5) },
                { "maxSpeed", H("Top speed", "m/s", 10, 40) },
                { "downforce", H("Pull toward the snow", "m/s²", 0, 20) },
                { "maxCharge", H("Crouch time to full pop", "s", 0.1f, 1.5f) },
                { "popMin", H("Pop, tapped", "m/s", 0, 10) },
                { "popMax", H("Pop, fully charged", "m/s", 0, 12) },
                { "coyoteTime", H("Late pop after the lip", "s", 0, 0.3f) },
                { "releaseBuffer", H("Early pop remembered for", "s", 0, 0.4f) },
                { "takeoffSuppression", H("Takeoff: no landing for", "s", 0, 0.4f) },
                { "airYawMax", H("Spin speed", "deg/s", 90, 900) },
                { "airYawAccel", H("Spin wind-up", "deg/s²", 0, 4000) },
                { "airYawDecel", H("Spin stop", "deg/s²", 0, 4000) },
                { "landingAssistMax", H("Landing straightens by", "deg", 0, 45) },
                { "cleanError", H("Clean: off line up to", "deg", 0, 60) },
                { "cleanImpact", H("Clean: impact up to", "m/s", 0, 20) },
                { "sketchyError", H("Sketchy: off line up to", "deg", 0, 90) },
                { "sketchyImpact", H("Sketchy: impact up to", "m/s", 0, 25) },
                { "sketchySpeedLoss", H("Sketchy: speed lost", "share", 0, 1) },
                { "landingAngleMinSpeed", H("Landing angle judged above", "m/s", 0, 6) },
                { "landingHold", H("Landing counts after", "s", 0, 0.5f) },
                { "pushCharges", H("Pushes stored", "", 0, 6) },
                { "pushDeltaV", H("Speed per push", "m/s", 0, 5) },
                { "pushSpeedCap", H("No pushing above", "m/s", 0, 15) },
                { "pushCooldown", H("Time between pushes", "s", 0, 1.5f) },
                { "pushRegen", H("Time to win a push back", "s", 0, 6) },
                { "butterMinSpeed", H("Butter from", "m/s", 0, 10) },
                { "butterMaxSpeed", H("Butter up to", "m/s", 2, 20) },
                { "butterGripScale", H("Grip while buttering", "share", 0, 1.5f) },
                { "butterRearmDistance", H("Next butter after", "m", 0, 10) },
                { "butterSuspendCap", H("Butter holds the combo for", "s", 0, 6) },
                { "butterSpinThreshold", H("Butter spin: steer past", "share", 0, 1) },
                { "butterSpinRate", H("Butter spin speed", "deg/s", 0, 720) },
                { "butterSettleRate", H("Butter spin let go: settles at", "deg/s", 0, 1080) },
                { "butterSettleWindow", H("Butter spin settles within", "deg", 0, 90) },
                { "butterSkidSpeedLoss", H("Butter spin let go off line: speed lost", "share", 0, 1) },
                { "railMinSpeed", H("Rail: slowest speed", "m/s", 0, 10) },
                { "railMaxAngle", H("Rail: widest approach", "deg", 0, 90) },
                { "railMaxVerticalSpeed", H("Rail: catch if rising under", "m/s", 0, 4) },
                { "railSnapTime", H("Snap onto the rail in", "s", 0, 0.5f) },
                { "railFriction", H("Rail friction", "m/s²", 0, 3) },
                { "railRecaptureLockout", H("Same rail again after", "s", 0, 1) },
                { "railHopTime", H("Rail hop lasts", "s", 0.1f, 0.6f) },
                { "railHopSteer", H("Rail hop: turns with steer past", "share", 0, 1) },
                { "railHopTurnRate", H("Rail hop: turn speed", "deg/s", 90, 1440) },
                { "railExitAssistRate", H("Off a boardslide: turns back at", "deg/s", 0, 1440) },
                { "railSpinHeadStart", H("Spin off a rail: head start", "share", 0, 1) },
                { "trickStickThreshold", H("Trick stick counts past", "share", 0.1f, 0.95f) },
                { "crashImpactSpeed", H("Crash: wall hit faster than", "m/s", 2, 20) },
            };

        /// <summary>
        /// Per-event awards use pts and rates use pts/s. Some unit strings add a reference, such as
        /// "share of flight" for grabSpinShare and "s of landing" for linkWindow. Duration limits
        /// come in counts-from and counts-up-to pairs (grab, rail, butter) with separate ranges.
        /// bonks runs from 0 to 1 with an empty unit, like the camera on/off switches.
        /// maxMultiplier starts at 1 rather than 0.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> Tricks =
            new Dictionary<string, TuningHint>
            {
                { "spinPer180", H("Spin: points per 180", "pts", 0, 400) },
                { "grab", H("Grab: points", "pts", 0, 400) },
                { "grabPerSecond", H("Grab: points per second held", "pts/s", 0, 400) },
                { "grabMaxHold", H("Grab: counts up to", "s", 0, 4) },
                { "grabMinHold", H("Grab: counts from", "s", 0, 1) },
                { "grabSpinShare", H("Spun while grabbed for", "share of flight", 0, 1) },
                { "grabSpinBonus", H("...adds the spin's points by", "share", 0, 2) },
                { "railBase", H("Slide: points", "pts", 0, 400) },
                { "railPerSecond", H("Slide: points per second", "pts/s", 0, 400) },
                { "railMinDuration", H("Slide: counts from", "s", 0, 1) },
                { "railMaxDuration", H("Slide: counts up to", "s", 0, 8) },
                { "slideAcross", H("Boardslide: extra", "pts", 0, 200) },
                { "slidePress", H("Nose or tail press: extra", "pts", 0, 200) },
                { "slideNoseTail", H("Noseslide or tailslide: extra", "pts", 0, 200) },
                { "railSpinPer90", H("Spin on or off a rail: per 90", "pts", 0, 200) },
                { "butterPerSecond", H("Butter: points per second", "pts/s", 0, 300) },
                { "butterNoseScale", H("Nose butter: points by", "×", 0.5f, 3) },
                { "butterSpinPer180", H("Butter spin: points per 180", "pts", 0, 400) },
                { "butterMinDuration", H("Butter: counts from", "s", 0, 2) },
                { "butterMaxDuration", H("Butter: counts up to", "s", 0, 8) },
                { "bonks", H("Bonks (off: small things are obstacles)", "", 0, 1) },
                { "bonk", H("Bonk: points", "pts", 0, 400) },
                { "newSpot", H("New spot: first use of a kind of object", "pts", 0, 400) },
                { "bonkReach", H("Bonk: reach of the board", "m", 0.1f, 1.5f) },
                { "bonkBelow", H("Bonk: board may pass under the top by", "m", 0, 0.6f) },
                { "bonkKick", H("Bonk: kick upward", "m/s", 0, 5) },
                { "linkBonus", H("Link bonus", "pts", 0, 200) },
                { "linkWindow", H("Butter links if begun within", "s of landing", 0, 2) },
                { "cleanLandingBonus", H("Clean landing bonus", "pts", 0, 200) },
                { "graceTime", H("Combo banks after", "s", 0.2f, 5) },
                { "maxMultiplier", H("Multiplier up to", "×", 1, 5) },
            };

        /// <summary>
        /// The jump and trick cameras each have an on/off key with an empty unit (airSwing,
        /// trickCamera), a header key with a NaN range ("air", "trick") and dotted child keys under
        /// that header. sideOffset can go negative, down to -2, and orbitScreenX runs symmetrically
        /// from -0.8 to 0.8. Most smoothing times under air and trick start above zero (0.02 or
        /// 0.05), while positionSmoothTime may be 0.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> Camera =
            new Dictionary<string, TuningHint>
            {
                { "distance", H("Distance behind", "m", 2, 10) },
                { "height", H("Height", "m", 0.5f, 6) },
                { "sideOffset", H("Side offset (heel side)", "m", -2, 3) },
                { "lookAhead", H("Look ahead", "m", 0, 10) },
                { "positionSmoothTime", H("Follow smoothing", "s", 0, 0.5f) },
                { "directionSharpness", H("Turn-with-rider speed", "1/s", 0.5f, 12) },
                { "fieldOfView", H("Field of view", "deg", 40, 100) },

                { "airSwing", H("Jump camera on", "", 0, 1) },
                { "air", H("Jump camera", "", float.NaN, float.NaN) },
                { "air.angle", H("Swing to the side", "deg", 0, 120) },
                { "air.delay", H("Swing starts after", "s", 0, 0.6f) },
                { "air.minFlight", H("Only flights longer than", "s", 0, 2) },
                { "air.outSmooth", H("Swing-out smoothing", "s", 0.02f, 1) },
                { "air.backSmooth", H("Swing-back smoothing", "s", 0.02f, 1) },
                { "air.backLead", H("Swing back before landing", "s", 0, 1.5f) },
                { "air.distanceScale", H("Distance at full swing", "share", 0.3f, 1.5f) },
                { "air.riseScale", H("Height at full swing", "share", 0, 1.5f) },
                { "air.lookAheadScale", H("Look ahead at full swing", "share", 0, 1.5f) },

                { "trickCamera", H("Trick camera on", "", 0, 1) },
                { "trick", H("Trick camera", "", float.NaN, float.NaN) },
                { "trick.speedFrom", H("Speed: draws back from", "m/s", 0, 20) },
                { "trick.speedTo", H("Speed: fully back at", "m/s", 5, 30) },
                { "trick.speedDistance", H("Speed: extra distance", "m", 0, 1.5f) },
                { "trick.speedFov", H("Speed: wider view", "deg", 0, 12) },
                { "trick.speedSmooth", H("Speed: smoothing", "s", 0.1f, 3) },
                { "trick.slideAngle", H("Slide: round to the side", "deg", 0, 90) },
                { "trick.slideDistanceScale", H("Slide: distance", "share", 0.5f, 1.5f) },
                { "trick.slideRiseScale", H("Slide: height", "share", 0, 1.5f) },
                { "trick.slideShortest", H("Slide: no move if it can last under", "s", 0, 2) },
                { "trick.slideFull", H("Slide: full move if it can last", "s", 0.1f, 3) },
                { "trick.slideInSmooth", H("Slide: move-in smoothing", "s", 0.05f, 1) },
                { "trick.slideOutSmooth", H("Slide: way-home smoothing", "s", 0.05f, 1) },
                { "trick.slideHold", H("Slide: stays after the exit", "s", 0, 1) },
                { "trick.butterAngle", H("Butter: round to the side", "deg", 0, 90) },
                { "trick.butterDistanceScale", H("Butter: distance", "share", 0.5f, 1.5f) },
                { "trick.butterRiseScale", H("Butter: height", "share", 0, 1.5f) },
                { "trick.butterLookAheadScale", H("Butter: look ahead", "share", 0, 1.5f) },
                { "trick.butterDelay", H("Butter: moves after", "s", 0, 1) },
                { "trick.butterInSmooth", H("Butter: move-in smoothing", "s", 0.05f, 1) },
                { "trick.butterOutSmooth", H("Butter: way-home smoothing", "s", 0.05f, 1) },
                { "trick.hopDistanceScale", H("Short air: distance", "share", 0.5f, 1.2f) },
                { "trick.hopRiseScale", H("Short air: height", "share", 0.3f, 1.2f) },
                { "trick.hopDelay", H("Short air: pulls in after", "s", 0, 0.5f) },
                { "trick.hopSmooth", H("Short air: smoothing", "s", 0.05f, 1) },
                { "trick.sideDecideBy", H("Jump: side chosen by", "s", 0, 1) },
                { "trick.sideSmooth", H("Jump: move to the side smoothing", "s", 0.05f, 1) },
                { "trick.landSoft", H("Landing: no punch up to", "m/s", 0, 12) },
                { "trick.landHard", H("Landing: full punch at", "m/s", 1, 20) },
                { "trick.landDip", H("Landing: dip", "m", 0, 0.3f) },
                { "trick.landFov", H("Landing: wider view", "deg", 0, 8) },
                { "trick.landTime", H("Landing: punch lasts", "s", 0.05f, 1) },
                { "trick.landAttack", H("Landing: deepest after", "s", 0.01f, 0.5f) },
                { "trick.bailDistanceScale", H("Bail: distance", "share", 0.8f, 2) },
                { "trick.bailRiseScale", H("Bail: height", "share", 0.5f, 2) },
                { "trick.bailFov", H("Bail: wider view", "deg", 0, 15) },
                { "trick.bailFollowSmooth", H("Bail: follow smoothing", "s", 0.05f, 1) },
                { "trick.bailTurnSharpness", H("Bail: turn-with-slide speed", "1/s", 0.2f, 12) },
                { "trick.bailSmooth", H("Bail: move-in smoothing", "s", 0.05f, 2) },
                { "trick.startHold", H("Start: front view held", "s", 0, 2) },
                { "trick.startMove", H("Start: move to the chase", "s", 0.3f, 4) },
                { "trick.startAngle", H("Start: round from behind", "deg", 0, 180) },
                { "trick.startDistance", H("Start: distance", "m", 1, 6) },
                { "trick.startHeight", H("Start: height", "m", 0.3f, 3) },
                { "trick.startLookHeight", H("Start: looks at height", "m", 0.2f, 2) },
                { "trick.startCut", H("Start: input cuts it in", "s", 0.05f, 1.5f) },
                { "trick.orbitLead", H("Results: starts round from the chase", "deg", 0, 180) },
                { "trick.orbitRate", H("Results: orbit speed", "deg/s", 0, 40) },
                { "trick.orbitDistance", H("Results: distance", "m", 1, 6) },
                { "trick.orbitHeight", H("Results: height", "m", 0.3f, 3) },
                { "trick.orbitLookHeight", H("Results: looks at height", "m", 0.2f, 2) },
                { "trick.orbitScreenX", H("Results: rider across the screen", "share", -0.8f, 0.8f) },
                { "trick.orbitSmooth", H("Results: move-in smoothing", "s", 0.1f, 3) },
            };

        /// <summary>
        /// The keys other than "tuning" are the ten FabricTuning number fields. The spring, wind
        /// and gust values carry an empty unit, and liftTravel alone is a multiplier. The stiffness
        /// ranges differ by garment part: hem 0.3 to 5, anorak 1 to 10, sleeves and legs 0.5 to 8.
        /// </summary>
        public static readonly Dictionary<string, TuningHint> Fabric =
            new Dictionary<string, TuningHint>
            {
                { "tuning", H("Garment tuning", "", float.NaN, float.NaN) },
                { "liftStiffness", H("Hem: spring back", "", 0.3f, 5) },
                { "liftTravel", H("Hem: how far it rides up", "×", 0.1f, 1.5f) },
                { "panelStiffness", H("Anorak: spring back", "", 1, 10) },
                { "panelSuction", H("Anorak: flap in the wind", "", 0, 1) },
                { "panelGust", H("Anorak: gusts", "", 0, 1) },
                { "bellStiffness", H("Sleeves, legs: spring back", "", 0.5f, 8) },
                { "bellDrag", H("Sleeves, legs: damping", "", 0.1f, 2) },
                { "bellGust", H("Sleeves, legs: gusts", "", 0, 1.5f) },
                { "bellAir", H("Sleeves, legs: wind", "", 0, 2) },
                { "gatherAir", H("Sleeve gathers: wind", "", 0, 2) },
            };
    }
}
