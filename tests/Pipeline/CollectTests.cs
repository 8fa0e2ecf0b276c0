using System;
using System.IO;
using System.Linq;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Unity.Mathematics;
using Xunit;

namespace Colossal.Tests.Pipeline
{
    /// <summary>P1 collect a folder into groups, P2 parse asset names, P3 make typed assets.</summary>
    public class CollectTests
    {
        private static void MakeProject(TestFolder folder)
        {
            folder.Copy("models/SkinnedQuad.fbx", "Art/House/EU_House_L1.fbx");
            folder.Copy("textures/Quad_BaseColor.png", "Art/House/EU_House_L1_BaseColor.png");
            folder.Write("Art/House/settings.json", "{}");
            folder.Write("Art/House/notes.txt", "");
            folder.Copy("models/SkinnedQuad.fbx", "Art/House/LOD/EU_House_L1_LOD1.fbx");
            folder.Write("Art/Empty/readme.txt", "");
            folder.Copy("textures/Quad_BaseColor.png", "Art/.cache/Skipped.png");
        }

        [Fact]
        public void CollectGroupsSupportedFilesByFolder()
        {
            using var folder = new TestFolder();
            MakeProject(folder);

            var collector = new SourceAssetCollector(folder.path, "Art");

            Assert.Equal(new[] { "House", "LOD" }, collector.Select(g => g.name).OrderBy(n => n));
            var house = collector.Single(g => g.name == "House");
            Assert.Equal(folder.path + "/Art/House", house.rootPath);
            Assert.Equal(new[] { "EU_House_L1.fbx", "EU_House_L1_BaseColor.png", "settings.json" }, house.Select(a => a.name).OrderBy(n => n, StringComparer.Ordinal));
            var fbx = house.Single(a => a.name.EndsWith(".fbx"));
            var lod = collector.Single(g => g.name == "LOD").Single();
            Assert.Equal(("/Art/House", fbx.hash), (fbx.hashPath, lod.hash)); // same bytes, same hash
            Assert.NotEqual(fbx, lod); // assets are told apart by path

            Assert.Equal(1, new SourceAssetCollector(folder.path, new[] { "Art/House/LOD", "Art/House/LOD" }).count);
            Assert.Equal("LOD", new SourceAssetCollector(folder.path, new[] { "Art" }, n => n.EndsWith("_LOD1.fbx")).Single().name);
            Assert.Equal(2, new SourceAssetCollector(folder.path, new[] { "Art" }, n => n == "None.fbx").count); // no match keeps all
            Assert.Throws<IOException>(() => new SourceAssetCollector.Asset(folder.path + "/Art/Gone.png", folder.path));
        }

        [Fact]
        public void ParseNameReadsEveryPart()
        {
            AssetUtils.ParseName("EU_House_L2_2x3_Sub02_LOD1_Gls_Night", out var theme, out var name, out var level, out var lot, out var module, out var lod, out var material, out var suffix);
            Assert.Equal(("EU", "House", 2, new int2(2, 3), 2, 1, "_Gls", "_Night"), (theme, name, level, lot, ((int)module >> 16) & 0xFF, lod, material, suffix));

            AssetUtils.ParseName("Bench_Ext01", out theme, out name, out level, out lot, out module, out lod, out material, out suffix);
            Assert.Equal(("", "Bench", -1, 1), (theme, name, level, ((int)module >> 24) & 0xFF));

            AssetUtils.ParseName("ZQ_Shed", out theme, out name, out _, out _, out _, out _, out _, out suffix);
            Assert.Equal(("", "ZQ", "_Shed"), (theme, name, suffix));
            AssetUtils.AddSupportedThemes(new[] { "ZQ" });
            AssetUtils.ParseName("ZQ_Shed", out theme, out name, out _, out _, out _, out _, out _, out suffix);
            Assert.Equal(("ZQ", "Shed", ""), (theme, name, suffix));
        }

        [Theory]
        [InlineData("House_Sub001")] // rebuilt as Sub01
        [InlineData("House_Sub00")] // ids start at 1
        [InlineData("House_SubAB")] // not a number
        [InlineData("House_LOD0")] // LOD0 is not written back
        [InlineData("House_2x0")] // a lot size needs both sides
        [InlineData("House_Gls_A_B_C")] // one part too many
        public void ParseNameRejectsNamesOffTheConvention(string name)
        {
            Assert.Throws<FormatException>(() => AssetUtils.ParseName(name, out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void CreateMakesTypedAssetsToFilterAndFind()
        {
            using var folder = new TestFolder();
            MakeProject(folder);
            var group = new SourceAssetCollector(folder.path, "Art/House").Single(g => g.name == "House");

            var assets = group.Select(a => IAsset.Create(Settings.GetDefault("EU_House"), Path.GetFileNameWithoutExtension(a.name), a)).ToList();

            Assert.Single(assets, a => a == null); // settings.json is read, not imported
            var model = Assert.Single(assets.OfType<ModelAsset>());
            Assert.Equal(("EU", "House", 1, "EU_House_L1.fbx"), (model.theme, model.assetName, model.level, model.fileName));
            Assert.Equal("_BaseColor", Assert.Single(assets.OfType<TextureAsset>()).suffix);
            var dummy = TextureAsset.CreateDummy("EU_House_L1_Emissive", "Generated/EU_House_L1_Emissive", true);
            Assert.Equal(("?:/Generated/EU_House_L1_Emissive.Texture", null), (dummy.path, dummy.importer));

            var typed = new SourceAssetCollector.AssetGroup<IAsset>(group.rootPath, assets.Where(a => a != null).Append(dummy).ToHashSet());
            Assert.Equal(2, typed.FilterBy<TextureAsset>().Count());
            Assert.Same(dummy, typed.Find<TextureAsset>(t => t.suffix == "_Emissive"));
            Assert.Same(model, typed.FilterBy<ModelAsset>(m => m.level == 1).Single());
            Assert.Null(typed.Find<ModelAsset>(m => m.lod == 2));
        }

        [Fact]
        public void CreateValidatesNamesUnlessCatalogAndSkipsUnknownFiles()
        {
            using var folder = new TestFolder();
            var file = new SourceAssetCollector.Asset(folder.Copy("models/SkinnedQuad.fbx", "Body_LOD0.fbx"), folder.path);
            var settings = Settings.GetDefault("Body");

            Assert.Throws<FormatException>(() => IAsset.Create(settings, "Body_LOD0", file));
            settings.groups.Add(new GroupExportInfo());
            Assert.Equal(0, Assert.IsType<ModelAsset>(IAsset.Create(settings, "Body_LOD0", file)).lod);
            Assert.Null(IAsset.Create(settings, "Body", new SourceAssetCollector.Asset(folder.Write("Body.txt", "x"), folder.path)));
        }
    }
}
