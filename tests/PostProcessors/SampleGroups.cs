using System.Collections.Generic;
using System.IO;
using System.Linq;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.Tests.Pipeline;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>
    /// The groups of examples/AssetImport/sample-postprocessors, imported and post-processed the
    /// way the example joins them: the group's settings.json picks each post-processor's preset,
    /// and a post-processor runs only when one is mapped and its ShouldExecute agrees.
    /// </summary>
    internal static class SampleGroups
    {
        public static string root => Path.GetFullPath(Path.Combine(TestFolder.data, "../../examples/AssetImport/sample-postprocessors")).Replace('\\', '/');

        public static Settings LoadSettings(string group)
        {
            var settings = Settings.GetDefault(group);
            var file = $"{root}/{group}/{Settings.kMainSettings}";
            if (!File.Exists(file))
            {
                SettingsImporter.Expand(ref settings, new Report());
                return settings;
            }

            var report = new Report().AddAsset(group).AddFile(new SourceAssetCollector.Asset(file, root));
            ImporterCache.GetInstance<SettingsImporter>().TryImport($"{root}/{group}", file, false, true, ref settings, report);
            return settings;
        }

        /// <summary>Imports one model file of a group with the import settings mapped to it.</summary>
        public static ModelAsset Import(Settings settings, string group, string file)
        {
            var asset = (ModelAsset)IAsset.Create(settings, Path.GetFileNameWithoutExtension(file), new SourceAssetCollector.Asset($"{root}/{group}/{file}", root));
            var report = new Report().AddAsset(group).AddFile(asset);
            asset.importer.Import(settings.GetImportSettings(asset.fileName, asset.importer, report), asset.path, report, out asset.instance);
            return asset;
        }

        /// <summary>LOD0 of a model: its models with one surface each, of the given templates.</summary>
        public static List<LOD> Lods(ModelAsset model, params string[] templates)
        {
            var surfaces = model.instance.models.Select((m, i) => new Surface($"{model.name}#{i}", templates.Length > i ? templates[i] : "Default")).ToArray();
            return new List<LOD> { new LOD(new Geometry(model.instance.models), surfaces, 0) };
        }

        /// <summary>Runs a geometry post-processor with the given settings, no mapping asked.</summary>
        public static void Execute(IGeometryPostProcessor postProcessor, ISettings settings, string rootPath, List<LOD> lods)
        {
            var report = new Report();
            var asset = report.AddAsset(lods[0].name);
            postProcessor.Execute(new Context(null, rootPath, null, settings, default), lods, (report, asset, report.AddAssetData(lods[0].name, typeof(Geometry)), new Report.AssetData[0]));
        }

        /// <summary>A model of the given streams (vertex count taken from the positions) and one submesh over triangles.</summary>
        public static ModelImporter.Model Model(string name, int[] triangles, params ModelImporter.Model.VertexData[] streams)
        {
            int vertexCount = streams[0].data.Length / streams[0].elementSize;
            var subMesh = new SubMeshDescriptor(0, triangles.Length);
            return new ModelImporter.Model(name, Matrix4x4.identity, vertexCount, new NativeArray<int>(triangles, Allocator.Persistent), streams, new[] { subMesh });
        }

        public static ModelImporter.Model.VertexData Stream<T>(VertexAttribute attribute, VertexAttributeFormat format, int dimension, params T[] values) where T : struct
        {
            var data = new NativeArray<T>(values, Allocator.Persistent);
            return new ModelImporter.Model.VertexData(attribute, format, dimension, data.Reinterpret<byte>(Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<T>()));
        }

        /// <summary>Runs the model post-processor T on model; false when the settings or ShouldExecute keep it out.</summary>
        public static bool Run<T>(Settings settings, string rootPath, ModelAsset model) where T : IModelPostProcessor
        {
            var postProcessor = PostProcessorCache.GetModelPostProcessors().OfType<T>().Single();
            var report = new Report().AddAsset(model.name).AddFile(model);
            if (!settings.GetPostProcessSettings(model.fileName, postProcessor, report, out var ppSettings))
                return false;
            var context = new Context(null, rootPath, null, ppSettings, settings);
            if (!postProcessor.ShouldExecute(context, model))
                return false;
            postProcessor.Execute(context, model, report);
            return true;
        }

        /// <summary>Runs the geometry post-processor T on the LODs named name; false when kept out.</summary>
        public static bool Run<T>(Settings settings, string rootPath, string name, List<LOD> lods) where T : IGeometryPostProcessor
        {
            var postProcessor = PostProcessorCache.GetGeometryPostProcessors().OfType<T>().Single();
            var report = new Report();
            var asset = report.AddAsset(name);
            if (!settings.GetPostProcessSettings(name, postProcessor, asset, out var ppSettings))
                return false;
            var context = new Context(null, rootPath, null, ppSettings, settings);
            if (!postProcessor.ShouldExecute(context, lods))
                return false;
            var lodData = lods.Select(l => report.AddAssetData(l.name, typeof(Geometry))).ToArray();
            postProcessor.Execute(context, lods, (report, asset, report.AddAssetData(name, typeof(Geometry)), lodData));
            return true;
        }
    }
}
