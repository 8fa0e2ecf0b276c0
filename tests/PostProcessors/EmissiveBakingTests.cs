/*
 * Builds small lamp models in code and bakes their emissive data. Strip makes quads along x; Lamp
 * adds a 6x2 emissive colour map, and optionally an ID map, whose light per texel comes from a
 * callback. Bake runs EmissiveBakingPostProcessor with the default settings for "Lamp". The tests
 * check the emissive layers, per-vertex light ids in the Color attribute, the baked texture,
 * vertex splitting and error reporting. Each test disposes its own mesh and surface.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors.Emissive;
using Colossal.Tests.Pipeline;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Emissive baking (light layers, vertex light ids, baked emissive texture).</summary>
    public class EmissiveBakingTests
    {
        /// <summary>
        /// Colour per light id, taken modulo seven; entry 0 is no light, and alpha is 0 because
        /// Lamp fills it separately.
        /// </summary>
        private static readonly Color32[] s_Lights = { default, new(255, 0, 0, 0), new(0, 255, 0, 0), new(0, 0, 255, 0), new(255, 255, 0, 0), new(0, 255, 255, 0), new(255, 0, 255, 0) };

        /// <summary>Quads side by side along x, each made of two triangles over its own four vertices.</summary>
        private static ModelImporter.Model Strip(string name, int quads, Func<int, int, float2> uv1 = null, bool shareVertices = false)
        {
            // Separate quads need two columns each; shared quads need one more column than quads.
            int columns = shareVertices ? quads + 1 : quads * 2;
            var positions = new float2[columns * 2];
            var triangles = new int[quads * 6];
            for (int c = 0; c < columns; c++)
            {
                // Unshared columns 0,1,2,3,4,5 get x 0,1,1,2,2,3, so neighbouring quads have
                // vertices at the same x but do not share them.
                float x = shareVertices ? c : c / 2 + c % 2;
                // Column c gives vertex 2c at the bottom and 2c+1 at the top.
                positions[c * 2] = new float2(x, 0);
                positions[c * 2 + 1] = new float2(x, 1);
            }
            for (int q = 0; q < quads; q++)
            {
                // Index of the quad's bottom-left vertex.
                int a = (shareVertices ? q : q * 2) * 2;
                // Two triangles per quad: (a, a+2, a+3) and (a, a+3, a+1).
                new[] { a, a + 2, a + 3, a, a + 3, a + 1 }.CopyTo(triangles, q * 6);
            }
            // UV0 divides x by the quad count, so the strip spans 0 to 1.
            var uv0 = positions.Select(p => p / new float2(quads, 1)).ToArray();
            // The lightmap callback gets each vertex's column and row.
            var lightmap = uv1 == null ? null : positions.Select((p, i) => uv1(i / 2, i % 2)).ToArray();
            return Model(name, positions, triangles, uv0, lightmap);
        }

        // Three quads along x, each over lightmap texels x = 2q, 2q + 1 of a 6x2 map (or all over it); lightOf(x, y) gives each texel's light.
        private static (ModelAsset, Surface) Lamp(Func<int, int, int> lightOf, bool idMaps = true, bool shareVertices = false, bool wholeMap = false)
        {
            // Unshared columns map to u = 0,2,2,4,4,6 over 6, so quad q covers texels 2q and 2q+1;
            // a whole-map quad spans u 0 to 1.
            var model = wholeMap ? Strip("Lamp", 1, (column, row) => new float2(column % 2, row))
                : Strip("Lamp", 3, (column, row) => new float2((shareVertices ? column * 2 : column / 2 * 2 + column % 2 * 2) / 6f, row), shareVertices);
            var surface = new Surface("Lamp", Constants.Material.Shader.kDefault);
            // The first texel of each row burns at half strength.
            var colors = Texture("Lamp_Emissive0", 6, 2, (x, y) =>
            {
                var c = s_Lights[lightOf(x, y) % s_Lights.Length];
                // Texel x = 0 is divided by two, rounding up: 255 gives 128.
                int d = x == 0 ? 2 : 1;
                // Alpha carries the light id itself, which the baker reads when there is no ID
                // map.
                return new Color32((byte)((c.r + d - 1) / d), (byte)((c.g + d - 1) / d), (byte)((c.b + d - 1) / d), (byte)lightOf(x, y));
            });
            colors.hasAlpha = true;
            surface.AddBakingTexture(Constants.Material.kEmissive0, colors);
            if (idMaps)
                surface.AddBakingTexture(Constants.Material.kEmissiveID0, Texture("Lamp_EmissiveID0", 6, 2, (x, y) => new Color32((byte)lightOf(x, y), 0, 0, 255)));
            return (ModelAsset("Lamp", model), surface);
        }

        /// <summary>
        /// Returns the overall report, the asset, the file report and the asset data that collects
        /// errors.
        /// </summary>
        private static (Report, Report.Asset, Report.FileReport, Report.AssetData) Bake(ModelAsset model, Surface surface) =>
            Run<EmissiveBakingPostProcessor>(TestFolder.ReadSettings("Lamp").settings, "Lamps", model, surface);

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // no ID maps: the colour map's alpha holds the IDs
        public void EmissiveBakesLayersVertexLightsAndTexture(bool idMaps)
        {
            // Quad 0 is lit by light 1, quad 1 by light 2, quad 2 by lights 1 (left) and 3 (right).
            var (model, surface) = Lamp((x, y) => x < 2 || x == 4 ? 1 : x < 4 ? 2 : 3, idMaps);
            var report = Bake(model, surface);

            Assert.False(report.Item1.hasErrors);
            Assert.Equal(new[] { 1, 2, 3 }, surface.emissiveLayers.Select(l => l.layerId));
            Assert.Equal(new Color(0, 0, 1, 1), surface.emissiveLayers[2].color);
            var red = ColorUtils.Luminance(new Color(1, 0, 0));
            // A red layer's intensity is the reciprocal of its luminance.
            Assert.Equal((red, 1 / red), (surface.emissiveLayers[0].luminance, surface.emissiveLayers[0].intensity));

            var lightIds = model.instance.models[0].GetAttribute<Color32>(VertexAttribute.Color);
            // Vertex 4q starts quad q; its red and green hold the quad's light slots.
            Assert.Equal(new[] { (1, 0), (2, 0), (1, 3) }, Enumerable.Range(0, 3).Select(q => ((int)lightIds[q * 4].r, (int)lightIds[q * 4].g)));
            // All four vertices of a quad carry the same light ids.
            Assert.All(Enumerable.Range(0, 12), v => Assert.Equal(lightIds[v / 4 * 4], lightIds[v]));

            // Each texel: per light slot of its quad, its luminance relative to the light's brightest texel.
            var baked = Assert.IsType<TextureImporter.Texture>(surface.GetTextureProperty(Constants.Material.BakedEmissive));
            Assert.Contains(Constants.Material.Keyword.kEmissiveProcedural, surface.keywords);
            Assert.True(baked.mipsCount > 1);
            var texels = baked.GetRawMipData(0, 0).Reinterpret<uint>(1);
            // One byte per light slot. Texel 0 is the half-strength red, 128; texel 5 is light 3
            // in quad 2's second slot, so 255 << 8.
            Assert.Equal(new uint[] { 128, 255, 255, 255, 255, 255 << 8 }, Enumerable.Range(0, 6).Select(x => texels[x]));
            model.instance.models[0].Dispose();
            surface.Dispose();
        }

        [Fact]
        public void GroupsOverFourLightsAreSplitAtNewVertices()
        {
            // One connected strip: quad 0 sees lights 1 and 2, quad 1 lights 3 and 4, quad 2 light 5.
            var (model, surface) = Lamp((x, y) => x < 4 ? x + 1 : 5, shareVertices: true);
            var mesh = model.instance.models[0];
            // Four shared columns of two vertices each.
            Assert.Equal(8, mesh.vertexCount);

            Bake(model, surface);

            // Vertices are added during the bake, so the count grows past eight.
            Assert.True(mesh.vertexCount > 8);
            Assert.Equal(5, surface.emissiveLayers.Count);
            var lightIds = mesh.GetAttribute<Color32>(VertexAttribute.Color);
            // The index buffer split into triangles of three.
            var triangles = mesh.indices.ToArray().Chunk(3).ToArray();
            // Every triangle's vertices carry one light list, and every light shows up in some list.
            Assert.All(triangles, t => Assert.True(lightIds[t[0]].Equals(lightIds[t[1]]) && lightIds[t[0]].Equals(lightIds[t[2]])));
            // Gathers every non-zero id from all four slots.
            var used = triangles.SelectMany(t => new[] { lightIds[t[0]].r, lightIds[t[0]].g, lightIds[t[0]].b, lightIds[t[0]].a }).Where(i => i != 0).Distinct().OrderBy(i => i);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, used);
            mesh.Dispose();
            surface.Dispose();
        }

        [Fact]
        public void TriangleUnderMoreThanFourLightsStopsTheImport()
        {
            // One quad over the whole map, every texel its own light: each triangle sees five or more.
            var (model, surface) = Lamp((x, y) => 1 + x + y * 6, wholeMap: true);
            try
            {
                // The error ends the bake instead of being reported.
                var error = Assert.Throws<InvalidProgramException>(() => Bake(model, surface));
                Assert.Contains("Too many lights", error.Message);
                // The bake leaves an error image in the working directory; the finally block
                // deletes it even when an assert fails.
                Assert.True(File.Exists("Error_Lamp.tga"));
            }
            finally
            {
                File.Delete("Error_Lamp.tga");
            }
            model.instance.models[0].Dispose();
            surface.Dispose();
        }

        [Theory]
        [InlineData("count", "amount of emissive textures")]
        [InlineData("size", "did not match")]
        [InlineData("alpha", "no emissive IDs and no emissive alpha")]
        public void MismatchedMapsAreReportedAndNothingIsBaked(string fault, string error)
        {
            // Every texel is light 1; the alpha case skips the ID maps, so the colour alpha is the
            // only source of ids.
            var (model, surface) = Lamp((x, y) => 1, fault != "alpha");
            if (fault == "count")
                surface.AddBakingTexture(Constants.Material.kEmissive1, Texture("Lamp_Emissive1", 6, 2, (x, y) => default));
            if (fault == "size")
                surface.AddBakingTexture(Constants.Material.kEmissiveID0, Texture("Lamp_EmissiveID0", 4, 2, (x, y) => default));
            if (fault == "alpha")
                surface.GetBakingTexture(Constants.Material.kEmissive0).hasAlpha = false;

            var report = Bake(model, surface);

            // Errors are recorded on the asset data rather than thrown.
            Assert.Contains(report.Item4.errors, m => m.Contains(error));
            Assert.False(surface.HasProperty(Constants.Material.BakedEmissive));
            // A rejected surface gets neither a baked texture nor emissive layers.
            Assert.Empty(surface.emissiveLayers);
            model.instance.models[0].Dispose();
            surface.Dispose();
        }
    }
}
