// Stand-in for UnityEngine.ParticleSystemVertexStream: particle vertex streams.
namespace UnityEngine
{
    public enum ParticleSystemVertexStream { Position = 0, Normal = 1, Tangent = 2, Color = 3, UV = 4, Center = 10, AgePercent = 36, StableRandomXYZW = 37 }
}
