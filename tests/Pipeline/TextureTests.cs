/*
 * Tests DefaultTextureImporter on an 8x8 PNG and a 16-bit TIF, with settings built by Import from
 * the defaults. The tests check mip chains, the choice of compression format, pixel values, the
 * exceptions for bad input, channel operations on tiny raw textures built by Make, and texture
 * arrays. Each texture is disposed through using when its test ends.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Importers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using BC = Colossal.AssetPipeline.Native.NativeTextures.BlockCompressionFormat;
using Texture = Colossal.AssetPipeline.Importers.TextureImporter.Texture;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Import a .png/.tif texture with mips and block compression; channel ops and sampling.</summary>
    public class TextureTests
    {
        /// <summary>
        /// One importer instance shared by all tests.
        /// </summary>
        private static readonly DefaultTextureImporter s_Importer = ImporterCache.GetInstance<DefaultTextureImporter>();
        private static readonly string s_Png = TestFolder.data + "/textures/Quad_BaseColor.png";
        private static readonly string s_Tif = TestFolder.data + "/textures/Deep_Mask.tif";

        /// <summary>
        /// Starts from the default settings and overrides only these four fields.
        /// </summary>
        private static Texture Import(string path, bool normal = false, BC format = BC.Default, bool keep16 = false, bool single = false)
        {
            var s = DefaultTextureImporter.ImportSettings.GetDefault();
            (s.normalMap, s.overrideCompressionFormat, s.keep16Bit, s.singleChannel) = (normal, format, keep16, single);
            return s_Importer.Import(s, path);
        }

        [Fact]
        public void ImportsPngWithItsPresetMipsAndBlockCompression()
        {
            // No settings file is given, so these are the defaults with the default rules
            // expanded.
            var settings = TestFolder.ReadSettings("Quad").settings;

            using var texture = s_Importer.Import(settings.GetImportSettings("Quad_BaseColor.png", s_Importer, new Colossal.AssetPipeline.Diagnostic.Report()), s_Png, null);

            // An 8x8 image halves down to 1x1, giving four mips.
            Assert.Equal(("Quad_BaseColor", 8, 8, 4), (texture.name, texture.width, texture.height, texture.mipsCount));
            // Four bytes per texel: 8*8*4 = 256, 4*4*4 = 64, 2*2*4 = 16 and 1*1*4 = 4.
            Assert.Equal(new[] { 256, 64, 16, 4 }, texture.rawMips.ConvertAll(m => m.Length));
            // Rows come bottom first: blue and white below, red and green above.
            Assert.Equal(new Color32(0, 0, 255, 255), texture.GetPixel(0, 0));
            Assert.Equal(new Color32(0, 255, 0, 255), texture.GetPixel(7, 7));
            // Each colour fills a 4x4 quadrant, so every 2x2 box averages to one colour and mip 1
            // starts with pure blue.
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, texture.rawMips[1].GetSubArray(0, 4).ToArray()); // a 2x2 box of one colour
            Assert.Equal(GraphicsFormat.RGBA_DXT1_SRGB, texture.format); // the #default.Texture preset
            // A block covers 4x4 texels, so the 8x8 mip holds four blocks (64 bytes) and each
            // smaller mip takes one full block.
            Assert.Equal(new[] { 64, 16, 16, 16 }, texture.compressedMips.ConvertAll(m => m.Length));
            var block = texture.compressedMips[0]; // the blue corner: both 565 end points pure blue
            // The first two little-endian 16-bit words are the block's end points; pure blue in
            // 5:6:5 is 31, the low five bits.
            Assert.Equal((31, 31), (block[0] | block[1] << 8, block[2] | block[3] << 8));

            var unity = (Texture2D)texture.ToUnityTexture();
            // The Unity texture keeps the compressed format and all four mips.
            Assert.Equal((GraphicsFormat.RGBA_DXT1_SRGB, 4), (unity.graphicsFormat, unity.mipmapCount));
            // A second call with false returns the same object.
            Assert.Same(unity, texture.ToUnityTexture(false));
        }

        /// <summary>
        /// A plain texture defaults to sRGB BC7 and a normal map to BC5; forcing BC1 on a normal
        /// map keeps it linear.
        /// </summary>
        [Theory]
        [InlineData(false, BC.Default, GraphicsFormat.RGBA_BC7_SRGB)]
        [InlineData(true, BC.Default, GraphicsFormat.RG_BC5_UNorm)]
        [InlineData(true, BC.BC1, GraphicsFormat.RGBA_DXT1_UNorm)] // normal maps are linear
        public void BlockCompressionFormatFollowsTheSettings(bool normalMap, BC format, GraphicsFormat expected)
        {
            using var texture = Import(s_Png, normalMap, format);

            Assert.Equal((expected, 4), (texture.format, texture.compressedMipsCount));
        }

        [Fact]
        public void Tif16BitIsKeptRawOrReducedToOneChannel()
        {
            // keep16 keeps 16 bits per channel uncompressed, with three mips.
            using var deep = Import(s_Tif, keep16: true);
            Assert.Equal((16, GraphicsFormat.R16G16B16A16_UNorm, 0, 3), (deep.info.bpp, deep.format, deep.compressedMipsCount, deep.mipsCount));
            // The first four 16-bit channels of texel 0.
            Assert.Equal(new ushort[] { 0x1234, 0x8000, 0xFFFF, 0xFFFF }, deep.rawMips[0].Reinterpret<ushort>(1).GetSubArray(0, 4).ToArray());

            // Each single-channel byte here is the high byte of the 16-bit first channel: 0x1234
            // becomes 0x12.
            using var single = Import(s_Tif, single: true); // 8 bits, the first channel
            Assert.Equal((GraphicsFormat.R8_UNorm, 3, 0), (single.format, single.mipsCount, single.compressedMipsCount));
            Assert.Equal(new byte[] { 0x12, 0x12, 0x12, 0x12 }, single.rawMips[1].ToArray());
        }

        /// <summary>
        /// The two cases differ only in colour space; the expected value does not depend on the
        /// wrap mode.
        /// </summary>
        [Theory]
        [InlineData(false, TextureWrapMode.Repeat, 175)] // colour averages in linear light, stored back as sRGB
        [InlineData(true, TextureWrapMode.Clamp, 109)] // linear data averages as stored
        public void MipsAreFilteredInTheTexturesColourSpaceWhateverTheWrapMode(bool linear, TextureWrapMode wrap, byte red)
        {
            var s = DefaultTextureImporter.ImportSettings.GetDefault();
            (s.linearTexture, s.wrapMode) = (linear, wrap);
            using var texture = s_Importer.Import(s, s_Png);

            // Mip 3 is the single 1x1 texel, and byte 0 is its red channel.
            Assert.Equal(red, texture.rawMips[3][0]); // the 1x1 mip of red, green, blue and half-transparent white
        }

        /// <summary>
        /// null selects a missing file, the empty string an empty file, plain text a file that is
        /// no image, and ".png" the valid PNG.
        /// </summary>
        [Theory]
        [InlineData(null, typeof(FileNotFoundException))]
        [InlineData("", typeof(ModelImportException))]
        [InlineData("not an image", typeof(TextureImportException))]
        [InlineData(".png", typeof(TextureImportException))] // a block format without a GraphicsFormat
        public void MissingEmptyOrBrokenFilesAndUnknownFormatsFail(string content, Type expected)
        {
            using var folder = new TestFolder();
            // Chooses the path, writing the given content to Broken.png unless the case uses the
            // missing file or the shared PNG.
            var path = content == null ? folder.path + "/Missing.png" : content == ".png" ? s_Png : folder.Write("Broken.png", content);

            // Every case asks for compression format 9; only the valid PNG gets far enough to
            // reach the format check.
            Assert.Throws(expected, () => Import(path, format: (BC)9));
        }

        /// <summary>
        /// The height comes from the bytes: count / 4 / width, so eight bytes at width 2 give 2x1.
        /// </summary>
        private static Texture Make(int width, params byte[] rgba) =>
            Texture.CreateUncompressed1Mip("T", width, rgba.Length / 4 / width, false, new NativeArray<byte>(rgba, Allocator.Persistent));

        [Fact]
        public void ChannelOpsAndSamplingWorkOnRawPixels()
        {
            // a and b are 2x1; tall holds the same eight bytes as 1x2.
            using var a = Make(2, 10, 20, 30, 40, 50, 60, 70, 80);
            using var b = Make(2, 1, 2, 3, 4, 5, 6, 7, 8);
            using var tall = Make(1, 1, 2, 3, 4, 5, 6, 7, 8);

            // Swapping red and blue in a turns (10,20,30,40),(50,60,70,80) into
            // (30,20,10,40),(70,60,50,80).
            Texture.SwapChannels(a, 0, a, 2);
            // b's alpha values 4 and 8 are copied into a's green, giving the bytes asserted next.
            Texture.CopyChannel(b, 3, a, 1);

            Assert.Equal(new byte[] { 30, 4, 10, 40, 70, 8, 50, 80 }, a.rawMips[0].ToArray());
            // u = 0.5 lies midway between the two texels, so (30,4,10,40) and (70,8,50,80) average
            // to (50,6,30,60).
            Assert.Equal(new Color32(50, 6, 30, 60), a.GetPixelBilinear(0.5, 0));
            // Coordinates past the edge clamp to texel (1,0).
            Assert.Equal(new Color32(70, 8, 50, 80), a.GetPixel(5, -1)); // clamped to the edge
            // A 2x1 and a 1x2 texture cannot exchange channels.
            Assert.Throws<InvalidOperationException>(() => Texture.CopyChannel(a, 0, tall, 0));
            // Channel indices run from 0 to 3, so channel 4 is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => Texture.SwapChannels(a, 4, b, 0));
        }

        [Fact]
        public void TextureArrayStacksSlicesOfOneSize()
        {
            using var array = new TextureImporter.TextureArray("Leaves");
            using var small = Import(s_Tif);

            // Both 8x8 PNG imports are accepted, one of them as a normal map.
            Assert.True(array.AddSlice(Import(s_Png)) && array.AddSlice(Import(s_Png, true)));
            // The TIF slice does not match the existing slices and is refused.
            Assert.False(array.AddSlice(small));
            // The name gets an _Array suffix; slice 1 mip 1 is 4x4, which is one 16-byte block.
            Assert.Equal(("Leaves_Array", 2, 4, 16), (array.name, array.depth, array.mipsCount, array.GetCompressedMipData(1, 1).Length));
            var unity = (Texture2DArray)array.ToUnityTexture();
            // The Unity array takes its format from the compressed slices.
            Assert.Equal((2, 8, GraphicsFormat.RGBA_BC7_SRGB), (unity.depth, unity.width, unity.graphicsFormat));
        }

        [Fact]
        public void UncompressedSlicesAndThreeChannelTexturesUploadInTheirOwnFormat()
        {
            // 16-bit slices are not block-compressed, so the array is built from the raw mips.
            using var array = new TextureImporter.TextureArray(new[] { Import(s_Tif, keep16: true), Import(s_Tif, keep16: true) });
            var unity = (Texture2DArray)array.ToUnityTexture();
            // The 16-bit format and the three mips come through from the raw data.
            Assert.Equal((GraphicsFormat.R16G16B16A16_UNorm, 3), (unity.graphicsFormat, unity.mipmapCount));

            // A 2x1 RGB texture with three bytes per texel.
            var source = new Texture2D(2, 1, GraphicsFormat.R8G8B8_UNorm, TextureCreationFlags.None);
            source.SetPixelData(new NativeArray<byte>(new byte[] { 1, 2, 3, 4, 5, 0xFF }, Allocator.Temp), 0);
            using var rgb = new Texture("Rgb", "Rgb", source);
            // Each byte b is widened to b * 257: 1 becomes 0x0101 and 0xFF becomes 0xFFFF.
            rgb.Ensure16BitsPerChannel();
            var upload = (Texture2D)rgb.ToUnityTexture();
            // The three-channel layout is kept at 16 bits.
            Assert.Equal(GraphicsFormat.R16G16B16_UNorm, upload.graphicsFormat);
            Assert.Equal(new ushort[] { 0x0101, 0x0202, 0x0303, 0x0404, 0x0505, 0xFFFF }, upload.GetPixelData<ushort>(0).ToArray());
        }
    }
}
