// Stand-in for Unity.Collections (NativeArray<T>): a fixed-length array over unmanaged memory, shared by copies of the struct.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections.LowLevel.Unsafe;

#pragma warning disable CS8500

namespace Unity.Collections
{
    public unsafe struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal void* m_Buffer;
        internal int m_Length;
        internal Allocator m_AllocatorLabel;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            Allocate(length, allocator, out this);
            if ((options & NativeArrayOptions.ClearMemory) == NativeArrayOptions.ClearMemory)
            {
                UnsafeUtility.MemClear(m_Buffer, (long)length * UnsafeUtility.SizeOf<T>());
            }
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            Allocate(array.Length, allocator, out this);
            array.AsSpan().CopyTo(AsSpan());
        }

        public NativeArray(NativeArray<T> array, Allocator allocator)
        {
            Allocate(array.Length, allocator, out this);
            array.AsReadOnlySpan().CopyTo(AsSpan());
        }

        static void Allocate(int length, Allocator allocator, out NativeArray<T> array)
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            long size = (long)UnsafeUtility.SizeOf<T>() * length;
            array = default;
            array.m_Buffer = UnsafeUtility.Malloc(size, UnsafeUtility.AlignOf<T>(), allocator);
            array.m_Length = length;
            array.m_AllocatorLabel = allocator;
        }

        public int Length => m_Length;

        public bool IsCreated => m_Buffer != null;

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                }
                return ref *((T*)m_Buffer + index);
            }
        }

        public void Dispose()
        {
            if (m_Buffer == null)
            {
                return;
            }
            if (m_AllocatorLabel == Allocator.Invalid)
            {
                throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            }
            if (m_AllocatorLabel > Allocator.None)
            {
                UnsafeUtility.Free(m_Buffer, m_AllocatorLabel);
                m_AllocatorLabel = Allocator.Invalid;
            }
            m_Buffer = null;
            m_Length = 0;
        }

        public T[] ToArray()
        {
            return AsReadOnlySpan().ToArray();
        }

        public Span<T> AsSpan() => new Span<T>(m_Buffer, m_Length);

        public ReadOnlySpan<T> AsReadOnlySpan() => new ReadOnlySpan<T>(m_Buffer, m_Length);

        public static implicit operator ReadOnlySpan<T>(NativeArray<T> source) => source.AsReadOnlySpan();

        public NativeSlice<T> Slice(int start, int length) => new NativeSlice<T>(this, start, length);

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || (long)start + length > m_Length)
            {
                throw new ArgumentOutOfRangeException(nameof(start), $"Sub array range {start}-{start + length - 1} is outside the range of the native array 0-{m_Length - 1}");
            }
            var result = default(NativeArray<T>);
            result.m_Buffer = (byte*)m_Buffer + (long)start * UnsafeUtility.SizeOf<T>();
            result.m_Length = length;
            result.m_AllocatorLabel = Allocator.None;
            return result;
        }

        public NativeArray<U> Reinterpret<U>(int expectedTypeSize) where U : struct
        {
            long tSize = UnsafeUtility.SizeOf<T>();
            long uSize = UnsafeUtility.SizeOf<U>();
            if (tSize != expectedTypeSize)
            {
                throw new InvalidOperationException($"Type {typeof(T)} was expected to be {expectedTypeSize} but is {tSize} bytes");
            }
            long byteLength = m_Length * tSize;
            long uLength = byteLength / uSize;
            if (uLength * uSize != byteLength)
            {
                throw new InvalidOperationException($"Types {typeof(T)} (array length {m_Length}) and {typeof(U)} cannot be aliased due to size constraints. The size of the types and lengths involved must line up.");
            }
            return InternalReinterpret<U>((int)uLength);
        }

        NativeArray<U> InternalReinterpret<U>(int length) where U : struct
        {
            var result = default(NativeArray<U>);
            result.m_Buffer = m_Buffer;
            result.m_Length = length;
            result.m_AllocatorLabel = m_AllocatorLabel;
            return result;
        }

        public Enumerator GetEnumerator() => new Enumerator(ref this);

        IEnumerator<T> IEnumerable<T>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Buffer == other.m_Buffer && m_Length == other.m_Length;

        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);

        public override int GetHashCode() => ((int)(long)m_Buffer * 397) ^ m_Length;

        public static bool operator ==(NativeArray<T> left, NativeArray<T> right) => left.Equals(right);

        public static bool operator !=(NativeArray<T> left, NativeArray<T> right) => !left.Equals(right);

        public struct Enumerator : IEnumerator<T>
        {
            NativeArray<T> m_Array;
            int m_Index;

            public Enumerator(ref NativeArray<T> array)
            {
                m_Array = array;
                m_Index = -1;
            }

            public bool MoveNext() => ++m_Index < m_Array.m_Length;

            public void Reset() => m_Index = -1;

            public T Current => m_Array[m_Index];

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }
        }
    }
}
