/*
 * Turns an FBX file into engine model and animation data by passing the file bytes to a native
 * importer and copying what it reports into managed and persistent native buffers. Import reads
 * the file and loads a native scene. It then builds one model per mesh through ImportMesh in batch
 * mode, sorted by name, or imports mesh 0 and splits it by submesh, and frees the scene in a
 * finally block. ImportMesh copies indices and vertex attributes, checks each submesh range while
 * computing its bounds, and attaches blend shapes. It can also bake the scene's node animation
 * into a clip keyed to the mesh's bones. ImportAnimationData loads its own scene and returns
 * per-node samples with a bone parent table. Every native query goes through the scene handle, so
 * each copy is made before Free is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.Json;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using Math = System.Math;
using Colossal.AssetPipeline;
using Colossal.IO.AssetDatabase;
using Colossal.Mathematics;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;


namespace Colossal.AssetPipeline.Importers
{
    
    /// <summary>
    /// Both public entry points cast the incoming settings to ImportSettings, load a separate
    /// native scene from the file bytes, and free that scene before returning or throwing.
    /// </summary>
    [Extension(".fbx")]
    public class FBXImporter : ModelImporter
    {
        /// <summary>
        /// Wraps the whole of the private Import, so one profiler sample covers reading the file,
        /// the native load and all mesh copying.
        /// </summary>
        private static readonly ProfilerMarker s_ProfImport = new ProfilerMarker("FBXImporter.Import");

        /// <summary>
        /// Because this is a struct, each call to the private Import works on its own copy, so it
        /// can switch importAnimations off without changing the caller's value.
        /// </summary>
        public struct ImportSettings : ISettings
        {
            /// <summary>
            /// Handed to the native loader as Scale in both Import and ImportAnimationData; nothing
            /// on the managed side scales by it.
            /// </summary>
            public double scale;
            /// <summary>
            /// When false, the Tangent attribute is neither read nor written by the vertex
            /// remapping.
            /// </summary>
            public bool calculateTangents;
            /// <summary>
            /// Forwarded as OptimizeForGpu; the managed code does nothing further with it.
            /// </summary>
            public bool optimizeForGPU;
            /// <summary>
            /// When true, the model takes the file name instead of the mesh name, and ImportMesh
            /// adds a warning if the two differ.
            /// </summary>
            public bool ignoreMeshName;
            /// <summary>
            /// Only BatchMeshes imports every mesh; any other value imports mesh 0 and splits it by
            /// submesh.
            /// </summary>
            public Options options;
            /// <summary>
            /// A value of -1 makes ImportMesh use the frame rate stored in the scene; the value is
            /// also passed to the native loader as AnimSampleRate.
            /// </summary>
            public float animationSampleRate;
            /// <summary>
            /// Sets useBoneHierarchy on the model and, when on, forces importAnimations off in
            /// Import.
            /// </summary>
            public bool characterImport;
            /// <summary>
            /// Lets ImportMesh bake an animation clip into the model; ignored whenever
            /// characterImport is also set.
            /// </summary>
            public bool importAnimations;

            /// <summary>
            /// Defaults split submeshes, compute tangents, keep mesh names and sample animation at
            /// the scene's own frame rate.
            /// </summary>
            public static ImportSettings GetDefault() => new ImportSettings
            {
                scale = 0.01,
                calculateTangents = true,
                optimizeForGPU = true,
                ignoreMeshName = false,
                options = Options.SplitSubmeshes,
                animationSampleRate = -1,
                characterImport = false,
                importAnimations = true,
            };
        }        
        /// <summary>
        /// Returned boxed as ISettings; the cast in Import and ImportAnimationData needs exactly
        /// this struct type back.
        /// </summary>
        public override ISettings GetDefaultSettings() => ImportSettings.GetDefault();

        /// <inheritdoc/>
        public unsafe override bool Import<T>(
            ISettings importSettings,
            string filePath,
            Colossal.AssetPipeline.Diagnostic.Report.FileReport report,
            out T instance)
        {
            // The cast throws InvalidCastException for any other settings type. Load problems
            // surface as ModelImportException, so false is returned only for a null result.
            var result = Import((ImportSettings)importSettings, filePath, report);
            if (result != null)
            {
                // The cast through object lets the generic T receive the ModelList; it throws if T
                // cannot hold a ModelList.
                instance = (T)(object)result;
                return true;
            }

            instance = default;
            return false;
        }

        public unsafe override bool ImportAnimationData<T>(ISettings importSettings, string filePath, FileReport report, out T instance)
        {
            // Returns false when the scene has no animated nodes, because the private method
            // returns null in that case.
            var result = ImportAnimationData((ImportSettings)importSettings, filePath, report);
            if (result != null)
            {
                instance = (T)(object)result;
                return true;
            }
            instance = default;
            return false;
        }

        /// <summary>
        /// Throws ModelImportException for a missing or empty file, a native load error, or a scene
        /// without meshes; otherwise returns at least one model.
        /// </summary>
        private unsafe ModelList Import(ImportSettings importSettings, string filePath, Diagnostic.Report.FileReport report)
        {
            using (s_ProfImport.Auto())
            {
                // importSettings is a by-value copy, so clearing the flag here affects only this
                // import and the warning records why.
                if (importSettings.characterImport && importSettings.importAnimations)
                {
                    importSettings.importAnimations = false;
                    report.AddWarning("CharacterImport and ImportAnimations are both enabled. ImportAnimations will be ignored.");
                }

                // The step text records the effective settings as JSON after the override above.
                // The file bytes stay allocated until the inner finally has freed the scene,
                // because the using block ends after it.
                using (var importStep = report.AddImportStep($"Imported by {GetType().Name} [{displayName}] - Import settings: {importSettings.ToJSONString()}"))
                    using (var data = AssetUtils.ReadFileIntoNativeArray(filePath))
                    {
                        if (!data.IsCreated || data.Length == 0)
                            throw new ModelImportException($"Model file {filePath} not found or is empty");

                        // Stays zero if LoadFromMemory itself throws, and the finally still calls
                        // Free with whatever value it holds.
                        nint scene = 0;

                        try
                        {
                            var importOptions = new NativeModelImport.ImportSettings
                            {
                                Scale = importSettings.scale,
                                VertexColorsSRGB = false,
                                CalculateTangents = importSettings.calculateTangents,
                                OptimizeForGpu = importSettings.optimizeForGPU,
                                CharacterImport = importSettings.characterImport,
                                AnimSampleRate = importSettings.animationSampleRate
                            };


                            // The native loader reads the file through a raw pointer into data, so
                            // data must stay allocated until the scene is freed.
                            scene = NativeModelImport.LoadFromMemory((nint)data.GetUnsafeReadOnlyPtr(), data.Length, ref importOptions);

                            // PtrToStringAnsi yields null for a null pointer, and
                            // IsNullOrWhiteSpace treats null, empty and blank messages all as
                            // success.
                            var error = Marshal.PtrToStringAnsi(NativeModelImport.GetErrorMessage(scene));
                            if (!string.IsNullOrWhiteSpace(error))
                                throw new ModelImportException($"Failed to load {filePath}: {error}");

                            var meshCount = NativeModelImport.GetMeshCount(scene);
                            if (meshCount < 1)
                                throw new ModelImportException($"Model file {filePath} does not contain any meshes");

                            // In split mode this array is replaced by the split result, so its
                            // length only matters for batch mode.
                            var models = new ModelImporter.Model[meshCount];

                            // Ordering by name makes the output independent of the mesh order in
                            // the file; meshes stored as B, A come back as A, B.
                            if (importSettings.options == Options.BatchMeshes)
                            {
                                for (var i = 0; i < meshCount; i++)
                                {
                                    models[i] = ImportMesh(importSettings, filePath, scene, i, importStep, report);
                                }

                                models = models.OrderBy(m => m.name).ToArray();
                            }
                            else
                            {
                                // In this mode only mesh 0 is read; any other meshes in the scene
                                // are ignored.
                                var model = ImportMesh(importSettings, filePath, scene, 0, importStep, report);
                                var modelList = new ModelList { models = model.SplitBySubMeshes() };
                                
                                // When the first split entry is not the source model itself, the
                                // source is disposed. When it is the same object, disposing it
                                // would free buffers the list still uses.
                                if (modelList.models.First() != model)
                                {
                                    model.Dispose();
                                }

                                models = modelList.models;
                            }

                            return new ModelList
                            {
                                models = models
                            };
                        }
                        finally
                        {
                            // Runs on success and on failure alike. Models keep only their own
                            // persistent copies, so they stay valid after the scene is gone.
                            NativeModelImport.Free(scene);
                        }
                    }
            }
        }

        /// <summary>
        /// Loads a separate scene from the file and returns null when the scene has no animated
        /// nodes. Each node receives its own persistent sample buffer.
        /// </summary>
        private unsafe ModelImporter.AnimationData ImportAnimationData(ImportSettings importSettings, string filePath, FileReport report)
        {
            using (var data = AssetUtils.ReadFileIntoNativeArray(filePath))
            {
                if (!data.IsCreated || data.Length == 0)
                    throw new ModelImportException($"Model file {filePath} not found or is empty");
                nint scene = 0;
                try
                {
                    var options = new NativeModelImport.ImportSettings
                    {
                        Scale = importSettings.scale,
                        VertexColorsSRGB = false,
                        CalculateTangents = importSettings.calculateTangents,
                        OptimizeForGpu = importSettings.optimizeForGPU,
                        AnimSampleRate = importSettings.animationSampleRate,
                        CharacterImport = importSettings.characterImport
                    };

                    scene = NativeModelImport.LoadFromMemory((nint)data.GetUnsafeReadOnlyPtr(), data.Length, ref options);
                    // The descriptor gives the number of animated nodes and the samples per node;
                    // together they size every buffer below.
                    NativeModelImport.GetSceneAnimDesc(scene, out var animDesc);

                    var animationData = new AnimationData
                    {
                        nodeCount = animDesc.nodeCount,
                        nodes = new AnimationData.AnimationNode[animDesc.nodeCount]
                    };

                    // The node array allocated just above is dropped here, and the caller reports
                    // false.
                    if (animDesc.nodeCount == 0)
                        return null;

                    // The parent table is indexed by bone, and each entry holds what the native
                    // hierarchy query reports for that bone.
                    var boneCount = NativeModelImport.GetBoneCount(scene);
                    var boneParents = new int[boneCount];
                    var parentIdx = 0;
                    for (int boneIndex = 0; boneIndex < boneCount; boneIndex++)
                    {
                        NativeModelImport.GetHierarchyParentIndex(scene, boneIndex, ref parentIdx);
                        boneParents[boneIndex] = parentIdx;
                    }

                    for (int nodeIndex = 0; nodeIndex < animDesc.nodeCount; nodeIndex++)
                    {
                        // One persistent buffer per node, sized to the scene's sample count. The
                        // native call fills it in place, and ownership passes to the node, so it
                        // is not disposed here.
                        var nodeSamples = new NativeArray<NativeModelImport.AnimTransformSample>(animDesc.sampleCount, Allocator.Persistent);
                        NativeModelImport.GetNodeAnimSamples(scene, nodeIndex, (NativeModelImport.AnimTransformSample*)nodeSamples.GetUnsafePtr());

                        // Reinterpret checks that the size passed matches the native sample
                        // struct, so the native and engine sample layouts must have the same byte
                        // size or this throws.
                        animationData.nodes[nodeIndex].SetNodeSamples(nodeSamples.Reinterpret<byte>(UnsafeUtility.SizeOf<AnimationData.AnimationNodeSample>()));
                    }

                    animationData.boneParentsHierarchy = boneParents;

                    return animationData;
                }
                finally
                {
                    NativeModelImport.Free(scene);
                }
            }
        }

        /// <summary>
        /// Copies the raw bytes of an unmanaged array into a new persistent byte buffer that the
        /// caller must dispose; three Vector3 values give 3 × 12 = 36 bytes.
        /// </summary>
        private static unsafe NativeArray<byte> FromManagedArray<T>(T[] array)
            where T : unmanaged
        {
            var size = array.Length * UnsafeUtility.SizeOf<T>();
            var nativeArray = new NativeArray<byte>(size, Allocator.Persistent);

            fixed (void* srcPtr = array)
            {
                UnsafeUtility.MemCpy(nativeArray.GetUnsafePtr(), srcPtr, size);
            }

            return nativeArray;
        }

        /// <summary>
        /// Pulls one field out of each slot: every array item is treated as countPerElement slots
        /// of SizeOf&lt;T&gt;/countPerElement bytes, and elementSize bytes are copied from each
        /// slot starting at offset. For example, a 16-byte T with countPerElement 4 gives 4-byte
        /// slots, and 3 items give 12 slots; with elementSize 2 that makes a 24-byte result.
        /// </summary>
        private static unsafe NativeArray<byte> FromManagedArray<T>(T[] array, int offset, int elementSize, int countPerElement)
            where T : unmanaged
        {
            var sizePerElement = UnsafeUtility.SizeOf<T>() / countPerElement;
            var totalCount = array.Length * countPerElement;
            var nativeArray = new NativeArray<byte>(totalCount * elementSize, Allocator.Persistent);

            fixed (void* srcPtr = array)
            {
                var componentPtr = (byte*)srcPtr + offset;
                // The source advances by the slot size and the destination by elementSize, so the
                // output is tightly packed.
                UnsafeUtility.MemCpyStride(nativeArray.GetUnsafePtr(), elementSize, componentPtr, sizePerElement, elementSize, totalCount);
            }
            
            return nativeArray;
        }
        
        /// <summary>
        /// Rebuilds a mesh so each distinct combination of source vertex, position, UV, normal and
        /// tangent gets its own output vertex. It replaces vertexData with a fresh attribute set
        /// and returns the remapped index list. duplicatedVertices holds, in creation order, the
        /// source vertex behind each vertex appended past uniqueVertexCount; blend-shape deltas are
        /// copied to the appended vertices from it.
        /// </summary>
        private unsafe List<int> MapDataToVertices(ImportSettings importSettings, nint meshPtr, NativeModelImport.MeshDesc meshDesc, ref ModelImporter.Model.VertexData[] vertexData, NativeArray<int> indices, out List<NativeModelImport.BlendShapeDelta> blendShapeDeltas, out int vertexCount, out List<int> duplicatedVertices)
        {
            duplicatedVertices = new();
            // Key order is (source vertex, position, UV, normal, tangent). The tangent is a zero
            // vector when tangents are off, so it then never tells two vertices apart.
            var newVertices = new Dictionary<(int, Vector3, Vector2, Vector3, Vector3), int>();
            var newIndices = new List<int>();
            var usedVertices = new HashSet<int>();

            // Each list starts with one slot per unique vertex, so a source vertex index can be
            // written into it directly; extra vertices are appended after those slots.
            var oldIndices = Enumerable.Repeat(0, meshDesc.uniqueVertexCount).ToList();
            var oldPositions = Enumerable.Repeat(new Vector3(), meshDesc.uniqueVertexCount).ToList();
            var oldNormals = Enumerable.Repeat(new Vector3(), meshDesc.uniqueVertexCount).ToList();
            var oldUVs = Enumerable.Repeat(new Vector2(), meshDesc.uniqueVertexCount).ToList();
            var oldTangents = importSettings.calculateTangents ? Enumerable.Repeat(new Vector4(), meshDesc.uniqueVertexCount).ToList() : Array.Empty<Vector4>().ToList();
            // Each vertex holds four (bone index, weight) pairs, and unfilled pairs stay (0, 0).
            var oldWeights = Enumerable.Range(0, meshDesc.uniqueVertexCount).Select(_ => new (int boneIndex, float weight)[4]).ToList();
            // SingleOrDefault yields null when the attribute is absent and throws if it appears
            // twice. The stride is the bytes per vertex, so dimension 4 with a 4-byte format gives
            // 16.
            var weightsBone = vertexData.SingleOrDefault(d => d.attribute == VertexAttribute.BlendIndices);
            var boneStride = weightsBone == null ? 0 : weightsBone.dimension * weightsBone.format.FormatToSize();
            var weightsVal = vertexData.SingleOrDefault(d => d.attribute == VertexAttribute.BlendWeight);
            var weightsStride = weightsVal == null ? 0 : weightsVal.dimension * weightsVal.format.FormatToSize();

            // Loop through all indices and remap the vertex data
            for (var i = 0; i < meshDesc.indexCount; i++)
            {
                // vertexIndex addresses the copied attribute arrays, while indexedVertexIndex
                // comes from the native vertex index buffer and picks the output slot. The Single
                // lookups throw if position, normal or UV0 is missing, or the tangent is missing
                // while tangents are on.
                var vertexIndex = indices[i];
                var indexedVertexIndex = UnsafeUtility.ArrayElementAsRef<int>(NativeModelImport.GetMeshVertexIndexBufferPtr(meshPtr).ToPointer(), i);
                var position = UnsafeUtility.ArrayElementAsRef<Vector3>(vertexData.Single(d => d.attribute == VertexAttribute.Position).data.GetUnsafeReadOnlyPtr(), vertexIndex);
                var normal = UnsafeUtility.ArrayElementAsRef<Vector3>(vertexData.Single(d => d.attribute == VertexAttribute.Normal).data.GetUnsafeReadOnlyPtr(), vertexIndex);
                var texCoord = UnsafeUtility.ArrayElementAsRef<Vector2>(vertexData.Single(d => d.attribute == VertexAttribute.TexCoord0).data.GetUnsafeReadOnlyPtr(), vertexIndex);
                var tangent = importSettings.calculateTangents
                    ? UnsafeUtility.ArrayElementAsRef<Vector4>(vertexData.Single(d => d.attribute == VertexAttribute.Tangent).data.GetUnsafeReadOnlyPtr(), vertexIndex)
                    : new Vector4();

                var vertex = (indexedVertexIndex, position, texCoord, normal, tangent);

                // If this vertex+uv+normal+tangent is not in the dictionary add it to the old vertices
                if (!newVertices.ContainsKey(vertex))
                {
                    // The first sighting of a source vertex fills its own slot, including skin
                    // weights and tangent.
                    if (usedVertices.Add(vertex.indexedVertexIndex))
                    {
                        oldIndices[vertex.indexedVertexIndex] = i;
                        oldPositions[vertex.indexedVertexIndex] = vertex.position;
                        oldNormals[vertex.indexedVertexIndex] = vertex.Item4;
                        oldUVs[vertex.indexedVertexIndex] = vertex.Item3;

                        if (weightsBone != null && weightsVal != null)
                        {
                            // SliceConvert reads each slice as 32-bit values, so a four-component
                            // attribute gives four bones and four weights for the vertex.
                            var bones = weightsBone.data.Slice(vertexIndex * boneStride, boneStride).SliceConvert<int>().ToArray();
                            var weights = weightsVal.data.Slice(vertexIndex * weightsStride, weightsStride).SliceConvert<float>().ToArray();
                            for (var j = 0; j < bones.Length; j++)
                            {
                                oldWeights[vertex.indexedVertexIndex][j] = (bones[j], weights[j]);
                            }
                        }

                        if (importSettings.calculateTangents)
                        {
                            oldTangents[vertex.indexedVertexIndex] = tangent;
                        }
                    }
                    else
                    {
                        // The same source vertex with a different normal, UV or tangent becomes an
                        // appended vertex. It shares the original's position and weights but keeps
                        // its own shading data. With 8 unique vertices, vertex 5 seen again with
                        // another UV becomes vertex 8, and 5 is added to duplicatedVertices.
                        indexedVertexIndex = oldPositions.Count;
                        oldIndices.Add(oldIndices[vertex.indexedVertexIndex]);
                        oldPositions.Add(oldPositions[vertex.indexedVertexIndex]);
                        oldNormals.Add(vertex.Item4);
                        oldUVs.Add(vertex.Item3);
                        if (importSettings.calculateTangents)
                        {
                            oldTangents.Add(tangent);
                        }

                        oldWeights.Add(oldWeights[vertex.indexedVertexIndex]);
                        duplicatedVertices.Add(vertex.indexedVertexIndex);
                    }

                    // Later triangles that reuse the same combination get this slot instead of
                    // creating another vertex.
                    newVertices.Add(vertex, indexedVertexIndex);
                }

                // Add the indexed vertex index to the new triangle list
                newIndices.Add(newVertices[vertex]);
            }

            var removedIndexedVertices = new List<int>();
            // Remove any vertices that were not used in the new triangle list
            for (var i = 0; i < meshDesc.uniqueVertexCount; i++)
            {
                // A slot below uniqueVertexCount that no key maps to has no triangle referencing
                // it, so its data is dropped.
                if (!newVertices.ContainsValue(i))
                {
                    oldPositions.RemoveAt(i);
                    oldNormals.RemoveAt(i);
                    oldUVs.RemoveAt(i);
                    oldWeights.RemoveAt(i);
                    if (importSettings.calculateTangents)
                    {
                        oldTangents.RemoveAt(i);
                    }

                    // Every index above the removed slot moves down by one, so triangles keep
                    // pointing at the same vertex data.
                    for (var j = 0; j < newIndices.Count; j++)
                    {
                        if (newIndices[j] > i)
                        {
                            newIndices[j]--;
                        }
                    }

                    removedIndexedVertices.Add(i);
                }
            }

            // Output layout is Position, Normal, an optional Tangent, TexCoord0, and then
            // BlendIndices and BlendWeight only when the mesh has blend shapes. Every channel is
            // Float32 except the UInt32 bone indices.
            vertexData = new[]
            {
                new ModelImporter.Model.VertexData(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, FromManagedArray(oldPositions.ToArray())),
                new ModelImporter.Model.VertexData(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, FromManagedArray(oldNormals.ToArray()))
            };
            var oldLenth = vertexData.Length;

            if (importSettings.calculateTangents)
            {
                Array.Resize(ref vertexData, oldLenth + 1);
                vertexData[oldLenth] = new ModelImporter.Model.VertexData(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, FromManagedArray(oldTangents.ToArray()));
            }
            oldLenth = vertexData.Length;
            Array.Resize(ref vertexData, oldLenth + 1);
            vertexData[oldLenth] = new ModelImporter.Model.VertexData(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, FromManagedArray(oldUVs.ToArray()));

            blendShapeDeltas = [];
            if (meshDesc.blendShapeCount > 0)
            {
                for (int i = 0; i < meshDesc.blendShapeCount; i++)
                {
                    // Raw deltas arrive one per unique vertex. The duplicated vertices then
                    // receive copies of their source vertex's delta, so each shape's block lines
                    // up with the appended vertices.
                    NativeArray<NativeModelImport.BlendShapeDelta> shapeOffsets =
                        new NativeArray<NativeModelImport.BlendShapeDelta>(meshDesc.uniqueVertexCount,
                            Allocator.Persistent);
                    NativeModelImport.GetMeshRawBlendShape(meshPtr, i, (NativeModelImport.BlendShapeDelta*)shapeOffsets.GetUnsafePtr());
                    blendShapeDeltas.AddRange(shapeOffsets);
                    blendShapeDeltas.AddRange(duplicatedVertices.Select(duplicatedVertex => shapeOffsets[duplicatedVertex]));
                }

                // Each shape must supply one delta per output position; 2 shapes over 10 positions
                // need 20 deltas, and any other total throws a plain Exception.
                if (blendShapeDeltas.Count != oldPositions.Count * meshDesc.blendShapeCount)
                {
                    throw new Exception();
                }

                oldLenth = vertexData.Length;
                Array.Resize(ref vertexData, oldLenth + 2);
                vertexData[oldLenth] = new ModelImporter.Model.VertexData(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, FromManagedArray(oldWeights.SelectMany(w => w.Select(wi => wi.boneIndex)).ToArray()));
                vertexData[oldLenth + 1] = new ModelImporter.Model.VertexData(VertexAttribute.BlendWeight, VertexAttributeFormat.Float32, 4, FromManagedArray(oldWeights.SelectMany(w => w.Select(wi => wi.weight)).ToArray()));
            }

            // Counts the distinct keys, which are the vertices referenced by the rebuilt triangle
            // list.
            vertexCount = newVertices.Count;

            return newIndices;
        }
        
        /// <summary>
        /// Copies every native vertex attribute into its own persistent byte buffer, so nothing
        /// points into scene memory after Free. totalSize sums the bytes; a float3 position over
        /// 100 vertices adds 4 × 3 × 100 = 1200.
        /// </summary>
        private unsafe ModelImporter.Model.VertexData[] GetMeshVertexData(nint meshPtr, NativeModelImport.MeshDesc meshDesc, out int totalSize)
        {
            totalSize = 0;
            var vertexData = new ModelImporter.Model.VertexData[meshDesc.attributesCount];

            // Copy all existing vertex data into a neutral format
            for (var attributeIndex = 0; attributeIndex < meshDesc.attributesCount; attributeIndex++)
            {
                NativeModelImport.GetMeshVertexAttribute(meshPtr, attributeIndex, out var attribute);

                var attributeSize = attribute.format.FormatToSize() * attribute.dimension * meshDesc.vertexCount;
                // Uninitialized memory is enough because MemCpy overwrites all attributeSize bytes
                // straight away.
                var data = new NativeArray<byte>(attributeSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                UnsafeUtility.MemCpy(data.GetUnsafePtr(), attribute.data.ToPointer(), attributeSize);
                vertexData[attributeIndex] = new ModelImporter.Model.VertexData(attribute.attribute, attribute.format, attribute.dimension, data);
                totalSize += attributeSize;
            }

            return vertexData;
        }

        /// <summary>
        /// Builds one Model from mesh meshIndex of a loaded scene. If a submesh check fails, it
        /// frees the copied index and vertex buffers before throwing ModelImportException.
        /// </summary>
        private unsafe ModelImporter.Model ImportMesh(ImportSettings importSettings, string filePath, nint scene, int meshIndex, ImportStep importStep, FileReport report)
        {
            var meshPtr = NativeModelImport.GetMeshPtr(scene, meshIndex);
            NativeModelImport.GetMeshDesc(meshPtr, out var meshDesc);

            var indices = new NativeArray<int>(meshDesc.indexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            // Indices are copied as 32-bit ints, so indexCount × 4 bytes are read from the native
            // index buffer.
            UnsafeUtility.MemCpy(indices.GetUnsafePtr(), NativeModelImport.GetMeshIndexBufferPtr(meshPtr).ToPointer(), meshDesc.indexCount * UnsafeUtility.SizeOf<int>());

            var vertexData = GetMeshVertexData(meshPtr, meshDesc, out var originalSize);
            List<NativeModelImport.BlendShapeDelta> blendShapeDeltas = [];

            // Each call overwrites this, so after a batch import it holds the size of the mesh
            // imported last.
            report.originalSize = originalSize;

            // -1 and a null bone array mark a mesh without bones.
            var rootBoneIndex = -1;
            ModelImporter.Model.BoneInfo[] bones = null;
            if (meshDesc.boneCount > 0)
            {
                rootBoneIndex = meshDesc.rootBoneIndex;

                bones = new ModelImporter.Model.BoneInfo[meshDesc.boneCount];
                for (var i = 0; i < meshDesc.boneCount; i++)
                {
                    // Bones are read in native order: id, then name (empty when the name pointer
                    // is null), then bind pose, then local transform with parent index.
                    bones[i].id = NativeModelImport.GetMeshBoneID(meshPtr, i);
                    bones[i].name = Marshal.PtrToStringAnsi(NativeModelImport.GetMeshBoneName(meshPtr, i)) ?? "";
                    NativeModelImport.GetMeshBoneBindpose(meshPtr, i, out bones[i].bindPose);
                    NativeModelImport.GetMeshBoneTransform(meshPtr, i, out bones[i].localPosition, out bones[i].localRotation, out bones[i].localScale, out bones[i].parentIndex);
                }
            }

            var submeshes = new SubMeshDescriptor[meshDesc.subMeshCount];

            // Until the model takes them over, a failed submesh check frees the copied buffers.
            void DisposeBuffers()
            {
                indices.Dispose();
                foreach (var data in vertexData)
                    data.Dispose();
            }

            for (var i = 0; i < meshDesc.subMeshCount; i++)
            {
                NativeModelImport.GetMeshSubMesh(meshPtr, i, out var subMeshDesc);
                
                var submesh = new SubMeshDescriptor
                {
                    topology = MeshTopology.Triangles,
                    baseVertex = 0, //always 0
                    indexStart = subMeshDesc.indexStart,
                    indexCount = subMeshDesc.indexCount,
                };

                // Bounds calculation
                if (vertexData.Length == 0 || vertexData[0].attribute != VertexAttribute.Position || vertexData[0].dimension != 3 || vertexData[0].format != VertexAttributeFormat.Float32)
                {
                    // Bounds are read straight from attribute 0, so it must be float3 position.
                    // The check sits inside the loop, so a mesh with no submeshes never reaches
                    // it.
                    DisposeBuffers();
                    throw new ModelImportException($"Model {filePath} submesh #{i} bounds can't be calculated; need vertex attribute #0 to be float3 position");
                }

                // Rejects a range that starts outside the buffer, is empty, or runs past the end;
                // start 90 with count 20 fails against 100 indices, since 110 > 100.
                if (subMeshDesc.indexStart < 0 || subMeshDesc.indexStart >= indices.Length || subMeshDesc.indexCount <= 0 || subMeshDesc.indexStart + subMeshDesc.indexCount > indices.Length)
                {
                    DisposeBuffers();
                    throw new ModelImportException($"Model {filePath} submesh #{i} index ranges out of bounds (start={subMeshDesc.indexStart} count={subMeshDesc.indexCount} total indices={indices.Length}");
                }

                var minVertex = Int32.MaxValue;
                var maxVertex = Int32.MinValue;
                var bounds = new Bounds();
                for (var j = 0; j < subMeshDesc.indexCount; j++)
                {
                    var idx = indices[subMeshDesc.indexStart + j];
                    // Each index must name an existing vertex before its position is read from the
                    // copied buffer.
                    if (idx < 0 || idx >= meshDesc.vertexCount)
                    {
                        DisposeBuffers();
                        throw new ModelImportException($"Model {filePath} submesh #{i} index #{j} out of bounds (idx={idx} total vertices={meshDesc.vertexCount})");
                    }

                    minVertex = Math.Min(minVertex, idx);
                    maxVertex = Math.Max(maxVertex, idx);
                    var pos = UnsafeUtility.ArrayElementAsRef<Vector3>(vertexData[0].data.GetUnsafeReadOnlyPtr(), idx);
                    // The first position seeds the box with zero size. A default Bounds would
                    // otherwise also enclose the origin once Encapsulate grows it.
                    if (j == 0)
                    {
                        bounds.center = pos;
                        bounds.extents = Vector3.zero;
                    }
                    else
                    {
                        bounds.Encapsulate(pos);
                    }
                }

                // Indices 4, 7, 5 give firstVertex 4 and vertexCount 7 − 4 + 1 = 4.
                submesh.firstVertex = minVertex;
                submesh.vertexCount = maxVertex - minVertex + 1;
                submesh.bounds = bounds;

                submeshes[i] = submesh;
            }

            NativeModelImport.GetMeshTransform(meshPtr, out var transform);

            var fileName = Path.GetFileNameWithoutExtension(filePath);
            // With ignoreMeshName on, the file name wins, and the mismatch is reported on the
            // import step rather than thrown.
            var name = importSettings.ignoreMeshName ? fileName : meshDesc.Name;
            if (importSettings.ignoreMeshName && fileName != meshDesc.Name)
            {
                importStep.AddWarning($"Folder name {fileName} does not match mesh name {meshDesc.Name}. Folder name was used and mesh name ignored. Please fix asset...");
            }
            var mesh = new ModelImporter.Model(name, transform, meshDesc.vertexCount, indices, vertexData, submeshes, rootBoneIndex, bones);
            // Character imports mark the model to use its bone hierarchy.
            mesh.useBoneHierarchy = importSettings.characterImport;

            if (meshDesc.blendShapeCount > 0)
            {
                if (blendShapeDeltas.Any())
                {
                    // The delta struct's own size is passed, so the reinterpret hands the model
                    // the raw bytes of every shape's deltas.
                    mesh.SetShapeData(blendShapeDeltas.ToNativeArray(Allocator.Persistent).Reinterpret<byte>(sizeof(NativeModelImport.BlendShapeDelta)), meshDesc.blendShapeCount);
                }
                else
                {
                    // Unmodified Mesh
                    var shapeOffsets =
                        new NativeArray<NativeModelImport.BlendShapeDelta>(
                            meshDesc.blendShapeCount * meshDesc.vertexCount,
                            Allocator.Persistent);
                    // Shape i is written at offset i × vertexCount; with 2 shapes and 100 vertices
                    // the buffer holds 200 deltas, and shape 1 starts at 100.
                    for (int i = 0; i < meshDesc.blendShapeCount; i++)
                    {
                        NativeModelImport.GetMeshBlendShape(meshPtr, i, (NativeModelImport.BlendShapeDelta*)shapeOffsets.GetUnsafePtr() + (i * meshDesc.vertexCount));
                    }

                    mesh.SetShapeData(shapeOffsets.Reinterpret<byte>(sizeof(NativeModelImport.BlendShapeDelta)), meshDesc.blendShapeCount);
                }
                
            }

            if (importSettings.importAnimations)
            {
                // Bone names link animated scene nodes to bones. Add throws if two bones share a
                // name.
                Dictionary<string, (int boneIndex, int parentIndex)> boneMap = null;
                if (meshDesc.boneCount > 0)
                {
                    boneMap = new Dictionary<string, (int boneIndex, int parentIndex)>(meshDesc.boneCount);
                    for (var i = 0; i < meshDesc.boneCount; i++)
                    {
                        var boneName = Marshal.PtrToStringAnsi(NativeModelImport.GetMeshBoneName(meshPtr, i)) ?? "";
                        NativeModelImport.GetMeshBoneTransform(meshPtr, i, out var pos, out var rot, out var scale, out var parentIndex);
                        boneMap.Add(boneName, (i, parentIndex));
                    }
                }

                NativeModelImport.GetSceneAnimDesc(scene, out var sceneAnim);

                var nodeCount = sceneAnim.nodeCount;
                var sampleCount = sceneAnim.sampleCount;
                // A setting of -1 falls back to the fps stored in the scene.
                var frameRate = importSettings.animationSampleRate == -1 ? sceneAnim.fps : importSettings.animationSampleRate;
                
                // No clip is built unless the mesh has bones and the scene has animated nodes with
                // at least one sample.
                if (meshDesc.boneCount != 0 && nodeCount != 0 && sampleCount != 0 && boneMap != null)
                {
                    var anim = new Animations.AnimationClip();

                    // An entry gets its bone's parent only when a node matches that bone;
                    // unmatched bones keep 0.
                    anim.m_BoneHierarchy = new int[meshDesc.boneCount];
                    var animParentIndices = new int[meshDesc.boneCount];

                    var animSamples = new NativeModelImport.AnimTransformSample[meshDesc.boneCount][];

                    // AnimationClip targetted to parent bone are saved there and then added to the child samples
                    var parentedNodeSamples = new Dictionary<int, NativeModelImport.AnimTransformSample[]>();

                    // Each node's samples are read into a managed array pinned for the native
                    // call. A node named like a bone goes to that bone's slot, and any other node
                    // is kept by its Id; Add throws on a repeated Id.
                    for (int nodeIndex = 0; nodeIndex < nodeCount; nodeIndex++)
                    {
                        NativeModelImport.GetNodeAnimDesc(scene, nodeIndex, out var animMeta);
                        var nodeName = animMeta.Name;

                        var nodeSamples = new NativeModelImport.AnimTransformSample[sampleCount];
                        fixed (NativeModelImport.AnimTransformSample* outAnim = nodeSamples)
                        {
                            NativeModelImport.GetNodeAnimSamples(scene, nodeIndex, outAnim);
                        }


                        if (boneMap.TryGetValue(nodeName, out var boneMapping))
                        {
                            anim.m_BoneHierarchy[boneMapping.boneIndex] = boneMapping.parentIndex;
                            animSamples[boneMapping.boneIndex] = nodeSamples;
                            animParentIndices[boneMapping.boneIndex] = animMeta.ParentId;
                        }
                        else
                        {
                            Debug.Log($"{nodeName} is not a bone");
                            parentedNodeSamples.Add(animMeta.Id, nodeSamples);
                        }
                    }

                    // A bone without an animated node keeps its rest pose in every frame.
                    for (var i = 0; i < animSamples.Length; i++)
                    {
                        // bones is non-null here because boneCount is non-zero. The rest pose is
                        // repeated once per sample.
                        animSamples[i] ??= Enumerable.Repeat(new NativeModelImport.AnimTransformSample
                        {
                            pos = bones[i].localPosition,
                            rot = bones[i].localRotation,
                            scale = bones[i].localScale
                        }, sampleCount).ToArray();
                    }

                    // Folds a non-bone parent node's motion into the child bone frame by frame.
                    // Positions are summed, and the parent rotation is multiplied on the left, so
                    // it is applied after the bone's own. Scale is left unchanged.
                    for (var i = 0; i < animParentIndices.Length; i++)
                    {
                        if (!parentedNodeSamples.TryGetValue(animParentIndices[i], out var parentSamples))
                            continue;
                        for (var j = 0; j < parentSamples.Length; j++)
                        {
                            animSamples[i][j].pos += parentSamples[j].pos;
                            animSamples[i][j].rot = math.mul(parentSamples[j].rot, animSamples[i][j].rot);
                        }
                    }

                    // frameRate is truncated to int, so 29.97 becomes 29. frameCount equals the
                    // native sample count, and the name drops any extension from the mesh name.
                    var rawAnimation = new Animations.Animation
                    {
                        name = Path.GetFileNameWithoutExtension(meshDesc.Name),
                        type = Animations.AnimationType.Local,
                        layer = (Animations.AnimationLayer)(-1),
                        shapeIndices = [],
                        boneIndices = new int[meshDesc.boneCount],
                        frameRate = (int)frameRate,
                        frameCount = sampleCount,
                    };

                    // An identity mapping, so element b of every frame belongs to bone b.
                    for (int i = 0; i < meshDesc.boneCount; i++)
                        rawAnimation.boneIndices[i] = i;

                    // Reinterpret sample raws
                    var rawSamples = new List<Animations.Animation.ElementRaw>(meshDesc.boneCount * sampleCount);
                    // Elements are stored frame by frame, bone by bone within a frame; with 3
                    // bones, bone 1 of frame 2 is element 2 × 3 + 1 = 7. Only position and
                    // rotation are kept, and scale is not written.
                    for (int frame = 0; frame < sampleCount; frame++)
                    {
                        for (int node = 0; node < meshDesc.boneCount; node++)
                        {
                            var sample = animSamples[node][frame];
                            rawSamples.Add(new Animations.Animation.ElementRaw
                            {
                                position = sample.pos,
                                rotation = new float4(sample.rot.x, sample.rot.y, sample.rot.z, sample.rot.w)
                            });
                        }
                    }
                    rawAnimation.SetElements(rawSamples.ToArray());

                    anim.m_Animation = rawAnimation;

                    // The clip is attached only when every condition above held; otherwise the
                    // model has no animation.
                    mesh.SetAnimationClip(anim);
                }
            }

            return mesh;
        }
    }    
}
