// Stand-in for Unity's ReadOnlyArray<TValue>: a read-only view of an array with a struct enumerator (InputSystem.devices).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        internal TValue[] m_Array;

        internal ReadOnlyArray(TValue[] array) { m_Array = array; }

        int Length => m_Array == null ? 0 : m_Array.Length;

        public Enumerator GetEnumerator() => new Enumerator(m_Array);

        IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Count and the indexer work only through IReadOnlyList in this stub, unlike Unity, where
        /// both are public members; the view here also always spans the whole array, with no start
        /// index or length.
        /// </summary>
        int IReadOnlyCollection<TValue>.Count => Length;

        TValue IReadOnlyList<TValue>.this[int index]
        {
            get
            {
                if (index < 0 || index >= Length) throw new ArgumentOutOfRangeException(nameof(index));
                return m_Array[index];
            }
        }

        public struct Enumerator : IEnumerator<TValue>
        {
            readonly TValue[] m_Array;
            int m_Index;

            internal Enumerator(TValue[] array)
            {
                m_Array = array;
                m_Index = -1;
            }

            public TValue Current
            {
                get
                {
                    if (m_Array == null || m_Index < 0 || m_Index >= m_Array.Length) throw new InvalidOperationException();
                    return m_Array[m_Index];
                }
            }

            public bool MoveNext()
            {
                if (m_Array == null || m_Index >= m_Array.Length) return false;
                m_Index++;
                return m_Index < m_Array.Length;
            }

            object IEnumerator.Current => Current;

            void IEnumerator.Reset() { m_Index = -1; }

            void IDisposable.Dispose() { }
        }
    }
}
