using System;
using System.Linq;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.AssetPipeline.PostProcessors;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Colossal.AssetPipeline.Importers.ModelImporter;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>
    /// Small models, textures and contexts made in code for the post-processor tests.
    /// </summary>
    public static class PostProcessorInputs
    {
        /// <summary>An RGBA8 texture whose row y (v = (y + 0.5) / height) holds texel(x, y).</summary>
        public static TextureImporter.Texture Texture(string name, int width, int height, Func<int, int, Color32> texel)
        {
            var texture = new TextureImporter.Texture(name, name, 0, false)
            {
                info = new NativeTextures.ImageFileInfo { width = width, height = height, channels = 4, bpp = 8, containsAlpha = 1 },
            };
            var data = new NativeArray<byte>(width * height * 4, Allocator.Persistent);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    var c = texel(x, y);
                    int i = (y * width + x) * 4;
                    data[i] = c.r; data[i + 1] = c.g; data[i + 2] = c.b; data[i + 3] = c.a;
                }
            }
            texture.rawMips.Add(data);
            return texture;
        }

        public static TextureAsset TextureAsset(string name, TextureImporter.Texture texture)
        {
            var asset = Colossal.AssetPipeline.TextureAsset.CreateDummy(name, name, false);
            asset.instance = texture;
            texture.sourceAsset = asset;
            return asset;
        }

        /// <summary>
        /// A model of the given positions (z = 0), triangles and UV channels, with one submesh per
        /// entry of submeshIndexCounts (all of them by default).
        /// </summary>
        public static Model Model(string name, float2[] positions, int[] triangles, float2[] uv0, float2[] uv1 = null, int[] submeshIndexCounts = null)
        {
            var streams = new[] { Stream(VertexAttribute.Position, positions.Select(p => new float3(p.x, p.y, 0)).ToArray(), 3) }.ToList();
            if (uv0 != null)
                streams.Add(Stream(VertexAttribute.TexCoord0, uv0, 2));
            if (uv1 != null)
                streams.Add(Stream(VertexAttribute.TexCoord1, uv1, 2));
            submeshIndexCounts ??= new[] { triangles.Length };
            var submeshes = new SubMeshDescriptor[submeshIndexCounts.Length];
            var bounds = new Bounds(new Vector3(positions[0].x, positions[0].y, 0), Vector3.zero);
            foreach (var p in positions)
                bounds.Encapsulate(new Vector3(p.x, p.y, 0));
            for (int i = 0, start = 0; i < submeshes.Length; start += submeshIndexCounts[i++])
            {
                submeshes[i] = new SubMeshDescriptor(start, submeshIndexCounts[i]);
                submeshes[i].bounds = bounds;
            }
            return new Model(name, Matrix4x4.identity, positions.Length, new NativeArray<int>(triangles, Allocator.Persistent), streams.ToArray(), submeshes);
        }

        private static Model.VertexData Stream<T>(VertexAttribute attribute, T[] values, int dimension) where T : struct
        {
            var data = new NativeArray<T>(values, Allocator.Persistent);
            return new Model.VertexData(attribute, VertexAttributeFormat.Float32, dimension, data.Reinterpret<byte>(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>()));
        }

        /// <summary>Quads side by side along x, each made of two triangles over its own four vertices.</summary>
        public static Model Strip(string name, int quads, Func<int, int, float2> uv1 = null, bool shareVertices = false)
        {
            int columns = shareVertices ? quads + 1 : quads * 2;
            var positions = new float2[columns * 2];
            var triangles = new int[quads * 6];
            for (int c = 0; c < columns; c++)
            {
                float x = shareVertices ? c : c / 2 + c % 2;
                positions[c * 2] = new float2(x, 0);
                positions[c * 2 + 1] = new float2(x, 1);
            }
            for (int q = 0; q < quads; q++)
            {
                int a = (shareVertices ? q : q * 2) * 2;
                new[] { a, a + 2, a + 3, a, a + 3, a + 1 }.CopyTo(triangles, q * 6);
            }
            var uv0 = positions.Select(p => p / new float2(quads, 1)).ToArray();
            var lightmap = uv1 == null ? null : positions.Select((p, i) => uv1(i / 2, i % 2)).ToArray();
            return Model(name, positions, triangles, uv0, lightmap);
        }

        public static ModelAsset ModelAsset(string name, params Model[] models)
        {
            var asset = Colossal.AssetPipeline.ModelAsset.CreateDummy(name, name, false);
            asset.instance = new ModelList { models = models };
            return asset;
        }

        /// <summary>The defaults with the default rules, as the example builds them without a settings file.</summary>
        public static Settings DefaultSettings(string mainAsset)
        {
            var settings = Settings.GetDefault(mainAsset);
            SettingsImporter.Expand(ref settings, new Report());
            return settings;
        }

        public static Context Context(ISettings settings, Settings globalSettings, string rootPath = "Test", MainThreadDispatcher dispatcher = null)
        {
            return new Context(dispatcher, rootPath, null, settings, globalSettings);
        }

        public static (Report, Report.Asset, Report.FileReport, Report.AssetData) SurfaceReport(Report report, ModelAsset model)
        {
            var asset = report.AddAsset(model.name);
            return (report, asset, asset.AddFile(model), report.AddAssetData(model.name, typeof(Surface)));
        }
    }
}
