// Stand-in for UnityEngine.Rendering.Universal.CameraOverrideOption: a camera's override of a pipeline setting.
namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
}
