/*
 * Bakes emissive source textures into a generated four-channel texture and per-vertex light IDs
 * for the first model of a surface. Execute collects matching colour and ID textures as raw
 * pointers, scans every pixel to build the table of light layers, and marks UV coverage in a
 * stencil. It then gathers triangles into groups by shared lights and splits the groups that are
 * not simple. Each group is rasterized into the output while its layer indices are written into
 * the vertex colour attribute. The raster is smeared, dilated against the stencil, run through the
 * texture import settings and attached to the surface with its list of layers. Scratch buffers use
 * TempJob, are disposed by hand on the failed-collection and too-many-lights paths, and the output
 * raster is handed to the texture instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using static Colossal.AssetPipeline.Importers.TextureImporter;
using Colossal.AssetPipeline.Native;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Colossal.Json;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Texture = Colossal.AssetPipeline.Importers.TextureImporter.Texture;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    /// <summary>
    /// Registered as a surface post processor with priority 0 and a settings struct that carries no
    /// fields.
    /// </summary>
    public class EmissiveBakingPostProcessor : IModelSurfacePostProcessor, ISettingable
    {
        /// <summary>
        /// Holds no fields; GetDefault returns an empty instance so the context can hand back a
        /// settings object of this type for the cast in Execute.
        /// </summary>
        public struct PostProcessSettings : ISettings
        {
            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings()
                {
                };
            }
        }

        /// <summary>
        /// One profiler marker per phase of Execute; each is opened with Auto in a using scope, so
        /// the sample ends with its enclosing block.
        /// </summary>
        private static readonly ProfilerMarker s_ProfExecute = new("EmissiveBakingPostProcessor.Execute");
        private static ProfilerMarker s_ProfScanLights = new ProfilerMarker("EmissiveBakingPostProcessor.ScanLights");
        private static ProfilerMarker s_Stencil= new ProfilerMarker("EmissiveBakingPostProcessor.MarkStencil");
        private static ProfilerMarker s_Gather = new ProfilerMarker("EmissiveBakingPostProcessor.GatherTriangles");
        private static ProfilerMarker s_Complex = new ProfilerMarker("EmissiveBakingPostProcessor.ResolveComplex");
        private static ProfilerMarker s_Resolve = new ProfilerMarker("EmissiveBakingPostProcessor.Resolve");
        private static ProfilerMarker s_Final = new ProfilerMarker("EmissiveBakingPostProcessor.Final");

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        public int priority => 0;
        /// <summary>
        /// Runs only for modelIndex 0, and only when the surface holds at least one baking texture
        /// under the emissive map keys or the emissive ID keys.
        /// </summary>
        public bool ShouldExecute(Context context, ModelAsset model, int modelIndex, Surface surface)
        {
            bool shouldExecute = false;
            return (shouldExecute ||
                    surface.HasAnyBakingTexture(Constants.Material.kEmissiveMaps) ||
                    surface.HasAnyBakingTexture(Constants.Material.kEmissiveMapIDs)) &&
                modelIndex == 0;
        }

        /// <summary>
        /// Writes each group's light layers into the vertex colours of its triangles and rasterizes
        /// those triangles into rasterTarget. Slot i of the group's sorted light list becomes
        /// channel i of the vertex colour (the compact index from ScanLights) and of the shader's
        /// intensity and layer ID vectors, so a group uses at most four slots. Example: lights {3,
        /// 7} whose layers have indices 1 and 2 give vertex colour (1, 2, 0, 0), layer IDs (3, 7,
        /// 0, 0) and the two luminances as intensity.
        /// </summary>
        private static void RenderEmissivesTriangles(EmissiveLayers layerInfo, List<TriangleGroup> groups, List<Triangle> triangleList, 
            NativeArray<Color32> vertexLightIds, EmissiveSourceTextures source, int width, int height, 
            NativeArray<byte> rasterTarget, ref bool isShared)
        {
            // The byte raster holds four bytes per pixel and is viewed as one uint per pixel for
            // the shader.
            EmissiveResolve.ResolveShader resolveData = new()
                {source = source, rasterTarget = rasterTarget.Reinterpret<uint>(sizeof(byte)),};

            foreach(var group in groups)
            {
                // Empty slots keep a zero ID and an intensity of 1.
                Color32 lightList = new Color32();
                float4 strength = new float4(1.0f);
                Color32 layerList = new Color32();
                for (int i = 0; i < group.lights.Count; i++)
                {
                    byte layerID = group.lights[i];
                    // ID 0 stands for no light and leaves its slot empty.
                    if (layerID != 0)
                    {
                        var layer = layerInfo.layers[layerID];
                        // A group may only name layers that ScanLights found in the textures; any
                        // other ID throws.
                        if (!layer.IsValid)
                        {
                            throw new InvalidProgramException($"Layer ID {layerID} not found");
                        }

                        lightList[i] = layer.index;
                        strength[i] = layer.luminance;
                        layerList[i] = group.lights[i];
                    }
                }

                resolveData.intensity = strength;
                resolveData.layerID = layerList;
                
                // Every vertex of the group's triangles gets the same light list; a vertex shared
                // with another group keeps the list of whichever group is rendered last.
                foreach (var x in group.triangles)
                {
                    var triangle = triangleList[x];
                    vertexLightIds[triangle.index0] = lightList;
                    vertexLightIds[triangle.index1] = lightList;
                    vertexLightIds[triangle.index2] = lightList;

                    EmissiveResolve.ResolveShader.ExecuteBurst(ref resolveData, width, height, ref triangle.p0, ref triangle.p1, ref triangle.p2);
                }

            }
        }
        
        /// <summary>
        /// Writes the luminance of inColor divided by lightLuminance into one channel and keeps the
        /// other three channels of currentColor. Example: luminance 0.5 with lightLuminance 2 on
        /// channel 1 gives (r, 0.25, b, a). A channel outside 0 to 3 returns black.
        /// </summary>
        private static Color UpdateEmissiveMap(Color inColor, Color currentColor, int channel, float lightLuminance)
        {
            float value = (UnityEngine.Rendering.ColorUtils.Luminance(inColor) / lightLuminance);

            switch (channel)
            {
                case 0:
                {
                    return new Color(value, currentColor.g, currentColor.b, currentColor.a);
                }
                case 1:
                {
                    return new Color(currentColor.r, value, currentColor.b, currentColor.a);
                }
                case 2:
                {
                    return new Color(currentColor.r, currentColor.g, value, currentColor.a);
                }
                case 3:
                {
                    return new Color(currentColor.r, currentColor.g, currentColor.b, value);
                }
                default:
                {
                    return Color.black;
                }
            }
        }

        /// <summary>
        /// The phases run in a fixed order: layers must exist before rendering, complex groups must
        /// be split before vertex colours are written, and the smear and dilate read the finished
        /// raster.
        /// </summary>
        public void Execute(Context context, ModelAsset model, int modelIndex, Surface surface, (Report report, 
            Report.Asset assetReport, Report.FileReport reportEntry, Report.AssetData reportData) report)
        {
            using var _ = s_ProfExecute.Auto();

            // The cast relies on the context holding settings of this processor's type.
            var settings = (PostProcessSettings)context.settings;
            using var importStep = report.AddImportStep(
                $"Post processed by {PPUtils.GetPostProcessorString(GetType(), true)} - Import settings: {settings.ToJSONString()}");

            // Size, format and count mismatches are reported inside CollectBakingData; when no
            // colour texture is found it returns false without an error, for example on a surface
            // that has ID textures only.
            if(!CollectBakingData(
                surface, out var width, out var height, out var format, 
                out var textures, report.reportData))
            {
                // The ID and colour lists are allocated even when collecting fails.
                textures.colors.Dispose();
                textures.lightIds.Dispose();
                return;
            }
            
            EmissiveLayers layerInfo = ScanLights(width, height, textures);
            // Only the first instance is reached here, since ShouldExecute limits modelIndex to 0.
            ModelImporter.Model modelInst = model.instance[modelIndex];
            
            NativeArray<int> indices = modelInst.indices;
            // The bake works in the second UV set, which places each triangle in texture space.
            NativeArray<float2> uvData = modelInst.GetAttribute<float2>(VertexAttribute.TexCoord1);

            using var error = new ErrorTexture(surface.name, width, height, format);
            {
                // Four bytes per pixel for the RGBA raster and its smear copy, one byte per pixel
                // for the stencil.
                var rasterOutput = new NativeArray<byte>(width * height * 4, Allocator.TempJob);
                var smearOutput = new NativeArray<byte>(width * height * 4, Allocator.TempJob);
                var stencilTarget = new NativeArray<byte>(width * height, Allocator.TempJob);

                {
                    using var _1 = s_Stencil.Auto();
                    
                    EmissiveResolve.MarkStencilShader stencil;
                    stencil.stencilTarget = stencilTarget;
                    
                    // Indices are read as a triangle list, three per triangle, and each UV
                    // triangle marks the texels it covers in the stencil that BlitDilate later
                    // reads.
                    for(int i = 0; i < indices.Length; i += 3)
                    {
                        int a = indices[i];
                        int b = indices[i+1];
                        int c = indices[i+2];
                        
                        ref var p0 = ref uvData.Ref(a);
                        ref var p1 = ref uvData.Ref(b);
                        ref var p2 = ref uvData.Ref(c);
                        EmissiveResolve.MarkStencilShader.ExecuteBurst(ref stencil, width, height, ref p0, ref p1, ref p2);
                    }
                }
                
                List<TriangleGroup> resultIndiv;
                List<Triangle> triangles;
                Dictionary<int, List<int>> neighbors;
                
                {
                    using var _1 = s_Gather.Auto();
                    
                    // GatherTriangles returns true on failure, here when a triangle gets too many
                    // lights. The native buffers are disposed before throwing because the disposal
                    // in the final block is never reached.
                    if (Helpers.GatherTriangles(textures, indices, uvData, width, height, out triangles,
                            out neighbors, error))
                    {
                        textures.colors.Dispose();
                        textures.lightIds.Dispose();
                        stencilTarget.Dispose();
                        smearOutput.Dispose();
                        rasterOutput.Dispose();
                        throw new InvalidProgramException($"Too many lights assigned to individual triangles, model {modelInst.name}");
                    }

                    // Groups are built from triangle adjacency, and invalid groups are dropped
                    // before their lights are merged.
                    Helpers.GatherTriangleGroups(triangles, neighbors, out resultIndiv);
                    resultIndiv.RemoveAll(item => !item.IsValid);

                    // Each group's light list becomes the sorted, duplicate-free union of its
                    // triangles' lights, so the slots in RenderEmissivesTriangles follow ascending
                    // layer ID. Example: triangles with lights {7, 3} and {3} give {3, 7}.
                    foreach (var group in resultIndiv)
                    {
                        foreach (var tri in group.triangles)
                        {
                            foreach (var light in triangles[tri].lights)
                            {
                                if (!group.lights.Contains(light))
                                {
                                    group.lights.Add(light);
                                }
                            }
                        }
                        group.lights.Sort();
                    }
                }
                
                {
                    using var _1 = s_Complex.Auto();

                    // Groups that are not simple are moved out of resultIndiv and split one by
                    // one, and the pieces are put back through PreserveOrdering; UpdateMesh then
                    // writes the edited mesh data into the model instance.
                    var separated = resultIndiv.Where(x => !x.IsSimple).ToList();
                    resultIndiv.RemoveAll(x => !x.IsSimple);

                    if (separated.Count > 0)
                    {
                        // Built only when at least one group needs splitting, so a model with only
                        // simple groups is not rewritten.
                        MeshData meshData = new MeshData(modelInst);

                        for (int i = 0; i < separated.Count; ++i)
                        {
                            TriangleGroup sourceGroup = separated[i];
                            Helpers.SortGroup(sourceGroup, neighbors, triangles);
                            List<TriangleGroup> results = new List<TriangleGroup>();
                            Helpers.SplitGroups(sourceGroup, triangles, meshData, indices.AsSpan(), results);
                            Helpers.PreserveOrdering(results, resultIndiv);
                        }

                        meshData.UpdateMesh(modelInst);
                    }
                }

                {
                    using var _1 = s_Resolve.Auto();

                    bool sharedColor = false;
                    bool needsPatch = sharedColor;
                    // A new attribute is cleared, so vertices not in any rendered group carry light
                    // ID 0.
                    var vertexColorIds = modelInst.AddOrGetAttribute<Color32>(VertexAttribute.Color, 4, 
                        NativeArrayOptions.ClearMemory);
                    RenderEmissivesTriangles(layerInfo, resultIndiv, triangles, vertexColorIds, textures, 
                        width, height, rasterOutput, ref sharedColor);

                    if (needsPatch && !sharedColor)
                    {
                        RenderEmissivesTriangles(layerInfo, resultIndiv, triangles, vertexColorIds, textures,
                            width, height, rasterOutput, ref sharedColor);
                    }
                    // Smear copies the raster into smearOutput, then dilate writes back into
                    // rasterOutput using the stencil, so the final image ends in rasterOutput,
                    // which becomes the texture's first mip.
                    EmissiveResolve.BlitSmear(width, height, rasterOutput.Reinterpret<uint>(1),
                        smearOutput.Reinterpret<uint>(1));
                    EmissiveResolve.BlitDilate(width, height, smearOutput.Reinterpret<uint>(1), 
                        rasterOutput.Reinterpret<uint>(1), stencilTarget);
                }

                {
                    using var _1 = s_Final.Auto();
                    
                    // Every scratch buffer except rasterOutput is released here; rasterOutput is
                    // added to the texture's mips and this method does not dispose it.
                    textures.colors.Dispose();
                    textures.lightIds.Dispose();
                    
                    error.Dispose();
                    stencilTarget.Dispose();
                    smearOutput.Dispose();

                    // The generated texture is named after the model, given a path under this post
                    // processor's name and the asset root, and registered as a dummy asset in the
                    // file and asset reports.
                    var name = $"{model.name}_Emissive";
                    var path = $"{GetType().Name}/{context.assetRootPath}/{name}";
                    TextureAsset asset = TextureAsset.CreateDummy(name, path, true);
                    var fileReport = report.assetReport.AddFile(asset);
                    report.reportData.AddFile(asset);
                    // Import settings are looked up for the generated file name as if
                    // DefaultTextureImporter imported it, so the usual per-file texture options
                    // apply to the baked result.
                    var importSettings = context.globalSettings.GetImportSettings<DefaultTextureImporter.ImportSettings>(
                        asset.fileName, ImporterCache.GetInstance<DefaultTextureImporter>(), fileReport);
                    using var textureImportStep =
                        fileReport.AddImportStep($"Generated by {PPUtils.GetPostProcessorString(GetType(), true)} - Import settings: {settings.ToJSONString()}+{importSettings.ToJSONString()}");
                    Texture dest =new Colossal.AssetPipeline.Importers.TextureImporter.Texture(name, path, 0,
                        !importSettings.linearTexture);

                    // Describes the raw buffer as four 8-bit channels with alpha, matching the
                    // four bytes per pixel of rasterOutput.
                    dest.info = new NativeTextures.ImageFileInfo()
                    {
                        width = width,
                        height = height,
                        channels = 4,
                        bpp = 8,
                        containsAlpha = 1,
                        fileFormat = NativeTextures.ImageFileFormat.Unknown
                    };
                    
                    dest.sourceAsset = asset;

                    var texture = dest;
                    texture.rawMips.Add(rasterOutput);
                    // The optional conversions run in this order, so mips are computed after any
                    // channel or bit-depth change and BC compression comes last.
                    if (importSettings.singleChannel)
                    {
                        texture.ConvertToSingleChannel();
                    }

                    if (importSettings.keep16Bit)
                    {
                        texture.Ensure16BitsPerChannel();
                    }

                    if (importSettings.computeMips)
                    {
                        texture.ComputeMips(true, false);
                    }

                    if (importSettings.compressBC)
                    {
                        texture.CompressBC(importSettings.compressionEffort,
                            importSettings.overrideCompressionFormat);
                    }

                    report.report.AddAssetData(asset.name, typeof(Texture), true).AddFile(asset);
                    
                    // The baked texture and the procedural emissive keyword are added to the
                    // surface together.
                    surface.AddProperty(Constants.Material.BakedEmissive, texture);
                    surface.AddKeyword(Constants.Material.Keyword.kEmissiveProcedural);
                }
                
                // Each valid layer is published with its raw ID as layerId, while the vertex
                // colours carry the compact index; the colour's alpha is set to 1.
                for (int i = 0; i < (int)EmissiveLayers.MaxLayers; ++i)
                {
                    EmissiveLayerData layerInfoIter = layerInfo.layers[i];
                    if (layerInfoIter.IsValid)
                    {
                        surface.emissiveLayers.Add(new Surface.EmissiveLayer()
                        {
                            layerId = i,
                            color = new Color(layerInfoIter.color.x, layerInfoIter.color.y, layerInfoIter.color.z, 1f),
                            intensity = layerInfoIter.intensity,
                            luminance = layerInfoIter.luminance
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Appends every texture found under the given keys and enforces one shared width, height
        /// and format. A width and height of -1 mean nothing has been seen yet; because the caller
        /// passes the same refs to both calls, ID textures must also match the colour textures.
        /// Returns false after reporting a mismatch, or when no texture has been seen in this or an
        /// earlier call.
        /// </summary>
        private static bool CollectBakingData(Surface surface, IEnumerable<string> maps, ref int width, ref int height, ref GraphicsFormat format,
            ref List<Texture> emissiveColors,
            ReportBase report)
        {
            foreach (var key in maps)
            {
                Texture emissive = surface.GetBakingTexture(key);
                if (emissive != null)
                {
                    if (width == -1 && height == -1)
                    {
                        width = emissive.width;
                        height = emissive.height;
                        format = emissive.rawFormat;
                    }
                    else if (width != emissive.width || height != emissive.height || format != emissive.rawFormat)
                    {
                        report.AddError($"Width/Height/Format of EmissiveMaps did not match (width {width} vs {emissive.width}, height {height} vs {emissive.height}, format {format} vs {emissive.rawFormat})");
                        return false;
                    }

                    emissiveColors.Add(emissive);
                }
            }

            if (width < 0 || height < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the pointer lists read by ScanLights and the resolve shader. Both lists are
        /// allocated before any check, so the caller must dispose them even when this returns
        /// false.
        /// </summary>
        private static unsafe bool CollectBakingData(Surface surface, out int width, out int height, out GraphicsFormat format, out EmissiveSourceTextures textures, ReportBase report)
        {
            width = -1;
            height = -1;
            format = GraphicsFormat.None;
            textures.colors = new NativeList<IntPtr>(Allocator.TempJob);
            textures.lightIds = new NativeList<IntPtr>(Allocator.TempJob);

            var emissiveColors = new List<Texture>();
            var emissiveLights = new List<Texture>();

            bool hasColors = CollectBakingData(surface, Constants.Material.kEmissiveMaps, ref width, ref height, ref format, ref emissiveColors, report);
            bool hasIDs = CollectBakingData(surface, Constants.Material.kEmissiveMapIDs, ref width, ref height, ref format, ref emissiveLights, report);
            // With no ID textures at all, the ID call still returns true because the colour call
            // already set the size; that case is handled below.
            if (!(hasColors && hasIDs))
            {
                return false;
            }

            // Without ID textures every colour texture must have alpha, which then serves as its
            // ID channel; otherwise there must be one ID texture per colour texture, paired by
            // list order.
            if (emissiveLights.Count == 0)
            {
                bool hasAlpha = true;
                foreach (var color in emissiveColors)
                {
                    hasAlpha &= color.hasAlpha;
                }

                if (!hasAlpha)
                {
                    report.AddError($"Surface {surface} has no emissive IDs and no emissive alpha");
                    return false;
                }
            }
            else if (emissiveColors.Count != emissiveLights.Count)
            {
                report.AddError(
                    $"Surface {surface} amount of emissive textures ({emissiveColors.Count}) is not the same as ID textures ({emissiveLights.Count})");
                return false;
            }

            for (int i = 0; i < emissiveColors.Count; ++i)
            {
                // Only the top mip of each texture is baked.
                var emissive = emissiveColors[i].rawMips[0];

                textures.colors.Add((IntPtr)emissive.GetUnsafePtr());
                byte* idTex;
                if (emissiveLights.Count == 0)
                {
                    // A-Channel points to light own ID
                    idTex = (byte*)emissive.GetUnsafePtr() + 3;
                }
                else
                {
                    // With separate ID textures the pointer starts at the first byte of each
                    // pixel, so the ID is read from that first channel.
                    idTex = (byte*)emissiveLights[i].rawMips[0].GetUnsafePtr();
                }
                textures.lightIds.Add((IntPtr)idTex);
            }

            return true;
        }

        /// <summary>
        /// Walks every pixel of every texture pair; for each nonzero ID it adds the pixel's colour,
        /// with alpha replaced by that ID, to the layer table. Both pointers advance four bytes per
        /// pixel, so colour and ID textures are read as 4-byte data.
        /// </summary>
        private static unsafe EmissiveLayers ScanLights(int width, int height, EmissiveSourceTextures source)
        {
            using var _ = s_ProfScanLights.Auto();

            EmissiveLayers result = new EmissiveLayers();

            void* pLight = (void*)new IntPtr();
            void* pMask = (void*)new IntPtr();
            for (int i = 0; i < source.colors.Length; i++)
            {
                pLight = source.colors[i].ToPointer();
                pMask = source.lightIds[i].ToPointer();

                for (int j = 0, lenJ = width * height; j != lenJ; ++j)
                {
                    byte* maskPtr = (byte*)pMask;
                    Color32* lightPtr = (Color32*)pLight;
                    if (*maskPtr != 0)
                    {
                        var lightValue = *lightPtr;
                        lightValue.a = *maskPtr;
                        result.AddLight(lightValue);
                    }
                    pLight = lightPtr + 1;
                    pMask = maskPtr + 4;
                }
            }

            // Valid layers then get compact indices from 1 in ascending slot order, leaving 0 for
            // no light, and an intensity equal to the inverse of their luminance with a floor that
            // avoids division by zero. Example: valid layers 3 and 7 get indices 1 and 2;
            // luminance 0.25 gives intensity 4, and luminance 0 gives 1,000,000.
            byte dstIndex = 1;
            for(int i = 0; i < result.layers.Length; i++)
            {
                if (result.layers[i].IsValid)
                {
                    result.layers[i].index = dstIndex;
                    result.layers[i].intensity = 1.0f / math.max(result.layers[i].luminance, 0.000001f);
                    ++dstIndex;
                }
            }
                
            return result;
        }

    }
}
