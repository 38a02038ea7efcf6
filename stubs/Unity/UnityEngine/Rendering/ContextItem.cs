// Stand-in for UnityEngine.Rendering.ContextItem: the base of frame data items in a ContextContainer.
namespace UnityEngine.Rendering
{
    public abstract class ContextItem
    {
        public abstract void Reset();
    }
}
