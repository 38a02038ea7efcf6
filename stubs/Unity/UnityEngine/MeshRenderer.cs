// Stand-in for UnityEngine.MeshRenderer: draws a MeshFilter's mesh (here: nothing).
namespace UnityEngine
{
    public class MeshRenderer : Renderer
    {
    }
}
