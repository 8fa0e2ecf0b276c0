// Stand-in for Unity.Collections.LowLevel.Unsafe (UnsafeUtility): raw memory allocation, copies and type sizes.
using System;
using System.Runtime.InteropServices;

#pragma warning disable CS8500

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class UnsafeUtility
    {
        struct AlignOfHelper<T> where T : struct
        {
            public byte m_Dummy;
            public T m_Data;
        }

        public static void* Malloc(long size, int alignment, Allocator allocator)
        {
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            }
            return (void*)Marshal.AllocHGlobal((IntPtr)Math.Max(size, 1));
        }

        public static void Free(void* memory, Allocator allocator)
        {
            if (memory != null && allocator > Allocator.None)
            {
                Marshal.FreeHGlobal((IntPtr)memory);
            }
        }

        public static void MemCpy(void* destination, void* source, long size)
        {
            if (size > 0)
            {
                Buffer.MemoryCopy(source, destination, size, size);
            }
        }

        public static void MemCpyStride(void* destination, int destinationStride, void* source, int sourceStride, int elementSize, int count)
        {
            byte* dst = (byte*)destination;
            byte* src = (byte*)source;
            for (int i = 0; i < count; i++)
            {
                Buffer.MemoryCopy(src + (long)i * sourceStride, dst + (long)i * destinationStride, elementSize, elementSize);
            }
        }

        public static void MemClear(void* destination, long size)
        {
            byte* dst = (byte*)destination;
            while (size > 0)
            {
                int chunk = (int)Math.Min(size, int.MaxValue);
                new Span<byte>(dst, chunk).Clear();
                dst += chunk;
                size -= chunk;
            }
        }

        public static int SizeOf<T>() where T : struct => sizeof(T);

        public static int AlignOf<T>() where T : struct => sizeof(AlignOfHelper<T>) - sizeof(T);

        public static ref T ArrayElementAsRef<T>(void* ptr, int index) where T : struct => ref *((T*)ptr + index);
    }
}
