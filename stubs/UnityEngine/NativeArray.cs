// Plain stand-in for the game engine's scripting API (not the engine): Unity.Collections NativeArray<T> and Allocator.
using System;

namespace Unity.Collections
{
    public enum Allocator { Invalid = 0, None = 1, Temp = 2, TempJob = 3, Persistent = 4 }

    // Backed by a managed array; copies of the struct share it, as copies of the engine's NativeArray share memory.
    public struct NativeArray<T> : IDisposable where T : struct
    {
        T[] m_Array;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            m_Array = new T[length];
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

        public T[] ToArray() { return (T[])Data.Clone(); }

        public void Dispose() { m_Array = null; }
    }
}
