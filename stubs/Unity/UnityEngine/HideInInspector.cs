// Stand-in for UnityEngine.HideInInspector: a field the inspector hides (no effect here).
namespace UnityEngine
{
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class HideInInspector : System.Attribute { }
}
