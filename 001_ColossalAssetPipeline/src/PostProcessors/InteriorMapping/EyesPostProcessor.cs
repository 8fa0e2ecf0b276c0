/*
 * For each submodel whose name ends in _eyeLeft or _eyeRight, writes into the TexCoord1 stream,
 * per vertex, the direction from the center of the vertex bounding box, scaled to length 0.5.
 * Other submodels are left untouched, and the settings carry no fields.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Colossal.AssetPipeline.Importers;
using static Colossal.AssetPipeline.Importers.ModelImporter;
using Colossal.AssetPipeline.Native.Burst;
using Colossal.Json;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    public class EyesPostProcessor : IModelPostProcessor, ISettingable
    {
        public struct PostProcessSettings : ISettings
        {
            public static PostProcessSettings GetDefault()
            {
                PostProcessSettings ret = new PostProcessSettings();
                return ret;
            }
        }

        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("EyesPostProcessor.Execute");
        
        public int priority => 0;


        public ISettings GetDefaultSettings() => PostProcessSettings.GetDefault();
        
        public bool ShouldExecute(Context context, ModelAsset model) => true;

        /// <summary>
        /// The context's settings are cast to the empty settings struct and otherwise unused.
        /// </summary>
        public void Execute(Context context, ModelAsset model, Diagnostic.Report.FileReport report) =>
            Execute((PostProcessSettings)context.settings, model, report);


        private void Execute(PostProcessSettings settings, ModelAsset model, Diagnostic.Report.FileReport report)
        {
            using var profScope = s_ProfExecute.Auto();
            using var importStep =
                report.AddImportStep($"Post processed by {PPUtils.GetPostProcessorString(GetType())} - Import settings: {settings.ToJSONString()}");
            {
                foreach (var m in model.instance.models)
                {
                    if (m.name.EndsWith("_eyeLeft") || m.name.EndsWith("_eyeRight"))
                    {
                        var pos = m.GetAttribute<float3>(VertexAttribute.Position);
                        // Creates a Float32 x3 TexCoord1 stream if the model lacks one, otherwise
                        // reuses and overwrites it.
                        var normal = m.AddOrGetAttribute<float3>(VertexAttribute.TexCoord1, VertexAttributeFormat.Float32, 3);

                        // The box is seeded with the first vertex so the min/max loop needs no
                        // sentinel values.
                        float3 min = pos[0];
                        float3 max = pos[0];
                        foreach (var v in pos)
                        {
                            min = math.min(min, v);
                            max = math.max(max, v);
                        }

                        // Uses the midpoint of the axis-aligned box, not the vertex average; for
                        // min (0,0,0) and max (2,2,2) the center is (1,1,1), and a vertex at
                        // (2,1,1) gets (0.5,0,0).
                        var center = (min + max) / 2.0f;
                        for (int i = 0, c = pos.Length; i < c; ++i)
                        {
                            normal[i] = math.normalize(pos[i] - center) * 0.5f;
                        }
                    }
                }
            }
        }
    }
}
