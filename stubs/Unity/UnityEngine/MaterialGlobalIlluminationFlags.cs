// Stand-in for UnityEngine.MaterialGlobalIlluminationFlags: how a material emits into global illumination.
namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }
}
