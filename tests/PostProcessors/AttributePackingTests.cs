/*
 * Tests AttributePackingPostProcessor in two ways. First it runs through the pipeline over an
 * imported rock's LODs, checking the packed vertex layout and the surface keyword. Then PackModel
 * is called directly on a one-triangle model built from a single stream, checking the resulting
 * format and dimension. The model helpers come from PostProcessorInputs.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.PostProcessors;
using Unity.Mathematics;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>AttributePacking: the default preset ("#default.Geometry", mapped to every asset).</summary>
    public class AttributePackingTests
    {
        [Fact]
        public void EveryLodIsPacked()
        {
            // Imports the rock together with the settings used to pick its presets.
            var (settings, rock) = Import("Rock01");
            var lods = Lods(rock);

            // Run returns non-null for the pipeline pass.
            Assert.NotNull(Run<AttributePackingPostProcessor>(settings, $"{root}/Rock01", "Rock01", lods));

            var model = lods[0].geometry.models[0];
            // The packed layout of the first LOD's first model: position kept at full precision,
            // normal and tangent compressed, UV0 halved.
            Assert.Equal("Position Float32x3, Normal SNorm16x2, Tangent Float32x1, TexCoord0 Float16x2",
                string.Join(", ", model.Select(v => $"{v.attribute} {v.format}x{v.dimension}")));
            // The compressed tangent needs the octahedral tangent-space keyword on the surface.
            Assert.Contains("_TANGENTSPACE_OCTO", lods[0].surfaces[0].keywords);
            lods[0].geometry.Dispose();
        }

        /// <summary>
        /// Half UVs pad odd widths and leave UV3 alone; float streams that stay lose 8 mantissa bits
        /// unless packed; bone indices take a byte each while they fit one.
        /// </summary>
        [Theory]
        [InlineData(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 3, false, 0x3f800008u, "Float16x4")]
        [InlineData(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 3, false, 0x3f800008u, "Float32x3 rounded")]
        [InlineData(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, 3, true, 0x3f800008u, "Float32x3")]
        [InlineData(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, false, 255u, "UInt8x4")]
        [InlineData(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, false, 256u, "UInt32x4")]
        [InlineData(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 1, false, 255u, "UInt32x1")]
        public void PackedFormats(VertexAttribute attribute, VertexAttributeFormat format, int dimension, bool packed, uint word, string expected)
        {
            // Every component holds word: float 1 + 2^-20, gone once 8 mantissa bits drop, or a bone index.
            var data = Stream(attribute, format, dimension, Enumerable.Repeat(word, 3 * dimension).ToArray());
            // The last argument marks the stream as already packed.
            var stream = new AssetPipeline.Importers.ModelImporter.Model.VertexData(attribute, format, dimension, data.data, packed);
            // A triangle has three vertices, which is why the data holds 3 * dimension words.
            using var model = Triangle("Part", stream);

            // Packs with the default preset.
            AttributePackingPostProcessor.PackModel(AttributePackingPostProcessor.PostProcessSettings.GetDefault(), model, null);

            var result = model.GetAttributeData(attribute);
            var words = result.data.Reinterpret<uint>(1);
            // 0x3f800008 sets mantissa bit 3 (2^-20 on top of 1.0); dropping the eight low
            // mantissa bits leaves 0x3f800000, so every word equal to that means rounding
            // happened.
            bool rounded = format == VertexAttributeFormat.Float32 && words.All(w => w == 0x3f800000u);
            Assert.Equal(expected, $"{result.format}x{result.dimension}{(rounded ? " rounded" : "")}");
            // 255 fits a byte, so every packed byte is 255; 256 does not fit, and a
            // single-component stream stays UInt32.
            if (expected == "UInt8x4")
                Assert.All(result.data, b => Assert.Equal(255, b));
        }
    }
}
