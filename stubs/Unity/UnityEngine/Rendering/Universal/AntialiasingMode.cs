// Stand-in for UnityEngine.Rendering.Universal.AntialiasingMode: URP's camera anti-aliasing modes.
namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, SubpixelMorphologicalAntiAliasing }
}
