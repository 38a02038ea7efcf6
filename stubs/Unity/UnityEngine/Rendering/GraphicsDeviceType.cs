// Stand-in for UnityEngine.Rendering.GraphicsDeviceType: graphics APIs (here: none).
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
