using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    /// <summary>
    /// Resolves the emissive source maps into the baked emissive texture. Each texel of the target
    /// holds four 8-bit channels, one per light slot of the group that covers it, packed x, y, z, w
    /// from the lowest byte up.
    /// </summary>
    [BurstCompile]
    public static class EmissiveResolve
    {
        /// <summary>
        /// Rasters the emissive colour maps through a triangle's lightmap UVs. A texel whose light
        /// ID matches one of the group's four slots gets, in that channel, its luminance relative
        /// to the light's own luminance; IDs outside the group leave the channel at 0.
        /// </summary>
        [BurstCompile]
        public struct ResolveShader : TriangleRaster.IShader
        {
            public EmissiveSourceTextures source;
            public NativeArray<uint> rasterTarget;
            /// <summary>
            /// Luminance of the light in each slot; slots without a light hold 1.
            /// </summary>
            public float4 intensity;
            /// <summary>
            /// Light ID of each slot; 0 marks an empty slot.
            /// </summary>
            public Color32 layerID;

            public unsafe void Execute(int x, int y, int yTimesWidth)
            {
                int index = yTimesWidth + x;
                float4 value = 0.0f;

                for (int t = 0; t < source.colors.Length; ++t)
                {
                    // ID maps are read as 4-byte texels and only their first byte is used, the
                    // same way the lights were scanned.
                    byte id = ((byte*)source.lightIds[t].ToPointer())[index * 4];
                    if (id == 0)
                    {
                        continue;
                    }

                    Color32 texel = ((Color32*)source.colors[t].ToPointer())[index];
                    float luminance = ColorUtils.Luminance((Color)texel);

                    for (int slot = 0; slot < 4; ++slot)
                    {
                        if (layerID[slot] == id)
                        {
                            // The same 1e-6 floor as the layer intensity keeps a black light from
                            // dividing by zero. Several maps lighting one slot keep the brightest.
                            value[slot] = max(value[slot], luminance / max(intensity[slot], 0.000001f));
                        }
                    }
                }

                // Same rounding and byte order as the 8-bit attribute packing.
                rasterTarget[index] = Pack((uint4)((saturate(value) * 255.0f) + 0.5f));
            }

            [BurstCompile]
            public static void ExecuteBurst(ref ResolveShader shader, int width, int height, ref float2 p0, ref float2 p1, ref float2 p2)
            {
                shader.DrawTriangle(width, height, p0, p1, p2);
            }

            /// <summary>
            /// Burst direct-call holder of ExecuteBurst. Without Burst the function is called
            /// directly, so there is nothing to set up.
            /// </summary>
            internal static class ExecuteBurstDirectCall
            {
                public static void Initialize()
                {
                }
            }
        }

        /// <summary>
        /// Marks every texel whose centre a triangle covers, giving the coverage mask of the
        /// lightmap UVs.
        /// </summary>
        [BurstCompile]
        public struct MarkStencilShader : TriangleRaster.IShader
        {
            public NativeArray<byte> stencilTarget;

            public void Execute(int x, int y, int yTimesWidth)
            {
                stencilTarget[yTimesWidth + x] = 1;
            }

            [BurstCompile]
            public static void ExecuteBurst(ref MarkStencilShader shader, int width, int height, ref float2 p0, ref float2 p1, ref float2 p2)
            {
                shader.DrawTriangle(width, height, p0, p1, p2);
            }

            /// <summary>
            /// Burst direct-call holder of ExecuteBurst; nothing to set up without Burst.
            /// </summary>
            internal static class ExecuteBurstDirectCall
            {
                public static void Initialize()
                {
                }
            }
        }

        /// <summary>
        /// Copies src to dst, filling each empty (zero) texel with the per-channel average of its
        /// non-empty neighbours, so lit areas grow by one texel. Texels with no lit neighbour stay
        /// zero.
        /// </summary>
        [BurstCompile]
        public static void BlitSmear(int width, int height, NativeArray<uint> src, NativeArray<uint> dst)
        {
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int index = y * width + x;
                    dst[index] = src[index] != 0 ? src[index] : AverageNeighbours(width, height, x, y, src, default, 0u);
                }
            }
        }

        /// <summary>
        /// Copies the texels inside the stencil from src to dst. Each texel outside it takes the
        /// per-channel average of its neighbours inside the stencil, so filtering across the UV
        /// island borders does not pull in unrelated texels; with no such neighbour it keeps its
        /// src value.
        /// </summary>
        [BurstCompile]
        public static void BlitDilate(int width, int height, NativeArray<uint> src, NativeArray<uint> dst, NativeArray<byte> stencil)
        {
            for (int y = 0; y < height; ++y)
            {
                for (int x = 0; x < width; ++x)
                {
                    int index = y * width + x;
                    dst[index] = stencil[index] != 0 ? src[index] : AverageNeighbours(width, height, x, y, src, stencil, src[index]);
                }
            }
        }

        /// <summary>
        /// Rounded per-channel average of the eight neighbours of (x, y) that count: those inside
        /// the stencil, or without a stencil those that are not empty (zero). fallback when none
        /// counts.
        /// </summary>
        private static uint AverageNeighbours(int width, int height, int x, int y, NativeArray<uint> src, NativeArray<byte> stencil, uint fallback)
        {
            uint4 sum = 0;
            uint count = 0;
            for (int dy = -1; dy <= 1; ++dy)
            {
                int ny = y + dy;
                if (ny < 0 || ny >= height)
                {
                    continue;
                }

                for (int dx = -1; dx <= 1; ++dx)
                {
                    int nx = x + dx;
                    if ((dx == 0 && dy == 0) || nx < 0 || nx >= width)
                    {
                        continue;
                    }

                    int neighbour = ny * width + nx;
                    if (stencil.IsCreated ? stencil[neighbour] != 0 : src[neighbour] != 0)
                    {
                        uint texel = src[neighbour];
                        sum += new uint4(texel & 0xff, (texel >> 8) & 0xff, (texel >> 16) & 0xff, texel >> 24);
                        ++count;
                    }
                }
            }

            if (count == 0)
            {
                return fallback;
            }

            return Pack((sum + (count / 2)) / count);
        }

        /// <summary>
        /// Four 8-bit channels into one texel, x in the lowest byte.
        /// </summary>
        private static uint Pack(uint4 channels)
        {
            return channels.x | (channels.y << 8) | (channels.z << 16) | (channels.w << 24);
        }

        /// <summary>
        /// Burst direct-call holder of BlitSmear; nothing to set up without Burst.
        /// </summary>
        internal static class BlitSmearDirectCall
        {
            public static void Initialize()
            {
            }
        }

        /// <summary>
        /// Burst direct-call holder of BlitDilate; nothing to set up without Burst.
        /// </summary>
        internal static class BlitDilateDirectCall
        {
            public static void Initialize()
            {
            }
        }
    }
}
