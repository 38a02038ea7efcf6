// Stand-in for UnityEngine.Rendering.CullingResults: what a camera sees (nothing is culled here).
namespace UnityEngine.Rendering
{
    public struct CullingResults
    {
    }
}
