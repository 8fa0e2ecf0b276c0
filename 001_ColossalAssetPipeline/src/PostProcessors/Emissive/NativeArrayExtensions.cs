using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public static class NativeArrayExtensions
    {
        /// <summary>
        /// Returns a reference to the element at index, so it can be read or written in place
        /// without copying; the reference is valid only while the array is alive.
        /// </summary>
        public static unsafe ref T Ref<T>(this NativeArray<T> array, int index) where T : struct
        {
            if ((uint)index >= (uint)array.Length)
                throw new IndexOutOfRangeException($"Index {index} is out of range of NativeArray of length {array.Length}");

            return ref UnsafeUtility.ArrayElementAsRef<T>(array.GetUnsafePtr(), index);
        }
    }
}
