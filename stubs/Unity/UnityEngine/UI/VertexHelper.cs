// Stand-in for UnityEngine.UI.VertexHelper: UI mesh building: vertices and triangles kept.
namespace UnityEngine.UI
{
    public class VertexHelper
    {
    }
}
