/*
 * Drives one Bokeh depth of field from the look profile, keeping its focus on a subject per
 * camera. Set adds the component and its settings through Undo, then hooks BeforeCamera into
 * beginCameraRendering; switching off restores and unhooks. Tick stores the context and main
 * camera that BeforeCamera needs, turns the effect off in the shop or station and focuses the main
 * camera. BeforeCamera refocuses the shared component just before each camera renders and records
 * the distance in FocusOf.
 */
using System.Collections.Generic;
using NorvaLor.Bails;
using NorvaLor.Shop;
using NorvaLor.Station;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace NorvaLor.Look
{
    /// <summary>dof: one shared Bokeh DepthOfField component on the look profile.
    /// Before each camera renders it is focused on the resolved subject
    /// (LookFocus.Resolve) for the main camera, or on the rig's rider for other
    /// rider cameras: the distance along the view to one metre above the subject,
    /// plus dof.bias. Focal length and aperture come from dof.focal and
    /// dof.aperture. It is switched off while inside the shop or the station.
    /// FocusOf holds the last focus distance per camera.
    ///</summary>
    public sealed class LookPassDof : LookPass
    {
        DepthOfField dof;
        float bias;
        Camera mainCamera;
        LookPassContext ctx;
        bool hooked;
        /// <summary>
        /// Cleared when the pass unhooks, so it holds only cameras filmed while the pass was on.
        /// </summary>
        public static readonly Dictionary<Camera, float> FocusOf = new Dictionary<Camera, float>();

        public override string Key { get { return "dof"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { LookPasses.Register(new LookPassDof()); }

        public override void Set(bool on, LookPassContext c)
        {
            if (!on)
            {
                Undo.Restore(); dof = null;
                Hook(false);
                return;
            }
            // Without a profile there is nothing to add the component to, so the pass stays
            // unhooked.
            if (c.Profile == null) return;
            dof = Undo.Component<DepthOfField>(c.Profile);
            dof.active = true;
            Undo.Override(dof.mode, DepthOfFieldMode.Bokeh);
            // Clamped, so dof.focal 500 gives 300 mm and dof.aperture 0.5 gives f/1.
            Undo.Override(dof.focalLength, Mathf.Clamp(c.Number("dof.focal", 80f), 1f, 300f));
            Undo.Override(dof.aperture, Mathf.Clamp(c.Number("dof.aperture", 5.6f), 1f, 32f));
            Undo.Override(dof.bladeCount, 6);
            Undo.Override(dof.bladeCurvature, 1f);
            Undo.Override(dof.focusDistance, 3.5f);
            // Added to every focus distance FocusFor computes.
            bias = c.Number("dof.bias", 0.3f);
            Hook(true);
        }

        void Hook(bool on)
        {
            // Guards against double subscription to or removal from the render event.
            if (on == hooked) return;
            hooked = on;
            if (on) { RenderPipelineManager.beginCameraRendering += BeforeCamera; return; }
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            FocusOf.Clear();
        }

        float FocusFor(Camera cam, Transform subject, RiderController rider)
        {
            var head = subject.position +
                (rider != null ? BailView.Offset(rider) : Vector3.zero) + Vector3.up * 1f;
            // Depth along the view axis: camera at the origin facing +z and head at (2, 1, 10)
            // give 10, and with bias 0.3 the focus is 10.3 m.
            float d = Vector3.Dot(head - cam.transform.position, cam.transform.forward);
            // A subject behind the camera still gets a 0.5 m focus, never less.
            return Mathf.Max(0.5f, d + bias);
        }

        void BeforeCamera(ScriptableRenderContext context, Camera cam)
        {
            // ctx stays null until the first Tick, so nothing is focused before then.
            if (dof == null || !dof.active || cam == null || ctx == null) return;
            Transform subject;
            RiderController r;
            if (cam == mainCamera)
            {
                r = ctx.Rider;
                subject = LookFocus.Resolve(r != null ? r.transform : null);
                // When the resolved subject is not the rider, the rider holding it supplies the
                // bail view offset, if there is one.
                if (subject != (r != null ? r.transform : null))
                    r = subject != null ? subject.GetComponentInParent<RiderController>() : null;
            }
            else
            {
                var rig = cam.GetComponent<CameraRig>();
                // Other cameras are focused only when an enabled rig on them follows a rider.
                if (rig == null || rig.rider == null || !rig.isActiveAndEnabled) return;
                r = rig.rider;
                subject = r.transform;
            }
            if (subject == null) return;
            // The component is shared, so each camera renders with the distance set here just
            // before it.
            dof.focusDistance.value = FocusFor(cam, subject, r);
            FocusOf[cam] = dof.focusDistance.value;
        }

        public override void Tick(LookPassContext c)
        {
            if (dof == null || c.Camera == null) return;
            // Inside the shop or station the effect is switched off and focus is not updated.
            bool follow = !ShopLook.Inside && !StationLook.Inside;
            if (dof.active != follow) dof.active = follow;
            var resolved = LookFocus.Resolve(c.Rider != null ? c.Rider.transform : null);
            ctx = c; mainCamera = c.Camera;
            if (!follow || resolved == null) return;
            var rider = resolved == (c.Rider != null ? c.Rider.transform : null) ? c.Rider : resolved.GetComponentInParent<RiderController>();
            dof.focusDistance.value = FocusFor(c.Camera, resolved, rider);
        }
    }
}
