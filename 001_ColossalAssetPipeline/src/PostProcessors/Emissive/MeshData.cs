/*
 * Keeps each vertex attribute of a model as a growable list of 32-bit words, so vertices can be
 * duplicated and then written back. CopyVertex appends one vertex's words to every list and
 * returns the new vertex's index. UpdateMesh replaces the model's attribute data and vertex
 * counts, matching lists to attributes by their order.
 */
using System;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.Collections;
using Unity.Collections;
using UnityEngine.Assertions;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public class MeshData
    {
        private AttrData[] attributes;

        public MeshData(ModelImporter.Model mesh)
        {
            // Extract all vertex attributes, expressed as sequences of 32-bit ints

            attributes = new AttrData[mesh.attributesCount];
            int attrIdx = 0;
            foreach (var attr in mesh) {
                var data32 = attr.data.Reinterpret<uint>(sizeof(byte));

                var dataList = new NativeList<uint>(data32.Length, Allocator.Persistent);
                dataList.AddRange(data32);
                attributes[attrIdx].data = dataList;
                // The element size is counted in whole 4-byte words, so a 12-byte float3 gives a
                // stride of 3.
                attributes[attrIdx].strideInInts = attr.elementSize / 4;
                attrIdx++;
            }
        }

        public int CopyVertex(int srcIndex)
        {
            // The new index is the current vertex count, read from the first attribute: 40 words
            // at stride 4 means 10 vertices, so the copy becomes vertex 10.
            int dstIndex = attributes[0].data.Length / attributes[0].strideInInts;

            // foreach yields copies of each AttrData, but the NativeList inside shares its
            // storage, so the appended data is kept.
            foreach (var attr in attributes) {
                attr.AddCopy(srcIndex);
            }

            return dstIndex;
        }

        public void UpdateMesh(ModelImporter.Model mesh)
        {
            mesh.vertexCount = attributes[0].data.Length / attributes[0].strideInInts;

            // Write back to the mesh..
            int attrIdx = 0;
            foreach (var attr in mesh) {
                var data32 = attributes[attrIdx++].data.AsArray();
                Assert.AreEqual(mesh.vertexCount * attr.dimension * MeshUtilities.FormatToSize(attr.format), data32.Length * sizeof(uint));
                attr.SetNewData(data32);
            }

            // We don't currently support degenerate triangles that are contained in more than one submesh...
            if (mesh.subMeshCount != 1)
                throw new System.InvalidOperationException("UpdateMesh can only be called on 1-submesh models (model " + mesh.name + ")");
            mesh.subMeshes[0].vertexCount = mesh.vertexCount;
        }

        private struct AttrData
        {
            public NativeList<uint> data;
            public int strideInInts;

            public void AddCopy(int vertexIndex)
            {
                // For vertex 2 with stride 3, words 6, 7 and 8 are read and appended to the end.
                int offset = vertexIndex * strideInInts;

                // Read first, because data may get resized in Add()
                for (int i = 0; i < strideInInts; ++i)
                    data.Add(data[offset + i]);
            }
        }
    }
}
