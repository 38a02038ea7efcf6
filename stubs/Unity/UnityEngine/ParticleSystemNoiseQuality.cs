// Stand-in for UnityEngine.ParticleSystemNoiseQuality: particle noise quality.
namespace UnityEngine
{
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
}
