// Stand-in for UnityEngine.Rendering.IndexFormat: mesh index size.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
