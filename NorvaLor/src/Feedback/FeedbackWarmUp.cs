/*
 * Builds, on first use, a fixed array of synthetic RideFeedbackInput frames at 60 fps that step
 * through the ride states and events in a scripted order. A private Builder appends frames to a
 * list. Every helper first calls Make, which advances a shared position along +Z by speed/Fps and
 * fills in the signals common to that state. The helper then sets the fields for its own case,
 * putting any event, pop or points on the first frame of its run only. Build writes the script and
 * returns the list as an array. Source hands out a single frame through IRideFeedbackSource.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Feedback
{
    /// <summary>
    /// A fixed set of ride feedback frames for warming up the feedback: a carve both ways,
    /// a skid, a pivot, a brake, a push, air with a grab, landings, a bonk on a tree, a rail,
    /// a butter, scores, a bail and its tumble, a pause, a reset and a finished run.
    /// </summary>
    public static class FeedbackWarmUp
    {
        /// <summary>Frames per second of the warm-up stream.</summary>
        public const float Fps = 60;
        /// <summary>
        /// The starting point is 1000 units below the origin. Builder.pos accumulates from here.
        /// </summary>
        static readonly Vector3 Origin = new Vector3(0, -1000, 0);

        static RideFeedbackInput[] frames;
        /// <summary>
        /// The first read runs Build, and later reads return that same array.
        /// </summary>
        public static RideFeedbackInput[] Frames => frames ?? (frames = Build());

        sealed class Builder
        {
            readonly List<RideFeedbackInput> list;
            Vector3 pos = Origin;

            public Builder(List<RideFeedbackInput> l) { list = l; }

            /// <summary>
            /// Velocity is always along +Z at the given speed, and position moves by one frame's
            /// step; at speed 12 that is 0.2 per frame. dynamicPressure is 0.5·1.270·v², which
            /// gives 91.44 at 12. Airborne frames zero vParallel, load and normal gravity and clear
            /// both contacts. Grinding gets Distributed contact, and every other state gets
            /// Planing. The gap origin is set to the current position.
            /// </summary>
            RideFeedbackInput Make(float speed, RideState state)
            {
                var vel = new Vector3(0, 0, speed);
                pos += vel * (1f / Fps);
                var s = new RideSignals
                {
                    vParallel = state == RideState.Airborne ? 0f : speed,
                    relativeWind = -vel, dynamicPressure = 0.5f * 1.270f * speed * speed,
                    contactNose = state != RideState.Airborne,
                    contactTail = state != RideState.Airborne,
                    contactState = state == RideState.Airborne ? RideContactState.Airborne
                        : state == RideState.Grinding ? RideContactState.Distributed : RideContactState.Planing,
                    loadFactor = state == RideState.Airborne ? 0f : 1f,
                    normalGravity = state == RideState.Airborne ? 0f : 9.81f,
                };
                return new RideFeedbackInput
                {
                    dt = 1f / Fps, state = state, signals = s,
                    position = pos, velocity = vel, heading = Vector3.forward, surfaceNormal = Vector3.up,
                    forwardSpeed = speed, gapOrigin = pos, gapOriginValid = true,
                };
            }
            /// <summary>
            /// Adds n grounded frames. edge feeds both edgeAngle and inclination, and lateralAccel
            /// is 9.81·tan|edge|, so 30° gives about 5.66. side adds an X component to velocity
            /// only; position still advances along Z in Make. When n is 0, nothing is added,
            /// including the event.
            /// </summary>
            public void Ground(int n, float speed, float edge = 2, float slip = 0, float side = 0, float load = 1,
                               float boot = 0, RideSkidState skid = RideSkidState.Carve, float brake = 0,
                               RideFeedbackEvents ev = RideFeedbackEvents.None, float pop = 0, int points = 0)
            {
                for (int i = 0; i < n; i++)
                {
                    var f = Make(speed, RideState.Grounded);
                    f.signals.edgeAngle = edge; f.signals.inclination = edge; f.signals.slipAngle = slip;
                    f.signals.sideSlipSpeed = side; f.signals.loadFactor = load; f.signals.bootDrag = boot; f.signals.skidState = skid;
                    f.signals.lateralAccel = 9.81f * Mathf.Tan(Mathf.Abs(edge) * Mathf.Deg2Rad);
                    f.velocity += new Vector3(side, 0, 0);
                    f.brake = brake;
                    if (i == 0) { f.events = ev; f.popStrength = pop; f.points = points; }
                    list.Add(f);
                }
            }
            /// <summary>
            /// Edits the last frame in the list, so it must follow at least one add. The bonk point
            /// is 0.3 to the side and 0.9 above that frame's position, and the edited frame is
            /// written back into the last slot.
            /// </summary>
            public void MarkBonk(bool tree)
            {
                var f = list[list.Count - 1];
                f.bonkPoint = f.position + new Vector3(0.3f, 0.9f, 0);
                f.bonkTree = tree;
                list[list.Count - 1] = f;
            }
            /// <summary>
            /// Vertical velocity is +2 for the first n/2 frames and -3 after. Because of integer
            /// division, n=3 gives one rising frame and two falling, and n=1 gives only a falling
            /// frame. Both gaps are fixed at 1.5.
            /// </summary>
            public void Air(int n, float speed, float spin, bool grab = false, RideFeedbackEvents ev = RideFeedbackEvents.None)
            {
                // Rising for the first half, falling after.
                for (int i = 0; i < n; i++)
                {
                    var f = Make(speed, RideState.Airborne);
                    f.signals.spinRate = spin;
                    f.signals.gapNose = f.signals.gapTail = 1.5f;
                    f.grabHeld = grab;
                    f.velocity += new Vector3(0, i < n / 2 ? 2f : -3f, 0);
                    if (i == 0) f.events = ev;
                    list.Add(f);
                }
            }
            /// <summary>
            /// A single grounded frame at a fixed speed of 8. It carries Landed with the given
            /// perpendicular speed and quality, a load of 2.5 and a tail flex of 6.
            /// </summary>
            public void Land(float vPerp, LandingQuality q)
            {
                var f = Make(8f, RideState.Grounded);
                f.events = RideFeedbackEvents.Landed;
                f.landingSpeed = vPerp;
                f.landingQuality = q;
                f.signals.landingVPerp = vPerp; f.signals.loadFactor = 2.5f; f.signals.boardFlexTail = 6f;
                list.Add(f);
            }
            /// <summary>
            /// The rail speed equals the forward speed on every frame.
            /// </summary>
            public void Rail(int n, float speed, RideFeedbackEvents ev = RideFeedbackEvents.None)
            {
                for (int i = 0; i < n; i++)
                {
                    var f = Make(speed, RideState.Grinding);
                    f.railSpeed = speed;
                    if (i == 0) f.events = ev;
                    list.Add(f);
                }
            }
            /// <summary>
            /// Tail-only contact with the nose lifted and a tail flex of 3.
            /// </summary>
            public void Butter(int n, float speed, RideFeedbackEvents ev = RideFeedbackEvents.None)
            {
                for (int i = 0; i < n; i++)
                {
                    var f = Make(speed, RideState.Buttering);
                    f.signals.boardFlexTail = 3f;
                    f.signals.contactNose = false;
                    f.signals.contactState = RideContactState.TailOnly;
                    if (i == 0) f.events = ev;
                    list.Add(f);
                }
            }
            /// <summary>
            /// One frame carrying both Landed and Bailed, with a fixed landing speed of 7 and a
            /// tumble rate of 400.
            /// </summary>
            public void Bail(float speed)
            {
                var f = Make(speed, RideState.Bailed);
                f.events = RideFeedbackEvents.Landed | RideFeedbackEvents.Bailed;
                f.bailReason = BailReason.HardImpact; f.bailSpeed = speed; f.landingSpeed = 7f;
                f.landingQuality = LandingQuality.Bail;
                f.signals.bailTumbleRate = 400f; f.signals.bailAxis = Vector3.right;
                list.Add(f);
            }
            public void Bailed(int n)
            {
                for (int i = 0; i < n; i++)
                {
                    // Speed drops by 1 each frame: for n=4 it runs 4, 3, 2, 1. For n above 4 it
                    // would reach zero and then go negative.
                    var f = Make(4f - i, RideState.Bailed);
                    f.signals.bailTumbleRate = 300f;
                    f.signals.bailAxis = Vector3.right;
                    list.Add(f);
                }
            }
            public void Paused(int n)
            {
                // Paused frames carry no time.
                for (int i = 0; i < n; i++)
                {
                    // dt is 0 and the paused flag is set. Make still runs, but at speed 0 the
                    // position does not move.
                    var f = Make(0f, RideState.Bailed);
                    f.dt = 0; f.paused = true;
                    list.Add(f);
                }
            }
        }

        /// <summary>A feedback source that hands out the frame set in <see cref="cur"/>.</summary>
        public sealed class Source : IRideFeedbackSource { public RideFeedbackInput cur; public RideFeedbackInput Current => cur; }

        /// <summary>
        /// The script adds 114 frames, within the 160 reserved, which is about 1.9 s at Fps.
        /// </summary>
        static RideFeedbackInput[] Build()
        {
            var list = new List<RideFeedbackInput>(160);
            var b = new Builder(list);

            // Plain riding first.
            b.Ground(6, 8f);
            // Edge carve, then back the other way.
            b.Ground(6, 12f, edge: 30f, load: 1.6f, boot: 0.2f);
            // Boot drag is not passed here, so the return carve has none.
            b.Ground(6, 12f, edge: -30f, load: 1.6f);
            // A skid, a pivot, a brake.
            b.Ground(6, 9f, edge: 35f, slip: 9f, side: 1.4f, load: 1.2f, skid: RideSkidState.Skid);
            b.Ground(6, 6f, edge: -40f, slip: 25f, side: 4f, load: 1.3f, skid: RideSkidState.Pivot);
            // Slip grows from 9 to 25 to 70 across the skid, pivot and brake runs, and only the
            // brake run sets brake to 1.
            b.Ground(6, 5f, edge: 40f, slip: 70f, side: 5f, load: 1.4f, skid: RideSkidState.Brake, brake: 1f);
            // A push at low speed, then a slow roll.
            b.Ground(2, 2f, ev: RideFeedbackEvents.Pushed); b.Ground(4, 3);
            // A pop.
            b.Ground(1, 8f, pop: 0.9f, ev: RideFeedbackEvents.Takeoff | RideFeedbackEvents.Popped);
            // Air, a held grab with spin, its release, the landing.
            b.Air(3, 9f, 0f); b.Air(1, 9f, 360f, true, RideFeedbackEvents.GrabStart);
            b.Air(6, 9f, 360f, true);
            b.Air(1, 9f, 0f, false, RideFeedbackEvents.GrabEnd);
            // A sketchy landing at 8.7, followed by four frames at a raised load of 2.2.
            b.Land(8.7f, LandingQuality.Sketchy);
            // A heavier load after the landing.
            b.Ground(4, 9f, load: 2.2f);
            // A small clean landing.
            b.Ground(1, 7f, ev: RideFeedbackEvents.Takeoff);
            b.Air(3, 7f, 0f);
            b.Land(1.5f, LandingQuality.Clean);
            // A bonk on a tree.
            b.Ground(3, 7f);
            b.Ground(1, 7f, ev: RideFeedbackEvents.Takeoff);
            // MarkBonk comes straight after the Bonked air frame, so the bonk point lands on that
            // same frame.
            b.Air(2, 7f, 0f); b.Air(1, 7f, 0f, ev: RideFeedbackEvents.Bonked); b.MarkBonk(tree: true);
            b.Land(3.2f, LandingQuality.Clean);
            // One rail, one butter.
            b.Ground(3, 7f);
            b.Rail(1, 6f, RideFeedbackEvents.RailStart);
            b.Rail(6, 6f);
            // RailEnd and the 100 scored points go on the first ground frame after the rail.
            b.Ground(1, 6f, ev: RideFeedbackEvents.RailEnd | RideFeedbackEvents.TrickScored, points: 100);
            b.Ground(3, 6f);
            b.Butter(1, 5f, RideFeedbackEvents.ButterStart);
            b.Butter(6, 5f);
            b.Ground(1, 5f, ev: RideFeedbackEvents.ButterEnd | RideFeedbackEvents.PointsBanked, points: 200);
            b.Ground(6, 15f);
            // Points lost, then a bail and its tumble.
            b.Ground(1, 10f, ev: RideFeedbackEvents.PointsLost, points: 50);
            // A bail at speed 10, then four tumble frames at speeds 4 down to 1.
            b.Bail(10f);
            b.Bailed(4);
            // A pause, then a reset and a roll.
            b.Paused(2);
            // Reset arrives at speed 0 after the two zero-dt paused frames.
            b.Ground(1, 0f, ev: RideFeedbackEvents.Reset);
            b.Ground(2, 3f);
            // A finished run, then standing still.
            b.Ground(1, 3f, ev: RideFeedbackEvents.RunFinished);
            b.Ground(2, 0f);
            // Returns an array of the list's contents, which Frames then caches.
            return list.ToArray();
        }
    }
}
