// Stand-in for UnityEngine.Rendering.Universal.CameraOverrideOption: a camera setting taken from the pipeline or set.
namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
}
