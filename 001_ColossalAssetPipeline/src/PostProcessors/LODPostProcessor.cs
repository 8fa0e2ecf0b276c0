/*
 * Generates extra levels of detail for a geometry asset by simplifying its meshes with the native
 * mesh optimizer. Execute reads the per-level settings and skips levels set to Skip. For each
 * remaining level, DoSimplifyEdgeCollapse fills one reduced index buffer per input mesh into an
 * output holder that is cleared before each level. MeshOptData.ExtractResult then turns those
 * buffers into new models, which become a Geometry wrapped in a new LOD appended to the asset
 * list. The report gets one import step for the whole run and one per generated level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.Json;
using Colossal.Logging;
using Colossal.PSI.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using VertexAttribute = UnityEngine.Rendering.VertexAttribute;

namespace Colossal.AssetPipeline.PostProcessors
{
    public class LODPostProcessor : IGeometryPostProcessor, ISettingable
    {
        public LODPostProcessor()
        {

        }

        /// <summary>
        /// Hands out the default level table, in which LOD1 and LOD2 are both Skip, so an asset
        /// with no custom settings gains no levels.
        /// </summary>
        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        /// <summary>
        /// Profiler markers; Execute and DoSimplifyEdgeCollapse each open theirs with Auto(), which
        /// closes the sample when the using scope ends.
        /// </summary>
        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("LODPostProcessor.Execute");
        private static readonly ProfilerMarker s_ProfInstaLODPrepare = new ProfilerMarker("LODPostProcessor.InstaLODPrepare");
        private static readonly ProfilerMarker s_ProfInstaLODRemesh = new ProfilerMarker("LODPostProcessor.InstaLODRemesh");
        private static readonly ProfilerMarker s_ProfInstaLODRemeshStep = new ProfilerMarker("LODPostProcessor.InstaLODRemeshStep");
        private static readonly ProfilerMarker s_ProfInstaLODOptimize = new ProfilerMarker("LODPostProcessor.InstaLODOptimize");
        private static readonly ProfilerMarker s_ProfMeshOptSimplify = new ProfilerMarker("LODPostProcessor.MeshOptimizerSimplify");

        public struct PostProcessSettings : ISettings
        {
            /// <summary>
            /// Keyed by level name; Execute walks the entries in dictionary enumeration order and
            /// gives each generated level the next index after the LODs already in the asset list.
            /// </summary>
            [MergeByKey] public Dictionary<string, LODLevelSettings> levels;

            public static PostProcessSettings GetDefault()
            {
                var settings = new PostProcessSettings();
                settings.levels = new Dictionary<string, LODLevelSettings>
                {
                    {
                        "LOD1",
                        new LODLevelSettings { mode = LODLevelSettings.LODMode.Skip }
                    },
                    {
                        "LOD2",
                        new LODLevelSettings { mode = LODLevelSettings.LODMode.Skip }
                    },
                };
                return settings;
            }

            public struct LODLevelSettings
            {
                /// <summary>
                /// Only SimplifyEdgeCollapse produces a level and Skip drops it. Unknown, the zero
                /// value a level gets when mode is not set, makes Execute throw a
                /// ModelImportException.
                /// </summary>
                public enum LODMode
                {
                    Unknown = 0,
                    SimplifyEdgeCollapse = 4,
                    Skip = 10,
                }

                public LODMode mode;

                /// <summary>
                /// When set to one of the five FeatureImportance cases handled in
                /// DoSimplifyEdgeCollapse, it overrides both percentTriangles and maxDeviation.
                /// </summary>
                public FeatureImportance automatic;

                /// <summary>
                /// Zero keeps the default target error of 0.5; any other value is scaled by 0.1, so
                /// 2 becomes 0.2.
                /// </summary>
                public float maxDeviation;

                /// <summary>
                /// Fraction of the input index count to aim for; zero keeps the default of half.
                /// With 1200 indices, 0.25 targets 300.
                /// </summary>
                public float percentTriangles;

                /// <summary>
                /// Passed to the native simplifier as 1 or 0.
                /// </summary>
                public bool sloppy;

                public static bool IsModeMeshOptimizer(LODMode mode)
                {
                    return mode == LODMode.SimplifyEdgeCollapse;
                }
            }
        }

        public int priority => 0;

        /// <summary>
        /// Runs only for an asset that has exactly one LOD so far, and never for an asset whose
        /// root path Constants.Asset.IsTree matches.
        /// </summary>
        public bool ShouldExecute(Context context, List<LOD> assets)
        {
            if (assets.Count != 1)
            {
                return false;
            }
            if (Constants.Asset.IsTree(context.assetRootPath))
            {
                return false;
            }
            return true;
        }

        public void Execute(Context context, List<LOD> asset, (Report, Colossal.AssetPipeline.Diagnostic.Report.Asset, AssetData, AssetData[]) report)
        {
            // Unboxes context.settings to this processor's settings struct, so settings of any
            // other type throw at the cast.
            Execute(context.globalSettings, (PostProcessSettings)context.settings, context.assetRootPath, asset, report);
        }

        private void Execute(Settings globalSettings, PostProcessSettings settings, string assetRootPath, List<LOD> asset, (Report, Colossal.AssetPipeline.Diagnostic.Report.Asset, AssetData, AssetData[]) report)
        {
            using var profAuo = s_ProfExecute.Auto();
            using var ppStep = report.AddImportStep($"Post processed by {GetType().GetPostProcessorString()} - Import settings: {settings.ToJSONString()}");

            bool hasInstaLOD, hasMeshOptimizer;
            // Only the mesh-optimizer flag can become true here. With the default settings both
            // stay false, and Execute returns after noting that no processor was found.
            FindLodMethods(settings, out hasInstaLOD, out hasMeshOptimizer);

            if (!hasInstaLOD && !hasMeshOptimizer)
            {
                ppStep.AddMessage("No suitable lod processor found.", Severity.Normal);
                return;
            }

            using LODInputData inputData = new LODInputData(report.Item2, asset[0].geometry.models, hasInstaLOD, hasMeshOptimizer);
            using LODOutputData outputData = new LODOutputData(hasInstaLOD, hasMeshOptimizer);

            int inputTriCount = asset[0].geometry.CalcTotalIndices() / 3;

            foreach (KeyValuePair<string, PostProcessSettings.LODLevelSettings> kvPair in settings.levels)
            {
                PostProcessSettings.LODLevelSettings levelDesc = settings.levels[kvPair.Key];

                // Levels are independent: each one simplifies the same input meshes, not the
                // result of the previous level.
                if (ShouldSkipLevel(report.Item2, levelDesc, inputTriCount, kvPair.Key)) continue;

                // asset.Count grows by one per generated level, so with one source LOD the first
                // generated level is numbered 1 and the next 2.
                string newGeometryName = LOD.MakeName(asset[0].geometry.name, asset.Count);
                // Buffers from the previous level must be dropped, since ExtractResult reads them
                // by position against the input models.
                outputData.Clear();

                if (levelDesc.mode == PostProcessSettings.LODLevelSettings.LODMode.SimplifyEdgeCollapse)
                {
                    DoSimplifyEdgeCollapse(levelDesc, inputData, outputData);
                }
                else
                {
                    throw new ModelImportException($"Unknown LOD postprocessor setting mode {levelDesc.mode}");
                }

                // The new geometry gets its own asset entry in the report, and the level's import
                // step is recorded against it.
                AssetData lodAssetData = report.Item1.AddAssetData(newGeometryName, typeof(Geometry), true);

                string importStepName = $"Generated by {GetType().GetPostProcessorString()} - Level #{kvPair.Key} - Import settings: {levelDesc.ToJSONString()}";
                using var importStep = lodAssetData.AddImportStep(importStepName);

                // The generated level reuses the source LOD's surfaces; null entries are filtered
                // out when the LOD is built.
                List<Surface> surfaces = new List<Surface>();
                surfaces.AddRange(asset[0].surfaces);

                ModelImporter.Model[] lodModels;

                // Dispose and create new geometry asset
                if (PostProcessSettings.LODLevelSettings.IsModeMeshOptimizer(levelDesc.mode))
                {
                    string dummyName = $"LODPostProcessor/{assetRootPath}/{newGeometryName}";
                    // Passing true appends each source model's material suffix to the new model
                    // name, and the dummy name ties the report entry to the asset root and the
                    // level.
                    lodModels = MeshOptData.ExtractResult(importStepName, newGeometryName, dummyName, true, asset[0].geometry.models, outputData.meshOptIndexBuffers, (report.Item2, lodAssetData));
                }
                else
                {
                    throw new ModelImportException($"LOD postprocessor setting mode {levelDesc.mode} unhandled");
                }

                Geometry geo = new Geometry(lodModels);

                // The index passed is the count before the add, matching the position the new LOD
                // takes in the list.
                LOD newLod = new LOD(geo, surfaces.Where(s => s != null).ToArray(), asset.Count);

                asset.Add(newLod);
            }
        }

        static bool ShouldSkipLevel(Colossal.AssetPipeline.Diagnostic.Report.Asset asset, PostProcessSettings.LODLevelSettings levelDesc, int totalInputTris, string level)
        {
            // Only Skip mode is skipped; the triangle count and level name do not change the
            // outcome.
            if (levelDesc.mode == PostProcessSettings.LODLevelSettings.LODMode.Skip)
            {
                return true;
            }
            return false;
        }

        static void FindLodMethods(PostProcessSettings settings, out bool hasInstaLod, out bool hasMeshOpt)
        {
            hasInstaLod = false;
            hasMeshOpt = false;

            // A null level table leaves both flags false.
            if (settings.levels != null)
            {
                foreach (KeyValuePair<string, PostProcessSettings.LODLevelSettings> kvPair in settings.levels)
                {
                    if (PostProcessSettings.LODLevelSettings.IsModeMeshOptimizer(kvPair.Value.mode))
                    {
                        hasMeshOpt = true;
                    }
                }
            }
        }

        /// <summary>
        /// Ordinal suffix test on the surface name.
        /// </summary>
        static bool IsGrassSurface(Surface s)
        {
            return s.name.EndsWith("_Gra", StringComparison.Ordinal);
        }

        unsafe static void DoSimplifyEdgeCollapse(PostProcessSettings.LODLevelSettings levelDesc, LODInputData inputs, LODOutputData outputs)
        {
            using var profAuo = s_ProfMeshOptSimplify.Auto();
            // One simplified index buffer is appended per input mesh, in input order.
            for (int i = 0; i < inputs.meshOptInputs.Count; i++)
            {
                IntPtr meshOptMesh = inputs.meshOptInputs[i];

                // Convert to native
                NativeModelImport.GetMeshDesc(meshOptMesh, out NativeModelImport.MeshDesc meshDesc);
                // allocate worst case scenario
                int[] indices = new int[meshDesc.indexCount];

                // set default params
                int targetCountI = meshDesc.indexCount / 2;
                // Defaults of half the indices and an error of 0.5 apply when the level sets none
                // of the overrides below.
                float targetError = 0.5f;

                if (levelDesc.percentTriangles != 0)
                {
                    targetCountI = (int)(meshDesc.indexCount * levelDesc.percentTriangles);
                }
                if (levelDesc.maxDeviation != 0)
                {
                    targetError = levelDesc.maxDeviation * 0.1f;
                }

                // A matching automatic value replaces both targets, whatever the fields above set.
                // With 1200 indices, Normal gives 300 indices and error 0.05, and Lowest gives 75
                // and 0.3. Values outside these cases keep what was set before.
                switch (levelDesc.automatic)
                {
                    case FeatureImportance.Lowest:
                        targetCountI = meshDesc.indexCount / 16;
                        targetError = 0.3f;
                        break;
                    case FeatureImportance.Low:
                        targetCountI = meshDesc.indexCount / 8;
                        targetError = 0.1f;
                        break;
                    case FeatureImportance.Normal:
                        targetCountI = meshDesc.indexCount / 4;
                        targetError = 0.05f;
                        break;
                    case FeatureImportance.High:
                        targetCountI = meshDesc.indexCount / 3;
                        targetError = 0.02f;
                        break;
                    case FeatureImportance.Highest:
                        targetCountI = meshDesc.indexCount / 2;
                        targetError = 0.005f;
                        break;
                }

                // One weight per non-position attribute, so the length of attributesCount - 1
                // assumes the mesh has exactly one Position attribute.
                NativeArray<float> attributeWeightBuffer = new NativeArray<float>(meshDesc.attributesCount - 1, Allocator.Persistent);

                int writeIdx = 0;
                for (int j = 0; j < meshDesc.attributesCount; j++)
                {
                    NativeModelImport.GetMeshVertexAttribute(meshOptMesh, j, out NativeModelImport.AttributeData attributeData);
                    if (attributeData.attribute != VertexAttribute.Position)
                    {
                        // Normals, tangents and other non-color attributes weigh little against
                        // position error; color is weighted 1.
                        float weight = 0.01f;
                        if (attributeData.attribute == VertexAttribute.Color)
                        {
                            weight = 1.0f; // gotta adhere to the silly colors
                        }
                        attributeWeightBuffer[writeIdx] = weight; // normal, tangent.
                        ++writeIdx;
                    }
                }

                // Pinning keeps the managed array in place while the native simplifier writes into
                // it.
                fixed (int* indicesU32Ptr = indices)
                {
                    // The count returned here is used as the number of indices kept.
                    int triangles = NativeModelImport.MeshSimplify(meshOptMesh, targetCountI, targetError, (IntPtr)attributeWeightBuffer.GetUnsafeReadOnlyPtr(), levelDesc.sloppy ? 1 : 0, (IntPtr)indicesU32Ptr);
                    // Trim to real size
                    Array.Resize(ref indices, triangles);

                    outputs.meshOptIndexBuffers.Add(indices);
                }

                // The weight buffer is allocated and released once per mesh.
                attributeWeightBuffer.Dispose();
            }
        }
    }
}
