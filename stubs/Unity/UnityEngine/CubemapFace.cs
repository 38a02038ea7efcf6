// Stand-in for UnityEngine.CubemapFace: faces of a cubemap.
namespace UnityEngine
{
    public enum CubemapFace { Unknown = -1, PositiveX = 0, NegativeX = 1, PositiveY = 2, NegativeY = 3, PositiveZ = 4, NegativeZ = 5 }
}
