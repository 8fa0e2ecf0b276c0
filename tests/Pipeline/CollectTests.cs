/*
 * Tests the source collector, asset name parsing and typed asset creation. MakeProject lays out a
 * small art tree with supported and unsupported files, a nested LOD folder, a folder holding only
 * a text file and a dot-prefixed folder; the collector tests check which of these become groups
 * and assets. Parse flattens every out value of AssetUtils.ParseName into one pipe-separated
 * string, so a theory can compare all the parts at once. The last test feeds the collected assets
 * to IAsset.Create and regroups the results to check filtering and lookup.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Collect a folder into groups, parse asset names, make typed assets.</summary>
    public class CollectTests
    {
        /// <summary>
        /// Both fbx files are copies of the same model, so their hashes match; notes.txt, the Empty
        /// folder and .cache are the entries the collector is expected to leave out.
        /// </summary>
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

            // Only House and LOD become groups: Empty holds only a text file, and nothing from
            // .cache is collected.
            Assert.Equal(new[] { "House", "LOD" }, collector.Select(g => g.name).OrderBy(n => n));
            var house = collector.Single(g => g.name == "House");
            // The ordinal sort puts the uppercase "EU_" names before "settings.json"; notes.txt is
            // not collected.
            Assert.Equal(new[] { "EU_House_L1.fbx", "EU_House_L1_BaseColor.png", "settings.json" }, house.Select(a => a.name).OrderBy(n => n, StringComparer.Ordinal));
            var fbx = house.Single(a => a.name.EndsWith(".fbx"));
            var lod = collector.Single(g => g.name == "LOD").Single();
            // hashPath is the group's folder relative to the root, with a leading slash.
            Assert.Equal(("/Art/House", fbx.hash), (fbx.hashPath, lod.hash)); // same bytes, same hash
            Assert.NotEqual(fbx, lod); // assets are told apart by path

            // Listing the same folder twice still yields one group.
            Assert.Equal(1, new SourceAssetCollector(folder.path, new[] { "Art/House/LOD", "Art/House/LOD" }).count);
            // The name filter keeps only the groups that have a matching file.
            Assert.Equal("LOD", new SourceAssetCollector(folder.path, new[] { "Art" }, n => n.EndsWith("_LOD1.fbx")).Single().name);
            Assert.Equal(2, new SourceAssetCollector(folder.path, new[] { "Art" }, n => n == "None.fbx").count); // no match keeps all
            // Building an asset for a file that does not exist throws IOException.
            Assert.Throws<IOException>(() => new SourceAssetCollector.Asset(folder.path + "/Art/Gone.png", folder.path));
        }

        /// <summary>theme|name|level|lot|module|lod|material|suffix; the module shows its sub or extension id byte.</summary>
        private static string Parse(string name)
        {
            AssetUtils.ParseName(name, out var theme, out var assetName, out var level, out var lot, out var module, out var lod, out var material, out var suffix);
            // The module is printed in hex: Sub02 gives 0x20000 (2 shifted by 16 bits) and Ext01
            // gives 0x1000000 (1 shifted by 24 bits).
            return $"{theme}|{assetName}|{level}|{lot.x}x{lot.y}|{(int)module:x}|{lod}|{material}|{suffix}";
        }

        /// <summary>
        /// An absent level prints as -1, an absent lot as 0x0 and an absent LOD as 0; the material
        /// keeps its leading underscore.
        /// </summary>
        [Theory]
        [InlineData("EU_House_L2_2x3_Sub02_LOD1_Gls_Night", "EU|House|2|2x3|20000|1|_Gls|_Night")]
        [InlineData("Bench_Ext01", "|Bench|-1|0x0|1000000|0||")]
        [InlineData("Bench_Sub1", "|Bench|-1|0x0|0|0||_Sub1")] // too short for a sub
        public void ParseNameReadsEveryPart(string name, string parts)
        {
            Assert.Equal(parts, Parse(name));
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
            Assert.Throws<FormatException>(() => Parse(name));
        }

        [Fact]
        public void AddedThemesAreRecognised()
        {
            // Before ZQ is added, it is read as the asset name and Shed falls to the suffix.
            Assert.Equal("|ZQ|-1|0x0|0|0||_Shed", Parse("ZQ_Shed"));
            AssetUtils.AddSupportedThemes(new[] { "ZQ" });
            // Once ZQ is added, it is taken as the theme and Shed as the name.
            Assert.Equal("ZQ|Shed|-1|0x0|0|0||", Parse("ZQ_Shed"));
        }

        [Fact]
        public void CreateMakesTypedAssetsToFilterAndFind()
        {
            using var folder = new TestFolder();
            MakeProject(folder);
            // Picks the House group by name from what the collector finds under Art/House.
            var group = new SourceAssetCollector(folder.path, "Art/House").Single(g => g.name == "House");

            // Each asset is created under the default settings for EU_House and named by its file
            // name without the extension.
            var assets = group.Select(a => IAsset.Create(Settings.GetDefault("EU_House"), Path.GetFileNameWithoutExtension(a.name), a)).ToList();

            Assert.Single(assets, a => a == null); // settings.json is read, not imported
            var model = Assert.Single(assets.OfType<ModelAsset>());
            Assert.Equal(("EU", "House", 1, "EU_House_L1.fbx"), (model.theme, model.assetName, model.level, model.fileName));
            Assert.Equal("_BaseColor", Assert.Single(assets.OfType<TextureAsset>()).suffix);
            // The dummy has no file behind it: its path is a virtual one ending in .Texture, and
            // it has no importer.
            var dummy = TextureAsset.CreateDummy("EU_House_L1_Emissive", "Generated/EU_House_L1_Emissive", true);
            Assert.Equal(("?:/Generated/EU_House_L1_Emissive.Texture", null), (dummy.path, dummy.importer));

            // Nulls are dropped before the typed group is built, which leaves the model, the
            // texture and the dummy.
            var typed = new SourceAssetCollector.AssetGroup<IAsset>(group.rootPath, assets.Where(a => a != null).Append(dummy).ToHashSet());
            // Both the collected png and the dummy count as textures.
            Assert.Equal(2, typed.FilterBy<TextureAsset>().Count());
            Assert.Same(dummy, typed.Find<TextureAsset>(t => t.suffix == "_Emissive"));
            Assert.Same(model, typed.FilterBy<ModelAsset>(m => m.level == 1).Single());
            // Find returns null when no asset matches.
            Assert.Null(typed.Find<ModelAsset>(m => m.lod == 2));
        }
    }
}
