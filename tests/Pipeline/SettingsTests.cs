/*
 * Tests how settings text becomes a Settings object for main asset "Bus". TestFolder.ReadSettings
 * writes it as settings.json in a temporary folder and imports it over the defaults. The tests
 * then check how shortcut keys expand into presets and asset mappings, how broken files warn and
 * return false, which preset a file name picks, and which shared assets a collected group uses.
 * Most tests share kSettings as their input.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using UnityEngine;
using SurfaceSettings = Colossal.AssetPipeline.PostProcessors.SurfacePostProcessor.PostProcessSettings;
using TextureSettings = Colossal.AssetPipeline.Importers.DefaultTextureImporter.ImportSettings;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Read settings.json into Settings, pick the preset of an asset or post-processor.</summary>
    public class SettingsTests
    {
        private const string kSettings = @"{ ""ignoreSuffixes"": [""_Proxy""],
  ""importSettings"": { ""#default.Texture"": { ""compressBC"": false },
    ""#crisp.Texture"": { ""@type"": ""Colossal.AssetPipeline.Importers.DefaultTextureImporter+ImportSettings"", ""filterMode"": ""Point"" } },
  ""assetMapping"": { ""*_Crisp{Texture}"": [""#crisp.Texture""], ""Bus_Normal.png"": [""#crisp.Texture""] },
  ""sharedAssets"": { ""*_Win{Model}/_Atlas"": ""#default.Texture"", ""Noise.png"": ""#linearMap.Texture"" },
  ""LOD1"": { ""mode"": ""SimplifyEdgeCollapse"" }, ""LOD2_Sub01_Gls"": { }, ""Surface_Gls"": { ""materialTemplate"": ""BusGlass"" },
  ""Surface_Ext02"": { } }";

        /// <summary>
        /// A single importer from ImporterCache, passed to lookups as the importer whose settings
        /// type is wanted.
        /// </summary>
        private static readonly DefaultTextureImporter s_Textures = ImporterCache.GetInstance<DefaultTextureImporter>();

        /// <summary>Reads text as the host does: settings.json of the asset's folder over the defaults.</summary>
        private static (Settings, Report.FileReport, bool) Import(string text)
        {
            // The folder is deleted when Import returns, so ReadSettings must finish reading the
            // file first.
            using var folder = new TestFolder();
            return TestFolder.ReadSettings("Bus", folder.path, folder.Write("settings.json", text));
        }

        [Fact]
        public void TryImportMergesTheFileAndExpandsShortcutsAndDefaults()
        {
            var (settings, report, ok) = Import(kSettings);

            // The import succeeds with no warnings.
            Assert.Equal((true, 0), (ok, report.warningsCount));
            Assert.Equal(new[] { "_Proxy" }, settings.ignoreSuffixes);
            // The file only sets compressBC, so filterMode keeps the default preset's Trilinear.
            var texture = (TextureSettings)settings.importSettings["#default.Texture"]; // filled in place
            Assert.Equal((false, FilterMode.Trilinear), (texture.compressBC, texture.filterMode));
            // Shortcut keys become presets mapped to the main asset; the default rules follow.
            Assert.Equal(LODPostProcessor.PostProcessSettings.LODLevelSettings.LODMode.SimplifyEdgeCollapse, ((LODPostProcessor.PostProcessSettings)settings.importSettings["LODS"]).levels["LOD1"].mode);
            Assert.Equal("BusGlass", ((SurfaceSettings)settings.importSettings["Surface_Gls"]).materialTemplate);
            // The main asset maps to the LODS preset.
            Assert.Equal(new[] { "LODS" }, settings.assetMapping["Bus"]);
            // LOD2_Sub01_Gls yields preset LODS_Sub01_Gls, mapped to the sub-asset Bus_Sub01_Gls.
            Assert.Equal(new[] { "LODS_Sub01_Gls" }, settings.assetMapping["Bus_Sub01_Gls"]);
            // Surface_Ext02 maps to the Ext02 part's LOD2 name.
            Assert.Equal(new[] { "Surface_Ext02" }, settings.assetMapping["Bus_Ext02_LOD2"]);
            // Surface_Gls maps to the Gls part and to its LOD1 and LOD2 names.
            Assert.All(new[] { "Bus_Gls", "Bus_Gls_LOD1", "Bus_Gls_LOD2" }, k => Assert.Equal(new[] { "Surface_Gls" }, settings.assetMapping[k]));
            // The default rules are still added under "*" after the file's own mappings.
            Assert.Contains("#default.Geometry", settings.assetMapping["*"]);
        }

        [Fact]
        public void CharacterLodShortcutAndConflictingLevelsWarn()
        {
            // The _SUF:CHARACTER suffix makes LODS a character LOD preset.
            var (settings, _, _) = Import(@"{ ""LOD1_SUF:CHARACTER"": { ""percentTriangles"": 0.5 } }");
            Assert.Equal(0.5f, ((CharacterLODPostProcessor.PostProcessSettings)settings.importSettings["LODS"]).levels["LOD1"].percentTriangles);

            // The same level twice, then a character level under the plain LOD preset.
            var (_, report, ok) = Import(@"{ ""LOD1"": { }, ""LOD1_SUF:X"": { }, ""LOD2_SUF:CHARACTER"": { } }");
            Assert.True(ok);
            Assert.Contains(report.warnings, w => w.Contains("already exists"));
            Assert.Contains(report.warnings, w => w.Contains("different type"));
        }

        [Theory]
        [InlineData("{ \"LOD1\": ")]
        [InlineData("[1, 2]")]
        [InlineData("{ \"importSettings\": { \"#x.Texture\": { \"@type\": \"No.Such.Type\" } } }")]
        public void BrokenFilesWarnAndFail(string text)
        {
            var (_, report, ok) = Import(text);

            // Each returns false and records at least one warning.
            Assert.False(ok);
            Assert.True(report.warningsCount > 0);
        }

        [Fact]
        public void PresetsFollowTheMostSpecificPattern()
        {
            var (settings, _, _) = Import(kSettings);
            var report = new Report();
            // Looks up texture settings for a file name, with all lookups sharing one report.
            TextureSettings Texture(string name) => settings.GetImportSettings<TextureSettings>(name, s_Textures, report);

            // Bus_Crisp.png matches "*_Crisp{Texture}", so it gets the #crisp preset and its Point
            // filter.
            Assert.Equal(FilterMode.Point, Texture("Bus_Crisp.png").filterMode);
            // Tram_Normal.png is not mapped in the file; a default rule makes it a normal map.
            Assert.True(Texture("Tram_Normal.png").normalMap);
            Assert.Equal(FilterMode.Point, Texture("Bus_Normal.png").filterMode); // mapped on its own: beats the generic rule
            // Bus_Gls picks the Surface_Gls preset set up by the shortcut key.
            Assert.True(settings.GetPostProcessSettings("Bus_Gls", new SurfacePostProcessor(), report, out var chosen));
            Assert.Equal("BusGlass", ((SurfaceSettings)chosen).materialTemplate);
            // Tram_Gls has no mapping in the file and falls to a default surface preset with
            // doubleSided set.
            Assert.True(settings.GetPostProcessSettings("Tram_Gls", new SurfacePostProcessor(), report, out chosen));
            Assert.True(((SurfaceSettings)chosen).doubleSided);
            // None of these lookups warned.
            Assert.Equal(0, report.warningsCount);

            // Without the rules cached, or for a missing preset, the defaults stay.
            Assert.False(Settings.GetDefault("Bus").GetPostProcessSettings("Bus.png", s_Textures, report, out chosen));
            Assert.Equal(FilterMode.Bilinear, ((TextureSettings)chosen).filterMode);
            // assetMapping is edited after caching, so CacheRegexPatterns must run again before
            // lookups see the new entry.
            settings.assetMapping["Bus.png"] = new() { "#missing.Texture" };
            settings.CacheRegexPatterns();
            // The missing preset falls back to #default.Texture, so the filter is Trilinear.
            Assert.Equal(FilterMode.Trilinear, Texture("Bus.png").filterMode); // #default.Texture
            // Single proves this lookup added the report's only warning, and that it names the
            // missing preset.
            Assert.Contains("#missing.Texture", report.warnings.Single());
        }

        [Fact]
        public void UsedSharedAssetsResolvesNamesFromTheGroup()
        {
            // Both copies use the same model file under names that differ only by the _Win suffix.
            using var folder = new TestFolder();
            folder.Copy("models/SkinnedQuad.fbx", "Bus/Bus_Win.fbx");
            folder.Copy("models/SkinnedQuad.fbx", "Bus/Bus.fbx");

            // Single asserts that the folder yields one group, whose shared assets are resolved
            // with the kSettings rules.
            var used = Import(kSettings).Item1.UsedSharedAssets(new SourceAssetCollector(folder.path, "Bus").Single(), new Report().AddAsset("Bus"));

            // "*_Win{Model}/_Atlas" expands to Bus_Win_Atlas.fbx for the Win model; Noise.png is
            // taken by its exact name.
            Assert.Equal(("#default.Texture", "#linearMap.Texture"), (used["Bus_Win_Atlas.fbx"], used["Noise.png"]));
            // The Win model also gets an interior atlas from the default rules, resolved to a
            // default file.
            Assert.Equal("Default_InteriorAtlas.png", used["Bus_Win_InteriorAtlas.fbx"]);
            // Bus.fbx lacks the _Win suffix, so no atlas name is derived from it.
            Assert.DoesNotContain(used.Keys, k => k.StartsWith("Bus_Atlas"));
        }
    }
}
