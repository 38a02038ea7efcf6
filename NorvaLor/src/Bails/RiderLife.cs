/*
 * Lays procedural motion over the rider's animated pose each LateUpdate: a breathing cycle that
 * turns the chest and shoulders, a damped spring that settles the body after landings, a slow
 * noise wander of the head, and glances toward nearby riders, approaching grind lines or a random
 * side when standing still. Landing events from the rider raise effort and kick the spring. Effort
 * then quickens and deepens the breathing and thickens the vapour, and it decays over time. Each
 * exhale bursts breath wisps, emitted by hand from a particle system built on first need with a
 * drawn texture sheet. A static list of instances lets riders glance at each other and picks the
 * one that films the head when FilmDir is set.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using NorvaLor.Feedback;
using NorvaLor.Look;
using NorvaLor.Rig;

namespace NorvaLor.Bails
{
    /// <summary>
    /// Breathing, breath vapour, the settle after a landing and the head's wander and glances, laid over the rider's animated pose
    /// </summary>
    [DefaultExecutionOrder(96), DisallowMultipleComponent]
    public sealed class RiderLife : MonoBehaviour
    {
        /// <summary>
        /// When false, LateUpdate leaves the pose alone and the quit summary is not logged.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Applied through StrapIn.ApplyTune when the script is attached
        /// </summary>
        public static string Tune;

        /// <summary>
        /// Breath periods in seconds at zero and full effort, lerped by effort, so at effort 0.5
        /// one breath lasts 2.275 s.
        /// </summary>
        public float breathSlow = 3.3f, breathFast = 1.25f;
        /// <summary>
        /// Peak chest and shoulder turn in degrees at rest and at full effort, scaled by how far
        /// the breath is drawn.
        /// </summary>
        public float chestRest = 0.7f, chestHard = 2.2f, shoulderRest = 0.8f, shoulderHard = 2.6f;
        /// <summary>
        /// Seconds for effort to fall from 1 to 0; anything under 0.5 is treated as 0.5.
        /// </summary>
        public float effortFade = 6f;
        /// <summary>
        /// Airtime in seconds that counts as a full-effort landing; shorter air scales linearly, so
        /// 0.55 s gives 0.5.
        /// </summary>
        public float bigAir = 1.1f;

        /// <summary>
        /// Wisps per exhale at rest and at full effort, and how many seconds each exhale keeps
        /// emitting (at least 0.05).
        /// </summary>
        public float wispsRest = 12f, wispsHard = 22f, breathOut = 0.55f;
        /// <summary>
        /// Per-wisp base size, growth over life, lifetime, alpha, share of the rider's velocity
        /// carried, drag, and the noise strength that tears wisps apart.
        /// </summary>
        public float wispSize = 0.075f, wispGrow = 2.6f, wispLife = 1.1f, wispAlpha = 0.45f, wispCarry = 0.6f, wispDrag = 3f, wispTear = 0.3f;
        /// <summary>
        /// No exhale starts above this rider speed, and wisps fade out as speed rises toward it.
        /// </summary>
        public float vapourMaxSpeed = 16f;
        /// <summary>
        /// Texture settings: the weave level below which holes open, the softness of their edges
        /// and the share of fine noise; read only when the shared material is first built.
        /// </summary>
        public float wispHoles = 0.2f, wispSoft = 0.5f, wispFine = 0.25f;
        /// <summary>
        /// Breath shade with no sun and with full sun, and the sun level (intensity times its
        /// brightest colour channel) that counts as full.
        /// </summary>
        public float wispDark = 0.7f, wispLight = 0.95f, wispFullSun = 1f;

        /// <summary>
        /// Head wander amplitudes in degrees and the speed it moves through the noise.
        /// </summary>
        public float wanderYaw = 2.2f, wanderPitch = 1.4f, wanderRate = 0.23f;
        /// <summary>
        /// Glance in, hold and out times in seconds, the largest glance yaw in degrees, and the
        /// share of the turn given to the neck.
        /// </summary>
        public float glanceIn = 0.2f, glanceHold = 0.32f, glanceOut = 0.36f, glanceMax = 48f, neckShare = 0.4f;
        /// <summary>
        /// A grind-line end qualifies when it lies between speed*featureTo and speed*featureFrom
        /// metres ahead, that is 0.7 to 1.5 s of travel, and within featureSide metres sideways.
        /// </summary>
        public float featureFrom = 1.5f, featureTo = 0.7f, featureSide = 6f;
        /// <summary>
        /// Other riders closer than riderNear metres can draw a glance; the search runs once every
        /// riderEveryMin to riderEveryMax seconds.
        /// </summary>
        public float riderNear = 9f, riderEveryMin = 3.5f, riderEveryMax = 7f;
        /// <summary>
        /// Below standSpeed while riding or buttering, a random look of up to lookRound degrees is
        /// tried every standEveryMin to standEveryMax seconds.
        /// </summary>
        public float standSpeed = 0.8f, standEveryMin = 1.1f, standEveryMax = 2.6f, lookRound = 30f;

        /// <summary>
        /// Degrees per unit of settle for shoulders, chest and head, then the spring's angular
        /// frequency and damping ratio; at 0.42 the spring is under-damped and overshoots before it
        /// rests.
        /// </summary>
        public float landShoulders = 6f, landChest = 3.5f, landHead = 5f, landRate = 11f, landDamp = 0.42f;

        public RiderRig rig;
        public RiderController rider;

        /// <summary>
        /// Strength of the breath vapour; 0 or less turns it off
        /// </summary>
        public float vapour;

        public float Effort => effort;
        /// <summary>
        /// Counts of glances and emitted wisps since start, logged on quit.
        /// </summary>
        public int Glances { get; private set; }
        public int Puffs { get; private set; }

        /// <summary>
        /// Every enabled instance, in the order they were enabled.
        /// </summary>
        public static readonly List<RiderLife> All = new List<RiderLife>();
        /// <summary>
        /// Fixed seed, so each instance's glance timing, targets and wisp jitter repeat from run to
        /// run.
        /// </summary>
        private readonly System.Random chance = new System.Random(20261124);

        private RigSkeleton skel;
        private ParticleSystem wisps;
        private bool wispsTried;
        /// <summary>
        /// Seconds left in the current exhale, the fraction of a wisp owed so far, and wisps per
        /// second.
        /// </summary>
        private float outLeft, owed, outRate;
        /// <summary>
        /// Reused for every Emit call; each field is overwritten per wisp.
        /// </summary>
        private ParticleSystem.EmitParams ep;

        private float effort;
        /// <summary>
        /// Breath phase from 0 to 1, and the landing spring's position and velocity.
        /// </summary>
        private float breath, settle, settleV;

        /// <summary>
        /// Seconds into the current glance, or -1 when none; the yaw and pitch target are set by
        /// Pick or Toward.
        /// </summary>
        private float glanceT = -1f, glanceYaw, glancePitch;
        private float nextRider, nextStand, seed;
        /// <summary>
        /// Grind line id to the time it was last considered, so a line is not glanced at again
        /// within 8 s.
        /// </summary>
        private readonly Dictionary<int, float> seen = new Dictionary<int, float>();

        /// <summary>
        /// exhaled makes the exhale fire once per breath; shadeSaid makes the shade log once.
        /// </summary>
        private bool subscribed, exhaled, shadeSaid;

        /// <summary>
        /// A 4 by 4 grid of 64 pixel cells, a 256 pixel sheet.
        /// </summary>
        private const int WispCells = 4, WispCell = 64;
        /// <summary>
        /// Indices into the skeleton's bones and restRot arrays.
        /// </summary>
        private const int Chest = 4, Neck = 5, Head = 6;
        /// <summary>
        /// Shared by every instance and built once.
        /// </summary>
        private static Material wispMaterial;

        /// <summary>
        /// Adds this to the rider's rig and applies the tune, if there is one
        /// </summary>
        public static RiderLife Attach(RiderRig rig, RiderController rider)
        {
            // AddComponent runs OnEnable at once on an active object, before rig and rider are set
            // below, so that first subscribe finds no rider.
            RiderLife life = rig.gameObject.AddComponent<RiderLife>();
            life.rig = rig;
            life.rider = rider;
            // Gives each instance its own offset into the wander noise.
            life.seed = All.Count * 17.3f;
            if (!string.IsNullOrEmpty(Tune)) StrapIn.ApplyTune(life, Tune);
            return life;
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            Subscribe();
        }

        /// <summary>
        /// Start runs after Attach has set rider, so this hooks the events when OnEnable ran too
        /// early to.
        /// </summary>
        private void Start() => Subscribe();

        private void Subscribe()
        {
            // Both OnEnable and Start call this; the flag stops the handlers being added twice.
            if (subscribed || rider == null) return;
            rider.Takeoff += OnTakeoff;
            rider.Landed += OnLanded;
            rider.ResetPerformed += OnReset;
            subscribed = true;
        }

        private void OnDisable()
        {
            All.Remove(this);
            // Drops any exhale still emitting, so re-enabling does not spit out owed wisps.
            outLeft = owed = 0f;
            if (subscribed && rider != null)
            {
                rider.Takeoff -= OnTakeoff;
                rider.Landed -= OnLanded;
                rider.ResetPerformed -= OnReset;
            }
            subscribed = false;
        }

        private float airStart = -1f;

        private void OnTakeoff(int segment) => airStart = Time.time;

        private void OnLanded(LandingQuality q)
        {
            // A landing without a recorded takeoff counts as no air.
            float air = airStart >= 0f ? Time.time - airStart : 0f;
            airStart = -1f;
            // 0.8 s of air with bigAir 1.1 gives 0.73; a Sketchy landing adds 0.25, giving 0.98.
            float big = Mathf.Clamp01(air / Mathf.Max(0.1f, bigAir));
            if (q == LandingQuality.Sketchy) big = Mathf.Min(1f, big + 0.25f);
            // Max keeps a small landing from lowering effort already raised.
            effort = Mathf.Max(effort, big);
            // Kicks the spring's velocity: with big 0.73 the impulse is 11 * 0.80, about 8.8.
            settleV += landRate * Mathf.Lerp(0.25f, 1f, big);
        }

        private void OnReset()
        {
            // Clears every transient: effort, spring, exhale, glance, takeoff time and glanced
            // lines.
            effort = settle = settleV = 0f;
            outLeft = owed = 0f;
            glanceT = -1f;
            airStart = -1f;
            seen.Clear();
        }

        /// <summary>
        /// Uniform draw in [a, b) from this instance's generator.
        /// </summary>
        private float Range(float a, float b) => a + (b - a) * (float)chance.NextDouble();
        /// <summary>
        /// Smoothstep on x clamped to 0..1: 0.5 maps to 0.5, 0.25 to 0.156.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        private static int Side(int part, bool left) => RigSkeleton.SideBone(part, left);

        private void LateUpdate()
        {
            if (!Enabled || rig == null || rider == null || !rig.IsBound || !rider.isActiveAndEnabled) return;
            BailRagdoll ragdoll = BailRagdoll.For(rider);
            // While ragdolled or bailed the pose is left alone and any glance is dropped rather
            // than resumed.
            if ((ragdoll != null && ragdoll.State != BailRagdoll.Phase.Off) || rider.State == RideState.Bailed) { glanceT = -1f; return; }

            skel = rig.Skeleton;
            Transform[] b = skel.bones;
            float dt = Time.deltaTime;
            // A paused frame changes nothing.
            if (dt <= 0f) return;

            Transform chest = b[Chest], head = b[Head], neck = b[Neck];
            Vector3 up = Vector3.up;
            // The chest's rest-frame right and forward in world space, so turns go about the
            // skeleton's axes and not the bone's own local ones.
            Vector3 inhale = chest.rotation * Quaternion.Inverse(skel.restRot[Chest]) * Vector3.right;
            Vector3 turnAxis = chest.rotation * Quaternion.Inverse(skel.restRot[Chest]) * Vector3.forward;

            // Linear decay of 1/effortFade per second.
            effort = Mathf.MoveTowards(effort, 0f, dt / Mathf.Max(0.5f, effortFade));
            float period = Mathf.Lerp(breathSlow, breathFast, effort);
            breath += dt / period;
            if (breath >= 1f) { breath -= 1f; exhaled = false; }
            // The breath draws in over the first 40% and out over the remaining 60%: phase 0.2
            // gives 0.5, 0.4 gives 1, 0.7 gives 0.5.
            float drawn = breath < 0.4f ? Smooth(breath / 0.4f) : 1f - Smooth((breath - 0.4f) / 0.6f);
            // The exhale fires once per breath, just past the peak.
            if (!exhaled && breath >= 0.42f) { exhaled = true; BreatheOut(); }

            Vapour(head, dt);
            // Damped spring with acceleration -w^2 x - 2 zeta w v, stepped by semi-implicit Euler;
            // settle is clamped to 1.2 either way.
            float force = -landRate * landRate * settle - 2f * landDamp * landRate * settleV;
            settleV += force * dt;
            settle = Mathf.Clamp(settle + settleV * dt, -1.2f, 1.2f);
            // Settle adds at the chest and subtracts at the shoulders, so they move opposite ways
            // after a landing.
            float chestKick = -Mathf.Lerp(chestRest, chestHard, effort) * drawn + landChest * settle;
            float shoulderKick = Mathf.Lerp(shoulderRest, shoulderHard, effort) * drawn - landShoulders * settle;

            // Taken before the chest turns; head and neck are rebuilt from these below, so the
            // breath does not tilt the head.
            Quaternion headWas = head.rotation;
            Quaternion neckWas = neck.rotation;
            chest.rotation = Quaternion.AngleAxis(chestKick, inhale) * chest.rotation;
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                Transform sh = b[Side(RigSkeleton.Shoulder, left)], upperArm = b[Side(RigSkeleton.UpperArm, left)];
                if (sh == null || upperArm == null) continue;
                // The upper arm's world rotation is put back so the shrug does not swing the arm;
                // the left side turns the opposite way.
                Quaternion arm = upperArm.rotation;
                sh.rotation = Quaternion.AngleAxis(shoulderKick * (left ? -1f : 1f), turnAxis) * sh.rotation;
                upperArm.rotation = arm;
            }

            // Perlin noise in 0..1 is mapped to plus or minus the wander amplitude; the head's
            // pitch also takes the landing settle.
            float phase = Time.time * wanderRate + seed;
            float wy = (Mathf.PerlinNoise(phase, 3.1f) - 0.5f) * 2f * wanderYaw;
            float wp = (Mathf.PerlinNoise(7.7f, phase * 1.3f) - 0.5f) * 2f * wanderPitch + landHead * settle;

            // Adds any active glance on top of the wander.
            Glance(head, headWas, up, dt, ref wy, ref wp);

            Vector3 nodAxis = headWas * Quaternion.Inverse(skel.restRot[Head]) * Vector3.right;
            Quaternion turn = Quaternion.AngleAxis(wy, up) * Quaternion.AngleAxis(wp, nodAxis);
            // The neck takes neckShare of the turn by slerp from identity, and the head takes the
            // full turn over its pre-breath pose.
            neck.rotation = Quaternion.Slerp(Quaternion.identity, turn, neckShare) * neckWas;
            head.rotation = turn * headWas;
        }

        /// <summary>
        /// Starts a glance when one is picked and blends it into the head's yaw and pitch over its in, hold and out times
        /// </summary>
        private void Glance(Transform head, Quaternion headWas, Vector3 up, float dt, ref float yaw, ref float pitch)
        {
            float total = glanceIn + glanceHold + glanceOut;
            // A new glance is looked for only when none is running.
            if (glanceT < 0f && Pick(head, headWas, up))
            {
                glanceT = 0f;
                Glances++;
            }
            if (glanceT < 0f) return;

            glanceT += dt;
            if (glanceT >= total) { glanceT = -1f; return; }
            // With the defaults the glance lasts 0.88 s: at 0.1 s it is half in, full from 0.2 s
            // to 0.52 s, then it eases out.
            float k = glanceT < glanceIn ? Smooth(glanceT / glanceIn)
                : glanceT < glanceIn + glanceHold ? 1f
                : 1f - Smooth((glanceT - glanceIn - glanceHold) / glanceOut);
            yaw += glanceYaw * k;
            pitch += glancePitch * k;
        }

        private bool Pick(Transform head, Quaternion headWas, Vector3 up)
        {
            float now = Time.time;
            Vector3 eye = head.position;
            Vector3 velocity = rider.Velocity;
            float speed = velocity.magnitude;
            // Feature and standstill glances are allowed only in these two states.
            bool benign = rider.State == RideState.Riding || rider.State == RideState.Buttering;

            if (now >= nextRider)
            {
                Vector3 at = Vector3.zero;
                // The search starts at riderNear squared, so only closer riders count, and the
                // nearest local or remote one wins.
                float best = riderNear * riderNear;
                bool found = false;
                for (int i = 0; i < All.Count; i++)
                {
                    RiderLife other = All[i];
                    if (other == null || other == this || other.rider == null) continue;
                    float d = (other.rider.transform.position - rider.transform.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        // Aims 1.1 m above the other rider's position.
                        at = other.rider.transform.position + Vector3.up * 1.1f;
                        found = true;
                    }
                }
                for (int i = 0; i < Online.RemoteRiderView.All.Count; i++)
                {
                    Online.RemoteRiderView remote = Online.RemoteRiderView.All[i];
                    if (remote == null) continue;
                    // The remote view driven by the ghost runner is skipped.
                    if (Online.GhostRunner.Instance != null && Online.GhostRunner.Instance.View == remote) continue;
                    float d = (remote.transform.position - rider.transform.position).sqrMagnitude;
                    if (d < best)
                    {
                        best = d;
                        at = remote.transform.position + Vector3.up * 1.1f;
                        found = true;
                    }
                }
                // The next search is scheduled whether or not a rider was found.
                nextRider = now + Range(riderEveryMin, riderEveryMax);
                // If the target is too straight ahead or too far behind, the other glance kinds
                // are still tried this frame.
                if (found && Toward(at - eye, headWas, up)) return true;
            }

            // Lines are looked for only while moving faster than 3 m/s and not already on a rail.
            if (benign && speed > 3f && rider.rail != null && !rider.rail.Active)
            {
                Vector3 fwd = velocity / speed;
                var lines = rider.rail.Lines;
                for (int i = 0; i < lines.Count; i++)
                {
                    GrindLine line = lines[i];
                    if (line == null || line.points == null || line.points.Length < 2) continue;
                    if (seen.TryGetValue(line.id, out float was) && now - was < 8f) continue;
                    Vector3 a = line.points[0];
                    Vector3 c = line.points[line.points.Length - 1];
                    // Takes the end the rider reaches first along the direction of travel.
                    Vector3 end = Vector3.Dot(a - eye, fwd) < Vector3.Dot(c - eye, fwd) ? a : c;
                    Vector3 rel = end - rider.transform.position;
                    float ahead = Vector3.Dot(rel, fwd);
                    // At 10 m/s the end must be 7 to 15 m ahead.
                    if (ahead < speed * featureTo || ahead > speed * featureFrom) continue;
                    if (Vector3.ProjectOnPlane(rel, fwd).magnitude > featureSide) continue;
                    // Marked as seen even if Toward rejects it, so it is not tried again for 8 s.
                    seen[line.id] = now;
                    if (Toward(end + Vector3.up * 0.2f - eye, headWas, up)) return true;
                }
            }

            if (speed < standSpeed && benign && now >= nextStand)
            {
                // The timer advances even when the draw is rejected; a yaw within 6 degrees is too
                // small to show.
                nextStand = now + Range(standEveryMin, standEveryMax);
                glanceYaw = Range(-lookRound, lookRound);
                glancePitch = Range(-4f, 7f);
                return Mathf.Abs(glanceYaw) > 6f;
            }
            return false;
        }

        /// <summary>
        /// Aims a glance at a direction off to the side, its yaw clamped to glanceMax; false when it is nearly straight ahead
        /// or too far behind
        /// </summary>
        private bool Toward(Vector3 want, Quaternion headWas, Vector3 up)
        {
            // The head's forward before this frame's wander and glance.
            Vector3 ahead = headWas * Quaternion.Inverse(skel.restRot[Head]) * Vector3.forward;
            Vector3 a = Vector3.ProjectOnPlane(ahead, up);
            Vector3 c = Vector3.ProjectOnPlane(want, up);
            // No heading can be found when the head or the target points straight up or down.
            if (a.sqrMagnitude < 0.0001f || c.sqrMagnitude < 0.0001f) return false;
            float angle = Vector3.SignedAngle(a, c, up);
            // Under 7 degrees is not worth a glance; over 115 degrees is behind the rider.
            if (Mathf.Abs(angle) < 7f || Mathf.Abs(angle) > 115f) return false;
            // A target 70 degrees off turns the head only 48.
            glanceYaw = Mathf.Clamp(angle, -glanceMax, glanceMax);
            float has = Mathf.Asin(Mathf.Clamp(ahead.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            float wants = Mathf.Asin(Mathf.Clamp(want.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
            // Pitch is the gap in elevation, clamped to 12 degrees and scaled by 0.6: head level
            // and target 10 degrees below give 6.
            glancePitch = Mathf.Clamp(has - wants, -12f, 12f) * 0.6f;
            return true;
        }

        private void BreatheOut()
        {
            float speed = rider.Speed;
            // No vapour when its strength is off or the rider is too fast.
            if (vapour <= 0f || speed > vapourMaxSpeed) return;
            outLeft = Mathf.Max(0.05f, breathOut);
            // At rest, 12 wisps over 0.55 s is about 21.8 per second.
            outRate = Mathf.Lerp(wispsRest, wispsHard, effort) / outLeft;
        }

        private void Vapour(Transform head, float dt)
        {
            if (outLeft <= 0f) return;
            outLeft -= dt;
            owed += outRate * dt;
            // Waits until at least one whole wisp is owed.
            if (owed < 1f) return;

            if (wisps == null)
            {
                // After one failed build the debt is dropped and no further build is tried.
                if (wispsTried) { owed = 0f; return; }
                wispsTried = true;
                wisps = MakeWisps();
                if (wisps == null) return;
            }

            Quaternion toWorld = head.rotation * Quaternion.Inverse(skel.restRot[Head]);
            Vector3 facing = toWorld * Vector3.forward;
            Vector3 over = toWorld * Vector3.up;
            Vector3 across = toWorld * Vector3.right;
            // The mouth is 11.5 cm in front of and 3.5 cm above the head bone, in the head's rest
            // frame.
            Vector3 mouth = head.position + facing * 0.115f + over * 0.035f;
            // 1 at standstill, 0.5 at half of vapourMaxSpeed, 0 at it.
            float calm = 1f - Smooth(rider.Speed / vapourMaxSpeed);
            Color32 tint = Shade();

            // Emits every whole wisp owed and keeps the fraction for later frames.
            while (owed >= 1f)
            {
                owed -= 1f;
                ep.position = mouth + across * Range(-0.012f, 0.012f) + over * Range(-0.008f, 0.008f);
                ep.velocity = rider.Velocity * wispCarry + facing * Range(0.3f, 0.75f) + Vector3.up * Range(0f, 0.12f) + across * Range(-0.12f, 0.12f) + over * Range(-0.06f, 0.06f);
                float s = wispSize * Range(0.6f, 1.4f) * (1f + 0.3f * effort);
                ep.startSize3D = new Vector3(s * Range(0.8f, 1.5f), s * Range(0.55f, 1f), 1f);
                ep.rotation = Range(0f, 360f);
                ep.startLifetime = wispLife * Range(0.65f, 1.3f);
                // With wispAlpha 0.45, top jitter, no effort, standing still and vapour 1, alpha
                // is 0.315, about 80 of 255.
                tint.a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(wispAlpha * Range(0.45f, 1f) * (0.7f + 0.5f * effort) * calm * vapour));
                ep.startColor = tint;
                // Gives each wisp its own draws for the random ranges in the system's modules.
                ep.randomSeed = (uint)chance.Next(1, int.MaxValue);
                wisps.Emit(ep, 1);
                Puffs++;
            }
        }

        /// <summary>
        /// A pale blue-white tint for the breath, darker the weaker the sun is
        /// </summary>
        private Color32 Shade()
        {
            Light sun = RenderSettings.sun;
            // No active sun counts as no light.
            float light = sun != null && sun.isActiveAndEnabled ? sun.intensity * sun.color.maxColorComponent : 0f;
            // A light of 0.5 against wispFullSun 1 gives a shade of 0.825.
            float a = Mathf.Lerp(wispDark, wispLight, Mathf.Clamp01(light / Mathf.Max(0.01f, wispFullSun)));
            if (!shadeSaid)
            {
                shadeSaid = true;
                Debug.Log("[Life] breath: the sky's light " + light.ToString("0.00") + ", its shade " + a.ToString("0.00"));
            }
            // Alpha here is replaced per wisp in Vapour.
            return new Color(0.925f * a, 0.95f * a, 1f * a, 1f);
        }

        private ParticleSystem MakeWisps()
        {
            SnowSpray snowSpray = Object.FindAnyObjectByType<SnowSpray>(FindObjectsInactive.Include);
            // The snow spray's spark material is copied; without it there is no vapour at all.
            Material soft = snowSpray != null && snowSpray.sparks != null ? snowSpray.sparks.GetComponent<ParticleSystemRenderer>().sharedMaterial : null;
            if (soft == null) return null;

            if (wispMaterial == null)
            {
                // Built once, with its texture replaced by the drawn sheet and its colour set to
                // white.
                wispMaterial = new Material(soft) { name = "Breath wisps" };
                wispMaterial.SetTexture("_BaseMap", WispSheet(wispHoles, wispSoft, wispFine));
                wispMaterial.SetColor("_BaseColor", Color.white);
            }

            GameObject go = new GameObject("Breath (" + rider.name + ")");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so nothing shows until Play below.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ps.useAutoRandomSeed = false;
            // The seed is fixed and differs by the instance's place in All.
            ps.randomSeed = (uint)(20261124 + All.IndexOf(this));

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startSpeed = 0f;
            main.startLifetime = 1f;
            main.startSize = wispSize;
            // At most 96 wisps live at once.
            main.maxParticles = 96;
            // World space leaves wisps behind as the rider moves; the slight negative gravity lets
            // them rise.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -0.012f;

            var emission = ps.emission;
            // Emission and shape are off; wisps come only from the Emit calls in Vapour.
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // A limit of 100 hardly ever applies; the drag is what slows the wisps.
            limit.limit = new ParticleSystem.MinMaxCurve(100f);
            limit.drag = new ParticleSystem.MinMaxCurve(wispDrag);
            limit.multiplyDragByParticleSize = false;
            limit.multiplyDragByParticleVelocity = false;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size starts at 1/wispGrow of the emitted size and grows to full, so with 2.6 a wisp
            // ends 2.6 times its starting size.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f / Mathf.Max(1f, wispGrow), 0f, 2f), new Keyframe(1f, 1f, 0.3f, 0f)));

            var color = ps.colorOverLifetime;
            color.enabled = true;
            Gradient fade = new Gradient();
            fade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0.55f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = new ParticleSystem.MinMaxGradient(fade);

            var spin = ps.rotationOverLifetime;
            spin.enabled = true;
            spin.z = new ParticleSystem.MinMaxCurve(-0.7f, 0.7f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(wispTear);
            noise.frequency = 1.6f;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.5f);
            noise.octaveCount = 2;
            noise.quality = ParticleSystemNoiseQuality.Medium;
            noise.damping = true;

            var sheet = ps.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.numTilesX = WispCells;
            sheet.numTilesY = WispCells;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            sheet.cycleCount = 1;
            // Two constants make each wisp keep one random cell of the 16 for its whole life;
            // 0.999 keeps the pick below the last index.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);

            ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = wispMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            ps.Play();
            return ps;
        }

        /// <summary>
        /// Sixteen puffs laid into one texture, white with holes worn into their alpha, and nothing at the border
        /// </summary>
        private static Texture2D WispSheet(float holes, float soft, float fine)
        {
            // 4 cells of 64 pixels give a 256 pixel square.
            const int size = WispCells * WispCell;
            Color32[] pixels = new Color32[size * size];
            for (int cy = 0; cy < WispCells; cy++)
            {
                for (int cx = 0; cx < WispCells; cx++)
                {
                    int cell = cy * WispCells + cx;
                    // Per-cell shape values come from Perlin noise at cell-derived points, so the
                    // sheet is drawn the same every time.
                    float seed = 13.7f + cell * 5.31f;
                    float lean = 71.3f + cell * 9.17f;
                    float sag = 0.1f + 0.22f * Mathf.PerlinNoise(seed, 3.3f);
                    float hang = 6.283f * Mathf.PerlinNoise(4.4f, lean);
                    float wave = 1.5f + 2.5f * Mathf.PerlinNoise(seed, lean);
                    for (int py = 0; py < WispCell; py++)
                    {
                        for (int px = 0; px < WispCell; px++)
                        {
                            // Pixel centres mapped to -1..1 across the cell.
                            float t = (px + 0.5f) / WispCell * 2f - 1f;
                            float u = (py + 0.5f) / WispCell * 2f - 1f;
                            // The puff's centre line follows this sine curve, with height, phase
                            // and waviness set per cell.
                            float band = sag * Mathf.Sin(t * wave + hang);
                            float half = 0.22f + 0.34f * Mathf.PerlinNoise(seed + t * 1.7f, lean);
                            // Distance from the centre line in half-widths; the body is gone at
                            // one half-width and at 86% of the way to the sides.
                            float away = Mathf.Abs(u - band) / half;
                            float along = Mathf.Abs(t) / 0.86f;
                            float body = Smooth(1f - away) * Smooth(1f - along * along);
                            // Two octaves of noise, blended by the fine share.
                            float weave = (1f - fine) * Mathf.PerlinNoise(seed + t * 2.2f, lean + u * 2.2f) + fine * Mathf.PerlinNoise(seed * 2f + t * 5.5f, lean * 2f + u * 5.5f);
                            // Zero at the cell border and full 0.2 inside, so bilinear sampling
                            // and mipmaps do not bleed neighbouring puffs together.
                            float fade = Smooth(Mathf.Min(1f - Mathf.Abs(t), 1f - Mathf.Abs(u)) / 0.2f);
                            // Weave below the holes level clears the pixel, ramping back to solid
                            // over the soft width.
                            float solid = body * Smooth((weave - holes) / Mathf.Max(0.05f, soft)) * fade;
                            // Row-major index into the whole sheet, offset by the cell's position.
                            pixels[(cy * WispCell + py) * size + cx * WispCell + px] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * solid));
                        }
                    }
                }
            }
            Texture2D sheet = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Breath wisps" };
            sheet.wrapMode = TextureWrapMode.Clamp;
            sheet.filterMode = FilterMode.Bilinear;
            sheet.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU copy, so the pixels cannot be read back.
            sheet.Apply(true, true);
            return sheet;
        }

        /// <summary>
        /// Every frame, films the rider's head from in front and to the side and writes it as a numbered JPEG under FilmDir
        /// </summary>
        private IEnumerator Film()
        {
            Directory.CreateDirectory(Path.Combine(FilmDir, "head"));
            OffscreenCapture capture = new OffscreenCapture(960, 540);
            capture.Warm();
            // Captures after the frame has rendered.
            WaitForEndOfFrame end = new WaitForEndOfFrame();
            int frame = 0, written = 0;
            Vector3 ahead = Vector3.forward;

            while (true)
            {
                yield return end;

                Camera main = Camera.main;
                if (main == null || skel == null) continue;

                frame++;

                Transform t = main.transform;
                // The main camera's pose, field of view and near plane are saved and restored
                // after the shot, so the game view is unchanged.
                Vector3 keepPos = t.position;
                Quaternion keepRot = t.rotation;
                float keepFov = main.fieldOfView;
                float keepNear = main.nearClipPlane;

                Vector3 would = Vector3.ProjectOnPlane(skel.bones[Chest].rotation * Quaternion.Inverse(skel.restRot[Chest]) * Vector3.forward, Vector3.up).normalized;
                // The chest's heading is eased 6% per frame to steady the shot, and ignored when
                // it has no horizontal part.
                if (would.sqrMagnitude > 0.5f) ahead = Vector3.Slerp(ahead, would, 0.06f).normalized;

                Vector3 head = skel.bones[Head].position;
                Vector3 right = Vector3.Cross(Vector3.up, ahead);
                // The camera sits 1.05 m in front of the head, 0.45 m to its side and 0.12 m up.
                Vector3 eye = head + ahead * 1.05f + right * 0.45f + Vector3.up * 0.12f;
                main.nearClipPlane = 0.05f;
                main.fieldOfView = 34f;
                t.SetPositionAndRotation(eye, Quaternion.LookRotation(head + Vector3.up * 0.02f - eye, Vector3.up));

                // JPEG quality 92; files are numbered by frames written, five digits.
                byte[] jpg = capture.Render(main, false).EncodeToJPG(92);
                File.WriteAllBytes(Path.Combine(FilmDir, "head", "frame_" + written.ToString("00000") + ".jpg"), jpg);

                t.SetPositionAndRotation(keepPos, keepRot);
                main.fieldOfView = keepFov;
                main.nearClipPlane = keepNear;

                written++;
            }
        }

        public static string FilmDir;
        private bool filming;

        private void Update()
        {
            // Only the first instance in All films, and it starts filming once.
            if (filming || string.IsNullOrEmpty(FilmDir) || All.IndexOf(this) != 0) return;
            filming = true;
            StartCoroutine(Film());
        }

        private void OnDestroy()
        {
            // The wisps live on their own object, so they are removed here.
            if (wisps != null) Destroy(wisps.gameObject);
        }

        private void OnApplicationQuit()
        {
            if (Enabled) Debug.Log("[Life] glances " + Glances + ", vapour puffs " + Puffs + ", effort at the end " + effort.ToString("0.00"));
        }
    }
}
