// Stand-in for UnityEngine.Rendering.Universal.RenderingData: the frame being rendered.
namespace UnityEngine.Rendering.Universal
{
    public struct RenderingData
    {
    }
}
