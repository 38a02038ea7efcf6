/*
 * Drives URP MotionBlur from the rider's speed. Set reads the "lens." settings, overrides mode,
 * quality and clamp through Undo, and can change motion vector settings on renderers under the
 * rider's root. Each Tick maps speed to an eased 0..1 weight, scales it by frame time and writes
 * the blur intensity. Tick also periodically switches other riders' renderers to ForceNoMotion.
 * Tick does nothing until Set has run with on.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using NorvaLor.Online;

namespace NorvaLor.Look
{
    /// <summary>
    /// MotionBlur: yalnız hız eşiği üstünde, yumuşak geçit. Off'ta tüm poz geri.
    /// </summary>
    public sealed class LookPassLens : LookPass
    {
        /// <summary>
        /// Null until Set runs with on and a profile, and set to null again by off. Tick returns
        /// early while it is null.
        /// </summary>
        MotionBlur blur;
        /// <summary>
        /// from and to bound the speed band passed to SpeedWeight. shutter is the blur factor, ease
        /// is the time constant in seconds, and weight is the eased value carried between ticks.
        /// </summary>
        float from, to, shutter, ease, weight;
        bool first, friends;
        /// <summary>
        /// friendScan counts ticks down to the next scan. friendsDone and friendsLogged count
        /// switched renderers and the last logged total. warmLeft is the number of ticks that still
        /// get a minimum intensity.
        /// </summary>
        int friendScan, friendsDone, friendsLogged, warmLeft;

        public override string Key { get { return "lens"; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Register() { LookPasses.Register(new LookPassLens()); }

        public override void Set(bool on, LookPassContext c)
        {
            if (!on) { Undo.Restore(); blur = null; friendsDone = friendsLogged = 0; return; }
            if (c.Profile == null) return;
            from = c.Number("lens.from", 3f);
            to = c.Number("lens.to", 11f);
            shutter = c.Number("lens.blur", 0.5f);
            ease = c.Number("lens.ease", 0.25f);
            float clamp = Mathf.Clamp(c.Number("lens.clamp", 0.04f), 0f, 0.2f);
            int quality = Mathf.Clamp(Mathf.RoundToInt(c.Number("lens.quality", 1f)), 0, 2);
            blur = Undo.Component<MotionBlur>(c.Profile);
            blur.active = true;
            bool objects = c.Number("lens.objects", 1f) > 0.5f;                              // on = nesne + kamera, off = yalnız kamera
            Undo.Override(blur.mode, objects ? MotionBlurMode.CameraAndObjects : MotionBlurMode.CameraOnly);
            Undo.Override(blur.quality, (MotionBlurQuality)quality);
            Undo.Override(blur.clamp, clamp);
            // Intensity starts at zero. Tick then writes the value directly each frame, not
            // through Undo.
            Undo.Override(blur.intensity, 0f);
            // Makes the next Tick take the target weight at once instead of easing from a stale
            // value.
            first = true;
            if (c.Number("lens.skinned", 0f) > 0.5f && c.Rider != null)                      // skinned binicide nesne vektörü için pass şart.
            {
                foreach (SkinnedMeshRenderer smr in c.Rider.transform.root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    SkinnedMeshRenderer sr = smr;
                    Undo.Set(sr, () => sr.skinnedMotionVectors, v => sr.skinnedMotionVectors = v, true);
                }
            }
            if (c.Number("lens.board", 1f) > 0.5f && c.Rider != null)                        // rigid renderer'lar nesne vektörüne kapatılıyor.
            {
                int limit = Mathf.RoundToInt(c.Number("lens.rigidbones", 4f));
                // With lens.rider on, any skinned renderer with at least one bone counts as rigid.
                // Otherwise only renderers with 1 to rigidbones bones (default 4) count. Plain
                // MeshRenderers qualify either way.
                if (c.Number("lens.rider", 1f) > 0.5f) limit = int.MaxValue;                 // binici de sayılsın.
                System.Text.StringBuilder off = new System.Text.StringBuilder();
                foreach (Renderer r in c.Rider.transform.root.GetComponentsInChildren<Renderer>(true))
                {
                    if (LookLensMath.Rigid(r is SkinnedMeshRenderer, r is MeshRenderer, r is SkinnedMeshRenderer sm2 && sm2.bones != null ? sm2.bones.Length : 0, limit))
                    {
                        Renderer rr = r;
                        Undo.Set(rr, () => rr.motionVectorGenerationMode, v => rr.motionVectorGenerationMode = v, MotionVectorGenerationMode.ForceNoMotion);
                        off.Append(off.Length > 0 ? ", " : "").Append(r.name);
                    }
                }
                Debug.Log("[LookPass] lens: no object motion for these renderers on the rider: " + (off.Length > 0 ? off.ToString() : "none"));
            }
            if (c.Number("lens.log", 0f) > 0.5f && c.Rider != null) LogRenderers(c.Rider.transform.root);
            friends = c.Number("lens.friends", 1f) > 0.5f;
            // Zero makes the first Tick's pre-decrement reach -1, so the scan runs on that tick.
            friendScan = 0;                                                                  // hemen tara
            warmLeft = Mathf.RoundToInt(c.Number("lens.warm", 3f));
        }

        // Diğer binicilerin renderer'larında nesne vektörü kapatılır.
        void KeepFriendsSharp()
        {
            // After each scan the counter is reset to 15, so scans run on every 15th Tick.
            if (!friends || --friendScan > 0) return;
            friendScan = 15;
            var views = RemoteRiderView.All;
            for (int i = 0; i < views.Count; i++)
            {
                if (views[i] == null) continue;
                foreach (Renderer r in views[i].GetComponentsInChildren<Renderer>(true))
                    if (r != null && r.motionVectorGenerationMode != MotionVectorGenerationMode.ForceNoMotion)
                    {
                        Renderer rr = r;
                        Undo.Set(rr, () => rr.motionVectorGenerationMode, v => rr.motionVectorGenerationMode = v, MotionVectorGenerationMode.ForceNoMotion);
                        friendsDone++;
                    }
            }
            // friendsDone only grows when a scan switches a renderer, so a log line appears only
            // after such a scan.
            if (friendsDone != friendsLogged)
            {
                friendsLogged = friendsDone;
                Debug.Log("[LookPass] lens: another rider's renderers kept sharp (no object motion): " + friendsDone + " so far, " + views.Count + " view(s)");
            }
        }

        // Dump: hangi render'da hangi shader.
        static void LogRenderers(Transform root)
        {
            // Lists every renderer under the root, including inactive ones, with its motion vector
            // mode, bone data and shared shader name.
            var s = new System.Text.StringBuilder("[LookPass] lens: renderers under " + root.name + ":");
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                SkinnedMeshRenderer sm = r as SkinnedMeshRenderer;
                s.Append("\n  ").Append(r.name).Append(" ").Append(r.GetType().Name)
                    .Append(" mv=").Append(r.motionVectorGenerationMode)
                    .Append(sm != null ? " skinnedMV=" + sm.skinnedMotionVectors + " bones=" + (sm.bones != null ? sm.bones.Length : 0) : "")
                    .Append(" enabled=").Append(r.enabled)
                    .Append(" static=").Append(r.gameObject.isStatic)
                    .Append(" shader=").Append(r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "none");
            }
            Debug.Log(s.ToString());
        }

        public override void Tick(LookPassContext c)
        {
            if (blur == null) return;
            KeepFriendsSharp();
            // Example: with from 3, to 11 and speed 7, t is 0.5 and the smoothstep weight is 0.5.
            float w = LookLensMath.SpeedWeight(c.Speed, from, to);
            // With ease 0.25 and dt 1/60, each tick moves about 6.5% of the way to the target.
            weight = first ? w : LookLensMath.Ease(weight, w, ease, Time.deltaTime);         // ilk kare anında, devamı yavaş.
            first = false;
            // Example: shutter 0.5 and weight 0.5 at 1/60 s give 0.25. At 1/30 s the result halves
            // to 0.125, and it is clamped to 0..1.
            float intensity = LookLensMath.Intensity(shutter, weight, Time.smoothDeltaTime);
            // For the first warmLeft ticks (default 3), intensity is held at 0.0001 or more.
            if (warmLeft > 0) { warmLeft--; intensity = Mathf.Max(intensity, 0.0001f); }
            blur.intensity.value = intensity;
        }
    }
}
