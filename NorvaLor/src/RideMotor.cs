using UnityEngine;

namespace NorvaLor
{
    public static class RideMotor
    {
        // One FixedUpdate of ground-lock physics, arcade model: the tyre rests
        // on the terrain along the travel heading.
        public static Vector3 ApplyGround(Rigidbody body, Vector3 heading, Vector3 n, float steer, float brake,
            float gripScale, RideTuning t, float dt)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(heading, n);
            if (fwd.sqrMagnitude < 1e-4f)
                fwd = Vector3.ProjectOnPlane(Vector3.forward, n);
            fwd.Normalize();

            Vector3 vel = body.linearVelocity;
            // Velocity with the component along the normal removed.
            Vector3 vt = vel - Vector3.Dot(vel, n) * n;
            float speed = vt.magnitude;
            float forwardV = Vector3.Dot(vt, fwd);

            // Yaw: pivot in place when nearly stopped, otherwise authority changes with speed.
            // Steering is mirrored while rolling backwards.
            float yaw = speed < 0.5f
                ? t.pivotRate
                : Mathf.Lerp(t.yawRateSlow, t.yawRateFast, Mathf.InverseLerp(t.yawSlowSpeed, t.yawFastSpeed, speed));
            // Mirroring starts only when rolling backwards faster than 0.5 m/s.
            float steerSign = forwardV < -0.5f ? -1f : 1f;
            fwd = Quaternion.AngleAxis(steer * yaw * steerSign * dt, n) * fwd;

            // Lateral grip against the post-yaw cross axis. Capped at the lateral speed itself:
            // the slide is guaranteed dead rather than damped.
            Vector3 cross = Vector3.Cross(n, fwd).normalized;
            float latV = Vector3.Dot(vt, cross);
            Vector3 F = Vector3.zero;
            float gripAccel = Mathf.Min(Mathf.Min(
                Mathf.Abs(latV) * t.grip * gripScale, t.maxGripAccel), Mathf.Abs(latV) / dt);
            F -= cross * (Mathf.Sign(latV) * gripAccel);

            // Drag along the tangential velocity, capped so the brake cannot reverse the rider.
            if (speed > 1e-3f)
            {
                float drag = t.rollingResistance + t.snowDrag * speed + brake * t.brakeAccel;
                if (speed > t.softSpeed) drag += (speed - t.softSpeed) * t.softDrag;
                // The same per-step cap: drag can stop the rider but never push them backwards.
                drag = Mathf.Min(drag, speed / dt);
                F -= (vt / speed) * drag;
            }

            body.AddForce(F, ForceMode.Acceleration);

            // Downforce presses the rider into the ground.
            if (t.downforce > 0f)
                body.AddForce(-n * t.downforce, ForceMode.Acceleration);

            // Hard cap on tangential speed; the normal component is kept.
            if (speed > t.maxSpeed)
                body.linearVelocity = vt / speed * t.maxSpeed + n * Vector3.Dot(vel, n);
            // The returned heading has the yaw applied.
            return fwd;
        }

        // Component of a vector along a ground plane.
        public static Vector3 Tangential(Vector3 v, Vector3 n) => v - Vector3.Dot(v, n) * n;

        // Speed under which pushing still adds speed: a quarter push below the cap,
        // but never less than half the cap.
        public static float PushSpeedLimit(RideTuning t)
        {
            // Example: cap 10 and pushDeltaV 4 give max(9, 5) = 9.
            return Mathf.Max(t.pushSpeedCap - 0.25f * t.pushDeltaV, 0.5f * t.pushSpeedCap);
        }
    }
}
