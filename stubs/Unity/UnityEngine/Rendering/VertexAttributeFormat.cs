// Stand-in for UnityEngine.Rendering.VertexAttributeFormat: the number format of a vertex attribute.
namespace UnityEngine.Rendering
{
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
}
