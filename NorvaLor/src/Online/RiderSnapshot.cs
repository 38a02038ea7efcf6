using System;
using UnityEngine;

namespace NorvaLor.Online
{
    /// <summary>How a rider is being read, which changes which of his fields mean anything.</summary>
    public enum SnapshotMode : byte { Absent = 0, OnFoot = 1, Riding = 2, Hidden = Absent, None = Absent }

    /// <summary>
    /// One rider at one moment, reduced to what every player needs to redraw him.
    /// </summary>
    /// <remarks>
    /// Body animation is carried as the bone rotations and board flex it
    /// produces, not as the inputs that commanded it.
    /// </remarks>
    public sealed class RiderSnapshot
    {
        /// <summary>Bone rotations carried per snapshot.</summary>
        public const int BoneCount = 22;
        /// <summary>Index of the first of those bones in a skeleton array.</summary>
        public const int FirstBone = 1;

        /// <summary>
        /// In the sender's clock, seconds; only ever compared with other snapshots from the same
        /// sender.
        /// </summary>
        public float time;
        public SnapshotMode mode;
        /// <summary>The sender's restart count; a change means what is held no longer continues.</summary>
        public byte resetCount;

        public Vector3 rootPosition;
        public Quaternion rootRotation = Quaternion.identity;

        /// <summary>Hips, relative to the root.</summary>
        public Vector3 hipsPosition;
        /// <summary>The bone rotations, in skeleton order from <see cref="FirstBone"/>.</summary>
        public readonly Quaternion[] bones = new Quaternion[BoneCount];

        public float curlLeft, curlRight;

        // ----- On the board ---------------------------------------------

        public Vector3 boardPosition;
        public Quaternion boardRotation = Quaternion.identity;
        public float flexNose, flexTail;
        /// <summary>The rider's own ride state.</summary>
        public byte rideState;
        public bool airborne;

        // ----- On foot --------------------------------------------------

        /// <summary>Horizontal speed, m/s.</summary>
        public float speed;
        /// <summary>Body-forward yaw, degrees.</summary>
        public float heading;
        /// <summary>Velocity, for the walk and the springs.</summary>
        public Vector3 velocity;

        public RiderSnapshot()
        {
            for (int i = 0; i < BoneCount; i++)
                bones[i] = Quaternion.identity;
        }

        /// <summary>Copy every field of another snapshot.</summary>
        public void CopyFrom(RiderSnapshot o)
        {
            time = o.time;
            mode = o.mode;
            resetCount = o.resetCount;

            rootPosition = o.rootPosition;
            rootRotation = o.rootRotation;
            hipsPosition = o.hipsPosition;
            for (int i = 0; i < BoneCount; i++)
                bones[i] = o.bones[i];
            curlLeft = o.curlLeft;
            curlRight = o.curlRight;

            boardPosition = o.boardPosition;
            boardRotation = o.boardRotation;
            flexNose = o.flexNose;
            flexTail = o.flexTail;
            rideState = o.rideState;
            airborne = o.airborne;

            speed = o.speed;
            heading = o.heading;
            velocity = o.velocity;
        }

        /// <summary>Linear combination: <paramref name="a"/> at 0, <paramref name="b"/> at 1.</summary>
        public void Blend(RiderSnapshot a, RiderSnapshot b, float w)
        {
            // Fields of one mode mean nothing in the other, so the whole snapshot nearer w is
            // taken and only time blends. For example, w 0.4 takes a.
            if (a.mode != b.mode)
            {
                CopyFrom(w < 0.5f ? a : b);
                time = Mathf.LerpUnclamped(a.time, b.time, w);
                return;
            }

            // Taking the nearer snapshot first means the fields that are not blended (mode,
            // resetCount, rideState, airborne) come from the nearer end.
            CopyFrom(w < 0.5f ? a : b);
            time = Mathf.LerpUnclamped(a.time, b.time, w);

            rootPosition = Vector3.LerpUnclamped(a.rootPosition, b.rootPosition, w);
            // q and -q are the same orientation; Same picks the sign that makes the slerp take the
            // short way round.
            rootRotation = Quaternion.SlerpUnclamped(a.rootRotation, Same(a.rootRotation, b.rootRotation), w);
            speed = Mathf.LerpUnclamped(a.speed, b.speed, w);

            if (a.mode == SnapshotMode.Riding)
            {
                hipsPosition = Vector3.LerpUnclamped(a.hipsPosition, b.hipsPosition, w);
                for (int i = 0; i < BoneCount; i++)
                    bones[i] = Quaternion.SlerpUnclamped(a.bones[i], Same(a.bones[i], b.bones[i]), w);
                curlLeft = Mathf.LerpUnclamped(a.curlLeft, b.curlLeft, w);
                curlRight = Mathf.LerpUnclamped(a.curlRight, b.curlRight, w);

                boardPosition = Vector3.LerpUnclamped(a.boardPosition, b.boardPosition, w);
                boardRotation = Quaternion.SlerpUnclamped(a.boardRotation, Same(a.boardRotation, b.boardRotation), w);
                flexNose = Mathf.LerpUnclamped(a.flexNose, b.flexNose, w);
                flexTail = Mathf.LerpUnclamped(a.flexTail, b.flexTail, w);
            }
            else if (a.mode == SnapshotMode.OnFoot)
            {
                // DeltaAngle takes the short way round. For example, a 350 and b 10 at w 0.5 give
                // 360, not 180. The result may fall outside 0..360, which Euler accepts.
                heading = a.heading + Mathf.DeltaAngle(a.heading, b.heading) * w;
                velocity = Vector3.LerpUnclamped(a.velocity, b.velocity, w);
            }
        }

        /// <summary>The quaternion for the same orientation that is nearest <paramref name="a"/>.</summary>
        static Quaternion Same(Quaternion a, Quaternion b)
        {
            // A negative dot product means b lies on the far hemisphere from a.
            bool flip = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w < 0f;
            return flip ? new Quaternion(-b.x, -b.y, -b.z, -b.w) : b;
        }
    }
}
