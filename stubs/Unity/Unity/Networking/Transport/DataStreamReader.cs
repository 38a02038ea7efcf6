// Stand-in for Unity.Networking.Transport.DataStreamReader: the payload of a received message.
using System;

namespace Unity.Networking.Transport
{
    public struct DataStreamReader
    {
        sealed class Cursor { internal int at; }
        readonly byte[] m_Data;
        readonly Cursor m_Cursor;

        internal DataStreamReader(byte[] data) { m_Data = data; m_Cursor = new Cursor(); }

        public int Length => m_Data?.Length ?? 0;
        public bool IsCreated => m_Data != null;

        public void ReadBytes(Span<byte> data)
        {
            int n = Math.Min(data.Length, Length - m_Cursor.at);
            new ReadOnlySpan<byte>(m_Data, m_Cursor.at, n).CopyTo(data);
            m_Cursor.at += n;
        }
        /// <summary>
        /// Past the end this gives 0 without Unity's failed-read flag, HasFailedReads.
        /// </summary>
        public byte ReadByte() => m_Cursor.at < Length ? m_Data[m_Cursor.at++] : (byte)0;
    }
}
