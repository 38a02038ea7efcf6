using System;
using NorvaLor.Rig;
using UnityEngine;

namespace NorvaLor.Station.Walk
{
    /// The posing engine. It works in two layers:
    ///
    ///   Stances - the pelvis and feet, rebuilt every frame from what the
    ///             game says right now: the body, where it is going, how fast
    ///             it is going.
    ///   Cycle   - idle, walk and jog clips sampled each at their own natural
    ///             pace, mixed by our own weights.
    ///
    /// Each foot has two states: held, resting on the floor at a world spot;
    /// or stepping, travelling from one spot to another. The world spot of a
    /// stepping foot is set when the step FINISHES and not before.
    public sealed class WalkPose
    {
        private readonly RigSkeleton skel;
        private readonly float floorY;
        private readonly WalkClips clips;

        public const float IdleBelow = 0.1f;
        public const float StepNeed = 0.11f;
        public const float TurnNeed = 22f;
        public const float StepTime = 0.3f;
        public const float SoleClear = 0.001f;
        private const float StepLift = 0.07f;

        /// The time over which the mix between the clips slides, so the body
        /// does not jump between two moods.
        private const float BlendTime = 0.07f;

        public const float LegSoft = 0.92f;

        public readonly float LegRatio = 1f;
        public readonly float LegRaw = 1f;
        private readonly float hipRatio = 1f;
        private readonly float[] armRatio = { 1f, 1f };

        private float wIdle = 1f, wWalk, wJog;
        private float phase;
        private float idleClock;
        private float time;
        private bool started;
        private bool moving;
        private float lastRate;
        private float lowL;
        private float lowR;
        private readonly Vector3[] P = new Vector3[27];

        public bool HasSoles;
        private float drop;
        private float bothDown;

        private sealed class Foot
        {
            public bool held;
            public Vector3 hold;
            public int holdK;
            public float holdYaw;
            /// <summary>
            /// Contact with the floor, from 0 (off) to 1 (on); always 0 while stepping.
            /// </summary>
            public float c;
            public Vector3 ankle;
            public float yaw;
            public float pitch;
            public Vector3 stepFrom;
            public Vector3 stepTo;
            public float stepFromYaw;
            /// <summary>
            /// -1 when not stepping, otherwise step progress from 0 to 1.
            /// </summary>
            public float stepU = -1f;
            public Vector3 carry;
            public float carryYaw;
            public float yawRel;
            public bool releasing;
            public float drift;
            public float driftWorst;
            /// The heading of the foot's ankle-to-toe line at rest, against
            /// the joint's axes.
            public float yawOffset;
            /// The rest pitch the sole-set frame was measured at; the same
            /// zero as `yawOffset`.
            public float restPitch;
            public Vector3[] soleLocal = Array.Empty<Vector3>();
            public Vector3[] soleRest = Array.Empty<Vector3>();
            public Vector3 lowestWorld;
            public float lowestY;
        }

        private readonly Foot[] foot = { new Foot(), new Foot() };

        /// <summary>Lowest sole point of a foot, in WORLD. What the eye asks of it.</summary>
        public Vector3 Sole(int s)
        {
            Foot f = foot[s];
            Transform ankleBone = skel.bones[RigSkeleton.SideBone(6, s == 0)];
            Vector3 low = ankleBone.position;
            // With no sole points, this returns the ankle bone's own position.
            float lowY = float.MaxValue;
            foreach (Vector3 o in f.soleLocal)
            {
                Vector3 w = ankleBone.TransformPoint(o);
                if (w.y < lowY)
                {
                    lowY = w.y;
                    low = w;
                }
            }
            return low;
        }
        /// <summary>
        /// Lowest the PELVIS has ended, relative to where it stands
        /// A resting foot larger than the safety limit
        /// shows up here as a low end rather than as a missing ground.
        /// </summary>
        public float PelvisLow { get; private set; } = float.MaxValue;
        /// <summary>
        /// Highest the PELVIS has ended - the rise a steeper stance costs,
        /// set against the harness's fourteen-centimetre limit so a change
        /// there can ask how much room it had.
        /// </summary>
        public float PelvisHigh { get; private set; } = float.MinValue;

        /// <summary>Forget the pelvis's measured travel, to ask a fresh stretch of path.</summary>
        public void ResetPelvis()
        {
            PelvisLow = float.MaxValue;
            PelvisHigh = float.MinValue;
        }

        public string LegInfo = "";

        public float StanceReach = 0.7f;

        /// <summary>
        /// Reusable staging for the each-facing gather: a frame's
        /// OFFSETS are a property of the facing, so the gathering rotates the
        /// scratch once per facing instead of carrying an array per clip per
        /// frame. Not thread-safe, and nothing of the engine is: the posing
        /// runs on the main thread.
        /// </summary>
        private Vector3[] offsBuf = new Vector3[64];

        public WalkPose(RigSkeleton skel, float floorY)
        {
            this.skel = skel;
            this.floorY = floorY;
            clips = WalkClips.Shared;
            // An early return leaves every ratio at 1 and Ready false, so Apply does nothing.
            if (skel == null || !skel.IsBound || clips == null) return;

            // LegRaw is the model's mean leg over the clips' leg, and LegRatio is softened by
            // LegSoft. For example, 0.8 m over 0.9 m gives 0.889 raw and 0.818.
            LegRaw = 0.5f * (skel.legLengths[0] + skel.legLengths[1]) / clips.Leg;
            LegRatio = LegRaw * LegSoft;

            // Hips that stand apart by half again as much as the clips' pair
            // must not hold the walk its own width apart.
            Vector3 lhip = skel.restPos[RigSkeleton.SideBone(4, true)];
            Vector3 rhip = skel.restPos[RigSkeleton.SideBone(4, false)];
            // The hips' rest spacing over the clips' hip spacing.
            hipRatio = Mathf.Abs(rhip.x - lhip.x) / clips.HipSpacing;

            // Each upper arm is its own length against the clips' shoulder to
            // hand (the sum of the two bone lengths, since the elbow is
            // straight at rest): never reach for a hand that is not meant.
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                float a = Vector3.Distance(clips.TPose[WalkClips.Side(9, s)], clips.TPose[WalkClips.Side(11, s)]) +
                          Vector3.Distance(clips.TPose[WalkClips.Side(11, s)], clips.TPose[WalkClips.Side(13, s)]);
                armRatio[s] = skel.armLengths[RigSkeleton.SideIndex(left)] / a;
            }

            // How far a foot CAN sit while the other is set - the
            // height the first pace's start covers - carried to the model's
            // own two legs and the height the body carries, past the
            // constant clip length.
            StanceReach = Mathf.Clamp(
                2f * Mathf.Sqrt(Mathf.Max(0.01f,
                    Mathf.Pow(0.5f * (skel.legLengths[0] + skel.legLengths[1]), 2) -
                    Mathf.Pow(skel.restPos[RigSkeleton.SideBone(4, true)].y - skel.ankleHeight - IdleBelow, 2))),
                StepTime, 1.2f);

            LegInfo =
                FormattableString.Invariant($" leg ratio {LegRatio:0.000} ({LegRaw:0.000} raw; ours {0.5f * (skel.legLengths[0] + skel.legLengths[1]):0.000} m, theirs {clips.Leg:0.000} m), hip ratio {hipRatio:0.000}, ") +
                FormattableString.Invariant($"own speeds walk {OwnSpeed(1):0.00} jog {OwnSpeed(2):0.00} m/s, strides {clips.Stride(1) * LegRatio:0.00} {clips.Stride(2) * LegRatio:0.00} m");

            // Until the soles are found, a foot is its single ankle point - a
            // model without the per-foot sole accessors never reaches this
            // engine anyway.
            for (int s = 0; s < 2; s++)
            {
                foot[s].soleLocal = new[] { Vector3.zero };
                // Until FindSoles, each foot's only sole point lies ankleHeight straight below the
                // ankle.
                foot[s].soleRest = new[] { new Vector3(0f, -skel.ankleHeight, 0f) };
                SetFootRest(s);
            }
        }

        /// <summary>
        /// The heading a foot starts from at rest - the line from the ankle
        /// bone to the toe bone, measured against the joint's axes.
        /// </summary>
        private void SetFootRest(int s)
        {
            Vector3 ank = skel.restPos[RigSkeleton.SideBone(6, s == 0)];
            Vector3 toe = skel.restPos[RigSkeleton.SideBone(7, s == 0)] - ank;
            toe.y = 0f;
            // In degrees, 0 along +z and 90 along +x. A toe less than 1 mm from the ankle
            // horizontally gives 0.
            foot[s].yawOffset = toe.sqrMagnitude > 1e-6f
                ? Mathf.Atan2(toe.x, toe.z) * 57.2958f : 0f;
        }

        /// <summary>
        /// Finds each ankle's own lowest mesh points: the vertices weighted
        /// mostly to the ankle or toe bone, in the ankle bone's own
        /// coordinates, and the heel/toe line the foot rests along. Done
        /// late, when the mesh is bound.
        /// </summary>
        public void FindSoles(SkinnedMeshRenderer[] skins)
        {
            if (skel == null || !skel.IsBound || skins == null || clips == null) return;
            float[] floor = { float.MaxValue, float.MaxValue };
            var sets = new[] { new System.Collections.Generic.List<Vector3>(), new System.Collections.Generic.List<Vector3>() };
            Mesh scratch = new Mesh();
            foreach (SkinnedMeshRenderer skin in skins)
            {
                if (skin == null || skin.sharedMesh == null) continue;
                Transform[] bones = skin.bones;
                // Maps each skin bone to foot 0 or 1, or -1 for bones of neither foot.
                int[] slot = new int[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    slot[i] = -1;
                    for (int s = 0; s < 2; s++)
                        if (bones[i] != null && (bones[i] == skel.bones[RigSkeleton.SideBone(6, s == 0)] ||
                                                 bones[i] == skel.bones[RigSkeleton.SideBone(7, s == 0)]))
                            slot[i] = s;
                }
                BoneWeight[] weights = skin.sharedMesh.boneWeights;
                if (weights == null || weights.Length == 0) continue;
                // Baked vertices are relative to the renderer's transform, hence the
                // local-to-world matrix below.
                skin.BakeMesh(scratch, true);
                Vector3[] verts = scratch.vertices;
                Matrix4x4 local = skin.transform.localToWorldMatrix;
                for (int i = 0; i < verts.Length && i < weights.Length; i++)
                {
                    int b = weights[i].boneIndex0;
                    // A vertex counts only when its first influence is an ankle or toe bone with
                    // at least half the weight.
                    if (b < 0 || b >= slot.Length || slot[b] < 0 || weights[i].weight0 < 0.5f) continue;
                    Vector3 w = local.MultiplyPoint3x4(verts[i]);
                    sets[slot[b]].Add(w);
                    floor[slot[b]] = Mathf.Min(floor[slot[b]], w.y);
                }
            }
            // The scratch mesh is made here, so it is destroyed here.
            UnityEngine.Object.DestroyImmediate(scratch);
            HasSoles = true;
            Quaternion back = Quaternion.Inverse(skel.characterRoot.rotation);
            for (int s = 0; s < 2; s++)
            {
                // HasSoles ends true only if both feet found vertices; a foot with none keeps its
                // earlier sole points.
                if (sets[s].Count == 0) { HasSoles = false; continue; }
                Transform ankleBone = skel.bones[RigSkeleton.SideBone(6, s == 0)];
                var lowest = new System.Collections.Generic.List<Vector3>();
                foreach (Vector3 v in sets[s])
                    if (v.y <= floor[s] + 0.03f) lowest.Add(v);
                // Thinned to about forty points; for example, 130 points give stride 3 and 44
                // kept.
                int stride = Mathf.Max(1, lowest.Count / 40);
                var kept = new System.Collections.Generic.List<Vector3>();
                for (int i = 0; i < lowest.Count; i += stride) kept.Add(lowest[i]);

                // The foot's own heel-to-toe line, along the way it points at
                // rest: the two most extreme of OUR points against the ankle
                // to toe direction.
                Vector3 fwd = skel.bones[RigSkeleton.SideBone(7, s == 0)].position - ankleBone.position;
                fwd.y = 0f;
                fwd = fwd.sqrMagnitude > 1e-8f ? fwd.normalized : Vector3.forward;
                Vector3 heel = lowest[0]; Vector3 toe = lowest[0];
                foreach (Vector3 v in lowest)
                {
                    if (Vector3.Dot(v, fwd) < Vector3.Dot(heel, fwd)) heel = v;
                    if (Vector3.Dot(v, fwd) > Vector3.Dot(toe, fwd)) toe = v;
                }
                // The extreme heel and toe are always added, even if already kept.
                kept.Add(heel); kept.Add(toe);
                var f = foot[s];
                f.soleLocal = new Vector3[kept.Count];
                f.soleRest = new Vector3[kept.Count];
                for (int i = 0; i < kept.Count; i++)
                {
                    // Ankle-space points, read by Sole and by the drift measure.
                    f.soleLocal[i] = ankleBone.InverseTransformPoint(kept[i]);
                    // Offsets from the ankle with the root's turn removed; Lowest treats them as
                    // measured with the ankle at its rest rotation.
                    f.soleRest[i] = back * (kept[i] - ankleBone.position);
                }
                // Lowest writes one offset per sole point into offsBuf, so it must be at least as
                // long.
                if (offsBuf.Length < kept.Count) offsBuf = new Vector3[kept.Count];
                // The foot's own pitch at rest: the heel-to-toe line against
                // the ground. A foot steeper than
                // fifteen degrees either way is held level instead.
                Vector3 diff = toe - heel;
                // Under 5 cm of horizontal heel-to-toe length, the pitch is taken as level.
                float across = new Vector2(diff.x, diff.z).magnitude;
                f.restPitch = across > 0.05f ? Mathf.Atan2(diff.y, across) * 57.2958f : 0f;
                if (Mathf.Abs(f.restPitch) > 15f) f.restPitch = 0f;
                // Which way the foot points at rest, in the joint's terms: the
                // start of every heading-carried foot.
                SetFootRest(s);
            }
        }

        /// Whether the skeleton is bound and the clips were read.
        public bool Ready => clips != null && skel != null && skel.IsBound;
        /// Where a pose is, as a fraction of the lengths the clips were read in.
        public float Phase => phase;
        public float StepsPerSecond => lastRate * 2f;

        /// Whether either foot is off the floor.
        public bool AnyFootUp => !Planted(0) || !Planted(1);
        /// <summary>
        /// A foot is planted only when held and not stepping.
        /// </summary>
        public bool Planted(int s) => foot[s].held && foot[s].stepU < 0f;
        public bool Swinging(int s) => !Planted(s);
        /// Low and high of the planted soles across the test, for the diagnostics.
        public float PlantedLow { get; private set; } = float.MaxValue;
        public float PlantedHigh { get; private set; } = float.MinValue;
        public float LowestEver { get; private set; } = float.MaxValue;
        public float MaxDrift { get; private set; }
        public float LastDrift { get; private set; }
        public int Steps { get; private set; }
        /// <summary>Sum of the drift released with each finished step, for the test hold.</summary>
        public float DriftSum { get; private set; }
        public string Worst = "";

        /// <summary>The current weights of the idle, walk and jog clips.</summary>
        public Vector3 Weights => new Vector3(wIdle, wWalk, wJog);
        public Vector3 Pelvis => skel.bones[1].position;
        public float PelvisStanding => floorY + skel.restPos[1].y;

        public Vector3 Ankle(int s) => foot[s].ankle;
        public string FootInfo(int s) =>
            FormattableString.Invariant($"yaw {foot[s].yaw:0.0} pitch {foot[s].pitch:0.0} c {foot[s].c:0.00} held {foot[s].held} k {foot[s].holdK} step {foot[s].stepU:0.00} ankle ({foot[s].ankle.x:0.000},{foot[s].ankle.y:0.000},{foot[s].ankle.z:0.000}) hold ({foot[s].hold.x:0.000},{foot[s].hold.z:0.000}) drop {drop:0.000} knee {KneeAngle(s):0}");
        public float KneeAngle(int s)
        {
            Transform hip = skel.bones[RigSkeleton.SideBone(4, s == 0)];
            Transform knee = skel.bones[RigSkeleton.SideBone(5, s == 0)];
            Transform ank = skel.bones[RigSkeleton.SideBone(6, s == 0)];
            return Vector3.Angle(hip.position - knee.position, ank.position - knee.position);
        }
        public float OwnSpeed(int clip) => clips == null ? 0f : clips.Speed(clip) * LegRatio;

        /// <summary>The stride the mix takes at this speed of the body.</summary>
        public float StrideAt(float speed)
        {
            Weights3(speed, out float idle, out float walk, out float jog);
            return BlendedStride(walk, jog);
        }

        private float BlendedStride(float ww, float wj)
        {
            float w = clips.Stride(1) * LegRatio, j = clips.Stride(2) * LegRatio;
            float sum = ww + wj;
            // With both weights near zero, the walk stride is used, so the result is never a
            // division by zero.
            return sum > 1e-4f ? (ww * w + wj * j) / sum : w;
        }

        /// <summary>Starts afresh: no foot held or stepping, the mix at idle.</summary>
        public void Place(Vector3 body, Quaternion facing)
        {
            for (int s = 0; s < 2; s++)
            {
                Foot f = foot[s];
                f.held = false;
                f.c = 0f;
                f.stepU = -1f;
                f.carry = Vector3.zero;
                f.carryYaw = 0f;
                f.yawRel = 0f;
                f.releasing = false;
                f.drift = 0f;
            }
            wIdle = 1f;
            wWalk = wJog = 0f;
            phase = 0f;
            idleClock = 0f;
            drop = 0f;
            moving = false;
            lastRate = 0f;
            started = true;
        }

        /// <summary>
        /// Smoothstep on a clamped input: 0 gives 0, 0.5 gives 0.5, 1 gives 1, flat at both ends.
        /// </summary>
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }

        /// <summary>Speed to weights, at the model's own walking and jogging speeds.</summary>
        private void Weights3(float speed, out float idle, out float walk, out float jog)
        {
            // The floors keep both divisors below at least 0.05 and 0.1, never zero. For example,
            // with walk 1.2 and jog 2.4, a speed of 1.8 gives walk 0.5 and jog 0.5.
            float walkSp = Mathf.Max(0.15f, OwnSpeed(1));
            float jogSp = Mathf.Max(walkSp + IdleBelow, OwnSpeed(2));
            idle = walk = jog = 0f;
            if (speed <= IdleBelow) { idle = 1f; return; }
            if (speed < walkSp)
            {
                float a = Smooth((speed - IdleBelow) / (walkSp - IdleBelow));
                idle = 1f - a; walk = a; return;
            }
            if (speed < jogSp)
            {
                float a = Smooth((speed - walkSp) / (jogSp - walkSp));
                walk = 1f - a; jog = a; return;
            }
            jog = 1f;
        }

        private static Quaternion Frame(Vector3 right, Vector3 up)
        {
            up = up.sqrMagnitude > 1e-10f ? up.normalized : Vector3.up;
            // With right +x and up +y this gives the identity rotation; a degenerate pair falls
            // back to world forward.
            Vector3 fwd = Vector3.Cross(right, up);
            if (fwd.sqrMagnitude < 1e-10f) fwd = Vector3.forward;
            return Quaternion.LookRotation(fwd.normalized, up);
        }

        private static float Elevation(Vector3 v) => Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg;
        private static float Heading(Vector3 v) => Mathf.Atan2(v.x, v.z) * Mathf.Rad2Deg;

        private Quaternion FootRot(int s, float heading, float pitch)
        {
            Foot f = foot[s];
            Quaternion rest = skel.restRot[RigSkeleton.SideBone(6, s == 0)];
            // Yaw takes the foot from its own rest heading to the heading
            // it carries; then its pitch moves from the heading's plane.
            Quaternion turn = Quaternion.Euler(0f, heading - f.yawOffset, 0f);
            // The yaw turns about world up, then the pitch turns about the heading's right axis.
            // Pitch above restPitch lifts the toe.
            Vector3 sideways = Quaternion.Euler(0f, heading, 0f) * Vector3.right;
            return Quaternion.AngleAxis(-(pitch - f.restPitch), sideways) * turn * rest;
        }

        /// <summary>
        /// The sole point of a foot in a given rotation that is lowest below
        /// the ankle - the point that meets the floor. `prefer` keeps a point
        /// that is within the noise of that minimum chosen, so the foot does
        /// not flicker between two points as its angle moves.
        /// <paramref name="offs"/> is staging only: it is filled for
        /// the caller while a facing's OFFSETS are rotated once - a pelvis fit
        /// and a planting are decided at the same facing and ask the same point
        /// - and never mistaken for a carried value, since every place overwrites
        /// it first and each frame begins with none gathered.
        /// </summary>
        private int Lowest(int s, Quaternion rot, int prefer, out float lowOff, Vector3[] offs)
        {
            Foot f = foot[s];
            Quaternion rest = skel.restRot[RigSkeleton.SideBone(6, s == 0)];
            Quaternion relRot = rot * Quaternion.Inverse(rest);
            int best = 0; float bestOff = float.MaxValue;
            for (int k = 0; k < f.soleRest.Length; k++)
            {
                // offs must hold at least as many entries as the foot has sole points.
                offs[k] = relRot * f.soleRest[k];
                if (offs[k].y < bestOff) { bestOff = offs[k].y; best = k; }
            }
            lowOff = bestOff;
            // The preferred point is kept while within 2 mm of the lowest; for example, a lowest
            // of -0.080 and a preferred -0.079 keep the preferred.
            if (prefer >= 0 && prefer < f.soleRest.Length && offs[prefer].y < bestOff + 0.002f) best = prefer;
            return best;
        }

        /// <summary>One frame: idle while the body barely moves, walking or jogging by its speed.</summary>
        public void Apply(Vector3 body, Quaternion facing, Vector2 velocity, float dt, bool pushing = false)
        {
            if (!Ready) return;
            if (!started) Place(body, facing);
            dt = Mathf.Max(0f, dt);
            time += dt;

            float speed = velocity.magnitude;
            float heading = facing.eulerAngles.y;
            bool wasMoving = moving;
            moving = speed > IdleBelow;

            // The mix's weights slide toward where they are aimed - a little
            // faster on the way back to idle - and never faster than a fixed
            // rate per second.
            Weights3(speed, out float aimIdle, out float aimWalk, out float aimJog);
            // The blend is exponential with a time constant of BlendTime, or 0.75 of it when idle
            // is gaining. For example, dt 0.016 gives stepT 0.204, and the per-frame change is
            // also capped at 7*dt (0.112 here). A zero dt jumps straight to the aim.
            float stepT = dt > 0f ? 1f - Mathf.Exp(-dt / (aimIdle > wIdle ? 0.75f * BlendTime : BlendTime)) : 1f;
            float cap = dt > 0f ? 7f * dt : 1f;
            wIdle += Mathf.Clamp(Mathf.Lerp(wIdle, aimIdle, stepT) - wIdle, -cap, cap);
            wWalk += Mathf.Clamp(Mathf.Lerp(wWalk, aimWalk, stepT) - wWalk, -cap, cap);
            wJog += Mathf.Clamp(Mathf.Lerp(wJog, aimJog, stepT) - wJog, -cap, cap);
            // Each weight is clamped on its own, so the three are renormalised to sum to one.
            float tot = wIdle + wWalk + wJog;
            wIdle /= tot; wWalk /= tot; wJog /= tot;

            // The pace's own cycle begins when it becomes the dominant pace:
            // a pace STARTS in its own
            // tempo. The phase is our own counter, so no animation of theirs
            // is below this, only the stride and the angle at which the
            // mixer draws from it.
            if (moving && !wasMoving && wWalk + wJog < 0.2f) phase = 0f;

            // The phase advances with the centre's speed, in stride lengths.
            float rate = 0f;
            if (moving && dt > 0f)
            {
                // Rate is cycles per second: speed over the blended stride. For example, 1.2 m/s
                // over a 1.2 m stride gives 1 cycle per second, and StepsPerSecond reports 2. The
                // larger of current and aimed weights is used, so a pace being blended in already
                // sets the stride.
                rate = speed / BlendedStride(Mathf.Max(wWalk, aimWalk), Mathf.Max(wJog, aimJog));
                // Phase stays within [0, 1).
                phase = Mathf.Repeat(phase + rate * dt, 1f);
            }
            lastRate = moving ? rate : 0f;

            // The idle clip runs on its own clock, in its own length.
            idleClock += dt;
            // The idle clip time is a fraction of its length that keeps growing; unlike phase, it
            // is never wrapped here.
            float idleTime = idleClock / clips.Clip(0).duration;

            // P and both low depths are zeroed before the three clips add into them each frame.
            System.Array.Clear(P, 0, P.Length);
            lowR = lowL = 0f;
            clips.Add(0, idleTime, wIdle, P, ref lowL, ref lowR);
            clips.Add(1, phase, wWalk, P, ref lowL, ref lowR);
            clips.Add(2, phase, wJog, P, ref lowL, ref lowR);

            // ----- the upper body: upright against the forces acting now
            // A gravity frame, not a heading: Frame() makes a rotation
            // carrying the direction chosen for up onto the direction given
            // for it, level at zero angle, so the tilt is the gravity
            // equivalent of the heading offset the heading form used to
            // carry, and the stack's wind-up pitch still enters here.
            Vector3[] T = clips.TPose;
            Transform[] b = skel.bones;
            skel.RestoreRest();

            Quaternion recenter = Quaternion.Euler(0f, heading, 0f);
            // Each of these is the clip's current torso frame relative to its T-pose frame.
            Quaternion spineRot = Frame(P[18] - P[17], P[1] - P[0]) * Quaternion.Inverse(Frame(T[18] - T[17], T[1] - T[0]));
            Quaternion shoulderRot = Frame(P[10] - P[9], P[4] - P[1]) * Quaternion.Inverse(Frame(T[10] - T[9], T[4] - T[1]));

            // The two planes differ rather a lot (a walk's and a jog's), so
            // the head is O's plane in the model's head again (the clips' twelve-degree head offset
            // read as a head that wants to fall forward every time the model
            // breaks to a jog).
            Vector3 fwd = P[6] - P[5], fwdTPose = T[6] - T[5];
            Quaternion shoulderTwist = Frame(Vector3.Cross(fwd, shoulderRot * Vector3.forward), fwd) *
                Quaternion.Inverse(Frame(Vector3.Cross(fwdTPose, Vector3.forward), fwdTPose));

            Vector3 pelvisRest = skel.restPos[1];
            // Across, the clip's pelvis offset is scaled by the hip ratio; forward, its difference
            // from the T-pose by the leg ratio.
            float px = pelvisRest.x + (P[0].x - 0f) * hipRatio;
            float pz = pelvisRest.z + (P[0].z - T[0].z) * LegRatio;
            Vector3 bodyPos = body + facing * new Vector3(px, 0f, pz);
            Quaternion bodyRot = facing * spineRot * skel.restRot[1];

            Quaternion[] footRot = new Quaternion[2];
            float[] rest = new float[2];
            // The clip's last-frame depth below the pelvis's natural height,
            // the distance the mixed basin reaches at each side (lowL, lowR)
            // now carried with it.
            float[] clipLow = { lowL * LegRatio, lowR * LegRatio };
            float[] lowPelvis = new float[2];

            // Where each foot wants to be and its pitch - each from its own
            // step, before the gentle values settle it, so the pelvis is found from the gentle angles and the
            // ankles they need (2026-07-29). A step lefts only a shin, so a
            // foot's own angle must not drag its planting on the other leg: a
            // foot with a step riding pays in ITS OWN rise.
            // The ground catch can still miss, descending a few
            // millimetres an axis late or sitting against the fields, and the
            // own-rise allowance in the harness (not a rise its figures
            // have) is the straight line of that.
            for (int s = 0; s < 2; s++)
            {
                Foot f = foot[s];
                int side = WalkClips.Side(21, s);
                int ankle = WalkClips.Side(23, s);
                Vector3 o = P[ankle] - P[side];
                Vector3 ot = T[ankle] - T[side];

                // Which way the foot CARRIES, and when.
                // The two-axis foot built the heading from the foot's extrapolated
                // local forward, which swings toe-up at near-vertical before it is
                // supposed to turn - a straight walk would turn a lost foot around
                // and bring it back naturally as it comes to rest (measured before
                // this change; see guide/backup/9.md). The frame is pitch-last
                // (toe-up pitch applied after the heading), so the
                // foot's heading is the YAW the sole has left in: the sole's
                // own horizontal drift against where the foot stands, from the
                // foot's own heading at once through a turn (so the foot never
                // pulls against the model's own heading system - the first
                // form's fault) and toward the raw drift as the toe lifts (so
                // a lost foot still reads as lost); the sole's height guards
                // drift that is not the foot's but the whole frame's. A step is
                // part of the carry - the clip's own yaw between the steps is
                // the body's, already counted once - so a lost foot
                // comes home still.
                Vector2 drift2 = new Vector2(o.x, o.z);
                // The gate is 0 while the clip ankle sits within 5 cm horizontally of its upper
                // point and 1 beyond 11 cm; 8 cm gives 0.5.
                float tiltGate = Smooth((drift2.magnitude - 0.05f) / 0.06f);
                // The foot's yaw relative to the body is kept within plus or minus 20 degrees.
                float target = Mathf.Clamp(
                    Mathf.LerpAngle(Heading(spineRot * Vector3.forward), Mathf.DeltaAngle(Heading(ot), Heading(o)), tiltGate),
                    -20f, 20f);
                // Eases with a 0.04 s time constant; a zero dt snaps to the target.
                f.yawRel = dt > 0f ? Mathf.LerpAngle(f.yawRel, target, 1f - Mathf.Exp(-dt / 0.04f)) : target;
                float yaw = heading + f.yawRel;
                // Pitch is the clip ankle's elevation less the T-pose's, in degrees.
                float pitch = Elevation(o) - Elevation(ot);

                // A foot starts its own per-axis change in the SAME frame the
                // pitch moves in: both now
                // follow the gravity frame directly, then get pulled up to the
                // joint's actual start position where the two frames differ
                // (the uprightness has to find the angle AND move where each
                // foot started's offset). The angle to know how far over the
                // foot travels, and the pitch its own toe-up
                // travels within: `f.pitch` starts at zero on the frame's
                // level axis (a planted foot faces like the model).
                f.pitch = dt > 0f ? Mathf.MoveTowards(f.pitch, pitch, 360f * dt) : pitch;

                // The sole's own state. Very near the floor
                // the sole is in contact; lifted well clear the foot is off it;
                // between the two it is settling. The sole's buried point above
                // the floor gives the proportion. No fixed offset below the
                // floor: the sole rests on it, and the inset clip's planting
                // stands clear of it at the height its own sole point lets, its
                // wiggle being the foot settling on a place it cannot take
                // exactly (its reach, the legs' fitting - made visible rather
                // than put behind an offset), which a contact proportion in
                // waiting dances on with the speed at impact.
                float depth = Mathf.Max(0f, clipLow[s]);
                // Contact is 1 while the clip's foot is within 6 mm of its floor and 0 beyond 28
                // mm; 17 mm gives 0.5.
                float cTarget = 1f - Smooth((depth - 0.006f) / 0.022f);
                if (f.stepU >= 0f) cTarget = 0f;    // the step owns the proportion
                f.c = cTarget;
                // A held foot lets go once contact falls below 0.4.
                if (f.held && cTarget < 0.4f)
                {
                    // Letting go: the sole's yaw is carried from where it was
                    // held and then settles toward zero, so the sole stays
                    // where it was.
                    f.held = false; f.releasing = true;
                    // carryYaw keeps the held heading's offset from the current yaw, so the foot
                    // keeps its heading at release and then turns back as carryYaw decays (0.1 s
                    // time constant).
                    f.carryYaw = Mathf.DeltaAngle(yaw, f.holdYaw);
                }
                float placeYaw = f.held ? f.holdYaw : yaw + f.carryYaw;
                f.carryYaw *= dt > 0f ? Mathf.Exp(-dt / IdleBelow) : 0f;

                // A stepping foot turns from the heading it was held at to the current yaw along
                // the same smoothed curve as its position.
                if (f.stepU >= 0f) placeYaw = Mathf.LerpAngle(f.stepFromYaw, yaw, Smooth(f.stepU));
                f.yaw = placeYaw;
                footRot[s] = FootRot(s, placeYaw, f.pitch);

                // The lowest point, whichever is lowest at the angle and the
                // side to one side that has not gone.
                int k = Lowest(s, footRot[s], f.held ? f.holdK : -1, out float lowOff, offsBuf);
                // The ankle height that puts the lowest sole point SoleClear (1 mm) above the
                // floor; lowOff is that point's offset below the ankle.
                rest[s] = floorY + SoleClear - lowOff;

                // Each foot's sense of the stance's height, under its own
                // pitch: on the ground the floor
                // rather than the down-tilted distance between the soles'
                // edges.
                lowPelvis[s] = rest[s] + Mathf.Max(0f, clipLow[s]) + (P[0].y - P[side].y) * LegRatio;
            }
            // The height the body is rested at, and where it stands:
            // whichever grounding has the floor deepest, the other needing
            // the margin the first's foothold takes first.
            // Applied once the delayed start wants no rise, so a
            // hip standing level with the floor is not pushed past it.
            float gnd0 = Mathf.Exp(-Mathf.Max(0f, clipLow[0]) / 0.01f);
            // Each side's weight is exp(-depth / 1 cm): 0 cm gives 1, 1 cm gives 0.37, 3 cm gives
            // 0.05. The pelvis height therefore follows the foot nearest its clip floor, and the
            // 1e-9 keeps the division defined.
            float gnd1 = Mathf.Exp(-Mathf.Max(0f, clipLow[1]) / 0.01f);
            float maxPelvis = (lowPelvis[0] * gnd0 + lowPelvis[1] * gnd1) / (gnd0 + gnd1 + 1e-9f);
            // The drop is last frame's value (see where drop is updated below).
            Vector3 place = new Vector3(bodyPos.x, maxPelvis - drop, bodyPos.z);
            b[1].SetPositionAndRotation(place, bodyRot);

            // The spine near-plants where it stands between its two ways:
            // the nearer the hips, the more of the
            // posture they carry, with the shoulders holding to the builder's
            // own upright.
            Transform tN = b[2], mN = b[3], hN = b[4];
            // The spine bones take a third and two thirds of the way from the pelvis rotation to
            // the shoulder rotation; missing bones are skipped.
            if (tN != null) tN.rotation = facing * Quaternion.Slerp(spineRot, shoulderRot, .33f) * skel.restRot[2];
            if (mN != null) mN.rotation = facing * Quaternion.Slerp(spineRot, shoulderRot, .66f) * skel.restRot[3];
            if (hN != null) hN.rotation = facing * shoulderRot * skel.restRot[4];
            if (b[6] != null) b[6].rotation = facing * shoulderTwist * skel.restRot[6];

            // The pelvis's end, relative to where it stands: the measure the
            // harness holds against its rise limit. Our
            // own - the reference merely keeps no account of it.
            float pelvisNow = place.y - (floorY + pelvisRest.y);
            // Low and high are kept across calls until ResetPelvis.
            PelvisLow = Mathf.Min(PelvisLow, pelvisNow);
            PelvisHigh = Mathf.Max(PelvisHigh, pelvisNow);

            // ----- the feet ----------------------------------------------
            bool settled = wIdle > 0.9f && !moving;
            Vector3[] steadyTarget = new Vector3[2];
            float worstDrop = 0f;

            // A foot that finished a step has left its spot marked held; the
            // ground is never moved until then, and the part of the
            // foothold's own pitch change the ground cannot catch rides the
            // pelvis's own drop too, so the foothold later goes back exactly
            // as it is held rather than a fraction of a millimetre high
            // beneath the ground.
            for (int s = 0; s < 2; s++)
            {
                Foot f = foot[s];

                // Where the skeleton will end this frame, in the model's
                // terms: the body's place relative to the
                // root, and the width the body earns.
                Vector3 pelvisAfter = skel.bones[RigSkeleton.SideBone(4, s == 0)].position;
                // The hip's position is read here, after the pelvis was placed this frame, so the
                // foot targets follow this frame's pelvis and not last frame's.
                Vector3 bodyAfter = Quaternion.Inverse(facing) * (pelvisAfter - body);

                // The width is the stance's: the feet it plants stand under
                // the body's own line, so the hips spring out from under the
                // body, a stance wide at rest standing at least that wide, and
                // the gait escapes to jogging if it would need to go narrower.
                // The toe-up
                // settling is applied after the ground offset is taken.
                int side = WalkClips.Side(21, s);
                int bside = WalkClips.Side(17, s);
                Vector3 foreshadow = new Vector3(P[side].x * hipRatio, pelvisAfter.y + (P[side].y - P[bside].y) * LegRatio - body.y,
                    bodyAfter.z + (P[side].z - P[bside].z) * LegRatio);

                var bodyPoint = body + facing * new Vector3(foreshadow.x, 0f, foreshadow.z);
                bodyPoint.y = foreshadow.y + body.y;

                // Releasing keeps the contact; the carry decays against
                // where the pelvis stands now, not where it stood while the
                // feet were moving.
                if (f.releasing)
                {
                    // On release, the carry takes the offset from the body point to where the
                    // ankle stood, so the foot starts from its last place and eases toward the
                    // body point. The worst drift of the hold that ended is recorded.
                    f.carry = f.ankle - bodyPoint;
                    f.releasing = false;
                    LastDrift = f.driftWorst; DriftSum += f.driftWorst; f.driftWorst = 0f;
                }
                // The carry is added before it decays, so the release frame keeps the full offset.
                Vector3 carried = f.carry;
                bodyPoint += carried;
                // The carry decays with a 0.1 s time constant (IdleBelow's value). A zero dt
                // clears it at once.
                f.carry *= dt > 0f ? Mathf.Exp(-dt / IdleBelow) : 0f;

                Quaternion rot = FootRot(s, f.yaw, f.pitch);

                int low = Lowest(s, rot, f.held ? f.holdK : -1, out float lowOff, offsBuf);
                float gentleRest = floorY + SoleClear - lowOff;

                // The lift comes with the position RATIO's step:
                // forward.z's position swings three millimetres and
                // only 55% matches the reference, so the lift tracks each
                // foot's position span - its own step, independent of the
                // other - and a foot's lift comes with its rise too.
                Vector3 holdTo;
                if (f.stepU >= 0f)
                {
                    // Steps only animate while settled (idle weight over 0.9 and not moving).
                    // Leaving that state cancels a step where it is: the carry takes the remaining
                    // offset and the foot is left unheld.
                    if (!settled)
                    {
                        // Moving again: the step finishes where it is
                        f.carry = f.ankle - (bodyPoint - carried);
                        bodyPoint = f.ankle;
                        f.stepU = -1f;
                        f.held = false;
                    }
                    else
                    {
                        // One step takes StepTime seconds; at a 0.016 s frame that is about 19
                        // frames.
                        f.stepU = Mathf.Min(1f, f.stepU + dt / StepTime);
                        float sT = Smooth(f.stepU);
                        holdTo = Vector3.Lerp(f.stepFrom, f.stepTo, sT);
                        // The height slides from the start height to the resting height, plus a
                        // sine arc that peaks at StepLift (0.07 m) halfway and is zero at both
                        // ends.
                        holdTo.y = Mathf.Lerp(f.stepFrom.y, gentleRest, sT) + StepLift * Mathf.Sin(Mathf.PI * f.stepU);
                        bodyPoint = holdTo;
                        if (f.stepU >= 1f)
                        {
                            f.stepU = -1f;
                            int k = Lowest(s, footRot[s], -1, out lowOff, offsBuf);
                            // The landing hold is the target plus the lowest sole offset, with y
                            // zeroed since only x and z are read.
                            f.holdK = k; f.hold = f.stepTo + offsBuf[k]; f.hold.y = 0f;
                            f.holdYaw = f.yaw; f.held = true; // marked when the ground is moved
                            f.driftWorst = 0f; Steps++;
                            // this frame keeps the gentle height it landed at; the
                            // ground is moved from next frame, where it is part of
                            // the placement rather than an overwrite of it
                            bodyPoint = new Vector3(f.stepTo.x, gentleRest, f.stepTo.z);
                        }
                    }
                }

                f.c = f.stepU >= 0f ? 0f : f.c;
                // A foot target is never put below the height at which its lowest sole point
                // clears the floor.
                bodyPoint.y = Mathf.Max(bodyPoint.y, gentleRest);

                // A free foot is planted once contact reaches 0.9 and it is not stepping; landings
                // and these plants both count in Steps.
                if (!f.held && f.c >= 0.9f && f.stepU < 0f)
                {
                    int k = Lowest(s, rot, -1, out lowOff, offsBuf);
                    f.holdK = k; f.hold = bodyPoint + offsBuf[k]; f.holdYaw = f.yaw; f.held = true; // marked when the ground is moved
                    f.driftWorst = 0f; Steps++;
                }

                Vector3 ankleP = bodyPoint;
                if (f.held)
                {
                    // The held point is re-chosen each frame from the resting
                    // point the sole lets, so a foot offers the point it rests
                    // at from one frame to the next rather than riding two
                    // points a few millimetres apart, which was the same foot
                    // read with a step of the floor (2026-07-29).
                    int k2 = Lowest(s, rot, f.holdK, out float off2, offsBuf);
                    // When another sole point becomes lowest, the hold is rebased through the
                    // ground point under the ankle. The ankle's x and z are then the same before
                    // and after the switch, so the foot does not jump.
                    if (k2 != f.holdK)
                    {
                        Vector3 base0 = f.hold - offsBuf[f.holdK];
                        base0.y = 0f;
                        f.hold = base0 + offsBuf[k2]; f.hold.y = 0f; f.holdK = k2;
                    }
                    // A held ankle sits at the floor-resting height, its x and z taken from the
                    // hold less the held point's offset. Only x and z of hold are read.
                    ankleP = new Vector3(f.hold.x - offsBuf[f.holdK].x, gentleRest, f.hold.z - offsBuf[f.holdK].z);
                }
                f.ankle = ankleP;
                steadyTarget[s] = bodyPoint;

                // How far the hip stands above each held foot, beyond what the
                // leg reaches, is what the pelvis must come down by.
                // Only a FOOTHOLD places the pelvis:
                // a foot off the floor - in a step, or letting go - cannot be
                // asked to reach it.
                Vector2 off = new Vector2(ankleP.x - pelvisAfter.x, ankleP.z - pelvisAfter.z);
                // The reach is 98.5% of the leg, the same factor the leg solve below is given;
                // keep the two equal. The discount is the height the leg still covers at this
                // horizontal offset. For example, reach 0.8 and offset 0.3 give sqrt(0.64 - 0.09)
                // = 0.742, so a hip 0.78 above the ankle needs a 0.038 drop.
                float ownReach = (skel.upperLeg[RigSkeleton.SideIndex(s == 0)] + skel.lowerLeg[RigSkeleton.SideIndex(s == 0)]) * 0.985f;
                float berr = off.magnitude;
                float discount = berr < ownReach ? Mathf.Sqrt(ownReach * ownReach - berr * berr) : 0f;
                // Only held feet add to the drop, and worstDrop never goes below zero.
                if (f.held) worstDrop = Mathf.Max(worstDrop, pelvisAfter.y - ankleP.y - discount);

            }

            // The pelvis's own need this frame, EASED in so the last of the
            // standing height is not lost at once.
            // Only a foot held UNDER THE BODY pulls the pelvis down.
            //
            // When the pelvis has to sink this frame and a
            // foot was already planted, the sink is taken at once and wound
            // back over the following frames, so the foothold is finally
            // where it's held rather than a fraction of a millimetre high
            // beneath the floor.
            drop = dt > 0f ? Mathf.Max(worstDrop, Mathf.Lerp(drop, worstDrop, 1f - Mathf.Exp(-dt / 0.12f))) : worstDrop;

            // How long both feet have been planted together.
            bothDown = Planted(0) && Planted(1) ? bothDown + dt : 0f;

            // ----- steps ---------------------------------
            if (settled && !pushing && foot[0].stepU < 0f && foot[1].stepU < 0f && bothDown > 0.12f)
            {
                // Grip is how far the ankles' horizontal separation differs from the separation
                // their steady targets want. Stepping is only considered while settled, not
                // pushing, neither foot stepping, and both feet planted together for over 0.12 s.
                Vector3 grip = Vector3.ProjectOnPlane(
                    foot[0].ankle - foot[1].ankle - (steadyTarget[0] - steadyTarget[1]), Vector3.up);
                int stepper = -1; float stepNeed = 0f;
                for (int s = 0; s < 2; s++)
                {
                    float yawErr = Mathf.Abs(Mathf.DeltaAngle(foot[s].holdYaw, heading + foot[s].yawRel));
                    Vector3 lag = Vector3.ProjectOnPlane(foot[s].ankle - steadyTarget[s], Vector3.up);
                    float lm = lag.magnitude;
                    // A step is wanted once need passes 1: grip is measured against 0.11 m and
                    // heading error against 22 degrees. For example, a grip of 0.055 m gives 0.5,
                    // a heading error of 33 degrees gives 1.5, and the foot steps.
                    float need = Mathf.Max(grip.magnitude / StepNeed, yawErr / TurnNeed);
                    if (need <= 1f) continue;
                    // Grip is the same for both feet, so needs often tie. A tie within SoleClear
                    // (0.001) goes to the foot lying farther from its steady target; otherwise the
                    // larger need wins.
                    if (need <= stepNeed + SoleClear && !(Mathf.Abs(need - stepNeed) <= SoleClear && lm > Vector3.ProjectOnPlane(
                            foot[1 - s].ankle - steadyTarget[1 - s], Vector3.up).magnitude)) continue;
                    stepNeed = need; stepper = s;
                }
                if (stepper >= 0)
                {
                    Foot f = foot[stepper]; Foot o = foot[1 - stepper];
                    // The stepping foot drops its hold now and gets a new one only when the step
                    // lands. stepFrom is its current ankle, so the step starts where the foot
                    // stands.
                    f.stepU = 0f; f.stepFrom = f.ankle; f.stepFromYaw = f.holdYaw;
                    f.held = false; // the foothold is marked when the step finishes
                    // the foothold stands a steady step apart, under the body
                    Vector3 to = o.ankle + (steadyTarget[stepper] - steadyTarget[1 - stepper]);
                    // The target keeps the other foot where it stands and puts this one at the
                    // steady targets' separation from it, at this foot's steady height.
                    f.stepTo = new Vector3(to.x, steadyTarget[stepper].y, to.z);
                }
            }

            // The legs carry each foot (position ratio, every axis): slightly
            // under-reach at full build, the knee bending the way the clip's
            // knee points. The hips already sit at the
            // build's own place, so only the feet are carried.
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                Transform hip = b[RigSkeleton.SideBone(4, left)];
                Transform knee = b[RigSkeleton.SideBone(5, left)];
                Transform ankleB = b[RigSkeleton.SideBone(6, left)];
                if (hip == null || knee == null || ankleB == null) continue;
                Foot f = foot[s];
                int k2 = RigSkeleton.SideIndex(left);
                int p = WalkClips.Side(17, s), u = WalkClips.Side(19, s), side = WalkClips.Side(21, s);
                // The pole is the clip's middle leg point's offset off the line between its end
                // points, turned to the heading. The extra 5 cm forward gives a bend direction
                // even when the clip's leg is straight.
                Vector3 cur = P[side] - P[p];
                Vector3 lagged = P[u] - P[p];
                Vector3 liftU = lagged - Vector3.Project(lagged, cur);
                Vector3 pole = (recenter * liftU) + recenter * Vector3.forward * 0.05f;
                RigMath.SolveTwoBone(hip.position, f.ankle, pole, skel.upperLeg[k2], skel.lowerLeg[k2], 0.985f,
                    out Vector3 j, out Vector3 ee, out _, out _);
                // The hip turns first, because turning it moves the knee and ankle that the knee's
                // turn is measured from.
                hip.rotation = Quaternion.FromToRotation(knee.position - hip.position, j - hip.position) * hip.rotation;
                knee.rotation = Quaternion.FromToRotation(ankleB.position - knee.position, ee - knee.position) * knee.rotation;
                // The ankle rotation is set after the leg solve, and the sole below is read only
                // once it is set.
                ankleB.rotation = footRot[s];

                // The lowest sole point, measured here rather than after (the
                // old order, which put the ground's min behind the angle it
                // lowered). Both feet read it as it stands at this frame.
                Vector3 low = Sole(s);
                f.lowestWorld = low;
                float lowN = low.y - floorY;
                LowestEver = Mathf.Min(LowestEver, lowN);
                if (f.held)
                {
                    PlantedLow = Mathf.Min(PlantedLow, lowN);
                    PlantedHigh = Mathf.Max(PlantedHigh, lowN);
                    // Drift is the horizontal distance from the held sole point, as the bone now
                    // carries it, to where it was held.
                    Vector3 heldPoint = ankleB.TransformPoint(f.soleLocal[f.holdK]);
                    Vector2 sliding = new Vector2(heldPoint.x - f.hold.x, heldPoint.z - f.hold.z);
                    f.drift = sliding.magnitude;
                    if (f.drift > f.driftWorst) f.driftWorst = f.drift;
                    // Worst is rewritten only when a new maximum is reached, since it is checked
                    // before MaxDrift is raised.
                    if (f.drift > MaxDrift) Worst = FormattableString.Invariant($"t {time:0.00} foot {s} speed {speed:0.00} phase {phase:0.00} drift {f.drift * 1000f:0.0} mm");
                    MaxDrift = Mathf.Max(MaxDrift, f.drift);
                }
            }

            // Arms, per arm's own length (0.188 m against the clips' 0.293 m:
            // the reference never reaches for a hand that is not meant).
            for (int s = 0; s < 2; s++)
            {
                bool left = s == 0;
                Transform shoulder = b[RigSkeleton.SideBone(1, left)];
                Transform elbow = b[RigSkeleton.SideBone(2, left)];
                Transform wrist = b[RigSkeleton.SideBone(3, left)];
                if (shoulder == null || elbow == null || wrist == null) continue;
                int k2 = RigSkeleton.SideIndex(left);
                int p = WalkClips.Side(9, s), u = WalkClips.Side(11, s), side = WalkClips.Side(13, s);
                Vector3 arm = (P[side] - P[p]) * armRatio[s];
                Vector3 localHand = Quaternion.Inverse(facing) * (shoulder.position - body) + arm;
                // Never raid the spine: keep the hand outside the torso on its
                // own side, whatever the clip says. The arm
                // is built for the sizing dummy; keep a safety margin outside
                // that make-safe-by-gate line.
                float side_ = left ? -1f : 1f;
                // A hand may not come nearer the centre line than the hip's rest distance from the
                // pelvis plus ArmClearance.
                float minSide = Mathf.Abs(pelvisRest.x - skel.restPos[RigSkeleton.SideBone(4, left)].x) + WalkTuning.ArmClearance;
                // The left side is negative x; a hand across that line is moved out to it.
                if (side_ * localHand.x < minSide) localHand.x = side_ * minSide;
                Vector3 hand = body + facing * localHand;
                Vector3 cur3 = P[side] - P[p];
                Vector3 lag3 = P[u] - P[p];
                Vector3 liftU3 = lag3 - Vector3.Project(lag3, cur3);
                // The pole is biased 6 cm slightly outward and backward, so the elbow bends back
                // when the clip's arm is straight.
                Vector3 pole = recenter * liftU3 + (recenter * new Vector3(side_ * 0.25f, 0f, -1f)) * 0.06f;
                RigMath.SolveTwoBone(shoulder.position, hand, pole, skel.upperArm[k2], skel.lowerArm[k2], 0.995f,
                    out Vector3 j, out Vector3 e, out _, out _);
                shoulder.rotation = Quaternion.FromToRotation(elbow.position - shoulder.position, j - shoulder.position) * shoulder.rotation;
                elbow.rotation = Quaternion.FromToRotation(wrist.position - elbow.position, e - elbow.position) * elbow.rotation;
            }
        }
    }
}
