/*
 * A plain value struct with no behaviour of its own: one step's physical readings, grouped as edge
 * and skid, load and board flex, bail tumble, nose and tail contact, landing, spin and tuck, and
 * air flow.
 */
using UnityEngine;

namespace NorvaLor
{
    /// <summary>
    /// The physical signals RiderController.UpdateSignals publishes each step for the feedback and
    /// the rig (angles in degrees, speeds in m/s).
    /// </summary>
    public struct RideSignals
    {
        public float edgeAngle;
        public float inclination;
        public float angulation;
        public float slipAngle;
        public float sideSlipSpeed;
        /// <summary>
        /// An enum whose leading values are cast by number to the rig's SkidState, so its order
        /// matters.
        /// </summary>
        public RideSkidState skidState;
        public float normalForce;
        public float loadFactor;
        public float turnCurvature;
        public float boardFlexNose;
        public float boardFlexTail;
        public float bootDrag;
        public float bailTumbleRate;
        public Vector3 bailAxis;
        /// <summary>
        /// Nose and tail each come as a contact flag with a matching gap reading below.
        /// </summary>
        public bool contactNose;
        public bool contactTail;
        public float gapNose;
        public float gapTail;
        /// <summary>
        /// Cast by number to the rig's ContactState.
        /// </summary>
        public RideContactState contactState;
        public float landingVPerp;
        public float landingEFH;
        public float landingAlignError;
        public float spinRate;
        public float tuck01;
        public Vector3 relativeWind;
        public float dynamicPressure;
        public float vParallel;
        public float lateralAccel;
        public float normalGravity;
    }
}
