/*
 * Appends an impostor LOD to a model's LOD list by baking the first LOD into a simplified mesh and
 * a generated texture set. The interface Execute hands the work to the main thread and blocks
 * until it ends. It then looks up a pipeline asset, which exists only for paths recognised as
 * trees; without one it only adds a warning. The core Execute builds a GameObject from asset[0]
 * and maps the pipeline's source shaders to baking materials. Create then computes bounds, camera
 * snapshots, a mesh and a baked material. Keywords, three properties and the generated textures
 * are copied into a new Surface, the mesh becomes a Model, and a LOD indexed by the previous count
 * is appended, with report entries for the surface, each texture and the geometry.
 */
using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using static Colossal.AssetPipeline.Importers.ModelImporter;
using static Colossal.AssetPipeline.Importers.TextureImporter;
using Colossal.AssetPipeline.Native.Burst;
using Colossal.Json;
using Colossal.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    public class ImpostorPostProcessor : IGeometryPostProcessor, ISettingable
    {
        public struct ImpostorSettings : ISettings
        {
            public bool hemiSpherical; // One or full sphere
            public int frames; // Columns and Rows (frames x frames)
            public bool tightBounds; // If true the bounds are tightened by few percent
            public float tightMesh; // If > 0.0f the mesh is a tight mesh with a maximum of this delta error value
            public int resolution;
            public int dilate;
            
            /// <summary>
            /// Defaults bake a hemisphere from 10 x 10 = 100 views with tightened bounds, a tight
            /// mesh with error tolerance 1.0, resolution 2048 and dilate 16.
            /// </summary>
            public static ImpostorSettings GetDefault()
            {
                ImpostorSettings ret = new ImpostorSettings();
                ret.hemiSpherical = true;
                ret.frames = 10;
                ret.tightBounds = true;
                ret.tightMesh = 1.0f;
                ret.resolution = 2048;
                ret.dilate = 16;
                
                return ret;
            }
        }
        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("ImpostorsPostProcessor.Execute");

        public ISettings GetDefaultSettings()
        {
            return ImpostorSettings.GetDefault();
        }

        /// <summary>
        /// ShouldExecute returns true unconditionally, so every asset handed to this processor is
        /// baked.
        /// </summary>
        public int priority => -100;
        
        public bool ShouldExecute(Context context, List<LOD> asset)
        {
            return true;
        }

        /// <summary>
        /// Dispatch followed by Wait blocks the calling thread until the main-thread work finishes,
        /// because Resources.Load and the creation of GameObjects, meshes and textures must run on
        /// Unity's main thread.
        /// </summary>
        public void Execute(Context context, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
        {
            context.mainThreadDispatcher.Dispatch(() => Execute_MainThread(context, asset, report)).Wait();
        }
        
        private void Execute_MainThread(Context context, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
        {
            // A null pipeline means the path is not a tree or the resource failed to load; the
            // asset is then left without an impostor LOD and only warned about.
            var pipeline = GetPipelineAssetFor(context.assetRootPath);
            if (pipeline != null)
                Execute((ImpostorSettings)context.settings, context.assetRootPath, t =>
                {
                    context.onDebugOutputTexture?.Invoke(context.assetRootPath, t);
                }, pipeline, asset, report);
            else
                report.Item2.AddWarning($"No impostor pipeline found for {context.assetRootPath}");
        }

        /// <summary>
        /// Returns null for any path that is not a tree, so only trees get the
        /// Impostors/TreesPipeline resource.
        /// </summary>
        private ImpostorPipelineAsset GetPipelineAssetFor(string rootPath)
        {
            ImpostorPipelineAsset pipelineAsset = null;
            
            if (Constants.Asset.IsTree(rootPath))
            {
                pipelineAsset = Resources.Load<ImpostorPipelineAsset>($"Impostors/TreesPipeline");
            }

            return pipelineAsset;
        }

        /// <summary>
        /// Create sets mesh, localRotation and sphericalshot itself; Execute later reads material
        /// and textures, which Create does not assign directly.
        /// </summary>
        public class GeneratedAssets
        {
            public Mesh mesh;
            public Material material;
            public Texture2D[] textures;
            public SphericalShot sphericalshot;
            public Quaternion localRotation;
            public bool isImpostor;
        }
        
        /// <summary>
        /// Runs the impostor generation and material generation for the provided object.
        /// </summary>
        /// <param name="rootGameObject">The source object hierarchy</param>
        public static GeneratedAssets Create(
            BakeMaterials bakeMaterials,
            GameObject rootGameObject,
            ImpostorSettings bakingSettings, // Part of the asset postprocess settings
            ImpostorRenderingSettings renderSettings, // Part of the target shader
            Dictionary<Shader, Material> userShaderBindings, // User overrides for shader to material
            Quaternion rotate, // Objects root rotation (Prefab)
            System.Action<UnityEngine.Texture> onDebugOutputTexture = null
        )
        {
            Renderer[] renderers = rootGameObject.GetComponentsInChildren<Renderer>();
            // The translation is applied first, then the rotation, so the root's position becomes
            // the origin; with an identity rotation a root at (5,0,0) maps a point at (5,1,0) to
            // (0,1,0).
            Matrix4x4 view = Matrix4x4.Rotate(rotate) * Matrix4x4.Translate(-rootGameObject.transform.position);

            var generatedAssets = new GeneratedAssets();
            // The baking scene is disposed when this block ends, so bounds, mesh and material
            // baking must all happen inside it.
            using (BakingScene bakingScene = new BakingScene(rootGameObject, renderers, view))
            {
                BoundingSphere computeBounds = bakingSettings.tightBounds ? 
                    BoundsCalculator.GetBoundingSphereTight(renderers, view, 1.05f) : 
                    BoundsCalculator.GetBoundingSphere(renderers, view);
                // The radius sets how far each snapshot camera sits from the center, so a zero
                // radius would put every camera on the center point.
                Debug.Assert(computeBounds.radius > 0.0f);
                
                // Create spherical shot for the mesh(s)
                SphericalShot sphericalShot = Octahedral.CreateSphericalshot(computeBounds.position, computeBounds.radius, bakingSettings.frames, bakingSettings.hemiSpherical);
                sphericalShot.sphereBounds = computeBounds;
                
                // Create a mesh if we want a tight or a billboard mesh
                var mesh = bakingSettings.tightMesh > 0.0f
                    ? BakeMesh.CreateTightMesh(bakingScene, computeBounds, bakingSettings.tightMesh, 2,
                        onDebugOutputTexture)
                    : BakeMesh.CreateBillboardMesh(computeBounds);
                
                generatedAssets.mesh = mesh;
                // Stores the inverse of the view rotation so the result can be turned back to the
                // object's frame.
                generatedAssets.localRotation = Quaternion.Inverse(rotate);
                generatedAssets.sphericalshot = sphericalShot;

                bakeMaterials.GenerateMaterialImpostor(bakingScene, bakingSettings, renderSettings, generatedAssets, userShaderBindings);
            }
            
            return generatedAssets;
        }

        /// <summary>
        /// Copies triangle indices and vertex positions into Persistent native arrays that are
        /// passed to the Model and not freed here. Positions become a single Float32 x3 position
        /// stream, and every submesh descriptor is copied with its bounds replaced by the given
        /// bounds.
        /// </summary>
        private unsafe Model CreateModel(string name, Mesh mesh, UnityEngine.Bounds bounds)
        {
            var triangles = mesh.triangles;
            var positions = mesh.vertices;
            
            var indices = new NativeArray<int>(triangles.Length, Allocator.Persistent);
            // Pins the managed index array so its memory can be block-copied into the native
            // array.
            fixed (void* src = triangles.ToArray())
            {
                UnsafeUtility.MemCpy(indices.GetUnsafePtr(), src, triangles.Length * UnsafeUtility.SizeOf<int>());
            }
            
            // float3 and Vector3 are both three packed floats (12 bytes), so a raw copy is valid;
            // 100 vertices copy 1200 bytes.
            int stride = UnsafeUtility.SizeOf<float3>();
            var vertices = new NativeArray<float3>(positions.Length, Allocator.Persistent);
            fixed (void* src = positions)
            {
                UnsafeUtility.MemCpy(vertices.GetUnsafePtr(), src, positions.Length * stride);
            }

            Model.VertexData[] vertexDatas = new[]
            {
                new Model.VertexData(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, vertices.Reinterpret<byte>(stride))
            }; 

            var subMeshes = new SubMeshDescriptor[mesh.subMeshCount];
            for (var i = 0; i < subMeshes.Length; i++)
            {
                subMeshes[i] = mesh.GetSubMesh(i);
                subMeshes[i].bounds = bounds;
            }

            var model = new Model(name, Matrix4x4.identity, positions.Length, indices, vertexDatas, subMeshes, -1, null);
            return model;
        }


        public void Execute(ImpostorSettings settings, string assetRootPath, System.Action<UnityEngine.Texture> onDebugOutputTexture, ImpostorPipelineAsset pipeline, List<LOD> asset, (Report, Report.Asset, Report.AssetData, Report.AssetData[]) report)
        {
            using var profScope = s_ProfExecute.Auto();
            
            // The import step is disposed at method end, so everything below is recorded under it.
            using var importStep = report.AddImportStep($"Post processed by {PPUtils.GetPostProcessorString(GetType())} - Import settings: {settings.ToJSONString()}");
		    
            // Only the first LOD is used as the baking source; the GameObject is disposed when
            // Execute returns.
            using var templateGameObject = asset[0].ToGameObject(true);
            using var bakeMaterials = new BakeMaterials();

            Dictionary<Shader, Material> userShaderBindings = new Dictionary<Shader, Material>();
            foreach (var binding in pipeline.m_Baking)
            {
                // Dictionary.Add throws on a duplicate key, so two bindings for the same source
                // shader abort the bake.
                userShaderBindings.Add(binding.sourceShader, binding.bakingMaterial);
            }

            // Euler(0,0,0) is the identity rotation, so the view only translates and localRotation
            // comes out as identity.
            Quaternion rotate = Quaternion.Euler(new Vector3(0.0f, 0.0f, 0.0f));
            var output = Create(bakeMaterials, templateGameObject.root, settings, pipeline.m_Rendering, userShaderBindings, rotate, onDebugOutputTexture);

            // asset.Count is the index the new LOD will get; with three existing LODs the impostor
            // is index 3.
            var name = LOD.MakeName(asset[0].surfaces[0].name, asset.Count);

            var surface = new Surface(name, "VegImpostor");
            var dataReport = report.Item1.AddAssetData(name, typeof(Surface), false);
            
            // Add keywords
            foreach (var keyword in output.material.shaderKeywords)
            {
                // Only the two octahedral mapping keywords are carried over to the surface; any
                // other keyword on the baked material is dropped.
                if (keyword == "_IMPOSTORMAPPINGTYPE_OCTAHEDRAL")
                {
                    surface.AddKeyword("_IMPOSTORMAPPINGTYPE_OCTAHEDRAL");
                }

                if (keyword == "_IMPOSTORMAPPINGTYPE_HEMI_OCTAHEDRAL")
                {
                    surface.AddKeyword("_IMPOSTORMAPPINGTYPE_HEMI_OCTAHEDRAL");
                }
            }

            // Set hardcoded properties
            {
                // These three values are read from the baked material by name and copied as is, so
                // that material must define them.
                surface.AddProperty("_ImpostorFrames", output.material.GetFloat("_ImpostorFrames"));
                surface.AddProperty("_ImpostorSize", output.material.GetFloat("_ImpostorSize"));
                surface.AddProperty("_ImpostorOffset", output.material.GetVector("_ImpostorOffset"));
            }
            
            // Process textures we want to save
            foreach (var propertyName in output.material.GetTexturePropertyNames())
            {
                // Only Texture2D values also listed in output.textures are exported; textures that
                // were merely bound on the material are skipped.
                if (output.material.GetTexture(propertyName) is Texture2D texture)
                {
                    if (output.textures.Contains(texture))
                    {
                        // Prefixing with the surface name keeps texture names distinct per asset
                        // and LOD index.
                        var textureName = $"{name}{texture.name}";
                    
                        var debugOutput = $"{GetType().Name}/" + assetRootPath  + $"/{textureName}";
                        var textureAsset = TextureAsset.CreateDummy(textureName, debugOutput, false);
                        var texReport = report.Item2.AddFile(textureAsset);
                        dataReport.AddFile(textureAsset);
                        
                        using (var importStep2 = texReport.AddImportStep($"Generated by {PPUtils.GetPostProcessorString(GetType())}"))
                        {
                            var jsonTexture = new Importers.TextureImporter.Texture(textureName, debugOutput, texture);
                            jsonTexture.sourceAsset = textureAsset;
                            // Mips are computed with the clamp flag taken from the texture's own
                            // wrap mode, before block compression.
                            jsonTexture.ComputeMips(jsonTexture.wrapMode == TextureWrapMode.Clamp, false);
                            jsonTexture.CompressBC(3);
                        
                            var textureDataReport = report.Item1.AddAssetData(textureAsset.name, typeof(Importers.TextureImporter.Texture), true);
                            textureDataReport.AddFile(textureAsset);

                            // The exported texture is bound under the same property name it had on
                            // the baked material.
                            surface.AddProperty(propertyName, jsonTexture);
                        }
                    }
                }
            }

            var geometryName = LOD.MakeName(asset[0].name, asset.Count);
            var geoDataReport = report.Item1.AddAssetData(geometryName, typeof(Geometry), true);
            
            // Geometry and LOD
            using (var importStep2 = geoDataReport.AddImportStep($"Generated by {PPUtils.GetPostProcessorString(GetType())} - Import settings: {settings.ToJSONString()}"))
            {
                // The spherical shot's bounds become the bounds of every submesh in the model.
                Geometry generatedGeometry = new Geometry(new[] { CreateModel(geometryName, output.mesh, output.sphericalshot.bounds) });
            
                ModelAsset generatedModel =
                    ModelAsset.CreateDummy(geometryName, GetType().Name + "/" + assetRootPath + "/" + geometryName);
            
                var geoReportModel = report.Item2.AddFile(generatedModel);
                geoDataReport.AddFile(generatedModel);

                using (var importStep3 = geoReportModel.AddImportStep($"Generated by {PPUtils.GetPostProcessorString(GetType())} - Import settings: {settings.ToJSONString()}"))
                {
                    // The LOD is built with index asset.Count before Add, so its index matches its
                    // position at the end of the list.
                    LOD newLod = new LOD(generatedGeometry, new[] { surface }, asset.Count);
                    asset.Add(newLod);
                }
            }
        }
    }
}
