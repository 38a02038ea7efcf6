// Stand-in for UnityEngine.ParticleSystemSortMode: particle sort orders.
namespace UnityEngine
{
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
}
