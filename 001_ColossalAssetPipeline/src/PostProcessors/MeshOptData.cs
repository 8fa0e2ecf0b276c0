/*
 * Bridges the importer's model data and the native mesh library used for LOD simplification.
 * CreateInputMesh packs one single-submesh model into a native mesh handle for the simplifier to
 * read, cutting multi-channel blend indices and weights down to their first channel. ExtractResult
 * works the other way. For each source model with a non-empty simplified index buffer, it rebuilds
 * a native mesh from the full-detail vertices and the new indices, welds and reorders it for the
 * GPU, and copies the result back into a new model. It also remaps any blend shapes through the
 * two vertex remaps. Entries without a result stay null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.PSI.Common;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using VertexAttribute = UnityEngine.Rendering.VertexAttribute;
using VertexAttributeFormat = UnityEngine.Rendering.VertexAttributeFormat;

namespace Colossal.AssetPipeline.PostProcessors
{
    internal static class MeshOptData
    {
        /// <summary>
        /// Fails for any model without exactly one submesh, and for positions that are present but
        /// not float3; every listed attribute also goes through LODInputData.ValidateAttribute.
        /// </summary>
        public static unsafe IntPtr CreateInputMesh(Colossal.AssetPipeline.Diagnostic.Report.Asset asset, ModelImporter.Model model)
        {
            if (model.subMeshCount != 1)
            {
                throw new ModelImportException($"MeshOptimizer LOD currently only supports models with one submesh, model {model.name} had {model.subMeshCount}");
            }

            // Collect attribute data
            ModelImporter.Model.VertexData positions = model.GetAttributeData(VertexAttribute.Position);
            ModelImporter.Model.VertexData normals = model.GetAttributeData(VertexAttribute.Normal);
            ModelImporter.Model.VertexData tangents = model.GetAttributeData(VertexAttribute.Tangent);
            ModelImporter.Model.VertexData blendIndices = model.GetAttributeData(VertexAttribute.BlendIndices);
            ModelImporter.Model.VertexData blendWeights = model.GetAttributeData(VertexAttribute.BlendWeight);

            // Validate position data is float3, since we only support that for now
            if (positions != null)
            {
                if (positions.format != VertexAttributeFormat.Float32 || positions.dimension != 3)
                {
                    throw new ModelImportException("MeshOptimizer LOD only supports float3 input positions, model " + model.name);
                }
            }

            // Validate attribute data
            LODInputData.ValidateAttribute(asset, model.name, positions);
            LODInputData.ValidateAttribute(asset, model.name, normals);
            LODInputData.ValidateAttribute(asset, model.name, tangents);
            LODInputData.ValidateAttribute(asset, model.name, blendIndices);
            LODInputData.ValidateAttribute(asset, model.name, blendWeights);

            // The native mesh is sized to the model's vertex count. Attribute pointers refer to
            // the model's own NativeArray memory, except for converted blend channels.
            IntPtr mesh = NativeModelImport.CreateMesh(model.vertexCount);
            {
                // Convert to native
                foreach (ModelImporter.Model.VertexData attribute in model)
                {
                    NativeModelImport.AttributeData attributeData = new NativeModelImport.AttributeData
                    {
                        attribute = attribute.attribute,
                        format = attribute.format,
                        dimension = attribute.dimension,
                        data = (IntPtr)attribute.data.GetUnsafeReadOnlyPtr()
                    };

                    NativeArray<byte> convertedData = default;
                    // For multi-channel blend indices or weights, only the first channel of each
                    // vertex is kept. Per vertex, the source stride is data.Length / vertexCount
                    // and the kept size is that stride divided by dimension. Four-channel float
                    // weights on 100 vertices give 1600 bytes, a 16-byte stride and 4 bytes kept,
                    // 400 bytes in all.
                    if (attribute.dimension > 1)
                    {
                        switch (attribute.attribute)
                        {
                            case VertexAttribute.BlendIndices:
                            case VertexAttribute.BlendWeight:
                                convertedData = new NativeArray<byte>(attribute.data.Length / attribute.dimension, Allocator.Persistent);
                                UnsafeUtility.MemCpyStride(convertedData.GetUnsafePtr(), convertedData.Length / model.vertexCount,
                                    attribute.data.GetUnsafeReadOnlyPtr(), attribute.data.Length / model.vertexCount,
                                    convertedData.Length / model.vertexCount, model.vertexCount
                                    );
                                attributeData.dimension = 1;
                                attributeData.data = (IntPtr)convertedData.GetUnsafeReadOnlyPtr();
                                break;
                        }
                    }

                    NativeModelImport.AddMeshVertexAttribute(mesh, ref attributeData);
                    // The converted copy is released right after being handed to
                    // AddMeshVertexAttribute, so it does not outlive this loop iteration.
                    convertedData.Dispose();
                }

                // The full index buffer is passed, while the submesh below records only submesh
                // 0's start and count.
                NativeModelImport.SetMeshIndices(mesh, model.indexCount, model.GetIndicesReadOnlyPtr());

                UnityEngine.Rendering.SubMeshDescriptor subMeshDesc = model.subMeshes[0];
                NativeModelImport.SubMeshDesc subMesh = new NativeModelImport.SubMeshDesc
                {
                    indexStart = subMeshDesc.indexStart,
                    indexCount = subMeshDesc.indexCount
                };
                NativeModelImport.AddMeshSubMesh(mesh, ref subMesh);
            }

            // The caller owns the returned native handle.
            return mesh;
        }

        /// <summary>
        /// Returns an array as long as inputModels. A position stays null when its model is null or
        /// its buffer in outputIndexBuffers is null or empty. outputIndexBuffers is read at the
        /// same position as the models, so it must cover every non-null model.
        /// </summary>
        public static unsafe ModelImporter.Model[] ExtractResult(string importStepName, string name, string dummyName, bool parseNameForMatSuffix,
            ModelImporter.Model[] inputModels,
            List<int[]> outputIndexBuffers,
            (Colossal.AssetPipeline.Diagnostic.Report.Asset, AssetData) report)
        {
            ModelImporter.Model[] newModels = new ModelImporter.Model[inputModels.Length];
            for (int i = 0; i < newModels.Length; i++)
            {
                ModelImporter.Model highModel = inputModels[i];

                if (highModel == null)
                {
                    continue;
                }

                if (outputIndexBuffers[i] == null || outputIndexBuffers[i].Length == 0)
                {
                    continue;
                }

                // With parseNameForMatSuffix, the suffix parsed from the source model's name is
                // appended, so each LOD model keeps its source's material suffix.
                string finalName = name;
                if (parseNameForMatSuffix)
                {
                    AssetUtils.ParseName(highModel.name, out _, out _, out _, out _, out _, out _, out _, out string matSuffix);
                    finalName = name + matSuffix;
                }

                // Add dummy to report
                ModelAsset modelDummy = ModelAsset.CreateDummy(name, dummyName, parseNameForMatSuffix);
                FileReport fileReport = report.Item1.AddFile(modelDummy);
                report.Item2.AddFile(modelDummy);
                var ppStep = fileReport.AddImportStep(importStepName);
                try
                {
                    // Recreate a native mesh for welding on CPU
                    IntPtr meshPreWeld = NativeModelImport.CreateMesh(highModel.vertexCount);

                    foreach (ModelImporter.Model.VertexData attribute in highModel)
                    {
                        NativeModelImport.AttributeData attributeData = new NativeModelImport.AttributeData
                        {
                            attribute = attribute.attribute,
                            format = attribute.format,
                            dimension = attribute.dimension,
                            data = (IntPtr)attribute.data.GetUnsafeReadOnlyPtr()
                        };
                        NativeModelImport.AddMeshVertexAttribute(meshPreWeld, ref attributeData);
                    }

                    int[] indices = outputIndexBuffers[i];
                    fixed (int* indicesPtr = indices)
                    {
                        NativeModelImport.SetMeshIndices(meshPreWeld, indices.Length, (IntPtr)indicesPtr);
                    }

                    NativeModelImport.SubMeshDesc subMeshDesc = new NativeModelImport.SubMeshDesc
                    {
                        indexStart = 0,
                        indexCount = indices.Length
                    };
                    NativeModelImport.AddMeshSubMesh(meshPreWeld, ref subMeshDesc);

                    // Both remaps hold one entry per source vertex; -1 marks a vertex with no
                    // place in the result, as the shape remap below checks.
                    NativeArray<int> weldRemap = new NativeArray<int>(highModel.vertexCount, Allocator.Persistent);
                    NativeArray<int> optimizeRemap = new NativeArray<int>(highModel.vertexCount, Allocator.Persistent);

                    // Welding runs first, then GPU optimization, so the final index of source
                    // vertex j is optimizeRemap[weldRemap[j]].
                    NativeModelImport.MeshWeldVertices(meshPreWeld, (IntPtr)weldRemap.GetUnsafePtr());
                    NativeModelImport.MeshOptimizeForGPU(meshPreWeld, (IntPtr)optimizeRemap.GetUnsafePtr());

                    // read back the mesh
                    NativeModelImport.GetMeshDesc(meshPreWeld, out NativeModelImport.MeshDesc meshDesc);

                    // The mesh is read back after both passes, so vertexCount and indexCount
                    // describe the welded, reordered mesh.
                    ModelImporter.Model.VertexData[] vertexData = new ModelImporter.Model.VertexData[meshDesc.attributesCount];
                    for (int attrIdx = 0; attrIdx < meshDesc.attributesCount; attrIdx++)
                    {
                        NativeModelImport.GetMeshVertexAttribute(meshPreWeld, attrIdx, out NativeModelImport.AttributeData attrData);
                        // Byte size is element size times dimension times the post-weld vertex
                        // count. The data is copied into a new persistent array passed to the new
                        // model.
                        int dataSize = MeshUtilities.FormatToSize(attrData.format) * attrData.dimension * meshDesc.vertexCount;
                        NativeArray<byte> data = new NativeArray<byte>(dataSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);

                        UnsafeUtility.MemCpy(data.GetUnsafePtr(), attrData.data.ToPointer(), dataSize);

                        var modelAttrData = new ModelImporter.Model.VertexData(attrData.attribute, attrData.format, attrData.dimension, data);
                        vertexData[attrIdx] = modelAttrData;
                    }

                    NativeArray<int> indexData = new NativeArray<int>(meshDesc.indexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                    // Indices are copied as 4-byte ints out of the native mesh's index buffer.
                    UnsafeUtility.MemCpy(indexData.GetUnsafePtr(), NativeModelImport.GetMeshIndexBufferPtr(meshPreWeld).ToPointer(), meshDesc.indexCount * UnsafeUtility.SizeOf<int>());

                    // The source submesh descriptor is copied with only its index count replaced;
                    // its other fields carry over.
                    UnityEngine.Rendering.SubMeshDescriptor subModel = highModel.subMeshes[0];
                    subModel.indexCount = indexData.Length;
                    ModelImporter.Model lodModel = new ModelImporter.Model(finalName, Matrix4x4.identity, meshDesc.vertexCount, indexData, vertexData, new[] { subModel });

                    if (highModel.shapeCount != 0)
                    {
                        if (highModel.shapeData.IsCreated)
                        {
                            // Shape data is viewed as pairs of float3 position and normal, 24
                            // bytes each, laid out shape by shape at entry k * vertexCount + v.
                            // The new buffer starts zeroed, so LOD vertices that no source vertex
                            // maps to keep zero offsets.
                            var origShapeData = highModel.shapeData.Reinterpret<(float3 pos, float3 normal)>(1);
                            var shapeData = new NativeArray<(float3 pos, float3 normal)>(lodModel.vertexCount * highModel.shapeCount, Allocator.Persistent);

                            // Remap vertices
                            for (int j = 0; j < highModel.vertexCount; j++)
                            {
                                int postWeldIdx = weldRemap[j];
                                if (postWeldIdx == -1)
                                {
                                    continue;
                                }
                                int postOptimizeIdx = optimizeRemap[postWeldIdx];
                                if (postOptimizeIdx == -1)
                                {
                                    continue;
                                }

                                // Example: 2 shapes, 100 source and 40 LOD vertices, and source
                                // vertex 7 mapped to 12 give shape 1 reading entry 107 and writing
                                // entry 52. When several welded source vertices map to one LOD
                                // vertex, the last one in source order wins.
                                for (int k = 0; k < highModel.shapeCount; k++)
                                {
                                    int dstWriteIdx = k * lodModel.vertexCount + postOptimizeIdx;
                                    int srcReadIdx = k * highModel.vertexCount + j;
                                    shapeData[dstWriteIdx] = origShapeData[srcReadIdx];
                                }
                            }

                            lodModel.SetShapeData(shapeData.Reinterpret<byte>(24), highModel.shapeCount);
                        }
                    }

                    // Links the new model to the dummy registered in the report.
                    lodModel.sourceAsset = modelDummy;
                    newModels[i] = lodModel;

                    // The remaps and the temporary native mesh are released once the new model
                    // holds its own copies.
                    weldRemap.Dispose();
                    optimizeRemap.Dispose();

                    NativeModelImport.FreeMesh(meshPreWeld);
                }
                finally
                {
                    ppStep?.Dispose();
                }
            }

            return newModels;
        }
    }
}
