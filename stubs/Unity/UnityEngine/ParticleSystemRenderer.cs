// Stand-in for UnityEngine.ParticleSystemRenderer: draws a particle system (here: nothing).
namespace UnityEngine
{
    public class ParticleSystemRenderer : Renderer
    {

    }
}
