// Stand-in for UnityEngine.ComputeBuffer: a compute buffer holding its data.
namespace UnityEngine
{
    public class ComputeBuffer : System.IDisposable
    {
        byte[] m_Data;
        public int count { get; }
        public int stride { get; }
        public ComputeBuffer(int count, int stride) { this.count = count; this.stride = stride; m_Data = new byte[count * stride]; }
        public void Release() { m_Data = null; }
        public void Dispose() => Release();
    }
}
