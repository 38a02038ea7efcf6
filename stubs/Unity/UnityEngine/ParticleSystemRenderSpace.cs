// Stand-in for UnityEngine.ParticleSystemRenderSpace: how particles face.
namespace UnityEngine
{
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
}
