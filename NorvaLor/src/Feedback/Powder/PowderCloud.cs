using System.Collections.Generic;
using UnityEngine;

namespace NorvaLor.Feedback.Powder
{
    /// <summary>
    /// Cold smoke as one <see cref="ParticleSystem"/> in world space, fed by every rider in the scene.
    /// The puffs are drawn with the baked sheets in <c>Resources/Powder</c> (<c>powder_bake.json</c>
    /// gives their scale and grid), sorted back to front. Each rider gets its own
    /// <see cref="PowderModel"/>, stepped each frame on that rider's feedback input, and whatever puffs
    /// the model gives in a frame are emitted into the shared system.
    /// </summary>
    [DefaultExecutionOrder(31)]
    public sealed class PowderCloud : MonoBehaviour
    {
        public const uint Seed = 20261123u;  // seeds the particle system and, offset per rider, each model

        public PowderTuning tuning = new PowderTuning();
        public ParticleSystem System { get; private set; }
        public Material Material { get; private set; }
        /// <summary>Particles emitted from the riders' models so far; <see cref="Puff"/> is not counted.
        /// It counts what the cloud is fed, never what it draws — a frame with <see cref="DrawSprites"/>
        /// off sends the same stream.</summary>
        public int Emitted { get; private set; }
        /// <summary>The first rider's position, or zero while there is none. <see cref="RiderAt"/>
        /// finds the rest.</summary>
        public Vector3 Anchor => riders.Count > 0 && riders[0].rider != null
            ? riders[0].rider.transform.position : Vector3.zero;

        /// <summary>
        /// Returns false with p left at zero when k is at or past the rider count, or when that
        /// rider has been destroyed and Scan has not dropped it yet.
        /// </summary>
        public bool RiderAt(int k, out Vector3 p)
        {
            p = default;
            if (k >= riders.Count || riders[k].rider == null) return false;
            p = riders[k].rider.transform.position;
            return true;
        }
        /// <summary>Whether the puffs draw as themselves. Off leaves the emission untouched —
        /// the cloud still feeds the scattering flare its optical depth.</summary>
        public bool DrawSprites
        {
            get => System != null && System.GetComponent<ParticleSystemRenderer>().enabled;
            set { if (System != null) System.GetComponent<ParticleSystemRenderer>().enabled = value; }
        }

        public static PowderCloud Create(PowderTuning t, Transform parent)
        {
            var go = new GameObject("Powder (cold smoke)");
            if (parent != null) go.transform.SetParent(parent, false);
            go.SetActive(false);  // AddComponent would run Awake before the tuning is set
            var c = go.AddComponent<PowderCloud>();
            // A null tuning falls back to the defaults.
            c.tuning = t ?? new PowderTuning();
            go.SetActive(true);
            return c;
        }

        private void Awake()
        {
            var shader = Resources.Load<Shader>("Powder/PowderSixWay");
            var rltaTex = Resources.Load<Texture2D>("Powder/powder_rlta");
            var bbfTex = Resources.Load<Texture2D>("Powder/powder_bbf");
            var json = Resources.Load<TextAsset>("Powder/powder_bake");
            // The bake json may be absent, and then the material goes without _Scale and _Grid.
            // Without the shader or either sheet the component disables itself and System stays
            // null, so Puff, OpticalDepth and DrawSprites do nothing.
            if (shader == null || rltaTex == null || bbfTex == null)
            {
                Debug.LogWarning("[Powder] the shader or the baked puffs are missing; no powder");
                enabled = false;
                return;
            }
            Material = new Material(shader) { name = "Powder (cold smoke)" };
            Material.SetTexture("_RLTA", rltaTex);
            Material.SetTexture("_BBF", bbfTex);
            if (json != null)
            {
                var bake = JsonUtility.FromJson<Bake>(json.text);
                Material.SetFloat("_Scale", bake.scale);
                Material.SetVector("_Grid", new Vector4(bake.cols, bake.rows, bake.frames, bake.variants));
            }
            // The transparent queue, so the puffs draw after opaque geometry.
            Material.renderQueue = 3000;

            System = Build(gameObject, Material, tuning);
            // Sized to the system's capacity, so OpticalDepth's GetParticles reads every live
            // particle.
            live = new ParticleSystem.Particle[System.main.maxParticles];
            ep = new ParticleSystem.EmitParams { applyShapeToPosition = false };
        }

        [global::System.Serializable] private sealed class Bake
        {
            public float scale = 0.29f;
            public int cols = 8, rows = 8, frames = 16, variants = 4;
        }

        private static ParticleSystem Build(GameObject go, Material mat, PowderTuning t)
        {
            var p = go.AddComponent<ParticleSystem>();
            // Stopped first, because the random seed can only be changed while the system is not
            // playing.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // a fixed seed, so the system's own randomness replays the same
            p.useAutoRandomSeed = false;
            p.randomSeed = Seed;

            var main = p.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Never below 16, even when the tuning asks for fewer.
            main.maxParticles = Mathf.Max(16, t.maxParticles);
            main.loop = true;
            main.playOnAwake = false;
            // Start speed and lifetime are only defaults; every Emit below supplies its own
            // velocity and lifetime.
            main.startSpeed = 0f;
            main.startLifetime = 3f;
            // gravityModifier scales the project's gravity, so this turns settle into an
            // acceleration: 0.35 / 9.81 ≈ 0.036, which is 0.35 m/s² downward at the default
            // gravity.
            main.gravityModifier = t.settle / 9.81f;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // the cloud is all around the view, never off when you’re inside it
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var em = p.emission; em.enabled = false;   // the model emits; the system is an empty source
            var shape = p.shape; shape.enabled = false; // the module’s surface scatter comes off too
            // drag — without it a puff would keep the velocity it was thrown with instead of
            // settling where it was blown
            var lim = p.limitVelocityOverLifetime;
            // The limit is high enough that in practice only the drag acts. With both multipliers
            // off, the drag is the same for every size and speed.
            lim.enabled = true; lim.limit = 100f;
            lim.drag = t.drag;
            lim.multiplyDragByParticleSize = false;
            lim.multiplyDragByParticleVelocity = false;

            var vel = p.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = t.windX; vel.y = t.windY; vel.z = t.windZ;   // a drift, not a jet

            var n = p.noise;   // a gentle turbulence
            n.enabled = true;
            n.strength = 0.45f; n.frequency = 0.35f; n.scrollSpeed = 0.12f;
            n.octaveCount = 2; n.damping = true;
            n.quality = ParticleSystemNoiseQuality.Medium;

            var sz = p.sizeOverLifetime; sz.enabled = true;
            // Size multiplier over normalised age: 1 at birth with a steep rise, 0.35 + 0.65 ×
            // Lerp(1, grow, 0.55) at 30%, and grow at death. With grow 2.7 that is 1, ≈1.61 and
            // 2.7, each times the puff's start size.
            var size = new AnimationCurve(new Keyframe(0f, 1f, 4f, 4f),
                new Keyframe(0.3f, 0.35f + 0.65f * Mathf.Lerp(1f, t.grow, 0.55f)),
                new Keyframe(1f, t.grow, 0.6f, 0.6f));
            sz.size = new ParticleSystem.MinMaxCurve(1f, size);

            // a slow random spin
            var rot = p.rotationOverLifetime; rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.sortMode = ParticleSystemSortMode.Distance;            // back to front, so alpha puffs composite
            r.alignment = ParticleSystemRenderSpace.View;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Unity reads maxParticleSize as a fraction of the viewport, so a puff right at the
            // camera is capped at three screens wide.
            r.minParticleSize = 0f; r.maxParticleSize = 3f;
            // The order of these streams is the vertex layout the PowderSixWay shader receives;
            // adding, removing or reordering one changes what it reads.
            r.SetActiveVertexStreams(new List<ParticleSystemVertexStream>
            {
                ParticleSystemVertexStream.Position,
                ParticleSystemVertexStream.Normal,
                ParticleSystemVertexStream.Tangent,
                ParticleSystemVertexStream.Color,
                ParticleSystemVertexStream.UV,
                ParticleSystemVertexStream.Center,
                ParticleSystemVertexStream.StableRandomXYZW,
                ParticleSystemVertexStream.AgePercent,
            });

            p.Play();
            return p;
        }

        private void Update()
        {
            // A tuning with maxParticles at or below zero switches the cloud off here, although
            // Build still gave the system 16.
            if (System == null || tuning.maxParticles <= 0) return;
            // nextScan starts at 0, so the first frame scans.
            if (Time.frameCount >= nextScan)
            {
                Scan();
                nextScan = Time.frameCount + 30;   // rescan every 30 frames
            }
            for (int i = 0; i < riders.Count; i++)
            {
                var r = riders[i];
                if (r.rider == null) continue;                      // destroyed: Scan() does the dropping
                if (r.source == null) continue;                      // no input to read
                var input = r.source.Current;
                // a reset clears the whole cloud; it is heard from the first rider only
                if (input.Has(RideFeedbackEvents.Reset) && i == 0) System.Clear(false);
                // Stepped before Puffs is read, so the puffs emitted below are the ones for this
                // frame's input.
                r.model.Step(in input);
                for (int p = 0; p < r.model.Count; p++)
                {
                    var g = r.model.Puffs[p];
                    ep.position = g.position;
                    ep.velocity = g.velocity;
                    ep.startSize = g.size;
                    ep.startLifetime = g.life;
                    ep.rotation = g.rotation;
                    // Alpha goes through Color32 and is kept as a byte; OpticalDepth divides it by
                    // 255 again.
                    ep.startColor = (Color32)new Color(1f, 1f, 1f, g.alpha);
                    System.Emit(ep, 1);
                    Emitted++;
                }
            }
        }

        /// <summary>One flung puff, outside the model — the harness’ way to put a known population in the air.</summary>
        public void Puff(Vector3 position, Vector3 velocity, float size, float life, float alpha)
        {
            if (System == null || tuning.maxParticles <= 0) return;
            ep.position = position;
            ep.velocity = velocity;
            ep.startSize = size;
            ep.startLifetime = life;
            // EmitParams rotation is in degrees. Stepping 137.508° per puff keeps successive puffs
            // from lining up: 0, 137.5, 275.0, 52.5, and so on.
            ep.rotation = (puffs++ * 137.508f) % 360f;   // golden-angle spread
            ep.startColor = (Color32)new Color(1f, 1f, 1f, alpha);
            System.Emit(ep, 1);
        }

        /// <summary>
        /// Drops destroyed riders (and the feeds made for them) and picks up new ones: each new rider
        /// gets its own model and the feed its scene carries, or one made for it here.
        /// </summary>
        private void Scan()
        {
            // Inactive riders are not picked up.
            var fresh = Object.FindObjectsByType<RiderController>(FindObjectsInactive.Exclude);
            // Backwards, so RemoveAt does not skip the entry after a removed one.
            for (int i = riders.Count - 1; i >= 0; i--)    // destroyed rigs: free the orphan, drop the entry
                if (riders[i].rider == null)
                {
                    if (riders[i].made != null) Destroy(riders[i].made);
                    riders.RemoveAt(i);
                }
            // When every active rider is already listed there are no new riders, and the feed
            // search is skipped.
            if (fresh.Length == riders.Count
                && global::System.Array.TrueForAll(fresh, rc => riders.Exists(x => x.rider == rc))) return;
            var feeds = Object.FindObjectsByType<RideFeedbackSource>(FindObjectsInactive.Exclude);
            foreach (var rc in fresh)
            {
                if (riders.Exists(x => x.rider == rc)) continue;
                // Each model's seed is offset by 7919 per entry already listed and wraps on
                // overflow: the first rider gets Seed, the second Seed + 7919.
                var r = new Rider { rider = rc, model = new PowderModel(tuning, unchecked(Seed + (uint)riders.Count * 7919u)) };
                // The first feed in the scene that names this rider is used.
                foreach (var f in feeds) if (f.rider == rc) { r.source = SnowFeedbackConfig.FromBehaviour(f); break; }
                if (r.source == null)
                {
                    r.made = new GameObject("Powder feed (" + rc.name + ")");
                    r.made.transform.SetParent(transform, false);
                    // Kept inactive while the rider and tracker are set, so its Awake sees them,
                    // as in Create.
                    r.made.SetActive(false);
                    var f = r.made.AddComponent<RideFeedbackSource>();
                    f.rider = rc;
                    f.tracker = rc.GetComponentInParent<TrickTracker>();
                    r.made.SetActive(true);
                    r.source = SnowFeedbackConfig.FromBehaviour(f);
                }
                riders.Add(r);
                Debug.Log("[Powder] rider " + rc.name + (r.made != null ? " (its own feed)" : ""));
            }
        }

        /// <summary>
        /// How much powder is between a point and the sun, along <paramref name="dir"/> (world space,
        /// toward the sun): the sum over particles ahead of the point of density × exp(−d²/r²), where
        /// density fades in over a puff's first moments and out over the last part of its life.
        /// </summary>
        public float OpticalDepth(Vector3 origin, Vector3 dir)
        {
            if (System == null) return 0f;
            // Fills at most live.Length entries and returns how many were written.
            int n = System.GetParticles(live);
            float tau = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = live[i].position - origin;
                float along = Vector3.Dot(d, dir);
                // Only particles more than 0.2 ahead of the origin along dir count; those at or
                // behind the camera add nothing.
                if (along <= 0.2f) continue;
                // GetCurrentSize includes the size-over-lifetime curve, so a puff's reach grows as
                // it ages.
                float r = 0.42f * live[i].GetCurrentSize(System);
                if (r <= 0.001f) continue;
                float off2 = (d - dir * along).sqrMagnitude;
                // Beyond three radii the Gaussian term is below exp(−9) ≈ 0.0001 and is skipped.
                if (off2 > 9f * r * r) continue;
                float age = 1f - live[i].remainingLifetime / Mathf.Max(0.001f, live[i].startLifetime);
                // Fades in over the first 5% of life and out from 60% to the end, so a particle
                // just born adds nothing.
                float fade = Mathf.SmoothStep(0f, 1f, age / 0.05f) * (1f - Mathf.SmoothStep(0f, 1f, (age - 0.6f) / 0.4f));
                // Example: full alpha (255) at age 0.3 gives 2.5 × 1 × 0.76 × 1 = 1.9 on the
                // puff's centre line.
                float dens = 2.5f * live[i].startColor.a / 255f * Mathf.Lerp(1f, 0.2f, age) * fade;
                tau += dens * Mathf.Exp(-off2 / (r * r));
            }
            return tau;
        }

        private void OnDestroy()
        {
            // The feeds made in Scan belong to this cloud. The particle system goes with the
            // GameObject, but the material has to be freed here.
            foreach (var r in riders) if (r.made != null) Destroy(r.made);
            riders.Clear();
            if (Material != null) Destroy(Material);
        }

        private readonly List<Rider> riders = new List<Rider>();

        private sealed class Rider
        {
            public RiderController rider;
            public IRideFeedbackSource source;
            public PowderModel model;
            public GameObject made;   // this rider's own feed, when its scene carried none
        }
        private ParticleSystem.EmitParams ep;
        private ParticleSystem.Particle[] live;
        private int nextScan;
        private int puffs;
    }
}
