// Stand-in for UnityEngine.Rendering.Universal.UpscalingFilterSelection: URP upscaling filters.
namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, Point = 2, FSR = 3, STP = 4 }
}
