// Stand-in for UnityEngine.TextAlignment: TextMesh line alignment.
namespace UnityEngine
{
    public enum TextAlignment { Left, Center, Right }
}
