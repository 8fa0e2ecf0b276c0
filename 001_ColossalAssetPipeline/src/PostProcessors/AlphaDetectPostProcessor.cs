/*
 * Marks a texture as having alpha only when its top mip level really holds a non-opaque pixel.
 * ContainsAlpha checks the texture's header flags first. For 8- or 16-bit four-channel data it
 * then runs a Burst parallel job with one iteration per row. All rows share one flag that is only
 * ever set to true and lets the other rows return early. Execute wraps the check in a profiler
 * marker and an import step in the report.
 */
using System;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.Json;
using Unity.Burst;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Profiling;

namespace Colossal.AssetPipeline.PostProcessors
{
    public class AlphaDetectPostProcessor : ITexturePostProcessor, ISettingable
    {
        public struct PostProcessSettings : ISettings
        {
            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings();
            }
        }

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("AlphaDetectPostProcessor.Execute");

        public int priority => 0; // No sort order because no other postprocesser will need this field

        public bool ShouldExecute(Context context, TextureAsset texture)
        {
            return true;
        }

        /// <summary>
        /// context.settings must hold a boxed PostProcessSettings; a value of any other type makes
        /// the cast throw.
        /// </summary>
        public void Execute(Context context, TextureAsset texture, Report.FileReport report)
        {
            Execute((PostProcessSettings)context.settings, texture, report);
        }

        public void Execute(PostProcessSettings settings, TextureAsset texture, Report.FileReport report)
        {
            using(s_ProfExecute.Auto())
            using (report.AddImportStep($"Post processed by {PPUtils.GetPostProcessorString(GetType())} - Import settings: {settings.ToJSONString()}"))
            {
                texture.hasAlpha = ContainsAlpha(texture);
            }
        }

        private static unsafe bool ContainsAlpha(TextureAsset texture)
        {
            var info = texture.instance.info;
            // A header that reports no alpha, or a pixel layout without four channels, skips the
            // scan.
            if (info.containsAlpha == 0 || info.channels != 4)
            {
                return false;
            }

            bool hasAlpha = false;

            // bpp is read here as bits per channel: 8 means one byte per channel and 16 one
            // ushort. Any other value throws.
            switch (info.bpp)
            {
                case 8:
                {
                    var job = new AlphaDetectJob8
                    {
                        rgba = (byte*)texture.instance.rawMips[0].GetUnsafePtr(),
                        width = info.width,
                        height = info.height,
                        hasAlpha = &hasAlpha,
                    };
                    // The job runs in batches of 16 rows. Complete blocks until every row
                    // finishes, which keeps the pointer to the local hasAlpha valid while the jobs
                    // write to it.
                    job.Schedule(job.height, 16).Complete();
                    break;
                }
                case 16:
                {
                    var job = new AlphaDetectJob16
                    {
                        rgba = (ushort*)texture.instance.rawMips[0].GetUnsafePtr(),
                        width = info.width,
                        height = info.height,
                        hasAlpha = &hasAlpha,
                    };
                    job.Schedule(job.height, 16).Complete();
                    break;
                }
                default:
                {
                    throw new Exception($"Can't detect alpha of texture {texture.path}: unsupported bpp {info.bpp}");
                }
            }

            return hasAlpha;
        }

        [BurstCompile]
        private unsafe struct AlphaDetectJob8 : IJobParallelFor
        {
            [NativeDisableUnsafePtrRestriction] public byte* rgba;
            public int width;
            public int height;
            [NativeDisableUnsafePtrRestriction] public bool* hasAlpha;

            public void Execute(int index)
            {
                // Another row has already found alpha, so this row has nothing left to add.
                if (*hasAlpha)
                {
                    return;
                }
                // Rows are tightly packed at four channels per pixel. For width 4, row 2 starts 2
                // * 4 * 4 = 32 bytes in, and rgba[3] is that pixel's alpha.
                var rgba = this.rgba + (index * this.width) * 4;
                for (int x = 0; x < width; x++)
                {
                    // Any alpha below 255 counts, so one semi-transparent pixel is enough.
                    if (rgba[3] != 255)
                    {
                        *hasAlpha = true;
                        return;
                    }
                    rgba += 4;
                }
            }
        }

        [BurstCompile]
        private unsafe struct AlphaDetectJob16 : IJobParallelFor
        {
            [NativeDisableUnsafePtrRestriction] public ushort* rgba;
            public int width;
            public int height;
            [NativeDisableUnsafePtrRestriction] public bool* hasAlpha;

            public void Execute(int index)
            {
                if (*hasAlpha)
                {
                    return;
                }
                // Uses the same layout as the 8-bit job, but counted in ushort elements, with
                // opaque at 65535.
                var rgba = this.rgba + (index * this.width) * 4;
                for (int x = 0; x < width; x++)
                {
                    if (rgba[3] != ushort.MaxValue)
                    {
                        *hasAlpha = true;
                        return;
                    }
                    rgba += 4;
                }
            }
        }
    }
}
