using Unity.Collections;

namespace Colossal.AssetPipeline.PostProcessors
{
    public partial class AttributePackingPostProcessor
    {
        /// <summary>
        /// Burst direct-call holder of ArrayFloat4ToUnorm: keeps the function it is called through.
        /// </summary>
        internal static class ax
        {
            internal delegate void Function(ref NativeArray<byte> srcData, ref NativeArray<byte> dstData, int count);

            internal static Function s_Function;

            public static void Initialize()
            {
                s_Function ??= ArrayFloat4ToUnorm;
            }
        }

        /// <summary>
        /// Burst direct-call holder of ArrayUInt32To8: keeps the function it is called through.
        /// </summary>
        internal static class az
        {
            internal delegate void Function(ref NativeArray<byte> srcData, ref NativeArray<byte> dstData, int count);

            internal static Function s_Function;

            public static void Initialize()
            {
                s_Function ??= ArrayUInt32To8;
            }
        }

        /// <summary>
        /// Burst direct-call holder of ArrayUInt4MaxValue: keeps the function it is called through.
        /// </summary>
        internal static class bb
        {
            internal delegate uint Function(ref NativeArray<byte> srcData, int count);

            internal static Function s_Function;

            public static void Initialize()
            {
                s_Function ??= ArrayUInt4MaxValue;
            }
        }
    }
}
