/*
 * Tests how a character catalog folder is read into Settings and then queried. Load writes a fixed
 * set of placeholder files, optionally adds a template settings.json, and reads the copied
 * AssetCatalog.json through TestFolder.ReadSettings. GetCatalogAssets is then checked for the file
 * list it returns and the post-process presets it leaves behind. RedirectCatalogIndices is checked
 * for how an extension catalog's groups join the base settings, and the index helpers are checked
 * against hand-built settings. Each test uses its own TestFolder, disposed at the end, so no files
 * carry over between tests.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Character catalogs: the files a catalog uses, its presets and extension catalogs.</summary>
    public class CatalogTests
    {
        /// <summary>
        /// Every path the copied catalog is expected to use; the first test checks that
        /// GetCatalogAssets returns exactly these joined to the folder path, so adding an entry
        /// here changes that expectation.
        /// </summary>
        private static readonly string[] kFiles =
        {
            "Templates/Male/Male_body.fbx", "Clothes/Shirt/Shirt.fbx", "Clothes/Shirt/Shirt_ControlMask.png", "Textures/Skin_BaseColor.png",
            "Textures/Shirt_BaseColor.png", "Textures/Cull_Mask.png", "Textures/Tattoo.png", "Common/Identity512_MaskMap.png",
        };

        /// <summary>A catalog folder read as the host reads it; settings.json beside the template when withSettings.</summary>
        private static Settings Load(TestFolder folder, bool withSettings)
        {
            // The files only need to exist; their content "x" is never parsed by these tests.
            foreach (var file in kFiles)
                folder.Write(file, "x");
            // The settings.json sits in the Male template folder and gives Male_body its own
            // Surface preset, which is what keeps it off the character LOD preset in the first
            // test.
            if (withSettings)
                folder.Write("Templates/Male/settings.json", @"{ ""Surface"": { ""materialTemplate"": ""Skin"" } }");
            // The catalog JSON comes from the shared test data and the read must succeed, so a bad
            // copy fails here rather than in the later assertions.
            var (settings, _, ok) = TestFolder.ReadSettings("Catalog", folder.path, folder.Copy("catalog/AssetCatalog.json", "Catalog/AssetCatalog.json"));
            Assert.True(ok);
            return settings;
        }

        [Fact]
        public void GetCatalogAssetsListsTheFilesOfUsedAssetsAndReadsTheirSettings()
        {
            using var folder = new TestFolder();
            var settings = Load(folder, true);
            folder.Write("Templates/Female/Female_body.fbx", "x"); // no character uses it

            // Called with false here and with true in the next test; in both the report is keyed
            // to the asset "Catalog".
            var assets = AssetCatalogSettingsExtensions.GetCatalogAssets(ref settings, folder.path, false, new Report().AddAsset("Catalog"));

            // Both sides are sorted, so only the set of full paths is compared, and the unused
            // Female body must be absent from it.
            Assert.Equal(kFiles.Select(f => Path.Combine(folder.path, f)).OrderBy(f => f), assets.OrderBy(f => f));
            Assert.Equal("Skin", ((SurfacePostProcessor.PostProcessSettings)Preset(settings, "Male_body", new SurfacePostProcessor())).materialTemplate);
            // Assets without their own settings take the catalog's character LOD preset.
            Assert.NotNull(Preset(settings, "Shirt", new CharacterLODPostProcessor()));
            // Male_body has its own settings.json, so no character LOD preset is chosen for it.
            Assert.Null(Preset(settings, "Male_body", new CharacterLODPostProcessor()));
        }

        /// <summary>
        /// Returns the preset GetPostProcessSettings chooses for the named asset and processor, or
        /// null when it reports none, so the tests can use Assert.Null for an absent preset.
        /// </summary>
        private static ISettings Preset(Settings settings, string name, ISettingable processor) =>
            settings.GetPostProcessSettings(name, processor, new Report(), out var chosen) ? chosen : null;

        [Fact]
        public void WithoutSettingsFilesEveryAssetTakesTheCharacterLodPreset()
        {
            using var folder = new TestFolder();
            var settings = Load(folder, false);

            AssetCatalogSettingsExtensions.GetCatalogAssets(ref settings, folder.path, true, new Report().AddAsset("Catalog"));

            var chosen = Preset(settings, "Shirt", new CharacterLODPostProcessor());
            // With no settings.json anywhere, Shirt's LOD1 level keeps a quarter of the triangles
            // (0.25).
            Assert.Equal(0.25f, ((CharacterLODPostProcessor.PostProcessSettings)chosen).levels["LOD1"].percentTriangles);
        }

        [Fact]
        public void RedirectCatalogIndicesAddsExtensionGroupsWithBaseIndices()
        {
            using var folder = new TestFolder();
            var settings = Load(folder, false);
            // Freckles gets a second variant region, on the extension's Cap texture.
            folder.Write("Catalog/AssetCatalog_X.json", File.ReadAllText(Path.Combine(TestFolder.data, "catalog/AssetCatalog_X.json"))
                .Replace(@"[{ ""textureIndex"": 2 }]", @"[{ ""textureIndex"": 2 }, { ""textureIndex"": 3 }]"));
            // The extension's character descriptor is copied unchanged next to its catalog.
            folder.Copy("catalog/CharacterDescriptor_X.json", "Catalog/CharacterDescriptor_X.json");
            // Only one group is expected from the Catalog folder; Single throws if the collector
            // finds another.
            var group = new SourceAssetCollector(folder.path, "Catalog").Single();

            // The import step and the report are passed as a pair for any messages the redirect
            // produces.
            settings.RedirectCatalogIndices(folder.path, group, (new Report.ImportStep("Redirect"), new Report().AddAsset("Catalog")));

            // The extension's group is the last one in settings.groups, and it holds exactly one
            // character.
            var tim = settings.groups.Last().characters.Single().blendInstance;
            var cap = settings.deformableAssets[tim.deformableAssetsIndices[0].deformableAssetIndex];
            // Its blend instance points at template 2 and at a deformable asset named Cap, both
            // looked up in the merged settings lists.
            Assert.Equal((2, "Cap"), (tim.templateAssetIndex, cap.assetName));
            // Follows Cap's first render object to its first material, that material's first
            // texture export and its first variation, which must name Textures/Cap.png in
            // settings.textures.
            Assert.Equal("Textures/Cap.png", settings.textures[settings.materials[cap.skinnedRenderObjects[0].materialExportIndex[0]].textureExports[0].textureVariationIndices[0]].path);
            // The new overlay sits on the base template's material and its own textures.
            var freckles = settings.overlayAssets[settings.groups.Last().characters[0].overlayAssetsIndices[0].overlayAssetIndex].overlayMaterialConnections[0];
            // Material index 0 is the base template's material.
            Assert.Equal(0, freckles.materialIndex);
            var regions = freckles.overlayAtlasInformations[0].variantRegions;
            // The extension file's texture indices 2 and 3, edited in above, must resolve in
            // settings.textures to Freckles.png and Cap.png.
            Assert.Equal(("Textures/Freckles.png", "Textures/Cap.png"), (settings.textures[regions[0].textureIndex].path, settings.textures[regions[1].textureIndex].path));
            // A new prop in a folder shared with a base prop keeps its own index.
            Assert.Equal("Cup", settings.propAssets[settings.animationExportData.propBones.Single().targetIndex].assetName);
        }

        [Fact]
        public void ShapeOverlayAndCullHelpersIndexWithinATemplate()
        {
            var settings = AssetCatalogSettingsExtensions.GetDefault();
            // Shapes A, C and D belong to template 0, and B belongs to template 1.
            settings.shapeAssets.AddRange(new[] { "A", "B", "C", "D" }.Select(n => new ShapeExportAsset { assetName = n, templateIndex = n == "B" ? 1 : 0 }));
            // Index 3 is D, the third template-0 shape after A and C, so it becomes 2; index 0 is
            // A and stays 0; the unused slots up to w7 keep weight 0.
            var shapes = settings.GetShapeIndices(0, new() { new IndexWeight { index = 3, weight = 0.5f }, new IndexWeight { index = 0, weight = 0.25f } });
            Assert.Equal((2, 0.5f, 0, 0.25f, 0f), (shapes.w0.index, shapes.w0.weight, shapes.w1.index, shapes.w1.weight, shapes.w7.weight));

            var connections = new[] { 0, 2, 5, 5 }.Select(m => new OverlayMaterialConnection { materialIndex = m }).ToList();
            settings.overlayAssets.Add(new OverlayExportAsset { overlayMaterialConnections = connections });
            // The connections have material indices 0, 2, 5, 5, so materials 0 and 2 lie below 5.
            Assert.Equal(8, settings.GetOverlayOffset(0, 5)); // 2 lower materials times 4 connections

            settings.deformableAssets.AddRange(new[] { "g0", "g1" }.Select(g => new ModelExportAsset { assetGuid = g }));
            var (weights, at) = (new IndexWeight[2], 0);
            // Cull entries are pairs of a name and an asset guid; only the pairs named "a"
            // qualify, at positions 0 (g0) and 2 (g1).
            settings.GetRenderObjectsCullWeights("a", new() { new() { deformableAssetIndex = 1 }, new() { deformableAssetIndex = 0 } }, new() { ("a", "g0"), ("b", "g1"), ("a", "g1") }, ref at, ref weights);
            // Weights follow the order of the deformable list: index 1 (g1) takes pair 2, then
            // index 0 (g0) takes pair 0, and at ends at 2 after starting from 0.
            Assert.Equal((2, 2, 0), (at, weights[0].index, weights[1].index));
        }
    }
}
