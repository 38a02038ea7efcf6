// Stand-in for UnityEngine.GraphicsBuffer: a graphics buffer holding its data.
namespace UnityEngine
{
    public class GraphicsBuffer : System.IDisposable
    {
        [System.Flags]
        public enum Target { Vertex = 1, Index = 2, CopySource = 16, CopyDestination = 32, Structured = 64, Raw = 128 }

        byte[] m_Data;
        public int count { get; }
        public int stride { get; }
        public GraphicsBuffer(Target target, int count, int stride) { this.count = count; this.stride = stride; m_Data = new byte[count * stride]; }
        public void GetData<T>(T[] data) where T : struct
        {
            System.ReadOnlySpan<byte> src = m_Data;
            System.Span<byte> dst = System.Runtime.InteropServices.MemoryMarshal.AsBytes(new System.Span<T>(data));
            src.Slice(0, System.Math.Min(src.Length, dst.Length)).CopyTo(dst);
        }
        /// <summary>
        /// Release and Dispose free nothing and the data stays readable, while in Unity they free
        /// the buffer, which then can't be used.
        /// </summary>
        public void Release() { }
        public void Dispose() { }
    }
}
