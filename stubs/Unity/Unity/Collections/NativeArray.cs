// Stand-in for Unity.Collections.NativeArray<T>: a fixed-length array (a managed array here; a texture's
// GetRawTextureData<byte> shares the texture's bytes).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Array;

        /// <summary>
        /// The allocator and options are ignored; the array is always zeroed, even with
        /// UninitializedMemory.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Array = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Array = (T[])array.Clone(); }
        internal NativeArray(T[] shared) { m_Array = shared; }

        public int Length => m_Array?.Length ?? 0;
        public bool IsCreated => m_Array != null;
        public T this[int index] { get => m_Array[index]; set => m_Array[index] = value; }

        public T[] ToArray() => (T[])m_Array.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Array, m_Array.Length);
        public void CopyTo(T[] array) => Array.Copy(m_Array, array, m_Array.Length);
        /// <summary>
        /// Frees nothing and leaves IsCreated true, unlike Unity, whose Dispose releases the
        /// memory.
        /// </summary>
        public void Dispose() { }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => Array.Copy(src.m_Array, dst.m_Array, src.Length);
        public static void Copy(NativeArray<T> src, NativeArray<T> dst, int length) => Array.Copy(src.m_Array, dst.m_Array, length);
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length) =>
            Array.Copy(src.m_Array, srcIndex, dst.m_Array, dstIndex, length);
        public static void Copy(T[] src, NativeArray<T> dst) => Array.Copy(src, dst.m_Array, src.Length);
        public static void Copy(NativeArray<T> src, T[] dst) => Array.Copy(src.m_Array, dst, src.Length);

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_Array ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
