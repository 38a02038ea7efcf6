// Stand-in for UnityEngine.HorizontalWrapMode: horizontal text wrapping.
namespace UnityEngine
{
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
}
