using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorvaLor.Feedback.Powder
{
    /// Visual extras for the frame: a lamp's own flare, a camera-mounted flash light,
    /// and the contact shadows under parked cars and riders.
    public static class GlowParts
    {
        /// <summary>
        /// Calls tick at most once per second of unscaled time, so it keeps ticking while
        /// Time.timeScale is zero. next starts at 0, so the first Update fires at once.
        /// </summary>
        public sealed class Watch : MonoBehaviour
        {
            public Action tick;
            float next;
            void Update()
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 1f;
                tick?.Invoke();
            }
        }

        /// ---- Street lamp flare ----
        /// A lamp's own flare: a pale bloom, a faint hexagonal ghost and a star texture,
        /// built at runtime as a data asset and shared by every lamp.
        public static void LampFlares(UnityEngine.Light[] lamps, Transform parent, float strength)
        {
            // One data asset per call, shared by every flare this call makes.
            var data = ScriptableObject.CreateInstance<LensFlareDataSRP>();
            data.name = "Street lamp flare";
            var warm = new UnityEngine.Color(1.0f, 0.86f, 0.66f);

            var bloom = new LensFlareDataElementSRP
            {
                flareType = SRPLensFlareType.Circle,
                position = 0f, uniformScale = 0.45f, sizeXY = Vector2.one,
                localIntensity = 0.32f, tint = warm,
                blendMode = SRPLensFlareBlendMode.Additive, modulateByLightColor = false,
                fallOff = 0.5f, edgeOffset = 1f, preserveAspectRatio = true,
            };
            var streak = new LensFlareDataElementSRP
            {
                flareType = SRPLensFlareType.Polygon,
                position = 0.85f, uniformScale = 0.18f, sizeXY = Vector2.one,
                localIntensity = 0.035f, tint = warm,
                blendMode = SRPLensFlareBlendMode.Additive, modulateByLightColor = false,
                fallOff = 0.90f, edgeOffset = 1f,
                sideCount = 6, sdfRoundness = 0.35f,   // a hexagonal aperture, just visible
                preserveAspectRatio = true,
            };
            var starTex = new LensFlareDataElementSRP
            {
                flareType = SRPLensFlareType.Image,
                lensFlareTexture = PowderFlare.StarTexture(),
                position = 0f, uniformScale = 0.9f, sizeXY = Vector2.one,
                localIntensity = 0.12f, tint = warm,
                blendMode = SRPLensFlareBlendMode.Additive, modulateByLightColor = false,
                preserveAspectRatio = true,
            };
            bloom.lensFlareDataSRP = data; streak.lensFlareDataSRP = data; starTex.lensFlareDataSRP = data;
            data.elements = new[] { bloom, streak, starTex };

            int count = 0;
            foreach (var lamp in lamps)
            {
                if (lamp == null) continue;
                var go = new GameObject("Lamp flare");
                go.transform.SetParent(parent, false);
                // The flare takes the lamp's world position at this moment. It is not parented to
                // the lamp, so it won't follow the lamp if the lamp moves.
                go.transform.position = lamp.transform.position;
                var comp = go.AddComponent<LensFlareComponentSRP>();
                comp.lensFlareData = data;
                comp.intensity = strength;
                comp.attenuationByLightShape = false;         // distance and screen position
                                                              // do the fading instead
                comp.maxAttenuationDistance = 70f;
                comp.maxAttenuationScale = 70f;
                // Both distance curves span 0..70 m. At 35 m the intensity is 0.5 and the scale
                // 0.625, and past 70 m the flare is gone.
                comp.distanceAttenuationCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                comp.scaleByDistanceCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.25f));
                // Near full strength over most of the screen, 0.85 at 80% of the way to the edge,
                // and zero at the edge.
                comp.radialScreenAttenuationCurve =
                    new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.8f, 0.85f), new Keyframe(1f, 0f));
                // Occluded by scene geometry in front of the lamp.
                comp.useOcclusion = true;
                // Occlusion tests 16 samples within a 0.06 radius around the flare point.
                comp.occlusionRadius = 0.06f;
                comp.sampleCount = 16;
                comp.occlusionOffset = 0.15f;
                // Lamps outside the view get no flare.
                comp.allowOffScreen = false;
                count++;
            }
            // Null entries in lamps are skipped and not counted.
            Debug.Log($"[Film] {count} street lamp flares");
        }

        /// ---- Camera flash ----
        /// A spot light that rides with the game camera and only lights up while the sun
        /// is weak.
        public static void Flash(Transform parent, float intensity, UnityEngine.Light sun)
        {
            var go = new GameObject("Camera flash");
            go.transform.SetParent(parent, false);
            var lamp = go.AddComponent<UnityEngine.Light>();
            lamp.type = LightType.Spot;
            lamp.color = new UnityEngine.Color(1.0f, 0.97f, 0.93f);
            lamp.intensity = intensity;
            // Since the light rides on the camera, 16 m reaches only the near foreground.
            lamp.range = 16f;                       // local, camera-relative
            lamp.spotAngle = 115f;
            // A bright 30° core that fades out to the full 115° cone.
            lamp.innerSpotAngle = 30f;
            lamp.shadows = LightShadows.Hard;
            lamp.shadowStrength = 0.85f;
            // A null sun leaves the flash on all the time.
            go.AddComponent<FlashFollow>().sun = sun;
        }
        /// Moves the flash to the game camera before it renders, and switches it off while
        /// the sun is bright.
        public sealed class FlashFollow : MonoBehaviour
        {
            public UnityEngine.Light sun;
            UnityEngine.Light self;
            void OnEnable()
            {
                self = GetComponent<UnityEngine.Light>();
                // Subscribed on enable and removed on disable, so a disabled or destroyed follower
                // gets no more callbacks.
                RenderPipelineManager.beginCameraRendering += Before;
            }
            void OnDisable() => RenderPipelineManager.beginCameraRendering -= Before;
            void Before(ScriptableRenderContext ctx, Camera cam)
            {
                // Scene-view and preview cameras are ignored. With more than one game camera, the
                // flash moves to each in turn before that camera renders.
                if (cam.cameraType != CameraType.Game || self == null) return;
                self.enabled = sun == null || sun.intensity < 1.0f;   // daytime: camera already lit by it
                // 8 cm above the lens along the camera's own up axis, pointing where the camera
                // looks.
                transform.SetPositionAndRotation(cam.transform.position + cam.transform.up * 0.08f, cam.transform.rotation);
            }
        }

        /// ---- Contact shadows ----
        /// A soft disc under each parked car and each of its wheels, turned with the car's
        /// heading but kept level, and one disc per rider that follows them over the ground.
        public static void Contacts(Transform parent, float shade)
        {
            var shader = Resources.Load<Shader>("Glow/ContactShadow");
            // Without the shader nothing is made, rider discs included.
            if (shader == null) return;
            // shadowMat is static and replaced on each call. Blobs from an earlier call keep the
            // old material.
            shadowMat = new Material(shader) { name = "Contact shadow" };
            shadowMat.SetFloat("_Shade", shade);

            int cars = 0;
            // Only objects named exactly "Car" and active at call time get discs. Cars that appear
            // later get none.
            foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude))
            {
                if (t.name != "Car") continue;
                {
                    // Yaw-only: the disc follows the car's heading but stays level.
                    var hull = new Vector3(1.85f, 1.45f, 4.5f);
                    var at = t.position;
                    var normal = Quaternion.LookRotation(
                        Vector3.ProjectOnPlane(t.forward, Vector3.up).normalized, Vector3.up);
                    // The body disc is 2.3 m by 5.0 m (1.85 + 0.45 wide, 4.5 + 0.5 long).
                    Blob(parent, "Car contact", at, normal, new Vector2(hull.x + 0.45f, hull.z + 0.5f));
                    // Bit 0 of w picks left or right, bit 1 rear or front. The offsets are ±0.80 m
                    // sideways (0.43 × 1.85) and ±1.44 m along the car (0.32 × 4.5).
                    for (int w = 0; w < 4; w++)
                    {
                        // One disc per wheel, at the corners of the hull.
                        var wheel = at + normal * new Vector3(
                            ((w & 1) == 0 ? -0.43f : 0.43f) * hull.x, 0,
                            ((w & 2) == 0 ? -0.32f : 0.32f) * hull.z);
                        // Wheel discs sit at the car's pivot height, the same as the body disc.
                        Blob(parent, "Wheel contact", wheel, normal, new Vector2(0.55f, 0.75f));
                    }
                    cars++;
                }
            }

            // Rider discs are made on demand and moved every frame by RiderContact.
            var rider = new GameObject("Rider contacts").AddComponent<RiderContact>();
            rider.transform.SetParent(parent, false);
            // Spawn position doesn't matter: LateUpdate places or hides each disc in the same
            // frame it is made.
            rider.make = n => Blob(rider.transform, n, Vector3.zero, Quaternion.identity,
                                   new Vector2(0.75f, 1.75f));
            Debug.Log($"[Film] contact shadows under {cars} parked cars and each rider");
        }
        /// <summary>
        /// One disc per rider, found by a scan every 60 frames and laid on the surface below the
        /// rider every frame.
        /// </summary>
        public sealed class RiderContact : MonoBehaviour
        {
            public Func<string, GameObject> make;
            readonly List<(RiderController, GameObject, MeshRenderer)> list =
                new List<(RiderController, GameObject, MeshRenderer)>();
            /// <summary>
            /// Hits beyond 16 are dropped. RaycastNonAlloc returns hits in no set order, hence the
            /// search for the nearest.
            /// </summary>
            readonly RaycastHit[] hits = new RaycastHit[16];
            MaterialPropertyBlock mpb;
            int scan;
            void LateUpdate()
            {
                // scan starts at 0, so the first LateUpdate scans at once. New riders get a disc
                // within 60 frames.
                if (Time.frameCount >= scan)
                {
                    scan = Time.frameCount + 60;
                    foreach (var r in UnityEngine.Object.FindObjectsByType<RiderController>(FindObjectsInactive.Exclude))
                        if (!list.Exists(x => x.Item1 == r)) { var d = make("Rider contact"); list.Add((r, d, d.GetComponent<MeshRenderer>())); }
                }
                foreach (var (r, d, mr) in list)
                {
                    // The list never shrinks: a destroyed rider's disc is only hidden.
                    if (r == null) { d.SetActive(false); continue; }
                    var at = r.transform.position;
                    // Cast straight down from just above the rider and keep the nearest
                    // hit that isn't part of the rider.
                    var n = Physics.RaycastNonAlloc(at + Vector3.up * 0.5f, Vector3.down,
                                                    hits, 4.5f, ~0, QueryTriggerInteraction.Ignore);
                    // The ray starts 0.5 m above the pivot and runs 4.5 m, so ground up to 4 m
                    // below the rider counts. All layers are tested and triggers ignored.
                    // Colliders under any rider, this one or another, are passed over.
                    int best = -1;
                    for (int i = 0; i < n; i++)
                        if (hits[i].collider.GetComponentInParent<RiderController>() == null
                            && (best < 0 || hits[i].distance < hits[best].distance)) best = i;
                    if (best < 0) { d.SetActive(false); continue; }
                    var hit = hits[best];
                    // Fades out as the rider rises above the ground, gone at 0.8m.
                    float air = Mathf.Max(0, at.y - hit.point.y);
                    // At 0.4 m up, near is 0.5 and _Shade is 0.75. On the ground, near is 1 and
                    // _Shade is 0.5.
                    float near = 1.0f - Mathf.SmoothStep(0, 1, air / 0.8f);
                    // Hidden discs are still moved, so they reappear in place.
                    d.SetActive(near > 0.01f);
                    // Faces the rider's heading, lying flat on the surface that was hit.
                    var f = Vector3.ProjectOnPlane(r.transform.forward, hit.normal);
                    // A rider facing along the surface normal projects to nearly zero, so world
                    // forward stands in to give LookRotation a usable direction.
                    if (f.sqrMagnitude < 1e-4f) f = Vector3.ProjectOnPlane(Vector3.forward, hit.normal);
                    // Lifted 1.5 cm along the surface normal, matching Blob's lift on level
                    // ground.
                    d.transform.SetPositionAndRotation(hit.point + hit.normal * 0.015f,
                                                       Quaternion.LookRotation(f.normalized, hit.normal));
                    // Darker the closer the rider is to the ground.
                    if (mpb == null) mpb = new MaterialPropertyBlock();
                    // The block's _Shade overrides the material's, so the shade passed to Contacts
                    // has no effect on rider discs. One block is reused for every disc.
                    mpb.SetFloat("_Shade", Mathf.Lerp(1.0f, 0.50f, near));
                    mr.SetPropertyBlock(mpb);
                }
            }
        }

        /// <summary>
        /// One mesh shared by every disc, built on first use.
        /// </summary>
        static Mesh quad;
        static Material shadowMat;
        static Mesh Quad()
        {
            if (quad != null) return quad;
            quad = new Mesh { name = "Contact shadow" };
            // Unit quad on the XZ plane, +Y up, 0..1 UVs for the shader's radial falloff.
            quad.vertices = new[] {
                new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f),
                new Vector3(-0.5f, 0,  0.5f), new Vector3(0.5f, 0,  0.5f) };
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            // Clockwise seen from above, which Unity treats as the front face, so the quad faces
            // +Y.
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            quad.RecalculateNormals();
            quad.RecalculateBounds();
            return quad;
        }
        static GameObject Blob(Transform parent, string name, Vector3 at, Quaternion rot, Vector2 size)
        {
            var go = new GameObject(name);
            // The world position is set after parenting, so a parent offset doesn't shift the
            // disc. The lift is along world up whatever rot is.
            go.transform.SetParent(parent, false);
            // 1.5cm above ground: clears z-fighting without floating.
            go.transform.SetPositionAndRotation(at + Vector3.up * 0.015f, rot);
            // The quad is 1 × 1, so size maps straight to metres on X and Z. Y scale does nothing
            // on a flat mesh.
            go.transform.localScale = new Vector3(size.x, 1, size.y);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = shadowMat;
            // A pure shadow decal: no shadow of its own, and it receives none either.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            return go;
        }
    }
}
