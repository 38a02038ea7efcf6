// Stand-in for UnityEngine.ConfigurableJointMotion: a joint axis freedom.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
}
