// Stand-in for UnityEngine.Rendering.Universal.AntialiasingQuality: anti-aliasing quality.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingQuality { Low = 0, Medium = 1, High = 2 }
}
