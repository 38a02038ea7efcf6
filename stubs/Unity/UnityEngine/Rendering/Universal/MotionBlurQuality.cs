// Stand-in for UnityEngine.Rendering.Universal.MotionBlurQuality: motion blur quality.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurQuality { Low = 0, Medium = 1, High = 2 }
}
