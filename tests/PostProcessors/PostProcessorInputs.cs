using System.Threading.Tasks;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.Tests.Pipeline;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Colossal.AssetPipeline.Importers.ModelImporter;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>
    /// Inputs of the post-processor tests: the groups of examples/AssetImport/sample-postprocessors imported as the
    /// example imports them, small models and textures made in code, and runners that join a post-processor as the
    /// example does (a preset mapped to the asset, then ShouldExecute, then Execute).
    /// </summary>
    public static class PostProcessorInputs
    {
        public static string root => Path.GetFullPath(Path.Combine(TestFolder.data, "../../examples/AssetImport/sample-postprocessors")).Replace('\\', '/');

        /// <summary>A group's settings as the example reads them, and its model file (group.fbx by default) imported with the import settings mapped to it.</summary>
        public static (Settings settings, ModelAsset model) Import(string group, string file = null)
        {
            var settings = TestFolder.ReadSettings(group, $"{root}/{group}", $"{root}/{group}/{Settings.kMainSettings}").settings;
            file ??= group + ".fbx";
            var asset = (ModelAsset)IAsset.Create(settings, Path.GetFileNameWithoutExtension(file), new SourceAssetCollector.Asset($"{root}/{group}/{file}", root));
            var report = new Report().AddAsset(group).AddFile(asset);
            asset.importer.Import(settings.GetImportSettings(asset.fileName, asset.importer, report), asset.path, report, out asset.instance);
            return (settings, asset);
        }

        /// <summary>LOD0 of a model: its models with one surface each, of the given templates.</summary>
        public static List<LOD> Lods(ModelAsset model, params string[] templates)
        {
            var surfaces = model.instance.models.Select((m, i) => new Surface($"{model.name}#{i}", templates.Length > i ? templates[i] : "Default")).ToArray();
            return new List<LOD> { new LOD(new Geometry(model.instance.models), surfaces, 0) };
        }

        /// <summary>An RGBA8 texture whose row y (v = (y + 0.5) / height) holds texel(x, y).</summary>
        public static TextureImporter.Texture Texture(string name, int width, int height, Func<int, int, Color32> texel)
        {
            var texels = Enumerable.Range(0, width * height).Select(i => texel(i % width, i / width));
            var data = new NativeArray<byte>(texels.SelectMany(c => new[] { c.r, c.g, c.b, c.a }).ToArray(), Allocator.Persistent);
            return TextureImporter.Texture.CreateUncompressed1Mip(name, width, height, false, data);
        }

        public static Model.VertexData Stream<T>(VertexAttribute attribute, VertexAttributeFormat format, int dimension, params T[] values) where T : struct
        {
            var data = new NativeArray<T>(values, Allocator.Persistent);
            return new Model.VertexData(attribute, format, dimension, data.Reinterpret<byte>(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>()));
        }

        /// <summary>
        /// A model of the given streams (the first of float3 positions) over triangles, with one submesh per entry of
        /// submeshIndexCounts (one over all by default), each bounding every position as the importer does.
        /// </summary>
        public static Model Model(string name, int[] triangles, int[] submeshIndexCounts, params Model.VertexData[] streams)
        {
            var positions = streams[0].data.Reinterpret<float3>(1).ToArray();
            var bounds = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions)
                bounds.Encapsulate(p);
            submeshIndexCounts ??= new[] { triangles.Length };
            var submeshes = new SubMeshDescriptor[submeshIndexCounts.Length];
            for (int i = 0, start = 0; i < submeshes.Length; start += submeshIndexCounts[i++])
                submeshes[i] = new SubMeshDescriptor(start, submeshIndexCounts[i]) { bounds = bounds };
            return new Model(name, Matrix4x4.identity, positions.Length, new NativeArray<int>(triangles, Allocator.Persistent), streams, submeshes);
        }

        /// <summary>A flat model (z = 0) of the given positions, triangles and UV channels.</summary>
        public static Model Model(string name, float2[] positions, int[] triangles, float2[] uv0, float2[] uv1 = null, int[] submeshIndexCounts = null)
        {
            var streams = new List<Model.VertexData> { Stream(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, positions.Select(p => new float3(p.x, p.y, 0)).ToArray()) };
            if (uv0 != null)
                streams.Add(Stream(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, uv0));
            if (uv1 != null)
                streams.Add(Stream(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 2, uv1));
            return Model(name, triangles, submeshIndexCounts, streams.ToArray());
        }

        /// <summary>The triangle (0, 0, 0), (1, 0, 0), (0, 1, 0) with one more stream.</summary>
        public static Model Triangle(string name, Model.VertexData stream) => Model(name, new[] { 0, 1, 2 }, null,
            Stream(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, new float3(0, 0, 0), new float3(1, 0, 0), new float3(0, 1, 0)), stream);

        public static ModelAsset ModelAsset(string name, params Model[] models)
        {
            var asset = Colossal.AssetPipeline.ModelAsset.CreateDummy(name, name, false);
            asset.instance = new ModelList { models = models };
            return asset;
        }

        public static Context Context(ISettings settings, Settings globalSettings = default, string rootPath = "Test") => new Context(null, rootPath, null, settings, globalSettings);

        /// <summary>Runs the model post-processor T on model; false when the settings or ShouldExecute keep it out.</summary>
        public static bool Run<T>(Settings settings, string rootPath, ModelAsset model) where T : IModelPostProcessor
        {
            var postProcessor = PostProcessorCache.GetModelPostProcessors().OfType<T>().Single();
            var report = new Report().AddAsset(model.name).AddFile(model);
            if (!settings.GetPostProcessSettings(model.fileName, postProcessor, report, out var ppSettings))
                return false;
            var context = Context(ppSettings, settings, rootPath);
            if (!postProcessor.ShouldExecute(context, model))
                return false;
            postProcessor.Execute(context, model, report);
            return true;
        }

        /// <summary>Runs the surface post-processor T on the surface of the model's first part, which it must take; gives its reports.</summary>
        public static (Report, Report.Asset, Report.FileReport, Report.AssetData) Run<T>(Settings settings, string rootPath, ModelAsset model, Surface surface) where T : IModelSurfacePostProcessor
        {
            var postProcessor = PostProcessorCache.GetModelSurfacePostProcessors().OfType<T>().Single();
            var report = new Report();
            var asset = report.AddAsset(model.name);
            var reports = (report, asset, asset.AddFile(model), report.AddAssetData(surface.name, typeof(Surface)));
            Assert.True(settings.GetPostProcessSettings(surface.name, postProcessor, reports.Item3, out var ppSettings));
            var context = Context(ppSettings, settings, rootPath);
            Assert.True(postProcessor.ShouldExecute(context, model, 0, surface));
            postProcessor.Execute(context, model, 0, surface, reports);
            return reports;
        }

        /// <summary>
        /// Runs the geometry post-processor T on the LODs named name as the example does, on a worker while this thread
        /// serves the dispatcher; gives the asset's report, or null when the settings or ShouldExecute keep it out.
        /// </summary>
        public static Report.Asset Run<T>(Settings settings, string rootPath, string name, List<LOD> lods) where T : IGeometryPostProcessor
        {
            var postProcessor = PostProcessorCache.GetGeometryPostProcessors().OfType<T>().Single();
            var report = new Report();
            var asset = report.AddAsset(name);
            var dispatcher = new MainThreadDispatcher();
            if (!settings.GetPostProcessSettings(name, postProcessor, asset, out var ppSettings))
                return null;
            var context = new Context(dispatcher, rootPath, null, ppSettings, settings);
            if (!postProcessor.ShouldExecute(context, lods))
                return null;
            var lodData = lods.Select(l => report.AddAssetData(l.name, typeof(Geometry))).ToArray();
            var run = Task.Run(() => postProcessor.Execute(context, lods, (report, asset, report.AddAssetData(name, typeof(Geometry)), lodData)));
            while (!run.Wait(1))
                dispatcher.ProcessTasks();
            return asset;
        }

        /// <summary>Runs a geometry post-processor with the given settings, no mapping asked.</summary>
        public static void Execute(IGeometryPostProcessor postProcessor, ISettings settings, string rootPath, List<LOD> lods)
        {
            var report = new Report();
            var asset = report.AddAsset(lods[0].name);
            postProcessor.Execute(Context(settings, default, rootPath), lods, (report, asset, report.AddAssetData(lods[0].name, typeof(Geometry)), new Report.AssetData[0]));
        }
    }
}
