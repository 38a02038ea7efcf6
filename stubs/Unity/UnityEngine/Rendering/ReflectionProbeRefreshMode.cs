// Stand-in for UnityEngine.Rendering.ReflectionProbeRefreshMode: when a reflection probe renders.
namespace UnityEngine.Rendering
{
    public enum ReflectionProbeRefreshMode { OnAwake = 0, EveryFrame = 1, ViaScripting = 2 }
}
