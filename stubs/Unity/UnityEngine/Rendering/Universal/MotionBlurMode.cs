// Stand-in for UnityEngine.Rendering.Universal.MotionBlurMode: URP's motion blur modes.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurMode { CameraOnly, CameraAndObjects }
}
