// Stand-in for UnityEngine.Rendering.DefaultReflectionMode: the default reflection source.
namespace UnityEngine.Rendering
{
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }
}
