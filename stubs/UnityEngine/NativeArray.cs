// Plain stand-in for the game engine's scripting API (not the engine): Unity.Collections NativeArray<T> and Allocator.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    // Backed by a managed array; copies of the struct share it, as copies of the engine's NativeArray share memory.
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Array;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Array = new T[length];
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            m_Array = (T[])array.Clone();
        }

        public bool IsCreated { get { return m_Array != null; } }

        public int Length { get { return Data.Length; } }

        public T this[int index]
        {
            get { return Data[index]; }
            set { Data[index] = value; }
        }

        T[] Data
        {
            get
            {
                if (m_Array == null) throw new ObjectDisposedException("The NativeArray has been disposed or was never created.");
                return m_Array;
            }
        }

        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
        {
            Array.Copy(src, srcIndex, dst.Data, dstIndex, length);
        }

        public static void Copy(NativeArray<T> src, T[] dst)
        {
            if (dst == null) throw new ArgumentNullException(nameof(dst));
            if (src.Length != dst.Length) throw new ArgumentException("source and destination length must be the same");
            Array.Copy(src.Data, dst, dst.Length);
        }

        public T[] ToArray() { return (T[])Data.Clone(); }

        public void Dispose() { m_Array = null; }

        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)Data).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
