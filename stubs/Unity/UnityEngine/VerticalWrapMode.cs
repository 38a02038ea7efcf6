// Stand-in for UnityEngine.VerticalWrapMode: vertical text overflow.
namespace UnityEngine
{
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
}
