using System;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.Tests.Pipeline;
using Unity.Collections;
using UnityEngine;
using Xunit;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>P10: texture post-processors (AlphaDetect, MipBias).</summary>
    public class TexturePostProcessorTests
    {
        /// <summary>Runs the texture post-processors as the example does: each where the settings map the file to a preset of its own.</summary>
        private static void PostProcess(Settings settings, TextureAsset texture)
        {
            var file = new Report().AddAsset("Sign").AddFile(texture);
            foreach (var postProcessor in PostProcessorCache.GetTexturePostProcessors())
            {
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
            var settingsFile = folder.Write("Sign/settings.json", @"{
                ""importSettings"": { ""signMipBias"": { ""@type"": ""Colossal.AssetPipeline.PostProcessors.MipBiasPostProcessor+PostProcessSettings"", ""mipBias"": -2 } },
                ""assetMapping"": { ""Sign_*"": [ ""signMipBias"" ] } }");
            var settings = Settings.GetDefault("Sign");
            Assert.True(ImporterCache.GetInstance<SettingsImporter>().TryImport(folder.path + "/Sign", settingsFile, false, true, ref settings, new Report().AddAsset("Sign").AddFile(Colossal.AssetPipeline.TextureAsset.CreateDummy("settings", "settings", false))));
            Func<int, int, Color32> cutOut = (x, y) => new Color32(9, 9, 9, (byte)(x == 3 ? 0 : 255));
            var baseColor = TextureAsset("Sign_BaseColor", Texture("Sign_BaseColor", 4, 4, cutOut));
            var mask = TextureAsset("Sign_MaskMap", Texture("Sign_MaskMap", 4, 4, cutOut));
            var other = TextureAsset("Post_BaseColor", Texture("Post_BaseColor", 4, 4, cutOut));

            PostProcess(settings, baseColor);
            PostProcess(settings, mask);
            PostProcess(settings, other);

            // AlphaDetect runs on base colour maps (default rule), MipBias where settings.json maps it.
            Assert.Equal((true, -2), (baseColor.hasAlpha, baseColor.mipBias));
            Assert.Equal((false, -2), (mask.hasAlpha, mask.mipBias));
            Assert.Equal((true, 0), (other.hasAlpha, other.mipBias));
            baseColor.instance.Dispose();
            mask.instance.Dispose();
            other.instance.Dispose();
        }

        [Theory]
        [InlineData(8, 1, 255, false)]
        [InlineData(8, 1, 254, true)]
        [InlineData(8, 0, 0, false)] // the file holds no alpha: not scanned
        [InlineData(16, 1, 65535, false)]
        [InlineData(16, 1, 65534, true)]
        public void AlphaDetectFindsAnyTexelBelowFullOpacity(int bpp, int containsAlpha, int lastAlpha, bool expected)
        {
            var texture = AlphaTexture(bpp, containsAlpha, lastAlpha);
            new AlphaDetectPostProcessor().Execute(Context(new AlphaDetectPostProcessor.PostProcessSettings(), default), texture, new Report().AddAsset("A").AddFile(texture));
            Assert.Equal(expected, texture.hasAlpha);
            texture.instance.Dispose();
        }

        [Fact]
        public void AlphaDetectRejectsOtherDepths()
        {
            var texture = AlphaTexture(32, 1, 0);
            Assert.Throws<Exception>(() => new AlphaDetectPostProcessor().Execute(Context(new AlphaDetectPostProcessor.PostProcessSettings(), default), texture, new Report().AddAsset("A").AddFile(texture)));
            texture.instance.Dispose();
        }

        // 3x2 RGBA texels of bpp bits per channel, all opaque but the last one.
        private static TextureAsset AlphaTexture(int bpp, int containsAlpha, int lastAlpha)
        {
            int bytes = bpp / 8;
            var data = new NativeArray<byte>(6 * 4 * bytes, Allocator.Persistent);
            for (int i = 0; i < data.Length; i++)
                data[i] = 255;
            for (int b = 0; b < bytes; b++)
                data[data.Length - bytes + b] = (byte)(lastAlpha >> (8 * b));
            var texture = new TextureImporter.Texture("A_BaseColor", "A_BaseColor", 0, false)
            {
                info = new NativeTextures.ImageFileInfo { width = 3, height = 2, channels = 4, bpp = bpp, containsAlpha = containsAlpha },
            };
            texture.rawMips.Add(data);
            return TextureAsset("A_BaseColor", texture);
        }
    }
}
