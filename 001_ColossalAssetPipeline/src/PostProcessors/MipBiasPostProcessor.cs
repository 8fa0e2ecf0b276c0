/*
 * Copies the configured mip bias onto each texture it sees. ShouldExecute accepts every texture,
 * and Execute records an import step carrying the settings before writing the value.
 */
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.Core;
using Colossal.Json;
using Colossal.Logging;
using Colossal.Mathematics;
using Colossal.PSI.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors
{
    public class MipBiasPostProcessor : ITexturePostProcessor, ISettingable
    {
        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("MipBiasPostProcessor.Execute");
        
        public struct PostProcessSettings : ISettings
        {
            /// <summary>
            /// Copied unchanged onto TextureAsset.mipBias; the default is 0.
            /// </summary>
            public int mipBias;

            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings
                {
                    mipBias = 0
                };
            }
        }

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }
        
        public int priority => 0;

        public bool ShouldExecute(Context context, TextureAsset texture)
        {
            return true;
        }

        public void Execute(Context context, TextureAsset texture, Colossal.AssetPipeline.Diagnostic.Report.FileReport report)
        {
            // context.settings must hold this processor's settings struct; the unboxing cast
            // throws for anything else.
            Execute((PostProcessSettings)context.settings, texture, report);
        }
        
        public void Execute(PostProcessSettings settings, TextureAsset texture, Colossal.AssetPipeline.Diagnostic.Report.FileReport report)
        {
            using var profAuto = s_ProfExecute.Auto();
            // The import step is disposed when the method returns, after the bias has been set.
            using var ppStep = report.AddImportStep($"Post processed by {GetType().GetPostProcessorString()} - Import settings: {settings.ToJSONString()}");
            texture.mipBias = settings.mipBias;
        }
    }
}
