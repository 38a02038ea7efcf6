// Stand-in for UnityEngine.ParticleSystemAnimationType: texture sheet animation types.
namespace UnityEngine
{
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
}
