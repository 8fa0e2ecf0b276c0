/*
 * Checks texture post-processors in two ways. PostProcess runs every processor from the cache on
 * one texture, gated first by the settings mapping and then by ShouldExecute. The theory calls
 * AlphaDetect directly on raw textures of chosen channel depth. Asset wraps a texture in a dummy
 * TextureAsset and links the two both ways. AlphaTexture builds opaque raw data in which only the
 * last texel's alpha differs.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.Tests.Pipeline;
using Unity.Collections;
using UnityEngine;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Texture post-processors (AlphaDetect, MipBias).</summary>
    public class TexturePostProcessorTests
    {
        /// <summary>Runs the texture post-processors as the example does: each where the settings map the file to a preset of its own.</summary>
        private static void PostProcess(Settings settings, TextureAsset texture)
        {
            // One report file is shared by every processor that runs on this texture.
            var file = new Report().AddAsset("Sign").AddFile(texture);
            foreach (var postProcessor in PostProcessorCache.GetTexturePostProcessors())
            {
                // A processor whose settings the mapping does not supply for this file name is
                // skipped without being asked whether it should execute.
                if (settings.GetPostProcessSettings(texture.fileName, postProcessor, file, out var postProcessSettings))
                {
                    var context = Context(postProcessSettings, settings);
                    if (postProcessor.ShouldExecute(context, texture))
                        postProcessor.Execute(context, texture, file);
                }
            }
        }

        [Fact]
        public void SettingsPickWhichTexturesAreProcessed()
        {
            using var folder = new TestFolder();
            // The "@type" key names the settings class to build. Sign_* maps both Sign textures,
            // but not Post_BaseColor, to a mip bias of -2.
            var settings = TestFolder.ReadSettings("Sign", folder.path, folder.Write("settings.json", @"{
                ""importSettings"": { ""signMipBias"": { ""@type"": ""Colossal.AssetPipeline.PostProcessors.MipBiasPostProcessor+PostProcessSettings"", ""mipBias"": -2 } },
                ""assetMapping"": { ""Sign_*"": [ ""signMipBias"" ] } }")).settings;
            // Column 3 has alpha 0, so all three textures contain transparent texels.
            Func<int, int, Color32> cutOut = (x, y) => new Color32(9, 9, 9, (byte)(x == 3 ? 0 : 255));
            var baseColor = Asset("Sign_BaseColor", Texture("Sign_BaseColor", 4, 4, cutOut));
            var mask = Asset("Sign_MaskMap", Texture("Sign_MaskMap", 4, 4, cutOut));
            var other = Asset("Post_BaseColor", Texture("Post_BaseColor", 4, 4, cutOut));

            PostProcess(settings, baseColor);
            PostProcess(settings, mask);
            PostProcess(settings, other);

            // AlphaDetect runs on base colour maps (default rule), MipBias where settings.json maps it.
            Assert.Equal((true, -2), (baseColor.hasAlpha, baseColor.mipBias));
            // The mask map has transparent texels yet stays without alpha, so AlphaDetect did not
            // run on it. Post_BaseColor gets alpha but no bias because Sign_* does not match its
            // name.
            Assert.Equal((false, -2), (mask.hasAlpha, mask.mipBias));
            Assert.Equal((true, 0), (other.hasAlpha, other.mipBias));
            baseColor.instance.Dispose();
            mask.instance.Dispose();
            other.instance.Dispose();
        }

        /// <summary>
        /// At 16 bits only 65535 counts as opaque, so 65534 is detected. With containsAlpha 0 even
        /// a zero alpha is never scanned. A 32-bit depth throws.
        /// </summary>
        [Theory]
        [InlineData(8, 1, 255, false)]
        [InlineData(8, 0, 0, false)] // the file holds no alpha: not scanned
        [InlineData(16, 1, 65535, false)]
        [InlineData(16, 1, 65534, true)]
        [InlineData(32, 1, 0, null)] // no other depth is read
        public void AlphaDetectFindsAnyTexelBelowFullOpacity(int bpp, int containsAlpha, int lastAlpha, bool? expected)
        {
            var texture = AlphaTexture(bpp, containsAlpha, lastAlpha);
            // The call is wrapped so the same action can be either expected to throw or simply
            // run.
            Action detect = () => new AlphaDetectPostProcessor().Execute(Context(new AlphaDetectPostProcessor.PostProcessSettings()), texture, new Report().AddAsset("A").AddFile(texture));
            if (expected == null)
                Assert.Throws<Exception>(detect);
            else
                detect();
            // In the throwing case, hasAlpha must still be false afterwards.
            Assert.Equal(expected ?? false, texture.hasAlpha);
            texture.instance.Dispose();
        }

        private static TextureAsset Asset(string name, TextureImporter.Texture texture)
        {
            var asset = TextureAsset.CreateDummy(name, name, false);
            asset.instance = texture;
            // The back-link lets code that holds only the texture reach its asset.
            texture.sourceAsset = asset;
            return asset;
        }

        // 3x2 RGBA texels of bpp bits per channel, all opaque but the last one.
        private static TextureAsset AlphaTexture(int bpp, int containsAlpha, int lastAlpha)
        {
            // Each channel takes bpp / 8 bytes, so 3x2 RGBA texels need 6 * 4 * bytes bytes, for
            // example 48 at 16 bpp.
            int bytes = bpp / 8;
            var data = new NativeArray<byte>(6 * 4 * bytes, Allocator.Persistent);
            for (int i = 0; i < data.Length; i++)
                data[i] = 255;
            // The last texel's alpha fills the final bytes low byte first. For example, 65534 at
            // 16 bpp writes 254 and then 255 into bytes 46 and 47.
            for (int b = 0; b < bytes; b++)
                data[data.Length - bytes + b] = (byte)(lastAlpha >> (8 * b));
            // The bpp and containsAlpha values in info are overwritten right after creation, so
            // each case chooses them independently of how the data was built.
            var texture = TextureImporter.Texture.CreateUncompressed1Mip("A_BaseColor", 3, 2, false, data);
            (texture.info.bpp, texture.info.containsAlpha) = (bpp, containsAlpha);
            return Asset("A_BaseColor", texture);
        }
    }
}
