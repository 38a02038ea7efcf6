// Stand-in for UnityEngine.Rendering.ContextContainer: the frame data handed to render passes.
namespace UnityEngine.Rendering
{
    public class ContextContainer
    {
    }
}
