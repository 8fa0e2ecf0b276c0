using System;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.Native
{
    /// <summary>
    /// Binding to the native model importer: FBX scenes read from memory, the meshes they hold and
    /// a mesh container for the mesh tools (simplify, weld, GPU order). Handles are native pointers;
    /// a scene is released with <see cref="Free"/>, a created mesh with <see cref="FreeMesh"/>.
    /// </summary>
    public static unsafe class NativeModelImport
    {
        private const string kLibrary = "Colossal.AssetPipeline.Native";

        [StructLayout(LayoutKind.Sequential)]
        public struct ImportSettings
        {
            public double Scale;
            public bool VertexColorsSRGB;
            public bool CalculateTangents;
            public bool OptimizeForGpu;
            public bool CharacterImport;
            /// <summary>Samples per second of the animation; -1 keeps the file's own rate.</summary>
            public float AnimSampleRate;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MeshDesc
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string Name;
            public int indexCount;
            public int vertexCount;
            public int uniqueVertexCount;
            public int attributesCount;
            public int subMeshCount;
            public int boneCount;
            public int rootBoneIndex;
            public int blendShapeCount;
        }

        /// <summary>One non-interleaved vertex stream of vertexCount elements.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AttributeData
        {
            public VertexAttribute attribute;
            public VertexAttributeFormat format;
            public int dimension;
            public IntPtr data;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SubMeshDesc
        {
            public int indexStart;
            public int indexCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BlendShapeDelta
        {
            public float3 position;
            public float3 normal;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SceneAnimDesc
        {
            public int nodeCount;
            public int sampleCount;
            public float fps;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct NodeAnimDesc
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string Name;
            public int Id;
            public int ParentId;
        }

        /// <summary>The local transform of an animated node at one sample.</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct AnimTransformSample
        {
            public float3 pos;
            public Quaternion rot;
            public float3 scale;
        }

        // Scene
        [DllImport(kLibrary)]
        public static extern nint LoadFromMemory(nint data, int length, ref ImportSettings settings);

        /// <summary>ANSI text of the load error; empty when the scene loaded.</summary>
        [DllImport(kLibrary)]
        public static extern nint GetErrorMessage(nint scene);

        [DllImport(kLibrary)]
        public static extern void Free(nint scene);

        [DllImport(kLibrary)]
        public static extern int GetMeshCount(nint scene);

        [DllImport(kLibrary)]
        public static extern nint GetMeshPtr(nint scene, int meshIndex);

        // Animation
        [DllImport(kLibrary)]
        public static extern void GetSceneAnimDesc(nint scene, out SceneAnimDesc desc);

        [DllImport(kLibrary)]
        public static extern void GetNodeAnimDesc(nint scene, int nodeIndex, out NodeAnimDesc desc);

        /// <summary>Writes sampleCount samples of the node.</summary>
        [DllImport(kLibrary)]
        public static extern void GetNodeAnimSamples(nint scene, int nodeIndex, AnimTransformSample* samples);

        [DllImport(kLibrary)]
        public static extern int GetBoneCount(nint scene);

        [DllImport(kLibrary)]
        public static extern void GetHierarchyParentIndex(nint scene, int boneIndex, ref int parentIndex);

        // Mesh
        [DllImport(kLibrary)]
        public static extern void GetMeshDesc(nint mesh, out MeshDesc desc);

        /// <summary>indexCount int32 indices over the whole vertex array.</summary>
        [DllImport(kLibrary)]
        public static extern IntPtr GetMeshIndexBufferPtr(nint mesh);

        /// <summary>For each index, the unique vertex it names.</summary>
        [DllImport(kLibrary)]
        public static extern IntPtr GetMeshVertexIndexBufferPtr(nint mesh);

        [DllImport(kLibrary)]
        public static extern void GetMeshVertexAttribute(nint mesh, int attributeIndex, out AttributeData data);

        [DllImport(kLibrary)]
        public static extern void GetMeshSubMesh(nint mesh, int subMeshIndex, out SubMeshDesc desc);

        [DllImport(kLibrary)]
        public static extern void GetMeshTransform(nint mesh, out Matrix4x4 transform);

        [DllImport(kLibrary)]
        public static extern int GetMeshBoneID(nint mesh, int boneIndex);

        [DllImport(kLibrary)]
        public static extern nint GetMeshBoneName(nint mesh, int boneIndex);

        [DllImport(kLibrary)]
        public static extern void GetMeshBoneBindpose(nint mesh, int boneIndex, out Matrix4x4 bindpose);

        /// <summary>The bone's local transform; parentIndex is -1 for a root bone.</summary>
        [DllImport(kLibrary)]
        public static extern void GetMeshBoneTransform(nint mesh, int boneIndex, out Vector3 position, out Quaternion rotation, out Vector3 scale, out int parentIndex);

        /// <summary>Writes vertexCount deltas of the shape.</summary>
        [DllImport(kLibrary)]
        public static extern void GetMeshBlendShape(nint mesh, int shapeIndex, BlendShapeDelta* deltas);

        /// <summary>Writes uniqueVertexCount deltas of the shape.</summary>
        [DllImport(kLibrary)]
        public static extern void GetMeshRawBlendShape(nint mesh, int shapeIndex, BlendShapeDelta* deltas);

        // Mesh container
        [DllImport(kLibrary)]
        public static extern IntPtr CreateMesh(int vertexCount);

        /// <summary>Copies vertexCount elements of the stream.</summary>
        [DllImport(kLibrary)]
        public static extern void AddMeshVertexAttribute(IntPtr mesh, ref AttributeData data);

        [DllImport(kLibrary)]
        public static extern void SetMeshIndices(IntPtr mesh, int indexCount, IntPtr indices);

        [DllImport(kLibrary)]
        public static extern void AddMeshSubMesh(IntPtr mesh, ref SubMeshDesc desc);

        [DllImport(kLibrary)]
        public static extern void FreeMesh(IntPtr mesh);

        /// <summary>
        /// Simplifies the mesh's indices towards targetIndexCount (sloppy != 0: without keeping the
        /// topology) and writes them to outIndices, which holds indexCount ints. Returns the number
        /// of indices written.
        /// </summary>
        [DllImport(kLibrary)]
        public static extern int MeshSimplify(IntPtr mesh, int targetIndexCount, float targetError, IntPtr attributeWeights, int sloppy, IntPtr outIndices);

        /// <summary>Merges equal vertices in place; remap[old] is the new vertex or -1.</summary>
        [DllImport(kLibrary)]
        public static extern void MeshWeldVertices(IntPtr mesh, IntPtr remap);

        /// <summary>Vertex cache and fetch order in place; remap[old] is the new vertex or -1.</summary>
        [DllImport(kLibrary)]
        public static extern void MeshOptimizeForGPU(IntPtr mesh, IntPtr remap);
    }
}
