// Stand-in for UnityEngine.Rendering.Universal.AntialiasingQuality: URP's anti-aliasing quality.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingQuality { Low, Medium, High }
}
