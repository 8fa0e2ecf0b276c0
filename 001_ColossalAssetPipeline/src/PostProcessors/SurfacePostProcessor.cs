/*
 * Picks the final material template for each model surface, then adjusts the surface's properties
 * and keywords to suit that template. When the settings ask for neither alpha nor alpha clip, it
 * can detect alpha clipping itself by drawing the model's UV triangles over the base color texture
 * in a Burst job, looking for pixels whose alpha is 128 or less. The chosen template then decides
 * which properties are removed, which textures repeat and which warnings are logged. The order of
 * steps matters: detection must come before template choice, which must come before the
 * per-template cleanup, the _BumpMap rename and the properties from settings.
 */
using System;
using System.Collections.Generic;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.IO;
using Colossal.Json;
using Colossal.Mathematics;
using Colossal.PSI.Common;
using Colossal.AssetPipeline.PostProcessors.Emissive;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors
{
    public class SurfacePostProcessor : IModelSurfacePostProcessor, ISettingable
    {
        /// <summary>
        /// Import options for one surface; the default values leave the detected or existing
        /// template in charge.
        /// </summary>
        public struct PostProcessSettings : ISettings
        {
            //skip to use inspector value
            public string materialTemplate;

            //other properties
            public bool needsAlpha;
            public bool needsAlphaClip;
            public bool doubleSided;
            public int sortingPriority ;
            public Dictionary<string, float> floatProperties;
            public Dictionary<string, Color> colorProperties;
            public List<string> keywords;

            /// <summary>
            /// materialTemplate is not set here, so it stays null and Execute falls back to
            /// GetMaterialTemplate; the null collections are skipped by ApplySurfaceProperties.
            /// </summary>
            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings
                {
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                    sortingPriority = 0,
                    floatProperties = null,
                    colorProperties = null,
                    keywords = null,
                };
            }
        }

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        public int priority => -10000;

        /// <summary>
        /// Returns true with no checks, so every surface offered to this post-processor is
        /// processed.
        /// </summary>
        public bool ShouldExecute(Context context, ModelAsset model, int modelIndex, Surface surface)
        {
            return true;
        }

        public void Execute(Context context, ModelAsset model, int modelIndex, Surface surface, (Report, Report.Asset, Report.FileReport, Report.AssetData) report) {
            // Unboxes the stored settings; if they hold any other type, this cast throws instead
            // of running.
            Execute((PostProcessSettings)context.settings, model, modelIndex, surface, report);
        }

        public void Execute(PostProcessSettings settings, ModelAsset model, int modelIndex, Surface surface, (Report, Report.Asset, Report.FileReport, Report.AssetData) report) {
                // settings is a struct passed by value, so setting needsAlphaClip below changes
                // only this call's copy, and that copy drives both the template choice and the
                // closing alpha warning.
                using var profTotal = s_ProfExecute.Auto();
                using var step = report.AddImportStep(
                    $"Post processed by {PPUtils.GetPostProcessorString(GetType(), true)} - Import settings: {settings.ToJSONString()}");
                var template = surface.template;
                //special case to auto detect alpha clip
                if (template != null && template != SurfaceTemplates.CharacterBody
                    && template != SurfaceTemplates.CharacterHead && !settings.needsAlpha &&
                    !settings.needsAlphaClip && surface.HasProperty("_BaseColorMap"))
                {
                    // Fetched before the branch but only read by the texture scan; an _AlphaMask
                    // alone is enough to choose clipping without any scan.
                    var baseColorTexture = surface.GetTextureProperty<TextureImporter.Texture>("_BaseColorMap");
                    if (surface.HasProperty("_AlphaMask"))
                    {
                        settings.needsAlphaClip = true;
                    }
                    else
                    if (model != null && //when converting NetPieceSurfaceBuilder passes the modelindex as null
                        baseColorTexture.hasAlpha)
                    {
                        // Scans only when the texture has alpha; otherwise needsAlphaClip stays
                        // false.
                        settings.needsAlphaClip = DetectModelNeedsAlphaClip(step, model.instance[modelIndex], baseColorTexture);
                    }
                }

                // A materialTemplate set in the settings replaces the template outright and skips
                // GetMaterialTemplate, including the alpha-based choice.
                surface.template = settings.materialTemplate ?? GetMaterialTemplate(settings, surface.template);
                // A sortingPriority of 0 means no sort property is added.
                if (settings.sortingPriority != 0)
                {
                     surface.AddProperty("_TransparentSortPriority", settings.sortingPriority);
                }

                if (surface.template == null)
                {
                    throw new Exception($"Material {surface.name} has no material preset");
                }

                // For both net composition templates, all textures are set to repeat. When a
                // _WorldspaceAlbedo texture is present, its alpha is also checked against whether
                // the template is the cutout one, and a mismatch logs a warning.
                if (surface.template == SurfaceTemplates.NetCompositionMeshLit
                    || surface.template == SurfaceTemplates.NetCompositionMeshLitCutout)
                {
                    //populate netcomp atlases, the shader doesn't have sampler settings
                    foreach (var pair in surface.textures)
                    {
                        pair.Value.wrapMode = TextureWrapMode.Repeat;
                    }

                    if (surface.HasProperty("_WorldspaceAlbedo"))
                    {
                        var texture = surface.GetTextureProperty<TextureImporter.Texture>("_WorldspaceAlbedo");
                        if (texture.hasAlpha && surface.template == SurfaceTemplates.NetCompositionMeshLit)
                        {
                            step.AddWarning($"{texture.sourceAsset.fileName} uses alpha but material NetCompositionMeshLit is not set to cutout.");
                        }

                        if (!texture.hasAlpha && surface.template == SurfaceTemplates.NetCompositionMeshLitCutout)
                        {
                            step.AddWarning($"{texture.sourceAsset.fileName} doesn't have alpha but material NetCompositionMeshLit is set to cutout.");
                        }
                    }
                }

                // _BumpMap is removed here too, so for this template ReplaceStandardProperties
                // later finds nothing to rename.
                if (surface.template == SurfaceTemplates.HairApproximateDyed)
                {
                    //ignore standard properties
                    surface.RemoveProperty("_BaseColor");
                    surface.RemoveProperty("_BaseColorMap");
                    surface.RemoveProperty("_MaskMap");
                    surface.RemoveProperty("_ControlMask");
                    surface.RemoveProperty("_BumpMap");
                    surface.RemoveProperty("_BaseMap");
                    surface.RemoveProperty("_NormalMap");
                }
                // Every character template loses AO, specular and control mask maps; only the
                // mouth keeps _MaskMap, and the eye also loses its base color and normal maps.
                if (surface.template == SurfaceTemplates.CharacterBody ||
                    surface.template == SurfaceTemplates.CharacterHead ||
                    surface.template == SurfaceTemplates.CharacterEye ||
                    surface.template == SurfaceTemplates.CharacterEyelashes ||
                    surface.template == SurfaceTemplates.CharacterMouth )
                {
                    surface.RemoveProperty("_AmbientOcclusionMap");
                    surface.RemoveProperty("_SpecularMap");
                    surface.RemoveProperty("_ControlMask");
                    if (surface.template != SurfaceTemplates.CharacterMouth)
                    {
                        surface.RemoveProperty("_MaskMap");
                    }
                    if (surface.template == SurfaceTemplates.CharacterEye)
                    {
                        //_BaseColor and _BaseColorMap are not in the HDRP templates, as we use a custom eyeball shader here
                        surface.RemoveProperty("_BaseColorMap");
                        surface.RemoveProperty("_NormalMap");
                    }
                }

                if (surface.template == SurfaceTemplates.CharacterGenericTransparent)
                {
                    surface.RemoveProperty("_BaseColorMap");
                    surface.RemoveProperty("_MaskMap");
                    surface.RemoveProperty("_ControlMask");
                    surface.RemoveProperty("_NormalMap");
                }

                if (surface.template == SurfaceTemplates.CharacterEyelashes)
                {
                    surface.AddProperty("_TransparentSortPriority", -2);
                }

                // Window surfaces get repeat wrapping on all of their textures, the same as the
                // net composition case.
                if (surface.template == SurfaceTemplates.Windows)
                {
                    foreach (var pair in surface.textures)
                    {
                        pair.Value.wrapMode = TextureWrapMode.Repeat;
                    }
                }

                // The rename runs after the template cleanup, and the properties from settings are
                // applied last, so they are added after every other change.
                ReplaceStandardProperties(surface);
                ApplySurfaceProperties(settings, surface);

                //notify user when alpha info looks off. Assume that the source asset means to use alpha, but the texture bitmap doesn't have it
                if (surface.HasProperty("_BaseColorMap") && !surface.HasProperty("_AlphaMask"))
                {
                    // The scan above runs only when the texture has alpha and _AlphaMask skips
                    // this block, so this warning can only come from alpha that the settings asked
                    // for.
                    var baseTexture = surface.GetTextureProperty<TextureImporter.Texture>("_BaseColorMap");
                    if (!baseTexture.hasAlpha)
                    {
                        if (settings.needsAlpha || settings.needsAlphaClip)
                        {
                            step.AddWarning($"{baseTexture.sourceAsset.fileName} needs alpha but there is none: file alpha channel {baseTexture.info.containsAlpha} actual alpha: {baseTexture.hasAlpha}");
                        }
                    }
                }
        }

        /// <summary>
        /// Called once for each pixel covered by a triangle. It reads byte 3 of the 4-byte RGBA
        /// pixel; for example, x=5, y=2 at width 64 gives idx 133 and alpha byte 535. Any alpha of
        /// 128 or less sets the shared flag.
        /// </summary>
        [BurstCompile]
        struct DetectModelNeedsAlphaClipShader : TriangleRaster.IShader
        {
            public int m_TextureWidth;
            public int m_TextureHeight;

            [NativeDisableParallelForRestriction] public NativeArray<byte> m_TextureData;

            /// <summary>
            /// Points to a bool owned by DetectModelNeedsAlphaClip. Parallel workers only ever
            /// write true, so concurrent writes all store the same value.
            /// </summary>
            [NativeDisableUnsafePtrRestriction] public unsafe bool* m_UsesAlpha;

            public unsafe void Execute(int x, int y, int yTimesWidth)
            {
                var idx = yTimesWidth + x;

                var a = m_TextureData[idx * 4 + 3];

                if (a <= 128)
                {
                    *m_UsesAlpha = true;
                }
            }
        }

        /// <summary>
        /// Runs once per triangle. Workers check the shared flag before drawing, so once a low
        /// alpha is found, the remaining triangles return early.
        /// </summary>
        [BurstCompile]
        struct DetectModelNeedsAlphaClipJob : IJobParallelFor
        {
            public DetectModelNeedsAlphaClipShader m_Shader;

            [NativeDisableParallelForRestriction] public NativeArray<int> m_IndexBuffer;

            [NativeDisableParallelForRestriction] public NativeArray<float2> m_UVs;

            public unsafe void Execute(int index)
            {
                if (*m_Shader.m_UsesAlpha)
                {
                    return;
                }

                // Indices come in triplets; for example, triangle 4 reads entries 12, 13 and 14.
                var vi0 = m_IndexBuffer[index * 3 + 0];
                var vi1 = m_IndexBuffer[index * 3 + 1];
                var vi2 = m_IndexBuffer[index * 3 + 2];

                var p0 = m_UVs[vi0];
                var p1 = m_UVs[vi1];
                var p2 = m_UVs[vi2];

                // Passes the raw UVs and texture size; TriangleRaster decides which pixels are
                // covered and calls the shader for each one.
                TriangleRaster.DrawTriangle(m_Shader, m_Shader.m_TextureWidth, m_Shader.m_TextureHeight, p0, p1, p2);
            }
        }

        /// <summary>
        /// Property names that the code removes; ReplaceStandardProperties renames _BumpMap to
        /// _NormalMap.
        /// </summary>
        static class IncorrectStandardProperties
        {
            public const string kBumpMap = "_BumpMap";
            public const string kBaseMap = "_BaseMap";
            public const string kSpecularMap = "_SpecularMap";
            public const string kAmbientOcclusionMap = "_AmbientOcclusionMap";
        }

        readonly static ProfilerMarker s_ProfExecute = new ProfilerMarker($"{nameof(SurfacePostProcessor)}.Execute");
        readonly static ProfilerMarker s_ProfDetectAlphaClip = new ProfilerMarker($"{nameof(SurfacePostProcessor)}.DetectAlphaClip");

        /// <summary>
        /// Returns false with a warning when the model or texture is null, when the format is not
        /// 8-bit RGBA (the shader assumes 4 bytes per pixel) or when UV0 is missing. It returns
        /// false without a warning when UV0 is not two 32-bit floats.
        /// </summary>
        unsafe bool DetectModelNeedsAlphaClip(Report.ImportStep step, ModelImporter.Model model, TextureImporter.ITexture texture)
        {
            if (model == null || texture == null)
            {
                step.AddWarning($"{nameof(DetectModelNeedsAlphaClip)}: can't detect, model or texture is null");
                return false;
            }

            if (texture.rawFormat != GraphicsFormat.R8G8B8A8_SRGB && texture.rawFormat != GraphicsFormat.R8G8B8A8_UNorm)
            {
                step.AddWarning($"{nameof(DetectModelNeedsAlphaClip)}: can't detect, texture of non-standard format {texture.rawFormat}");
                return false;
            }

            if (!model.HasAttribute(VertexAttribute.TexCoord0))
            {
                step.AddWarning($"{nameof(DetectModelNeedsAlphaClip)}: can't detect, model {model.name} has no UV0");
                return false;
            }

            var uvs = model.GetAttributeData(VertexAttribute.TexCoord0);
            if (uvs.format != VertexAttributeFormat.Float32 || uvs.dimension != 2)
            {
                return false;
            }

            // The profiler scope covers only the job setup and run, not the checks above.
            using var autoScope = s_ProfDetectAlphaClip.Auto();

            // The job writes through a pointer to this local. That is valid because Complete
            // blocks before the method returns.
            var hasAlpha = false;
            var job = new DetectModelNeedsAlphaClipJob
            {
                m_Shader = new DetectModelNeedsAlphaClipShader
                {
                    m_TextureData = texture.GetRawMipData(0, 0),
                    m_TextureWidth = texture.width,
                    m_TextureHeight = texture.height,
                    m_UsesAlpha = &hasAlpha,
                },
                m_IndexBuffer = model.indices,
                m_UVs = uvs.data.Reinterpret<float2>(sizeof(byte)),
            };
            // One work item per triangle, in batches of 16; for example, 3000 indices give 1000
            // triangles. Complete waits for all of them before hasAlpha is read.
            job.Schedule(model.indexCount / 3, 16, default).Complete();
            return hasAlpha;
        }

        //Note: sure you want to use this? for one of these maybe it's better to use a composed template
        //and set up the property on it's json instead of adding it via editor code
        void ApplySurfaceProperties(PostProcessSettings settings, Surface surface)
        {
            if (settings.floatProperties != null)
            {
                foreach (var pair in settings.floatProperties)
                {
                    surface.AddProperty(pair.Key, pair.Value);
                }
            }

            if (settings.colorProperties != null)
            {
                foreach (var pair in settings.colorProperties)
                {
                    surface.AddProperty(pair.Key, pair.Value);
                }
            }

            if (settings.keywords != null)
            {
                foreach (var keyword in settings.keywords)
                {
                    surface.AddKeyword(keyword);
                }
            }
        }

        void ReplaceStandardProperties(Surface surface)
        {
            // Copies the texture to _NormalMap before removing _BumpMap, so the texture is kept
            // under the new name.
            if (surface.HasProperty(IncorrectStandardProperties.kBumpMap))
            {
                surface.AddProperty("_NormalMap", surface.GetTextureProperty(IncorrectStandardProperties.kBumpMap));
                surface.RemoveProperty(IncorrectStandardProperties.kBumpMap);
            }
        }

        /// <summary>
        /// Keeps any template outside the Default family, except that CharacterDeformable becomes
        /// its cutout variant when clipping is needed. Null or Default-family templates are rebuilt
        /// from the flags, with clip taking precedence over alpha. For example, doubleSided with
        /// both flags set gives DefaultCutoutDoubleSided. DefaultDoubleSided is not in this list,
        /// so a surface that already uses it is returned unchanged.
        /// </summary>
        string GetMaterialTemplate(PostProcessSettings settings, string template)
        {
            if (template != null && template != SurfaceTemplates.Default && template != SurfaceTemplates.DefaultGlass
                && template != SurfaceTemplates.DefaultGlassDoubleSided && template != SurfaceTemplates.DefaultCutout
                && template != SurfaceTemplates.DefaultCutoutDoubleSided)
            {
                //preset has been set already, skip
                if (template == SurfaceTemplates.CharacterDeformable && settings.needsAlphaClip)
                {
                    return SurfaceTemplates.CharacterDeformableCutout;
                }

                return template;
            }

            if (settings.doubleSided)
            {
                if (settings.needsAlphaClip)
                {
                    return SurfaceTemplates.DefaultCutoutDoubleSided;
                }

                if (settings.needsAlpha)
                {
                    return SurfaceTemplates.DefaultGlassDoubleSided;
                }

                return SurfaceTemplates.DefaultDoubleSided;
            }

            if (settings.needsAlphaClip)
            {
                return SurfaceTemplates.DefaultCutout;
            }

            if (settings.needsAlpha)
            {
                return SurfaceTemplates.DefaultGlass;
            }

            return SurfaceTemplates.Default;
        }
    }
}
