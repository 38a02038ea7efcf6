// Stand-in for UnityEngine.Rendering.VolumeParameter: a volume setting with an override flag, kept.
namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
    }
}
