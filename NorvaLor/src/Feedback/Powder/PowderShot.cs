/*
 * Moves the rig camera to a staged framing for the duration of each render when the command line
 * asks for it. Boot reads the value after "-powderCam" and adds this component under the given
 * parent. LateUpdate finds the camera and rider, then keeps a smoothed horizontal heading and an
 * eased sideways x. The render-pipeline callbacks then pose the camera: Before saves its transform
 * and field of view and applies the shot, and After puts them back.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// M27.3i.G — command-line camera staging: while the rig camera renders,
    /// it is moved to a fixed framing and put back afterwards.
    /// <para>Shots: -powderCam low | side | lamp&lt;n&gt;.</para>
    /// </summary>
    [DefaultExecutionOrder(250)]
    public sealed class PowderShot : MonoBehaviour
    {
        public enum Kind { None, Low, Side, Lamp }
        public Kind kind;

        private Camera cam;
        private RiderController rider;
        private Vector3 pos, heading = Vector3.forward;
        private float sideX, side = -1f;          // -1 reads as left/west of the line
        /// <summary>
        /// Set after the first LateUpdate that finds a rider; until then Before does nothing and no
        /// speed is estimated from a stale position.
        /// </summary>
        private bool have;

        // M27.3i.G — -powderCam lamp<n>: frames the n-th work lamp (every
        // other light in the list). Default 0.
        private static int lampIndex;

        public static void Boot(Transform parent)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-powderCam");
            if (i < 0 || i + 1 >= args.Length) return;
            // For example "lamp3" gives Lamp with lampIndex 3, while "lamp" or "lampx" gives Lamp
            // with lampIndex 0 because a failed TryParse writes 0. An unknown word gives None and
            // nothing is created.
            Kind k = args[i + 1] == "low" ? Kind.Low
                : args[i + 1] == "side" ? Kind.Side
                : args[i + 1].StartsWith("lamp") ? Kind.Lamp : Kind.None;
            if (k == Kind.Lamp) int.TryParse(args[i + 1].Substring(4), out lampIndex);
            if (k == Kind.None) return;
            var go = new GameObject("Powder shot " + args[i + 1]);
            go.transform.SetParent(parent, false);
            go.AddComponent<PowderShot>().kind = k;
        }

        /// <summary>
        /// Subscribing and unsubscribing in pairs means a disabled or destroyed shot stops moving
        /// the camera.
        /// </summary>
        private void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += Before;
            RenderPipelineManager.endCameraRendering += After;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Before;
            RenderPipelineManager.endCameraRendering -= After;
        }

        private void LateUpdate()
        {
            if (cam == null)
            {
                CameraRig rig = FindAnyObjectByType<CameraRig>();
                // Prefers the Camera on a CameraRig and falls back to Camera.main.
                cam = rig != null ? rig.GetComponent<Camera>() : Camera.main;
            }
            if (rider == null && RunManager.Instance != null) rider = RunManager.Instance.rider;
            if (rider == null) return;
            Vector3 p = rider.transform.position;
            // The horizontal velocity comes from the position change per frame and is zero on the
            // first frame. The heading turns only above 1 m/s, so it holds while the rider is
            // nearly still.
            Vector3 dir = have ? (p - pos) / Mathf.Max(1e-4f, Time.deltaTime) : Vector3.zero;
            dir.y = 0f;
            if (dir.sqrMagnitude > 1f)
            {
                // This is exponential easing with a 0.6 s time constant. At 60 fps, a is about
                // 0.027 per frame.
                float a = 1f - Mathf.Exp(-Time.deltaTime / 0.6f);
                heading = Vector3.Slerp(heading, dir.normalized, a).normalized;
            }
            // The lateral camera sits on the side away from the rider and
            // switches once he moves past 1.5 m either way.
            if (p.x > 1.5f) side = -1f;
            else if (p.x < -1.5f) side = 1f;
            float target = p.x + side * 5.5f;
            // The side shot aims 5.5 m to one side of the rider and eases toward that point over
            // about 1 s. On the first frame it jumps straight there.
            sideX = have ? Mathf.Lerp(sideX, target, 1f - Mathf.Exp(-Time.deltaTime / 1f)) : target;
            pos = p;
            have = true;
        }

        private Vector3 savedPos;
        private Quaternion savedRot;
        private float savedFov;
        private bool saved;

        /// <summary>
        /// Only the tracked camera is touched. Its pose is saved before anything changes so that
        /// After can restore it.
        /// </summary>
        private void Before(ScriptableRenderContext ctx, Camera c)
        {
            if (c != cam || !have) return;
            savedPos = c.transform.position;
            savedRot = c.transform.rotation;
            savedFov = c.fieldOfView;
            saved = true;
            Vector3 right = Vector3.Cross(Vector3.up, heading).normalized;
            Vector3 p;
            if (kind == Kind.Lamp)
            {
                // In front of and to the right of the lamp, a little raised,
                // looking back at the lamp's base.
                int li = 2 * lampIndex;
                // An out-of-range or destroyed lamp leaves the camera as it was for this render.
                if (li >= WorkLamps.Lights.Count || WorkLamps.Lights[li] == null) return;
                Transform lp = WorkLamps.Lights[li].transform.parent;
                p = lp.position + lp.forward * 4f + lp.right * 1.8f + Vector3.up * 1.5f;
                Vector3 look = lp.position + Vector3.up * 1.2f;
                c.transform.SetPositionAndRotation(p, Quaternion.LookRotation(look - p, Vector3.up));
                c.fieldOfView = 50f;
                return;
            }
            if (kind == Kind.Low)
            {
                p = pos - heading * 4.8f + right * 1.7f + Vector3.up * 0.45f;
                c.transform.SetPositionAndRotation(p, Quaternion.LookRotation(
                    pos + heading * 3f + Vector3.up * 0.9f - p, Vector3.up));
                c.fieldOfView = 52f;
                return;
            }
            // The side shot keeps its own x and follows only the rider's height and the line along
            // z.
            p = new Vector3(sideX, pos.y + 1.3f, pos.z + 0.5f);
            c.transform.SetPositionAndRotation(p, Quaternion.LookRotation(
                pos + Vector3.up * 0.8f - p, Vector3.up));
            c.fieldOfView = 46f;
        }

        private void After(ScriptableRenderContext ctx, Camera c)
        {
            // The saved flag makes each restore match one save. The rig's own code therefore never
            // sees the staged pose.
            if (c != cam || !saved) return;
            c.transform.SetPositionAndRotation(savedPos, savedRot);
            c.fieldOfView = savedFov;
            saved = false;
        }
    }
}
