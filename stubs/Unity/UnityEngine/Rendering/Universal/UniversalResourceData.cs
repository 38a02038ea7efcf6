// Stand-in for UnityEngine.Rendering.Universal.UniversalResourceData: the frame's URP textures (handles of no texture).
namespace UnityEngine.Rendering.Universal
{
    public class UniversalResourceData
    {
    }
}
