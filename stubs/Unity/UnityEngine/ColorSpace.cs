// Stand-in for UnityEngine.ColorSpace: the project color space.
namespace UnityEngine
{
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
}
