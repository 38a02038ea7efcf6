// Stand-in for UnityEngine.GUIStyle: an IMGUI style, kept.
namespace UnityEngine
{
    public class GUIStyle
    {
    }
}
