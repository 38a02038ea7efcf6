// Stand-in for UnityEngine.Experimental.Rendering.FormatUsage: what a texture format is used for.
namespace UnityEngine.Experimental.Rendering
{
    public enum FormatUsage { Sample = 0, Linear = 1, Render = 3, Blend = 8, ReadPixels = 11 }
}
