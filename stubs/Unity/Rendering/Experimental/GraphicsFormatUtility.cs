// Stand-in for the Unity engine (UnityEngine.Experimental.Rendering.GraphicsFormatUtility): the block size, components, alpha, colour space and mip sizes of each graphics format.
using System;

namespace UnityEngine.Experimental.Rendering
{
    public static class GraphicsFormatUtility
    {
        private struct FormatInfo
        {
            public uint blockBytes;
            public uint blockWidth;
            public uint blockHeight;
            public uint components;
            public bool alpha;
            public bool srgb;

            public FormatInfo(uint blockBytes, uint blockWidth, uint blockHeight, uint components, bool alpha, bool srgb)
            {
                this.blockBytes = blockBytes;
                this.blockWidth = blockWidth;
                this.blockHeight = blockHeight;
                this.components = components;
                this.alpha = alpha;
                this.srgb = srgb;
            }
        }

        private static FormatInfo Info(GraphicsFormat format)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB: return new FormatInfo(1, 1, 1, 1, false, true);
                case GraphicsFormat.R8G8_SRGB: return new FormatInfo(2, 1, 1, 2, false, true);
                case GraphicsFormat.R8G8B8_SRGB: return new FormatInfo(3, 1, 1, 3, false, true);
                case GraphicsFormat.R8G8B8A8_SRGB: return new FormatInfo(4, 1, 1, 4, true, true);
                case GraphicsFormat.R8_UNorm:
                case GraphicsFormat.R8_SNorm:
                case GraphicsFormat.R8_UInt: return new FormatInfo(1, 1, 1, 1, false, false);
                case GraphicsFormat.R8G8_UNorm:
                case GraphicsFormat.R8G8_SNorm:
                case GraphicsFormat.R8G8_UInt: return new FormatInfo(2, 1, 1, 2, false, false);
                case GraphicsFormat.R8G8B8_UNorm:
                case GraphicsFormat.R8G8B8_SNorm:
                case GraphicsFormat.R8G8B8_UInt: return new FormatInfo(3, 1, 1, 3, false, false);
                case GraphicsFormat.R8G8B8A8_UNorm:
                case GraphicsFormat.R8G8B8A8_SNorm:
                case GraphicsFormat.R8G8B8A8_UInt: return new FormatInfo(4, 1, 1, 4, true, false);
                case GraphicsFormat.R16_UNorm:
                case GraphicsFormat.R16_SFloat: return new FormatInfo(2, 1, 1, 1, false, false);
                case GraphicsFormat.R16G16_UNorm:
                case GraphicsFormat.R16G16_SFloat: return new FormatInfo(4, 1, 1, 2, false, false);
                case GraphicsFormat.R16G16B16_UNorm:
                case GraphicsFormat.R16G16B16_SFloat: return new FormatInfo(6, 1, 1, 3, false, false);
                case GraphicsFormat.R16G16B16A16_UNorm:
                case GraphicsFormat.R16G16B16A16_SFloat: return new FormatInfo(8, 1, 1, 4, true, false);
                case GraphicsFormat.R32_SFloat: return new FormatInfo(4, 1, 1, 1, false, false);
                case GraphicsFormat.R32G32_SFloat: return new FormatInfo(8, 1, 1, 2, false, false);
                case GraphicsFormat.R32G32B32_SFloat: return new FormatInfo(12, 1, 1, 3, false, false);
                case GraphicsFormat.R32G32B32A32_SFloat: return new FormatInfo(16, 1, 1, 4, true, false);
                case GraphicsFormat.B8G8R8A8_SRGB: return new FormatInfo(4, 1, 1, 4, true, true);
                case GraphicsFormat.B8G8R8A8_UNorm: return new FormatInfo(4, 1, 1, 4, true, false);
                case GraphicsFormat.D16_UNorm: return new FormatInfo(2, 1, 1, 1, false, false);
                case GraphicsFormat.D24_UNorm_S8_UInt: return new FormatInfo(4, 1, 1, 2, false, false);
                case GraphicsFormat.D32_SFloat: return new FormatInfo(4, 1, 1, 1, false, false);
                case GraphicsFormat.RGBA_DXT1_SRGB: return new FormatInfo(8, 4, 4, 4, true, true);
                case GraphicsFormat.RGBA_DXT1_UNorm: return new FormatInfo(8, 4, 4, 4, true, false);
                case GraphicsFormat.RGBA_DXT3_SRGB: return new FormatInfo(16, 4, 4, 4, true, true);
                case GraphicsFormat.RGBA_DXT3_UNorm: return new FormatInfo(16, 4, 4, 4, true, false);
                case GraphicsFormat.RGBA_DXT5_SRGB: return new FormatInfo(16, 4, 4, 4, true, true);
                case GraphicsFormat.RGBA_DXT5_UNorm: return new FormatInfo(16, 4, 4, 4, true, false);
                case GraphicsFormat.R_BC4_UNorm:
                case GraphicsFormat.R_BC4_SNorm: return new FormatInfo(8, 4, 4, 1, false, false);
                case GraphicsFormat.RG_BC5_UNorm:
                case GraphicsFormat.RG_BC5_SNorm: return new FormatInfo(16, 4, 4, 2, false, false);
                case GraphicsFormat.RGB_BC6H_UFloat:
                case GraphicsFormat.RGB_BC6H_SFloat: return new FormatInfo(16, 4, 4, 3, false, false);
                case GraphicsFormat.RGBA_BC7_SRGB: return new FormatInfo(16, 4, 4, 4, true, true);
                case GraphicsFormat.RGBA_BC7_UNorm: return new FormatInfo(16, 4, 4, 4, true, false);
                // Any format not listed, None included, gets 0 bytes and 0 components, so its mip
                // size is 0; Unity gives real sizes for formats this table lacks, such as R8_SInt.
                default: return new FormatInfo(0, 1, 1, 0, false, false);
            }
        }

        public static bool IsCompressedFormat(GraphicsFormat format) => Info(format).blockWidth > 1;

        public static bool IsSRGBFormat(GraphicsFormat format) => Info(format).srgb;

        public static bool HasAlphaChannel(GraphicsFormat format) => Info(format).alpha;

        public static uint GetComponentCount(GraphicsFormat format) => Info(format).components;

        // Bytes of one block: one texel for uncompressed formats, a 4x4 block for BCn formats.
        public static uint GetBlockSize(GraphicsFormat format) => Info(format).blockBytes;

        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format) => ComputeMipmapSize(width, height, 1, format);

        // Compressed sizes round each dimension up to whole blocks.
        public static uint ComputeMipmapSize(int width, int height, int depth, GraphicsFormat format)
        {
            FormatInfo info = Info(format);
            uint blocksX = ((uint)Math.Max(width, 1) + info.blockWidth - 1) / info.blockWidth;
            uint blocksY = ((uint)Math.Max(height, 1) + info.blockHeight - 1) / info.blockHeight;
            return blocksX * blocksY * (uint)Math.Max(depth, 1) * info.blockBytes;
        }
    }
}
