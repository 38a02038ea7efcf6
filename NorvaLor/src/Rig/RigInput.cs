using UnityEngine;

namespace NorvaLor.Rig
{
    /// <summary>
    /// A default RigInput leaves heading and surfaceNormal at zero and timeToImpact at 0; Idle
    /// supplies usable values.
    /// </summary>
    public struct RigInput
    {
        public RigState state;

        // Pose. rootPosition is the board root position.
        public Vector3 rootPosition;
        public Vector3 heading;
        public Vector3 surfaceNormal;

        // Velocities.
        public Vector3 velocity;
        /// <summary>世界系加速度。</summary>
        public Vector3 acceleration;

        // Raw engine reads.
        public float yawRate;
        public float forwardSpeed;
        public float steer;         // [-1,1]
        public float brake;         // [0,1]
        public float popCharge;     // [0,1]
        public bool grab;
        public int grabId;
        public float airTime;       // t within the current air segment
        /// <summary>
        /// Idle sets this to positive infinity; a default RigInput has 0 here.
        /// </summary>
        public float timeToImpact;  // seconds until the surface enters the feet

        // Air spin.
        public float airYaw;
        public float airYawRate;

        // Butter and rail.
        public float butterTime;
        public Vector3 railDirection;

        // One-frame events.
        public bool evReset;
        public bool evTakeoff;
        public bool evPopped;
        public bool evLanded;
        public bool evPushed;
        public bool evBailed;
        public float landingImpact;
        public bool landingSketchy;
        public bool hasRideSignals;

        // Edge and contact signals.
        public float inclination;
        public float edgeAngle;
        public float slipAngle;
        public float sideSlipSpeed;
        public float loadFactor;
        public float bootDrag;
        public SkidState skidState;
        public ContactState contactState;
        public float boardFlexNose;
        public float boardFlexTail;   // 0 = no visible flex, 1 = max on the relevant end
        public float tuck01;       // 0=normal, 1=tucked
        public Vector3 relativeWind;
        public float landingVPerp; // m/s, downward, at first contact
        public float landingYawError; // rad, board yaw minus velocity yaw
        public float timeToLip;       // seconds until the lip; inf if unknown
        public float railEntryYaw;    // rad, board yaw minus rail direction at entry
        public Vector3 landingNormal; // the surface the board is settling onto
        /// <summary>
        /// Every int and enum field defaults to 0.
        /// </summary>
        public int bailReason;        // 0 = none

        // Free-bail inputs.
        public float bailTumbleRate;  // rad/s, angular velocity about bailAxis
        public Vector3 bailAxis;      // unit, the tumble pivot

        // Trick-modulation signals (default 0 = no modulation).
        public float shifty;
        public float tweak;
        /// <summary>招式信号有效。</summary>
        public bool hasTrickSignals;
        /// <summary>板的偏航角。</summary>
        public float boardYaw;
        public RigSlide slide;
        public bool railHopping;
        public float railHop01;
        /// <summary>黄油转体的偏航。</summary>
        public float butterSpinYaw;
        /// <summary>展示模式编号。</summary>
        public int showcase;
        public float showcaseMood;
        public float showcaseTime;

        // 板下的雪。
        public bool hasSnowUnderBoard;
        public Vector3 snowUnderBoard;
        public bool grindSnow;

        /// <summary>grindProfile 是否有效。</summary>
        public bool hasGrindProfile;
        /// <summary>
        /// Only read this when hasGrindProfile is set, and then only the first grindProfileCount
        /// entries.
        /// </summary>
        public Vector3[] grindProfile; // world space

        /// <summary>grindProfile 的实际样本数，数组可能大于它。</summary>
        public int grindProfileCount;

        public float grindProfileStep;

        public Vector3 grindRootOffset;

        /// <summary>Build an input with every signal at its idle default (facing forward,
        /// no velocity).</summary>
        public static RigInput Idle(Vector3 position)
        {
            // Every field not listed stays zero, false or null, including grindProfile and every
            // event flag.
            return new RigInput
            {
                state = RigState.Grounded,
                rootPosition = position,
                heading = Vector3.forward,
                surfaceNormal = Vector3.up,
                timeToImpact = float.PositiveInfinity,
            };
        }
    }
}
