// Stand-in for UnityEngine.ParticleSystemSimulationSpace: where particles simulate.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
}
