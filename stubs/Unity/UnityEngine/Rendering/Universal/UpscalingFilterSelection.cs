// Stand-in for UnityEngine.Rendering.Universal.UpscalingFilterSelection: URP's upscaling filter choice.
namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, Point = 2, FSR = 3 }
}
