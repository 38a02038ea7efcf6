using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// One frame of the ride as the sound, snow and rumble read it: the rider's state and signals,
    /// where and how fast, the frame's events and what each event carries.
    /// </summary>
    public struct RideFeedbackInput
    {
        public float dt;
        public RideState state;
        public RideSignals signals;
        public Vector3 position;
        public Vector3 velocity;
        public Vector3 heading;
        public Vector3 surfaceNormal;
        public float forwardSpeed;
        public float brake;
        public bool grabHeld;
        public bool paused;
        public float railSpeed;
        public bool grindSnow;
        public Vector3 gapOrigin;
        public bool gapOriginValid;

        public RideFeedbackEvents events;
        public float bailSpeed;
        public float landingSpeed;
        public LandingQuality landingQuality;
        public float popStrength;
        public BailReason bailReason;
        public int points;
        public Vector3 bonkPoint;
        public bool bonkTree;

        // The butter's contact on the snow, when the rig feeds it.
        public Vector3 contactPoint;
        public float contactWeight;
        public Vector3 contactAlong;

        public float Speed => velocity.magnitude;

        public bool Has(RideFeedbackEvents e) => (events & e) != 0;
    }
}
