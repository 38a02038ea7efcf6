// Stand-in for UnityEngine.ParticleSystemAnimationMode: texture sheet animation modes.
namespace UnityEngine
{
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
}
