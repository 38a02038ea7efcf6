using System.Collections.Generic;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// The one conversion from scripted scenario output to adapter input.
    /// </summary>
    public static class FeedbackLabAdapter
    {
        /// <summary>
        /// A rig's own reading of its lifecycle, as the one enum the lab's
        /// adapter and state wiring agree on everywhere.
        /// </summary>
        public static RideState StateOf(RigState s)
        {
            switch (s)
            {
                case RigState.Airborne: return RideState.Airborne;
                case RigState.Grinding: return RideState.Grinding;
                case RigState.Buttering: return RideState.Buttering;
                case RigState.Bailed: return RideState.Bailed;
                // Any rig state without its own case, including ones added later, reads as
                // Grounded.
                default: return RideState.Grounded;
            }
        }

        /// <summary>
        /// The scenario at <paramref name="fps"/>, as adapter inputs: signals
        /// every layer reads, one-tick events raised once rather than re-read
        /// every frame their flags stay set on, the lifecycle the scenario was
        /// built in, and (on a bail) the speed the rig was thrown at.
        /// </summary>
        public static List<RideFeedbackInput> Frames(string scenario, int fps)
        {
            var script = ScriptedRigInput.Scenario(scenario, UnityEngine.Vector3.zero);
            if (script == null)
            {
                // An unknown scenario gives null rather than an empty list, so callers must check
                // before rendering.
                return null;
            }

            var frames = new List<RideFeedbackInput>();
            var latch = new RideFeedbackLatch();
            float dt = 1f / fps;
            // The loop below is inclusive, so a take has ticks + 1 frames. For example, 2 s at 60
            // fps gives 121 frames.
            int ticks = UnityEngine.Mathf.RoundToInt(script.Duration * fps);
            float prevCharge = 0f;
            for (int k = 0; k <= ticks; k++)
            {
                var ri = script.Sample(dt);
                // The first frame carries zero elapsed time, so nothing advances before the take's
                // first state is seen.
                var input = Fill(in ri, k == 0 ? 0f : dt);

                if (ri.evReset) latch.Raise(RideFeedbackEvents.Reset);
                if (ri.evTakeoff) latch.Raise(RideFeedbackEvents.Takeoff);
                // A pop is raised with the charge read on the previous tick, not this tick's.
                if (ri.evPopped) latch.RaisePopped(prevCharge);
                if (ri.evLanded)
                {
                    // The perpendicular landing speed falls back to the impact reading when it is
                    // zero or negative.
                    float vPerp = ri.landingVPerp > 0f ? ri.landingVPerp : ri.landingImpact;
                    latch.RaiseLanded(vPerp, ri.landingSketchy
                        ? LandingQuality.Sketchy : LandingQuality.Clean);
                }
                // The reason is clamped to 0..4 before the cast, so out-of-range codes land on the
                // end members.
                if (ri.evBailed) latch.RaiseBailed((BailReason)UnityEngine.Mathf.Clamp(ri.bailReason, 0, 4));
                if (ri.evPushed) latch.Raise(RideFeedbackEvents.Pushed);
                // The latch observes this tick's state before Take hands out the events, so both
                // see the same tick.
                latch.ObserveTick(input.state, input.grabHeld, ri.evReset);
                latch.Take(false, ref input);
                if (input.Has(RideFeedbackEvents.Bailed))
                {
                    // Only a frame that actually carries Bailed gets a bail speed, and that speed
                    // is the full 3D speed, not the along-surface one.
                    input.bailSpeed = ri.velocity.magnitude;
                }

                // This is updated after the pop check so the next tick sees this tick's charge.
                prevCharge = ri.popCharge;
                frames.Add(input);
            }
            return frames;
        }

        /// <summary>
        /// The measured signals of an ordinary run state, the same way a rig
        /// measures them: along-surface speed, edge angle about the gravity
        /// sample, slip and load factor about the heading and the surface
        /// normal. Contact flags default to "both", or airborne.
        /// </summary>
        public static RideFeedbackInput Fill(in RigInput r, float dt)
        {
            // Near-zero normals and headings fall back to world up and forward, so later
            // normalisation never divides by zero.
            var up = r.surfaceNormal.sqrMagnitude > 1e-6f
                ? r.surfaceNormal.normalized : UnityEngine.Vector3.up;
            var fwd = r.heading.sqrMagnitude > 1e-6f ? r.heading.normalized : UnityEngine.Vector3.forward;
            var right = UnityEngine.Vector3.Cross(up, fwd).normalized;
            var state = StateOf(r.state);
            bool air = state == RideState.Airborne;
            bool driveable = state == RideState.Grounded || state == RideState.Buttering;

            // Along-surface (gravity-perpendicular) speed: same number whether
            // the rig is driveable, grinding or buttering.
            Vector3 v = r.velocity;
            // The component along the normal is removed. A rig moving straight into the surface
            // therefore reads zero along-surface speed.
            Vector3 vSurf = v - UnityEngine.Vector3.Dot(v, up) * up;

            var s = new RideSignals();
            Vector3 wind = r.relativeWind.sqrMagnitude > 1e-8f
                ? r.relativeWind : -v;
            s.relativeWind = wind;
            // This is ½ · 1.27 · |wind|², so 10 m/s gives 63.5. LevelsCsv inverts it with the same
            // constant, and the two must change together.
            s.dynamicPressure = 0.5f * 1.27f * wind.sqrMagnitude;
            s.vParallel = air ? 0f : vSurf.magnitude;
            s.tuck01 = r.tuck01;
            if (r.hasRideSignals)
            {
                s.edgeAngle = r.edgeAngle;
                s.inclination = r.inclination;
                s.angulation = r.edgeAngle - r.inclination;
                s.slipAngle = r.slipAngle;
                s.sideSlipSpeed = r.sideSlipSpeed;
                s.loadFactor = r.loadFactor;
                s.bootDrag = r.bootDrag;
                s.skidState = (RideSkidState)r.skidState;
                s.contactState = (RideContactState)r.contactState;
                s.boardFlexNose = r.boardFlexNose;
                s.boardFlexTail = r.boardFlexTail;
                s.landingVPerp = r.landingVPerp;
                s.landingAlignError = r.landingYawError;
                s.bailTumbleRate = r.bailTumbleRate;
                s.bailAxis = r.bailAxis;
            }
            else
            {
                // This is the acceleration with gravity removed. A rig at rest reads (0, 9.81, 0),
                // which gives a load factor of 1.
                Vector3 nonGrav = r.acceleration - new Vector3(0f, -9.81f, 0f);
                float g = nonGrav.magnitude / 9.81f;
                s.loadFactor = air ? 0f : g;
                // Signed tilt of the slide plane, as a hill might read it.
                s.inclination = driveable
                    ? UnityEngine.Mathf.Atan2(UnityEngine.Vector3.Dot(nonGrav, right),
                        UnityEngine.Vector3.Dot(nonGrav, up)) * Mathf.Rad2Deg
                    : 0f;
                // Without rig signals the edge equals the inclination, and angulation stays at its
                // default.
                s.edgeAngle = s.inclination;
                float vRight = UnityEngine.Vector3.Dot(v, right);
                float vFwd = UnityEngine.Vector3.Dot(v, fwd);
                // Taking Abs of the forward speed keeps the slip angle within ±90°, with the same
                // sign whether riding forward or backward.
                s.slipAngle = driveable
                    ? UnityEngine.Mathf.Atan2(vRight, UnityEngine.Mathf.Abs(vFwd)) * Mathf.Rad2Deg
                    : 0f;
                s.sideSlipSpeed = driveable ? UnityEngine.Mathf.Abs(vRight) : 0f;
                s.contactState = air ? RideContactState.Airborne
                    : state == RideState.Grinding ? RideContactState.GrindRail : RideContactState.Both;
                // A brake above half counts as a locked skid. Anything at or below half counts as
                // no skid.
                s.skidState = r.brake > 0.5f ? RideSkidState.Locked : RideSkidState.None;
            }
            // This overwrites both contact flags in either branch, so they follow only whether the
            // rig is airborne.
            s.contactNose = s.contactTail = !air;
            // This is 9.81 scaled by the cosine of the surface tilt. A 30° slope gives about 8.50,
            // and an overhang is clamped to 0.
            s.normalGravity = driveable ? 9.81f * Mathf.Max(0f, UnityEngine.Vector3.Dot(Vector3.up, up)) : 0f;
            // Spin readings only while airborne, as the rig reports them.
            s.spinRate = air ? r.airYawRate : 0f;

            return new RideFeedbackInput
            {
                dt = dt,
                state = state,
                signals = s,
                position = r.rootPosition,
                velocity = v,
                heading = fwd,
                surfaceNormal = up,
                forwardSpeed = r.forwardSpeed,
                brake = r.brake,
                grabHeld = r.grab,
                paused = false,
                railSpeed = state == RideState.Grinding ? v.magnitude : 0f,
            };
        }
    }
}
