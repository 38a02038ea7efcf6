/*
 * Poses the rider's model each late frame from the RiderController's state. The whole figure
 * follows a smoothed ground normal and heading, yaws across a rail while grinding, leans with
 * steering and rolls over in a bail. The body crouches with pop charge and squashes on landing,
 * the board tips in a butter, the arms blend toward a grab pose and the dreads trail with speed.
 * Every value eases toward a target chosen per state with frame-rate-independent exponential
 * smoothing. Awake subscribes to landings and textures the board from a seeded graphic.
 */
using UnityEngine;

namespace NorvaLor
{
    /// Back-camera presentation: the rider sits on the board and leans into turns.
    /// Runs late in the frame, so it reads the controller's just-updated state.
    [DefaultExecutionOrder(90)]
    public class RiderPresenter : MonoBehaviour
    {
        public RiderController rider;
        public Transform visual;       // whole rider, full 3D pose
        public Transform boardPivot;   // pitches the board for tricks
        public Transform body;         // crouch + squash
        public Transform armFront, armBack;
        public Transform dreads;
        public Renderer boardRenderer;
        public int boardSeed = 2087;

        static readonly Quaternion ArmFrontRest = Quaternion.Euler(-65f, 0, -10f),
                                   ArmBackRest = Quaternion.Euler(65f, 0, -10f),
                                   ArmBackGrab = Quaternion.Euler(8f, 0, 30f),
                                   ArmFrontGrab = Quaternion.Euler(-95f, 0, -20f);

        float railYaw, lean, crouch, squash, press, bailRoll, grab;
        Vector3 smoothNormal = Vector3.up;

        void Awake()
        {
            // A landing sets squash to 1, and LateUpdate runs it back to 0 at 5 per second, so
            // each squash lasts 0.2 s.
            rider.Landed += _ => squash = 1f;
            if (boardRenderer != null)
            {
                var t = BoardGraphic.Make(boardSeed);
                var m = boardRenderer.material;          // instance: keep the shared board asset clean
                m.SetTexture("_BaseMap", t);             // URP/Lit
                m.SetTexture("_MainTex", t);             // built-in/unlit
            }
        }

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            var s = rider.State;

            // The board rolls with the ground.
            smoothNormal = Vector3.Slerp(smoothNormal, rider.SurfaceNormal, 1f - Mathf.Exp(-12f * dt)).normalized;
            // The heading is flattened onto the smoothed ground plane. If it lies almost along the
            // normal (squared length under 1e-4), the visual's current forward stands in so
            // LookRotation still gets a usable direction.
            var fwd = Vector3.ProjectOnPlane(rider.Heading, smoothNormal);
            if (fwd.sqrMagnitude < 1e-4f) fwd = visual.forward;
            var rot = Quaternion.LookRotation(fwd.normalized, smoothNormal);

            bool onGround = s == RideState.Riding || s == RideState.Buttering;
            float spd = rider.Speed;
            // Lean flips when the board moves backward, that is, when ForwardSpeed is below -0.5.
            float backDir = rider.ForwardSpeed < -0.5f ? -1f : 1f;

            float railYawTarget = s == RideState.Grinding ? 90f : 0f;
            // Lean grows with speed and clamps at 15. At Steer 1 it is -4° when stopped and -22°
            // at speed 15 or more; in the air or on a rail it eases back to 0.
            float leanTarget = onGround ? -rider.Steer * Mathf.Lerp(4f, 22f, spd / 15f) * backDir : 0f;
            // A bail goes fully upright. Ground and rail crouch from 0.05 up to 0.33 at full pop
            // charge, and the air crouch is 0.3 while grabbing or 0.12 otherwise.
            float crouchTarget = s == RideState.Bailed ? 0f : (onGround || s == RideState.Grinding)
                ? rider.PopCharge01 * 0.28f + 0.05f
                : (rider.GrabHeld ? 0.3f : 0.12f);
            float pressTarget = s == RideState.Buttering ? 11f : 0f;
            float bailRollTarget = s == RideState.Bailed ? 78f : 0f;
            float grabTarget = rider.GrabHeld ? 1f : 0f;

            // The factor 1 - exp(-k·dt) closes the same share of the gap per second at any frame
            // rate. With k = 18 and a 1/60 s frame, about 26% of the remaining gap closes.
            railYaw = Mathf.Lerp(railYaw, railYawTarget, 1f - Mathf.Exp(-18f * dt));
            lean = Mathf.Lerp(lean, leanTarget, 1f - Mathf.Exp(-10f * dt));
            crouch = Mathf.Lerp(crouch, crouchTarget, 1f - Mathf.Exp(-14f * dt));
            press = Mathf.Lerp(press, pressTarget, 1f - Mathf.Exp(-12f * dt));
            bailRoll = Mathf.Lerp(bailRoll, bailRollTarget, 1f - Mathf.Exp(-8f * dt));
            grab = Mathf.Lerp(grab, grabTarget, 1f - Mathf.Exp(-20f * dt));

            squash = Mathf.MoveTowards(squash, 0f, dt * 5f);

            // Ride heading follows the surface normal; lean/grind/bail are visual offsets on top.
            visual.rotation = rot * Quaternion.Euler(0, railYaw, lean + bailRoll);
            boardPivot.localRotation = Quaternion.Euler(-press, 0, 0);
            // Crouch and squash both shorten the body. A full pop crouch of 0.33 plus a fresh
            // squash of 1 gives a height scale of 1 - 0.33 - 0.18 = 0.49.
            body.localScale = new Vector3(1f, 1f - crouch - 0.18f * squash, 1f);
            body.localRotation = Quaternion.Euler(0, 0, -press * 0.6f);

            armFront.localRotation = Quaternion.Slerp(ArmFrontRest, ArmFrontGrab, grab);
            armBack.localRotation = Quaternion.Slerp(ArmBackRest, ArmBackGrab, grab);

            if (dreads != null)
            {
                // Dreads pitch 2.2° per unit of forward speed, capped at ±40°, which is reached
                // near 18.2. In flight they also tilt -20° on the roll axis.
                float drag = Mathf.Clamp(rider.ForwardSpeed * 2.2f, -40f, 40f);
                float lift = s == RideState.Airborne ? -20f : 0f;
                dreads.localRotation = Quaternion.Slerp(dreads.localRotation, Quaternion.Euler(drag, 0, lift), 1f - Mathf.Exp(-6f * dt));
            }
        }
    }
}
