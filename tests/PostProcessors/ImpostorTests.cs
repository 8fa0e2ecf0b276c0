/*
 * Runs the impostor post-processor on a one-quad tree and checks the added LOD, its mesh and
 * bounds, and its impostor surface, then tests the tight outline mesh and the bounding-sphere
 * helpers directly. Bake edits the OakTree settings in place before each run, so the root path a
 * test passes decides which case it sees. Each test disposes the LODs it gets back.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.PostProcessors.Impostors;
using Colossal.Tests.Pipeline;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Impostor baking, on the stand-in renderer (nothing is drawn, so the atlases are blank).</summary>
    public class ImpostorTests
    {
        // A 1x2 trunk quad with a vegetation surface, baked as the example runs it.
        private static (List<LOD>, Report.Asset) Bake(string rootPath)
        {
            // Starts from the OakTree group's settings and maps a new impostor preset onto the
            // asset name.
            var settings = TestFolder.ReadSettings("OakTree").settings;
            // hemiSpherical is what the keyword check later matches, and resolution 32 is the
            // atlas width checked later.
            settings.importSettings["oakImpostor"] = new ImpostorPostProcessor.ImpostorSettings { hemiSpherical = true, frames = 4, tightBounds = true, tightMesh = 1, resolution = 32, dilate = 2 };
            settings.assetMapping["OakTree"] = new List<string> { "oakImpostor" };
            // This is called after the mapping edits and before the run reads the settings.
            settings.CacheRegexPatterns();
            // The quad is 1 wide and 2 tall, from (0, 0) to (1, 2), wound 0, 2, 1 and 0, 3, 2.
            var trunk = Model("OakTree", new float2[] { new(0, 0), new(1, 0), new(1, 2), new(0, 2) }, new[] { 0, 2, 1, 0, 3, 2 }, null);
            var lods = new List<LOD> { new LOD(new Geometry(new[] { trunk }), new[] { new Surface("OakTree", Constants.Material.Shader.kVegetationRoot) }, 0) };

            var report = Run<ImpostorPostProcessor>(settings, rootPath, "OakTree", lods);

            // Run gives null when the settings or ShouldExecute keep the post-processor out, so
            // non-null means it ran, even on the stump path where it only warns.
            Assert.NotNull(report);
            return (lods, report);
        }

        [Fact]
        public void TreeGetsAnImpostorLod()
        {
            var (lods, report) = Bake("Art/Trees/OakTree");

            Assert.False(report.hasErrors || report.hasWarnings);
            // The impostor is appended as a second LOD, one level above LOD0.
            Assert.Equal(2, lods.Count);
            var impostor = lods[1];
            Assert.Equal((1, "OakTree_LOD1"), (impostor.level, impostor.name));
            // Blank atlases leave no shape, so the mesh is the full quad fan (4 corners and the centre).
            var mesh = impostor.geometry.models.Single();
            // Four fan triangles give 12 indices.
            Assert.Equal((5, 12), (mesh.vertexCount, mesh.indexCount));
            // Tight sphere around the trunk (centre (0.5, 1), radius sqrt(5) / 2) grown by 5 %.
            float radius = System.MathF.Sqrt(5) / 2 * 1.05f;
            // The submesh bounds are centred on the sphere centre, (0.5, 1, 0).
            Assert.Equal(new Vector3(0.5f, 1, 0), mesh.subMeshes[0].bounds.center);
            // Worked through: sqrt(5) / 2 is about 1.118, times 1.05 is about 1.174, so the width
            // is about 2.348.
            Assert.Equal(radius * 2, mesh.subMeshes[0].bounds.size.x, 4);

            var surface = impostor.surfaces.Single();
            Assert.Equal(("OakTree_LOD1", "VegImpostor"), (surface.name, surface.template));
            Assert.True(surface.isImpostor);
            // The hemi-octahedral keyword follows from hemiSpherical = true, and it is the only
            // keyword.
            Assert.Equal(new[] { Constants.Material.Keyword.kImpostorMappingTypeHemiOctahedral }, surface.keywords);
            Assert.Equal(4f, surface.GetFloatProperty(Constants.Material.kImpostorFrames));
            // The impostor size is the diameter of the grown sphere, and the offset is its centre
            // with w = 0.
            Assert.Equal(radius * 2, surface.GetFloatProperty(Constants.Material.kImpostorSize), 4);
            Assert.Equal(new Vector4(0.5f, 1, 0, 0), surface.GetVectorProperty(Constants.Material.kImpostorOffset));
            // One atlas per output of the pipeline, each with its mips, block compressed.
            Assert.Equal(3, surface.textures.Count);
            // At resolution 32 the mips are 32, 16, 8, 4, 2 and 1, which makes six levels.
            Assert.All(surface.textures.Values, t => Assert.True(t.width == 32 && t.mipsCount == 6 && GraphicsFormatUtility.IsCompressedFormat(t.format)));
            foreach (var lod in lods)
                lod.Dispose();
        }

        [Fact]
        public void OnlyTreesHaveAnImpostorPipeline()
        {
            // The asset name is still OakTree, so the preset still maps; only the root path
            // changes, and with it the outcome.
            var (lods, report) = Bake("Art/Rocks/OakTreeStump");

            Assert.Single(lods);
            // No LOD is added, and the run ends with a warning rather than an error.
            Assert.Contains(report.warnings, w => w.StartsWith("No impostor pipeline found"));
            lods[0].Dispose();
        }

        [Fact]
        public void TightMeshOutlinesTheMaskWithinTheFrame()
        {
            // A diamond of covered texels in a 20x20 mask.
            var mask = new Texture2D(20, 20, GraphicsFormat.R8G8B8A8_UNorm, TextureCreationFlags.None);
            var pixels = new Color32[400];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, (byte)(System.MathF.Abs(i % 20 - 9.5f) + System.MathF.Abs(i / 20 - 9.5f) < 7 ? 255 : 0));
            mask.SetPixels32(pixels);

            var mesh = BillboardGenerator.CreateTightMesh(mask, 20, 1);

            // At most eight corners around a centre vertex, all inside the frame, every covered texel inside the outline.
            var vertices = mesh.vertices;
            // The last vertex is taken as the centre, and the rest are taken in order as the
            // outline corners.
            int corners = vertices.Length - 1;
            Assert.InRange(corners, 3, 8);
            // The fan has one triangle per corner.
            Assert.Equal(corners * 3, mesh.triangles.Length);
            Assert.All(vertices, v => Assert.True(System.MathF.Abs(v.x) <= 0.5f && System.MathF.Abs(v.y) <= 0.5f && v.z == 0));
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a == 0)
                    continue;
                // Moves the texel centre into frame space, -0.5 to 0.5, so texel (9, 9) lands at
                // (-0.025, -0.025).
                var p = new Vector2((i % 20 + 0.5f) / 20 - 0.5f, (i / 20 + 0.5f) / 20 - 0.5f);
                for (int c = 0; c < corners; c++)
                {
                    Vector2 a = vertices[c], b = vertices[(c + 1) % corners];
                    // A non-negative cross product puts p on the left of edge a to b or on it,
                    // which is inside for corners running counterclockwise.
                    Assert.True((b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x) >= 0, $"texel {i} outside edge {c}");
                }
            }
        }

        [Fact]
        public void BoundingSpheresEncloseTheRenderersInViewSpace()
        {
            // A corner of a 1x4x1 box at x = 10: a plain two-point fit around it is wider than its box.
            var tree = new GameObject("Tree");
            // The x = 10 position and the view's -10 translation cancel, so the view-space points
            // equal the mesh vertices.
            tree.transform.position = new Vector3(10, 0, 0);
            var mesh = new Mesh { vertices = new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 4, 0), new Vector3(0, 0, 1) } };
            // The renderer bounds come from these four vertices, which span a 1 x 4 x 1 box.
            mesh.RecalculateBounds();
            tree.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderers = new Renderer[] { tree.AddComponent<MeshRenderer>() };
            var view = Matrix4x4.Translate(new Vector3(-10, 0, 0));

            var loose = BoundsCalculator.GetBoundingSphere(renderers, view);
            var tight = BoundsCalculator.GetBoundingSphereTight(renderers, view, 1f);

            var points = mesh.vertices.Select(v => (view * tree.transform.localToWorldMatrix).MultiplyPoint3x4(v)).ToArray();
            // Both spheres must contain all four points, with 1e-4 allowed for float error.
            Assert.All(points, p => Assert.True((p - loose.position).magnitude <= loose.radius + 1e-4f && (p - tight.position).magnitude <= tight.radius + 1e-4f));
            // The tight sphere must be no larger than the loose one, within 1e-5.
            Assert.True(tight.radius <= loose.radius + 1e-5f);
            // The last argument scales the tight radius, so 2 gives twice the radius that 1 gives.
            Assert.Equal(tight.radius * 2, BoundsCalculator.GetBoundingSphereTight(renderers, view, 2f).radius, 4);
        }
    }
}
