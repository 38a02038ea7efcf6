using NorvaLor.Station.Walk;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The rider on foot in the station: a point on the floor (x, z) with a heading. The stick is
    /// read relative to the walking camera's yaw; the walker eases toward the stick's pace
    /// (WalkTuning's walk or quick pace), moves through the WalkSpace so he never enters a solid,
    /// and turns toward where he goes.
    /// </summary>
    public sealed class Walker
    {
        /// <summary>How fast the walker reaches his pace and comes to a stop, m/s².</summary>
        public const float Accel = 6f, Brake = 9f;
        /// <summary>How fast he turns toward where he goes, deg/s.</summary>
        public const float TurnRate = 540f;

        /// <summary>Where he stands on the floor: x and z.</summary>
        public Vector2 Position;
        /// <summary>His heading in degrees, 0 along +z.</summary>
        public float Yaw;
        /// <summary>How he moved this step, m/s on the floor.</summary>
        public Vector2 Velocity { get; private set; }
        public float Speed => Velocity.magnitude;
        /// <summary>Speeding up this step (the walk's push-off).</summary>
        public bool Pushing { get; private set; }
        public Quaternion Facing => Quaternion.Euler(0f, Yaw, 0f);

        Vector2 want;

        public Walker(Vector2 position, float yaw)
        {
            Position = position;
            Yaw = yaw;
        }

        public void Step(float dt, Vector2 stick, float cameraYaw, bool quick, WalkSpace space)
        {
            if (!(dt > 0f)) return;
            if (stick.sqrMagnitude > 1f) stick.Normalize();
            // The stick's up is the camera's forward on the floor.
            Vector3 dir = Quaternion.Euler(0f, cameraYaw, 0f) * new Vector3(stick.x, 0f, stick.y);
            Vector2 target = new Vector2(dir.x, dir.z) * (quick ? WalkTuning.QuickPace : WalkTuning.WalkPace);
            float before = want.magnitude;
            float rate = target.sqrMagnitude > want.sqrMagnitude ? Accel : Brake;
            want = Vector2.MoveTowards(want, target, rate * dt);
            Pushing = want.magnitude > before + 1E-4f;
            Vector2 from = Position;
            Position = space != null ? space.Move(from, want * dt) : from + want * dt;
            Velocity = (Position - from) / dt;
            // A wall takes the speed out of the wish, so he does not lean into it.
            if (Velocity.sqrMagnitude < want.sqrMagnitude) want = Velocity;
            if (target.sqrMagnitude > 1E-4f)
            {
                float goal = Mathf.Atan2(target.x, target.y) * Mathf.Rad2Deg;
                Yaw = Mathf.Repeat(Mathf.MoveTowardsAngle(Yaw, goal, TurnRate * dt), 360f);
            }
        }
    }
}
