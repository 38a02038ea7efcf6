// Stand-in for UnityEngine.Rendering.VolumeManager: holds the stack of volume settings in force.
namespace UnityEngine.Rendering
{
    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; } = new VolumeStack();
    }
}
