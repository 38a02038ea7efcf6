// Stand-in for UnityEngine.ParticleSystemScalingMode: how particle systems scale.
namespace UnityEngine
{
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
}
