// Stand-in for UnityEngine.Rendering.Universal.AntialiasingMode: camera anti-aliasing.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }
}
