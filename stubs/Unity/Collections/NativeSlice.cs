// Stand-in for Unity.Collections (NativeSlice<T>): a strided view into the memory of a native array.
using System;
using Unity.Collections.LowLevel.Unsafe;

#pragma warning disable CS8500

namespace Unity.Collections
{
    public unsafe struct NativeSlice<T> where T : struct
    {
        internal byte* m_Buffer;
        internal int m_Stride;
        internal int m_Length;

        public NativeSlice(NativeArray<T> array, int start, int length)
        {
            if (start < 0 || length < 0 || (long)start + length > array.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Slice {start}..{(long)start + length} is outside the array of length {array.Length}.");
            }
            m_Stride = UnsafeUtility.SizeOf<T>();
            m_Buffer = (byte*)array.m_Buffer + (long)start * m_Stride;
            m_Length = length;
        }

        public int Length => m_Length;

        /// <summary>
        /// Gives a reference here, while Unity's NativeSlice indexer gets and sets a copy.
        /// </summary>
        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }
                return ref *(T*)(m_Buffer + (long)index * m_Stride);
            }
        }

        public NativeSlice<U> SliceConvert<U>() where U : struct
        {
            int sizeT = UnsafeUtility.SizeOf<T>();
            int sizeU = UnsafeUtility.SizeOf<U>();
            if (m_Stride != sizeT)
            {
                throw new InvalidOperationException("SliceConvert requires that stride matches the size of the source type");
            }
            long byteLength = (long)m_Length * sizeT;
            if (byteLength % sizeU != 0)
            {
                throw new InvalidOperationException("SliceConvert requires that Length * sizeof(T) is a multiple of sizeof(U).");
            }
            var result = default(NativeSlice<U>);
            result.m_Buffer = m_Buffer;
            result.m_Stride = sizeU;
            result.m_Length = (int)(byteLength / sizeU);
            return result;
        }

        public T[] ToArray()
        {
            var array = new T[m_Length];
            for (int i = 0; i < m_Length; i++)
            {
                array[i] = this[i];
            }
            return array;
        }
    }
}
