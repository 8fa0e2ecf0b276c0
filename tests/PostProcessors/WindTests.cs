using Colossal.AssetPipeline;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.AssetPipeline.PostProcessors.Wind;
using Colossal.Tests.Pipeline;
using Unity.Mathematics;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Wind: hierarchy pivots baked into UV3 of a tree (OakTree01: trunk, one branch, three leaves).</summary>
    public class WindTests
    {
        /// <summary>Level-0 pivot packed in a UV3 word: x, z over [-8, 8] in 10 bits, y over [0, 32] in 12 bits.</summary>
        private static float3 Pivot(uint bits) => new float3((bits >> 22) / 1023f * 16 - 8, ((bits >> 10) & 0xfff) / 4095f * 32, (bits & 0x3ff) / 1023f * 16 - 8);

        [Fact]
        public void TreeGetsHierarchyPivotsInUV3()
        {
            var (settings, model) = Import("OakTree01");
            using var lod0 = Lods(model, "VegRoot", "VegLeaves")[0];
            var list = new List<LOD> { lod0 };
            string rootPath = $"{root}/OakTree01";

            // One LOD only: the baker records its step in the report data of that LOD.
            Assert.NotNull(Run<WindBakingPostProcessor>(settings, rootPath, "OakTree01", list));
            var bark = lod0.geometry.models[0];
            var leaves = lod0.geometry.models[1];
            var uv3 = bark.GetAttribute<(uint x, uint y, uint z)>(VertexAttribute.TexCoord3).ToArray();
            var leafUV3 = leaves.GetAttribute<(uint x, uint y, uint z)>(VertexAttribute.TexCoord3).Distinct().ToArray();

            // Trunk: pivots disabled. Branch: its root on the trunk side (x mirrored on import), forward along -x.
            var green = bark.GetAttribute<UnityEngine.Color32>(VertexAttribute.Color).ToArray();
            Assert.All(uv3.Where((_, i) => green[i].g == 0), v => Assert.Equal((0x80000200u, 0u, 0x80000200u), v));
            var branch = uv3.Where((_, i) => green[i].g == 128).Distinct().Single();
            var pivot = Pivot(branch.x);
            Assert.Equal(-0.15f, pivot.x, 0.02f);
            Assert.InRange(pivot.y, 2.44f, 2.56f);
            Assert.True(branch.y >> 24 < 64, "branch forward points to -x");

            // Leaves at the branch tip hang from the branch; the leaf on the trunk top hangs from the trunk, its root at the origin.
            Assert.Equal(3, leafUV3.Length);
            Assert.Equal(2, leafUV3.Count(v => v.x == branch.x && v.y >> 16 == branch.y >> 16));
            var trunkLeaf = leafUV3.Single(v => v.x != branch.x);
            Assert.Equal(0x80000200u, trunkLeaf.x);
            Assert.InRange(Pivot(trunkLeaf.z).y, 3.9f, 4.0f);

            Assert.All(lod0.surfaces, s => Assert.Contains("_ANIM_HIERARCHY_PIVOT", s.keywords));
            Assert.Equal(2.2f * 2, lod0.surfaces[0].GetFloatProperty("_WindRangeLvlB"), 0.01f);

            // Attribute packing, which runs after, keeps UV3's packed bits as they are.
            Assert.NotNull(Run<AttributePackingPostProcessor>(settings, rootPath, "OakTree01", list));
            Assert.Equal(VertexAttributeFormat.Float32, bark.GetAttributeData(VertexAttribute.TexCoord3).format);
            Assert.Equal(uv3, lod0.geometry.models[0].GetAttribute<(uint x, uint y, uint z)>(VertexAttribute.TexCoord3).ToArray());
        }

        /// <summary>One model with a bark and a leaf submesh comes out as one model per surface.</summary>
        [Fact]
        public void SubmeshesOfOneModelBecomeModels()
        {
            // A bark triangle (green 0) and a leaf triangle (green 255) on top of it.
            var positions = new[] { new float3(0, 0, 0), new float3(1, 0, 0), new float3(0, 2, 0), new float3(0, 2, 0), new float3(1, 2, 0), new float3(0, 3, 0) };
            var colors = new[] { 0, 0, 0, 255, 255, 255 }.Select(g => new UnityEngine.Color32(0, (byte)g, 0, 255)).ToArray();
            var tree = Model("Tree", new[] { 0, 1, 2, 3, 4, 5 }, new[] { 3, 3 }, Stream(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, positions),
                Stream(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, colors));
            using var lod0 = new LOD(new Geometry(new[] { tree }), new[] { new Surface("Bark", "VegRoot"), new Surface("Leaves", "VegLeaves") }, 0);

            Assert.NotNull(Run<WindBakingPostProcessor>(TestFolder.ReadSettings("Tree").settings, "Assets/Tree", "Tree", new List<LOD> { lod0 }));

            Assert.Equal(new[] { 3, 3 }, lod0.geometry.models.Select(m => m.vertexCount));
            Assert.All(lod0.geometry.models, m => Assert.True(m.HasAttribute(VertexAttribute.TexCoord3)));
        }

        /// <summary>Trees get wind and no LOD or rig fixing; stumps get none of them.</summary>
        [Theory]
        [InlineData("Assets/OakTree01", true, false, false)]
        [InlineData("Assets/TreeStump01", false, true, true)]
        [InlineData("Assets/Hedge_Bushes", true, false, false)]
        public void TreeAndStumpRules(string rootPath, bool wind, bool lod, bool skin)
        {
            using var lod0 = new LOD(new Geometry(new[] { Triangle("Quad", Stream(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 1, 0u, 0u, 0u)) }), new Surface[0], 0);
            var lods = new List<LOD> { lod0 };
            var context = Context(null, default, rootPath);

            Assert.Equal(wind, new WindBakingPostProcessor().ShouldExecute(context, lods));
            Assert.Equal(lod, new LODPostProcessor().ShouldExecute(context, lods));
            Assert.Equal(skin, new SkinPostProcessor().ShouldExecute(context, lods));
        }
    }
}
