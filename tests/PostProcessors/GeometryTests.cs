/*
 * Builds one small two-model geometry in code and checks what Geometry, LOD and Surface derive
 * from it: counts, bounds, area, Unity meshes, a GameObject per model with its materials, level
 * names, and a material built from a surface. MakeGeometry gives a fresh instance to each test
 * that needs one, and each test disposes what it builds through using.
 */
using Colossal.AssetPipeline;
using Unity.Mathematics;
using UnityEngine;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Geometry, LOD and surface objects.</summary>
    public class GeometryTests
    {
        // "Wall": two 1x1 quads in two submeshes; "Roof": one 2x2 quad above them.
        private static Geometry MakeGeometry() => new Geometry(new[]
        {
            Model("Wall", new float2[] { new(0, 0), new(1, 0), new(1, 1), new(0, 1), new(2, 0), new(2, 1) }, new[] { 0, 1, 2, 0, 2, 3, 1, 4, 5, 1, 5, 2 }, null, null, new[] { 6, 6 }),
            Model("Roof", new float2[] { new(0, 1), new(2, 1), new(2, 3), new(0, 3) }, new[] { 0, 1, 2, 0, 2, 3 }, null),
        });

        [Fact]
        public void GeometryCountsBoundsAreaAndMeshes()
        {
            using var geometry = MakeGeometry();

            // Wall has 6 vertices and 12 indices and Roof has 4 and 6, so the totals are 10 and
            // 18.
            Assert.Equal(10, geometry.CalcTotalVertices());
            Assert.Equal(18, geometry.CalcTotalIndices());
            var bounds = geometry.CalcBounds();
            Assert.Equal(new float3(0, 0, 0), bounds.min);
            // The max y of 3 comes from the roof's top edge, and every position is flat, so z is 0
            // at both ends.
            Assert.Equal(new float3(2, 3, 0), bounds.max);
            // Four wall triangles of area 0.5 give 2 and the 2x2 roof gives 4, so the total is 6
            // to four decimals.
            Assert.Equal(6f, geometry.CalcSurfaceArea(), 4);

            var meshes = geometry.ToUnityMeshes();
            Assert.Equal(new[] { 6, 4 }, meshes.Select(m => m.vertexCount));
            Assert.Equal(new[] { 2, 1 }, meshes.Select(m => m.subMeshCount));
            // The second wall submesh keeps its indices as written, 1, 4, 5, 1, 5, 2, and they are
            // not rebased to start at zero.
            Assert.Equal(new[] { 1, 4, 5, 1, 5, 2 }, meshes[0].GetIndices(1));
            // Roof vertex 2 is (2, 3), placed at z = 0.
            Assert.Equal(new Vector3(2, 3, 0), meshes[1].vertices[2]);
        }

        [Fact]
        public void LodInstanceHandsSurfacesToSubmeshesInOrder()
        {
            // There are three surfaces for three submeshes in all: two on the wall and one on the
            // roof.
            var surfaces = new[] { new Surface("Brick", "Default"), new Surface("Plaster", "DefaultCutout"), new Surface("Tiles", "Default") };
            surfaces[1].AddKeyword("_ALPHATEST_ON");
            using var lod = new LOD(MakeGeometry(), surfaces, 0);
            using var instance = lod.ToGameObject(true);

            var root = instance.root.transform;
            // The root takes the first model's name and holds one child per model.
            Assert.Equal("Wall", instance.root.name);
            Assert.Equal(2, root.childCount);
            var wall = root.GetChild(0).gameObject;
            Assert.Equal(6, wall.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            var materials = wall.GetComponent<MeshRenderer>().sharedMaterials;
            // Surfaces are taken in order across models, so the wall's two submeshes get the first
            // two and the roof is left with Tiles.
            Assert.Equal(new[] { "Brick", "Plaster" }, materials.Select(m => m.name));
            // The material's shader name is the surface's template, and a keyword added to the
            // surface is enabled on the material.
            Assert.Equal("DefaultCutout", materials[1].shader.name);
            Assert.True(materials[1].IsKeywordEnabled("_ALPHATEST_ON"));
            Assert.Equal("Tiles", root.GetChild(1).GetComponent<MeshRenderer>().sharedMaterials.Single().name);
        }

        [Theory]
        [InlineData("Tree", 0, "Tree")]
        [InlineData("Tree", 2, "Tree_LOD2")]
        [InlineData("Tree_LOD2", 2, "Tree_LOD2")]
        public void LodNamesCarryTheLevelOnce(string name, int level, string expected)
        {
            // Level 0 keeps the name, and a higher level adds the suffix unless the name already
            // ends with it, so Tree_LOD2 is not doubled.
            Assert.Equal(expected, LOD.MakeName(name, level));
        }

        [Fact]
        public void SurfaceMakesOneCachedMaterialFromItsPreset()
        {
            using var surface = new Surface("Sign", "DefaultCutout");
            surface.AddProperty("_BaseColorMap", Texture("Sign_BaseColor", 4, 2, (x, y) => new Color32(255, 0, 0, 255)));
            surface.AddProperty("_Smoothness", 0.25f);
            // The int property is read back as the float 3f.
            surface.AddProperty("_Tiling", 3);
            surface.AddProperty("_BaseColor", Color.green);
            surface.AddProperty("_Offset", new Vector4(1, 2, 3, 4));
            surface.AddKeyword("_EMISSIVE_PROCEDURAL");

            var material = surface.ToUnityMaterial();

            Assert.Equal("Sign", material.name);
            Assert.Equal("DefaultCutout", material.shader.name);
            Assert.Equal(HideFlags.HideAndDontSave, material.hideFlags);
            var texture = Assert.IsType<Texture2D>(material.GetTexture("_BaseColorMap"));
            Assert.Equal((4, 2), (texture.width, texture.height));
            Assert.Equal(0.25f, material.GetFloat("_Smoothness"));
            Assert.Equal(3f, material.GetFloat("_Tiling"));
            Assert.Equal(Color.green, material.GetColor("_BaseColor"));
            Assert.Equal(new Vector4(1, 2, 3, 4), material.GetVector("_Offset"));
            Assert.True(material.IsKeywordEnabled("_EMISSIVE_PROCEDURAL"));
            // An added keyword is enabled and is also set as a float property of 1.
            Assert.Equal(1f, material.GetFloat("_EMISSIVE_PROCEDURAL"));

            // Later calls give the same material, with only the hide flags renewed.
            surface.AddProperty("_Smoothness", 0.5f);
            // Passing false clears the hide flags on the cached material to None.
            Assert.Same(material, surface.ToUnityMaterial(false));
            Assert.Equal(HideFlags.None, material.hideFlags);
            // The change to 0.5 made after the first call does not reach the cached material.
            Assert.Equal(0.25f, material.GetFloat("_Smoothness"));
        }
    }
}
