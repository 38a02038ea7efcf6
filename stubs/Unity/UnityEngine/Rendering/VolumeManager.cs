// Stand-in for UnityEngine.Rendering.VolumeManager: the volume stack (kept, nothing blends).
namespace UnityEngine.Rendering
{
    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; } = new VolumeStack();
    }
}
