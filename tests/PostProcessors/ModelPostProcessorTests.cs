/*
 * Tests the eye and window post-processors on sample groups imported as the example imports them,
 * and on geometry built in code. Most tests import a group through Import, hold a Geometry over
 * its models that `using` disposes when the method ends, run a post-processor through Run, and
 * then read back the vertex streams it wrote on the models. The eye test checks the directions
 * written to TexCoord1. The window tests check the room codes packed into the Color stream and the
 * other streams each bake mode changes. The last two call BuildWindowsAndRooms directly and check
 * the windows, rooms and floors it fills in.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.PostProcessors.InteriorMapping;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Eyes and Windows (interior mapping) on the sample groups Citizen01 and Hall01.</summary>
    public class ModelPostProcessorTests
    {
        [Fact]
        public void EyesGetDirectionsFromTheirCentre()
        {
            var (settings, model) = Import("Citizen01");
            // The test reads results through model.instance, not through geometry; the using only
            // ensures its disposal at the end of the method.
            using var geometry = new Geometry(model.instance.models);
            Assert.True(Run<EyesPostProcessor>(settings, $"{root}/Citizen01", model));

            foreach (var m in model.instance.models)
            {
                // Eye parts are known only by their name suffix, and the assert runs before the
                // continue, so every other part must come out without TexCoord1.
                bool eye = m.name.EndsWith("_eyeLeft") || m.name.EndsWith("_eyeRight");
                Assert.Equal(eye, m.HasAttribute(VertexAttribute.TexCoord1));
                if (!eye)
                    continue;
                var positions = m.GetAttribute<float3>(VertexAttribute.Position).ToArray();
                // The centre is the midpoint of the per-axis bounding box, not the mean of the
                // positions; a min of (0,0,0) and a max of (2,4,2) give (1,2,1).
                var center = (positions.Aggregate(math.min) + positions.Aggregate(math.max)) / 2;
                var directions = m.GetAttribute<float3>(VertexAttribute.TexCoord1).ToArray();
                // Each stored direction must equal the unit vector from the centre to its vertex
                // at half length, within a squared error of 1e-10.
                for (int i = 0; i < positions.Length; i++)
                    Assert.True(math.lengthsq(math.normalize(positions[i] - center) * 0.5f - directions[i]) < 1e-10f);
            }
        }

        /// <summary>Each bake mode codes the rooms in the colour stream: facing (a), room tile (b), room counter (g, r).</summary>
        [Theory]
        [InlineData("Hall01_Win.fbx", WindowsPostProcessor.BakeMode.WindowSpace)]
        [InlineData("Hall01_Win_Tangent.fbx", WindowsPostProcessor.BakeMode.TangentSpace)]
        [InlineData("Hall01_Win_Override.fbx", WindowsPostProcessor.BakeMode.OverrideTangent)]
        public void WindowsCodeRoomsInEachBakeMode(string file, WindowsPostProcessor.BakeMode mode)
        {
            var (settings, model) = Import("Hall01", file);
            using var geometry = new Geometry(model.instance.models);
            Assert.True(Run<WindowsPostProcessor>(settings, $"{root}/Hall01", model));
            // Hall01's settings or ShouldExecute keep the eye post-processor out, so Run returns
            // false without executing it.
            Assert.False(Run<EyesPostProcessor>(settings, $"{root}/Hall01", model));

            var m = model.instance.models.Single();
            // Each vertex colour is read as one packed uint, and the check below sorts the
            // distinct codes by their low 16 bits, the room counter; 0x10070002 reads as facing
            // 0x10, tile 0x07 and counter 2.
            var codes = m.GetAttribute<uint>(VertexAttribute.Color).ToArray();
            // Per storey: north (+z) windows in tile 0, west (mirrored +x) in tile 1, the 45-degree corner alone in tile 7.
            Assert.Equal(new uint[] { 0x01000000, 0x08010001, 0x10070002, 0x01000003, 0x08010004, 0x10070005 }, codes.Distinct().OrderBy(c => c & 0xffff));
            // Only WindowSpace adds a TexCoord3 stream, and only OverrideTangent leaves TexCoord0
            // two-wide instead of four.
            Assert.Equal(mode == WindowsPostProcessor.BakeMode.WindowSpace, m.HasAttribute(VertexAttribute.TexCoord3));
            Assert.Equal(mode == WindowsPostProcessor.BakeMode.OverrideTangent ? 2 : 4, m.GetAttributeData(VertexAttribute.TexCoord0).dimension);
            if (mode == WindowsPostProcessor.BakeMode.OverrideTangent)
            {
                // Window normals replace the authored ones: the corner's is the mean of its quad's.
                var normals = m.GetAttribute<float3>(VertexAttribute.Normal).ToArray();
                // Corner vertices are picked by a top byte of 16, their facing code, and all of
                // them must share a single normal.
                var corner = normals.Where((_, i) => codes[i] >> 24 == 16).Distinct().Single();
                Assert.True(math.lengthsq(new float3(-0.70710678f, 0, 0.70710678f) - corner) < 1e-8f);
            }
        }

        /// <summary>Each model of an instance gets the codes of its own windows and rooms only.</summary>
        [Fact]
        public void EachModelCodesItsOwnRooms()
        {
            var (settings, model) = Import("Hall01", "Hall01_Win.fbx");
            // A north facing pane after the hall, in room tile 0.
            var normal = new float3(0, 0, 1);
            // A unit quad from x 0 to -1 and y 0 to 1, with every normal +z and all-zero UVs.
            var pane = Model("Pane", new[] { 0, 1, 2, 0, 2, 3 }, null, Stream(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, new float3(0, 0, 0), new float3(-1, 0, 0), new float3(-1, 1, 0), new float3(0, 1, 0)),
                Stream(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, normal, normal, normal, normal), Stream(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, new float2[4]));
            model.instance.models = new[] { model.instance.models.Single(), pane };
            using var geometry = new Geometry(model.instance.models);
            Assert.True(Run<WindowsPostProcessor>(settings, $"{root}/Hall01", model));

            Assert.Equal(new uint[] { 0x01000000, 0x08010001, 0x10070002, 0x01000003, 0x08010004, 0x10070005 },
                model.instance.models[0].GetAttribute<uint>(VertexAttribute.Color).ToArray().Distinct().OrderBy(c => c & 0xffff));
            // The pane's only code is facing 1, tile 0, counter 0, so its counter starts again at
            // 0 instead of following the hall's six rooms.
            Assert.Equal(new uint[] { 0x01000000 }, pane.GetAttribute<uint>(VertexAttribute.Color).ToArray().Distinct());
        }

        /// <summary>A pane on a roof sloped 60 degrees from the vertical keeps its 2 x 1 size.</summary>
        [Fact]
        public void SlopedWindowKeepsItsSize()
        {
            // slope is a unit vector 60 degrees from +y, since its y is cos 60 = 0.5, and normal
            // is perpendicular to it.
            float3 slope = new float3(0, 0.5f, -0.8660254f), normal = new float3(0, 0.8660254f, 0.5f);
            var windows = new List<Window>();
            // The quad runs 2 along x and 1 along slope, so the expected window is 2 wide and 1
            // high.
            WindowsPostProcessor.BuildWindowsAndRooms(new[] { float3.zero, new float3(2, 0, 0), new float3(2, 0, 0) + slope, slope }, new[] { normal, normal, normal, normal },
                new float2[4], new[] { 0, 2, 1, 0, 3, 2 }, windows, new List<Room>(), new List<Floor>(), 3.0f, 2.0f, out _, out _);

            Assert.Equal(2f, windows.Single().width, 4);
            Assert.Equal(1f, windows.Single().height, 4);
        }

        /// <summary>
        /// Floors are estimated from the window slices with the buffers that make a 2.5 storey, so
        /// each holds its own windows; rooms split by storey, facing and atlas tile.
        /// </summary>
        [Fact]
        public void FloorsHoldTheirWindowsAndRoomsSplitByFacing()
        {
            var model = Import("Hall01", "Hall01_Win.fbx").model;
            using var geometry = new Geometry(model.instance.models);
            var m = model.instance.models.Single();
            var windows = new List<Window>();
            var rooms = new List<Room>();
            var floors = new List<Floor>();
            WindowsPostProcessor.BuildWindowsAndRooms(m.GetAttribute<float3>(VertexAttribute.Position), m.GetAttribute<float3>(VertexAttribute.Normal),
                m.GetAttribute<float2>(VertexAttribute.TexCoord0), m.GetIndicesAsSpan(0), windows, rooms, floors, 3.0f, 2.0f, out _, out var islands);

            // Hall01_Win gives 12 islands and 12 windows.
            Assert.Equal(12, islands.Count);
            Assert.Equal(12, windows.Count);
            Assert.Equal(2, floors.Count);
            foreach (var window in windows)
            {
                var floor = floors[window.floor].bounds;
                // Both the bottom and the top of each window must lie inside the height range of
                // the floor it points to.
                Assert.InRange(window.bounds.min.y, floor.min.y, floor.max.y);
                Assert.InRange(window.bounds.max.y, floor.min.y, floor.max.y);
                Assert.Equal(2.5f, floor.size.y, 0.001f);
            }

            Assert.Equal(6, rooms.Count);
            // After sorting by RoomID there are two rooms per tile, one per storey, and facings 1,
            // 8 and 16 match the top bytes of the colour codes above.
            Assert.Equal(new[] { (0, 1), (0, 1), (1, 8), (1, 8), (7, 16), (7, 16) }, rooms.Select(r => (r.RoomID, r.Facing)).OrderBy(r => r.Item1));
            // Each room's centre height must fall within the floor it names.
            Assert.All(rooms, r => Assert.InRange(r.Bounds.center.y, floors[r.Floor].bounds.min.y, floors[r.Floor].bounds.max.y));
        }
    }
}
