// Stand-in for UnityEngine.ParticleSystemCullingMode: when an off-screen particle system simulates.
namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
}
