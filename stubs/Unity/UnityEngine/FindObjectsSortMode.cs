// Stand-in for UnityEngine.FindObjectsSortMode: the order of FindObjectsByType's answer.
namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
}
