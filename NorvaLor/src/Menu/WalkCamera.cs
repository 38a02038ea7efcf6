using System;
using NorvaLor.Station.Walk;
using UnityEngine;

namespace NorvaLor.Menu
{
    /// <summary>
    /// The walking camera: a boom behind the rider at WalkTuning's distance, height and pitch,
    /// turned by the right stick and the mouse and swinging in behind him as he walks. Each frame it
    /// weighs three booms (straight behind, over either shoulder) by what the WalkScene says of each
    /// eye — blocked, the rider not seen, a crowd rider in the face, the ceiling, near things filling
    /// the frame — and keeps the cheapest, with a premium on changing.
    /// </summary>
    public sealed class WalkCamera
    {
        /// <summary>What one boom costs, by part.</summary>
        public struct Cost { public float total, eye, seen, rider, head, share; }

        /// <summary>Degrees of turn per unit of mouse delta.</summary>
        public static float MouseDegrees => WalkTuning.MouseTurn;
        /// <summary>How fast the boom swings in behind a walking rider, deg/s.</summary>
        public const float FollowRate = 90f;
        /// <summary>The premium a boom pays to take over from the chosen one.</summary>
        public const float ChangeCost = 60f;
        public const float Lens = 52f, Aspect = 16f / 9f;

        static readonly string[] Names = { "behind", "over the left shoulder", "over the right shoulder" };
        static readonly float[] Sides = { 0f, -0.45f, 0.45f };

        public float Yaw { get; private set; }
        public Vector3 Eye { get; private set; }
        public Vector3 Aim { get; private set; }
        /// <summary>How far out the eye stands from its pivot, m.</summary>
        public float Current { get; private set; }
        public string Chosen => Names[chosen];
        public Cost ChosenCost { get; private set; }
        /// <summary>How many times the chosen boom changed, and when the last change was (s).</summary>
        public int Changes { get; private set; }
        public float LastChangeAt { get; private set; }
        /// <summary>The last step snapped to its boom instead of easing.</summary>
        public bool CutThisFrame { get; private set; }

        int chosen;
        bool cut = true;
        float pitch;
        float clock;

        public WalkCamera(float yaw)
        {
            Yaw = yaw;
        }

        /// <summary>The next step snaps to its boom.</summary>
        public void Cut() { cut = true; }

        public void Step(float dt, Vector2 look, Vector2 mouse, Vector3 ground, Vector2 velocity, float walkerYaw,
            bool moving, Func<Vector3, bool> blocked, WalkScene scene, float ceilingY)
        {
            clock += dt;
            bool turned = look != Vector2.zero || mouse != Vector2.zero;
            Yaw += look.x * WalkTuning.StickTurn * dt + mouse.x;
            pitch = Mathf.Clamp(pitch - look.y * WalkTuning.StickTurn * 0.5f * dt - mouse.y, -20f, 25f);
            if (moving && !turned) Yaw = Mathf.MoveTowardsAngle(Yaw, walkerYaw, FollowRate * dt);
            Yaw = Mathf.Repeat(Yaw, 360f);
            Quaternion rot = Quaternion.Euler(WalkTuning.Pitch + pitch, Yaw, 0f);
            Vector3 back = rot * Vector3.back, right = Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;
            Vector3 pivot0 = ground + Vector3.up * WalkTuning.Height;
            Vector3 chest = ground + Vector3.up * WalkScene.ChestHeight;
            // Looking a little ahead of where he walks.
            Vector3 lead = new Vector3(velocity.x, 0f, velocity.y) * 0.3f;
            if (scene != null)
            {
                scene.SetPlayer(ground);
                scene.Near(pivot0, WalkTuning.Distance + 1f);
            }
            int best = chosen;
            Cost bestCost = default;
            Vector3 bestEye = pivot0, bestAim = pivot0;
            float bestOut = 0f;
            for (int i = 0; i < Names.Length; i++)
            {
                Vector3 pivot = pivot0 + right * Sides[i];
                float out_ = scene != null ? scene.FreeDistance(pivot, back, WalkTuning.Distance, ceilingY) : WalkTuning.Distance;
                Vector3 eye = pivot + back * out_;
                Vector3 aim = pivot + rot * Vector3.forward * 2f + lead;
                var c = new Cost();
                c.eye = (blocked != null && blocked(eye) ? 1000f : 0f) + (WalkTuning.Distance - out_) * 50f;
                if (scene != null)
                {
                    c.seen = scene.Sees(eye, chest, scene.NearSolids, scene.NearCount) ? 0f : 500f;
                    float r = scene.NearestRiderAhead(eye, (aim - eye).normalized);
                    c.rider = r < 1f ? (1f - r) * 200f : 0f;
                    c.share = scene.NearShare(eye, rot, Lens, Aspect, 4, 3, 0.6f, scene.NearSolids, scene.NearCount) * 300f;
                }
                c.head = ceilingY - eye.y < 0.4f ? (0.4f - (ceilingY - eye.y)) * 200f : 0f;
                c.total = c.eye + c.seen + c.rider + c.head + c.share + i * 5f + (i == chosen ? 0f : ChangeCost);
                if (i == 0 || c.total < bestCost.total)
                {
                    best = i; bestCost = c; bestEye = eye; bestAim = aim; bestOut = out_;
                }
            }
            if (best != chosen)
            {
                chosen = best;
                Changes++;
                LastChangeAt = clock;
            }
            ChosenCost = bestCost;
            CutThisFrame = cut;
            if (cut || !(dt > 0f))
            {
                Eye = bestEye;
                Aim = bestAim;
                cut = false;
            }
            else
            {
                float k = 1f - Mathf.Exp(-10f * dt);
                Vector3 pivot = pivot0 + right * Sides[chosen];
                // The boom comes in at once when something stands closer, and eases back out.
                Vector3 eased = Vector3.Lerp(Eye, bestEye, k);
                Eye = (eased - pivot).magnitude > bestOut ? pivot + (eased - pivot).normalized * bestOut : eased;
                Aim = Vector3.Lerp(Aim, bestAim, k);
            }
            Current = (Eye - (pivot0 + right * Sides[chosen])).magnitude;
        }
    }
}
