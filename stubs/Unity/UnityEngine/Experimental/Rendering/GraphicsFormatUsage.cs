// Stand-in for UnityEngine.Experimental.Rendering.GraphicsFormatUsage: what a texture format is used for.
namespace UnityEngine.Experimental.Rendering
{
    [System.Flags]
    public enum GraphicsFormatUsage { None = 0, Sample = 1, Linear = 2, Render = 16, Blend = 32, ReadPixels = 2048 }
}
