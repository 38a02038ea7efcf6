// Stand-in for UnityEngine.ParticleSystemRenderMode: how particles render.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
}
