// Stand-in for UnityEngine.Rendering.Universal.MotionBlurQuality: URP's motion blur qualities.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurQuality { Low, Medium, High }
}
