// Stand-in for UnityEngine.Rendering.Universal.MotionBlurMode: motion blur sources.
namespace UnityEngine.Rendering.Universal
{
    public enum MotionBlurMode { CameraOnly = 0, CameraAndObjects = 1 }
}
