// Stand-in for UnityEngine.ParticleSystem: a particle system: its modules kept; particles emitted with Emit are kept, move with their velocity and expire with their lifetime on the game clock (nothing is drawn; no module simulates). Adding one adds its renderer.
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        readonly List<Particle> m_Particles = new List<Particle>();
        float m_Clock = -1f;
        bool m_Playing;

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public TextureSheetAnimationModule textureSheetAnimation { get; } = new TextureSheetAnimationModule();
        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public bool isPlaying => m_Playing;
        public int particleCount { get { Age(); return m_Particles.Count; } }

        void Age()
        {
            float now = Time.time;
            float dt = m_Clock < 0f ? 0f : now - m_Clock;
            m_Clock = now;
            if (dt <= 0f) return;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.velocity += Physics.gravity * (main.gravityModifier.constant * dt);
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
        }

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored here, and Play only restarts the aging clock, so nothing is
        /// emitted until Emit is called. Unity also plays child systems and emits particles from
        /// the emission module.
        /// </summary>
        public void Play(bool withChildren) { m_Playing = true; Age(); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles.Clear();
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) => m_Particles.Clear();
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        /// <summary>
        /// Only particles that are already alive (none after a restart) age by t here. Nothing is
        /// emitted, and the playing state is left as it was. Unity also runs emission over t,
        /// starting again from time zero when restart is true, and leaves the system paused.
        /// </summary>
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) m_Particles.Clear();
            m_Clock = Time.time - t;
            Age();
        }

        /// <summary>
        /// Every particle starts at the system's origin and moves along its forward axis at
        /// startSpeed. The start values come from constant, which is the max for two constants.
        /// Unity spreads particles by the shape module and picks random values for two-constant or
        /// curve settings.
        /// </summary>
        public void Emit(int count)
        {
            Age();
            for (int i = 0; i < count && m_Particles.Count < main.maxParticles; i++)
                m_Particles.Add(new Particle
                {
                    position = main.simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    velocity = transform.forward * main.startSpeed.constant, startSize = main.startSize.constant,
                    startLifetime = main.startLifetime.constant, remainingLifetime = main.startLifetime.constant, startColor = main.startColor.color,
                });
        }
        /// <summary>
        /// Position and velocity are always taken from emitParams here, so if they are left unset
        /// they are zero. A startSize or startLifetime of zero or less falls back to the main
        /// module. Unity falls back to the system's own value for every field left unset, and it
        /// keeps a zero that was set.
        /// </summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Age();
            for (int i = 0; i < count && m_Particles.Count < main.maxParticles; i++)
            {
                float life = emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.constant;
                m_Particles.Add(new Particle
                {
                    position = emitParams.position, velocity = emitParams.velocity,
                    startSize = emitParams.startSize > 0f ? emitParams.startSize : main.startSize.constant,
                    startLifetime = life, remainingLifetime = life,
                    startColor = emitParams.m_ColorSet ? emitParams.startColor : (Color32)main.startColor.color, rotation = emitParams.rotation,
                });
            }
        }
        public int GetParticles(Particle[] particles)
        {
            Age();
            int n = System.Math.Min(particles.Length, m_Particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[i];
            return n;
        }
        public void SetParticles(Particle[] particles, int size)
        {
            Age();
            m_Particles.Clear();
            for (int i = 0; i < size && i < particles.Length; i++) if (particles[i].remainingLifetime > 0f) m_Particles.Add(particles[i]);
        }
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float angularVelocity { get; set; }
            public uint randomSeed { get; set; }

            /// <summary>The size now: the start size through the size-over-lifetime curve at this age.</summary>
            public float GetCurrentSize(ParticleSystem system)
            {
                float age = startLifetime > 0f ? 1f - remainingLifetime / startLifetime : 0f;
                return system.sizeOverLifetime.enabled ? startSize * system.sizeOverLifetime.size.Evaluate(age) : startSize;
            }
        }

        public struct EmitParams
        {
            Color32 m_Color;
            internal bool m_ColorSet;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get => m_Color; set { m_Color = value; m_ColorSet = true; } }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
            public uint randomSeed { get; set; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            /// <summary>
            /// Here this is stored apart from constantMax, so setting one later leaves the other
            /// unchanged; in Unity, constant and constantMax are the same value.
            /// </summary>
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constant = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : constant;
        }

        public struct MinMaxGradient
        {
            /// <summary>
            /// Here this is stored apart from colorMax, so setting one later leaves the other
            /// unchanged; in Unity, color and colorMax are the same value.
            /// </summary>
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; color = gradient.Evaluate(0f); }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public ParticleSystemCullingMode cullingMode { get; set; }
            public int maxParticles { get; set; } = 1000;
        }
        public class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
        }
        public class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public float radius { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public Vector3 scale { get; set; } = Vector3.one;
        }
        public class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }
        public class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
        }
        public class ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = Color.white;
        }
        public class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }
        public class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public MinMaxCurve drag { get; set; } = 0f;
            public bool multiplyDragByParticleSize { get; set; } = true;
            public bool multiplyDragByParticleVelocity { get; set; }
        }
        public class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; } = 0f;
        }
        public class TextureSheetAnimationModule
        {
            public bool enabled { get; set; }
            public int numTilesX { get; set; } = 1;
            public int numTilesY { get; set; } = 1;
            public ParticleSystemAnimationMode mode { get; set; }
            public ParticleSystemAnimationType animation { get; set; }
            public int cycleCount { get; set; } = 1;
            public MinMaxCurve frameOverTime { get; set; } = 0f;
        }
    }
}
