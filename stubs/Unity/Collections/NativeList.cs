// Stand-in for Unity.Collections (NativeList<T>): a growable list over unmanaged memory whose copies share one list.
using System;
using Unity.Collections.LowLevel.Unsafe;

namespace Unity.Collections
{
    public unsafe struct NativeList<T> : IDisposable where T : unmanaged
    {
        struct ListData
        {
            public T* m_Ptr;
            public int m_Length;
            public int m_Capacity;
        }

        /// <summary>
        /// This stub has no safety handle, so use after Dispose or through a stale copy goes
        /// uncaught, unlike Unity's collections with safety checks on.
        /// </summary>
        ListData* m_ListData;
        Allocator m_Allocator;

        public NativeList(Allocator allocator) : this(1, allocator)
        {
        }

        public NativeList(int initialCapacity, Allocator allocator)
        {
            if (initialCapacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(initialCapacity), "Capacity must be >= 0");
            }
            m_Allocator = allocator;
            m_ListData = (ListData*)UnsafeUtility.Malloc(sizeof(ListData), UnsafeUtility.AlignOf<ListData>(), allocator);
            m_ListData->m_Length = 0;
            m_ListData->m_Capacity = Math.Max(initialCapacity, 1);
            m_ListData->m_Ptr = (T*)UnsafeUtility.Malloc((long)m_ListData->m_Capacity * sizeof(T), UnsafeUtility.AlignOf<T>(), allocator);
        }

        public int Length => m_ListData->m_Length;

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_ListData->m_Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range in NativeList of '{m_ListData->m_Length}' Length.");
                }
                return ref m_ListData->m_Ptr[index];
            }
        }

        public void Add(T value)
        {
            EnsureCapacity(m_ListData->m_Length + 1);
            m_ListData->m_Ptr[m_ListData->m_Length++] = value;
        }

        public void AddRange(NativeArray<T> array)
        {
            int count = array.Length;
            EnsureCapacity(m_ListData->m_Length + count);
            UnsafeUtility.MemCpy(m_ListData->m_Ptr + m_ListData->m_Length, array.m_Buffer, (long)count * sizeof(T));
            m_ListData->m_Length += count;
        }

        void EnsureCapacity(int capacity)
        {
            if (capacity <= m_ListData->m_Capacity)
            {
                return;
            }
            int newCapacity = Math.Max(capacity, m_ListData->m_Capacity * 2);
            var newPtr = (T*)UnsafeUtility.Malloc((long)newCapacity * sizeof(T), UnsafeUtility.AlignOf<T>(), m_Allocator);
            UnsafeUtility.MemCpy(newPtr, m_ListData->m_Ptr, (long)m_ListData->m_Length * sizeof(T));
            UnsafeUtility.Free(m_ListData->m_Ptr, m_Allocator);
            m_ListData->m_Ptr = newPtr;
            m_ListData->m_Capacity = newCapacity;
        }

        /// <summary>An array aliasing the list's current elements; it is invalid once the list grows or is disposed.</summary>
        public NativeArray<T> AsArray()
        {
            var array = default(NativeArray<T>);
            array.m_Buffer = m_ListData->m_Ptr;
            array.m_Length = m_ListData->m_Length;
            array.m_AllocatorLabel = Allocator.None;
            return array;
        }

        public NativeArray<T>.Enumerator GetEnumerator()
        {
            var array = AsArray();
            return new NativeArray<T>.Enumerator(ref array);
        }

        public void Dispose()
        {
            if (m_ListData == null)
            {
                return;
            }
            UnsafeUtility.Free(m_ListData->m_Ptr, m_Allocator);
            UnsafeUtility.Free(m_ListData, m_Allocator);
            m_ListData = null;
        }
    }
}
