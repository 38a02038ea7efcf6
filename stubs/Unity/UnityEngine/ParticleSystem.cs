// Stand-in for UnityEngine.ParticleSystem: a particle system: modules kept, particles kept by Emit and cleared, drawn by no one.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        public struct Particle
        {
        }

        public struct EmitParams
        {
        }

    }
}
