// Stand-in for UnityEngine.InputSystem.Utilities.ReadOnlyArray<TValue>: a read-only view of an array.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        readonly TValue[] m_Array;
        public ReadOnlyArray(TValue[] array) { m_Array = array ?? new TValue[0]; }
        public int Count => m_Array?.Length ?? 0;
        /// <summary>
        /// An out-of-range index throws IndexOutOfRangeException here, not Unity's
        /// ArgumentOutOfRangeException.
        /// </summary>
        public TValue this[int index] => m_Array[index];
        public TValue[] ToArray() => (TValue[])(m_Array ?? new TValue[0]).Clone();
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? new TValue[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}
