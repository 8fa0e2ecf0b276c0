using System;
using System.Runtime.InteropServices;

namespace Colossal.AssetPipeline.Native
{
    /// <summary>
    /// Binding to the native texture functions: PNG and TIFF files read from memory (RGBA, rows
    /// bottom first), mip resizing and BCn block compression.
    /// </summary>
    public static class NativeTextures
    {
        private const string kLibrary = "Colossal.AssetPipeline.Native";

        public enum ImageFileFormat
        {
            Unknown = 0,
            Raw = 1,
            PNG = 2,
            TIFF = 3,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct ImageFileInfo
        {
            public int width;
            public int height;
            public int channels;
            public int bpp;
            public int containsAlpha;
            public int fileFormatCompression;
            public ImageFileFormat fileFormat;
        }

        [Flags]
        public enum LoadFlags
        {
            kFlags_16Bits = 1,
        }

        public enum BlockCompressionFormat
        {
            Unknown = 0,
            Default = 0,
            BC1 = 1,
            BC5 = 2,
            BC7 = 3,
        }

        public enum BlockCompressionFlags
        {
            None = 0,
            sRGB = 1,
        }

        public static class CompressionProfile
        {
            public const int BALANCED = 3;
        }

        /// <summary>Returns 0 when the data is not a readable image.</summary>
        [DllImport(kLibrary)]
        public static extern int FileGetInfo(IntPtr data, int length, out ImageFileInfo info);

        /// <summary>
        /// Decodes to RGBA, 8 bits a channel unless kFlags_16Bits keeps a 16-bit file's depth.
        /// Returns the bytes written, 0 on failure.
        /// </summary>
        [DllImport(kLibrary)]
        public static extern int FileLoad(IntPtr data, int length, LoadFlags flags, IntPtr dst, int dstLength);

        [DllImport(kLibrary)]
        public static extern void ImageResize(IntPtr src, int srcWidth, int srcHeight, IntPtr dst, int dstWidth, int dstHeight, int channels, int bpp, int sRGB, int wrapClamp, int alphaIsTransparency);

        /// <summary>Compresses RGBA8 pixels into 4x4 blocks; returns 0 on failure.</summary>
        [DllImport(kLibrary)]
        public static extern int BlockCompress(IntPtr src, int width, int height, IntPtr dst, BlockCompressionFormat format, BlockCompressionFlags flags, int effort);
    }
}
