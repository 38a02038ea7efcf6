// Stand-in for Unity.Networking.Transport.DataStreamWriter: the payload of a send (a fixed capacity; writes past it fail).
using System;

namespace Unity.Networking.Transport
{
    public struct DataStreamWriter
    {
        internal sealed class Buffer { internal byte[] data; internal int length; internal bool failed; internal NetworkConnection connection; internal NetworkPipeline pipeline; }
        internal Buffer m_Buffer;

        internal DataStreamWriter(int capacity, NetworkConnection connection, NetworkPipeline pipeline)
        {
            m_Buffer = new Buffer { data = new byte[capacity], connection = connection, pipeline = pipeline };
        }

        public int Length => m_Buffer?.length ?? 0;
        public int Capacity => m_Buffer?.data.Length ?? 0;
        public bool HasFailedWrites => m_Buffer == null || m_Buffer.failed;
        public bool IsCreated => m_Buffer != null;

        public bool WriteBytes(Span<byte> data) => WriteBytes((ReadOnlySpan<byte>)data);
        public bool WriteBytes(ReadOnlySpan<byte> data)
        {
            if (m_Buffer == null || m_Buffer.length + data.Length > m_Buffer.data.Length) { if (m_Buffer != null) m_Buffer.failed = true; return false; }
            data.CopyTo(new Span<byte>(m_Buffer.data, m_Buffer.length, data.Length));
            m_Buffer.length += data.Length;
            return true;
        }
    }
}
