using Colossal.AssetPipeline;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.PSI.Common;
using Unity.Mathematics;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;
using Level = Colossal.AssetPipeline.PostProcessors.LODPostProcessor.PostProcessSettings.LODLevelSettings;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>LOD and CharacterLOD: new levels simplified from LOD0 (Rock01: 600 indices; Citizen01: head, eyes, mouth).</summary>
    public class LODPostProcessorTests
    {
        [Fact]
        public void LevelsFromSettingsJson()
        {
            var (settings, model) = Import("Rock01");
            var lods = Lods(model);

            // LOD1: half the indices; LOD2: automatic Low, an eighth; LOD3: Skip.
            Assert.NotNull(Run<LODPostProcessor>(settings, $"{root}/Rock01", "Rock01", lods));
            Assert.Equal(new[] { "Rock01", "Rock01_LOD1", "Rock01_LOD2" }, lods.Select(l => l.name));
            Assert.Equal(600, lods[0].geometry.CalcTotalIndices());
            Assert.InRange(lods[1].geometry.CalcTotalIndices(), 150, 300);
            Assert.InRange(lods[2].geometry.CalcTotalIndices(), 3, 75);
            Assert.Same(lods[0].surfaces[0], lods[2].surfaces[0]);

            // A second run finds LODs there already and adds none.
            Assert.Null(Run<LODPostProcessor>(settings, $"{root}/Rock01", "Rock01", lods));
            lods.ForEach(l => l.geometry.Dispose());
        }

        /// <summary>A flat 10 x 10 grid of 600 indices: any collapse is free, so a level reaches its target.</summary>
        private static List<LOD> Grid()
        {
            var positions = Enumerable.Range(0, 121).Select(i => new float3(i % 11, 0, i / 11)).ToArray();
            var triangles = Enumerable.Range(0, 100).SelectMany(q => new[] { 0, 11, 12, 0, 12, 1 }.Select(k => k + q % 10 + q / 10 * 11)).ToArray();
            var model = Model("Grid", triangles, null, Stream(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, positions));
            return new List<LOD> { new LOD(new Geometry(new[] { model }), new[] { new Surface("Grid", "Default") }, 0) };
        }

        /// <summary>The index target of a level: percentTriangles, else half; an automatic importance overrides both.</summary>
        [Theory]
        [InlineData(0f, FeatureImportance.Off, 300)]
        [InlineData(0.25f, FeatureImportance.Off, 150)]
        [InlineData(0.25f, FeatureImportance.Low, 75)]
        public void LevelTargets(float percent, FeatureImportance automatic, int maxIndices)
        {
            var lods = Grid();
            var levels = new Dictionary<string, Level>
            {
                { "LOD1", new Level { mode = Level.LODMode.SimplifyEdgeCollapse, percentTriangles = percent, automatic = automatic } },
                { "LOD2", new Level { mode = Level.LODMode.Skip } },
            };
            var settings = new LODPostProcessor.PostProcessSettings { levels = levels };

            Execute(new LODPostProcessor(), settings, "Grids", lods);

            Assert.Equal(2, lods.Count);
            Assert.InRange(lods[1].geometry.CalcTotalIndices(), maxIndices * 3 / 4, maxIndices);
            lods.ForEach(l => l.geometry.Dispose());
        }

        /// <summary>Character levels drop the parts named in skipNames, and their surfaces with them.</summary>
        [Fact]
        public void CharacterLevelsSkipNamedParts()
        {
            var (settings, model) = Import("Citizen01");
            var lods = Lods(model);

            Assert.NotNull(Run<CharacterLODPostProcessor>(settings, $"{root}/Citizen01", "Citizen01", lods));

            Assert.Equal(3, lods.Count);
            Assert.Equal(new[] { 4, 3, 1 }, lods.Select(l => l.geometry.models.Length));
            Assert.Equal(new[] { "Citizen01#0", "Citizen01#1", "Citizen01#2" }, lods[1].surfaces.Select(s => s.name));
            Assert.Equal("Citizen01#2", lods[2].surfaces.Single().name);
            var head = lods.Select(l => l.geometry.models[System.Array.FindIndex(l.surfaces, s => s.name == "Citizen01#2")].indexCount).ToArray();
            Assert.True(head[0] > head[1] && head[1] > head[2], string.Join(" > ", head));
            // LOD1 asks for a quarter of the head within 5% deviation; LOD2 sloppily for 5%, at least 24 indices.
            Assert.InRange(head[2], 24, 576 / 8);
            Assert.Null(Run<LODPostProcessor>(settings, $"{root}/Citizen01", "Citizen01", new List<LOD> { lods[0] }));
            lods.ForEach(l => l.geometry.Dispose());
        }
    }
}
