namespace Colossal.AssetPipeline.PostProcessors
{
    public partial class AttributePackingPostProcessor
    {
        /// <summary>
        /// Burst direct-call holder of ArrayFloat4ToUnorm. Without Burst the function is called
        /// directly, so there is nothing to set up.
        /// </summary>
        internal static class ArrayFloat4ToUnormDirectCall
        {
            public static void Initialize()
            {
            }
        }

        /// <summary>
        /// Burst direct-call holder of ArrayUInt32To8; nothing to set up without Burst.
        /// </summary>
        internal static class ArrayUInt32To8DirectCall
        {
            public static void Initialize()
            {
            }
        }

        /// <summary>
        /// Burst direct-call holder of ArrayUInt4MaxValue; nothing to set up without Burst.
        /// </summary>
        internal static class ArrayUInt4MaxValueDirectCall
        {
            public static void Initialize()
            {
            }
        }
    }
}
