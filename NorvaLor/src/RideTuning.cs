/*
 * Holds the tunable numbers for the body, ground probe, carving, jumping, air, landing, pushing,
 * buttering, rails, the trick stick and bailing as one editable Unity asset. The class has no
 * methods. Every value is a public serialized field with a default, so a new asset starts from
 * these defaults and inspector edits are stored in the asset. Anything that references the same
 * asset shares one set of values, and changes made while playing in the editor stay in the asset.
 */
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// Adds an entry under the editor's Create menu that makes a new asset with the file name
    /// RideTuning.
    /// </summary>
    [CreateAssetMenu(menuName = "Nature's Keeper/Ride Tuning", fileName = "RideTuning")]
    public class RideTuning : ScriptableObject
    {
        /// <summary>
        /// Header attributes only group fields in the inspector; they change no value.
        /// </summary>
        [Header("Body")]
        public float mass = 75f;

        [Tooltip("Optional downforce toward the surface. Off by default so lips are never glued.")]
        public float downforce;

        [Header("Ground probe")]
        public float probeRadius = 0.18f;
        public float groundTolerance = 0.25f;
        public float maxGroundAngle = 55f;
        public float contactHysteresis = 0.08f;

        [Header("Carving")]
        public float yawRateSlow = 90f;
        public float yawRateFast = 45f;
        public float yawSlowSpeed = 3f;
        public float yawFastSpeed = 19.3f;
        public float pivotRate = 45f;
        public float grip = 6f;
        public float maxGripAccel = 14f;
        public float rollingResistance = 0.2f;

        [Tooltip("Linear snow/air drag (1/s). Not in the original plan: keeps the 9–10° street in the 5–12 m/s rail window.")]
        public float snowDrag = 0.12f;

        public float brakeAccel = 8f;
        /// <summary>
        /// The default softSpeed of 18 sits below the default maxSpeed of 27.2.
        /// </summary>
        public float softSpeed = 18f;
        public float softDrag = 1.5f;
        public float maxSpeed = 27.2f;

        [Header("Jump")]
        public float maxCharge = 0.45f;
        /// <summary>
        /// popMin of 3.5 and popMax of 5.5 form a rising pair by default. Nothing here stops an
        /// inspector edit from swapping them.
        /// </summary>
        public float popMin = 3.5f;
        public float popMax = 5.5f;
        public float coyoteTime = 0.1f;
        public float releaseBuffer = 0.12f;
        public float takeoffSuppression = 0.12f;

        [Header("Air")]
        public float airYawMax = 360f;
        public float airYawAccel = 1440f;
        public float airYawDecel = 1080f;

        [Header("Landing")]
        public float landingAssistMax = 15f;
        /// <summary>
        /// The defaults keep the clean pair (20 and 8) below the sketchy pair (45 and 12).
        /// </summary>
        public float cleanError = 20f;
        public float cleanImpact = 8f;
        public float sketchyError = 45f;
        public float sketchyImpact = 12f;
        public float sketchySpeedLoss = 0.15f;
        public float landingAngleMinSpeed = 2f;
        public float landingHold = 0.15f;

        [Header("Push")]
        public int pushCharges = 3;
        public float pushDeltaV = 3.31f;
        public float pushSpeedCap = 6f;
        public float pushCooldown = 0.35f;
        public float pushRegen = 2f;

        [Header("Butter")]
        public float butterMinSpeed = 3f;

        [Tooltip("Was 10; the street rides at 8 to 12 m/s (TRICKS_SPEC §5).")]
        public float butterMaxSpeed = 14f;

        public float butterGripScale = 0.6f;
        public float butterRearmDistance = 2f;

        [Tooltip("A scoring butter holds the combo open this long (was 2 s).")]
        public float butterSuspendCap = 3f;

        [Tooltip("Steer past this share of full deflection spins the board in a butter; less steers the line.")]
        public float butterSpinThreshold = 0.5f;

        [Tooltip("deg/s at full steer.")]
        public float butterSpinRate = 270f;

        [Tooltip("deg/s the board settles to the nearer riding direction when the butter spin is let go.")]
        public float butterSettleRate = 360f;

        [Tooltip("deg: let go within this of a riding direction it settles; further off it skids and loses speed.")]
        public float butterSettleWindow = 45f;

        public float butterSkidSpeedLoss = 0.3f;

        [Header("Rail")]
        public float railMinSpeed = 3f;
        public float railMaxAngle = 35f;
        public float railMaxVerticalSpeed = 1f;
        public float railSnapTime = 0.12f;
        public float railFriction = 0.3f;
        public float railRecaptureLockout = 0.2f;

        [Tooltip("s, a pop with Rail held: a hop that stays on the rail and locks on again (TRICKS_SPEC §4; spec 0.3 s).")]
        public float railHopTime = 0.25f;

        [Tooltip("Steer past this in a hop turns the board to the next slide.")]
        public float railHopSteer = 0.3f;
        public float railHopTurnRate = 720f;

        [Tooltip("deg/s the board turns back from a slide across the rail after it, with no steer.")]
        public float railExitAssistRate = 720f;

        [Tooltip("A spin out starts at this share of the full spin speed (steer held at the pop off a rail).")]
        public float railSpinHeadStart = 1f;

        [Header("Trick stick")]
        [Tooltip("The right stick past this picks a grab, a press, a nose or tail slide, a nose butter.")]
        public float trickStickThreshold = 0.5f;

        [Header("Bail")]
        public float crashImpactSpeed = 7f;
    }
}
