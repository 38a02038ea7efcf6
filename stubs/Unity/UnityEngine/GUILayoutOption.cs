// Stand-in for UnityEngine.GUILayoutOption: an IMGUI layout option.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }
}
