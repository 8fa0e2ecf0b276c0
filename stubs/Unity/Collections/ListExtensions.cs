// Stand-in for Unity.Collections (ListExtensions): copying a managed list into a new native array.
using System.Collections.Generic;

namespace Unity.Collections
{
    public static class ListExtensions
    {
        public static NativeArray<T> ToNativeArray<T>(this List<T> list, Allocator allocator) where T : unmanaged
        {
            var array = new NativeArray<T>(list.Count, allocator, NativeArrayOptions.UninitializedMemory);
            for (int i = 0; i < list.Count; i++)
            {
                array[i] = list[i];
            }
            return array;
        }
    }
}
