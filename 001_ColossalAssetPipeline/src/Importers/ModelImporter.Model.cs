using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Colossal.AssetPipeline.Native;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.Importers
{
    public abstract partial class ModelImporter
    {
        /// <summary>
        /// One mesh: one tightly packed stream per vertex attribute, a shared index buffer and the
        /// submeshes over it. The model owns every native buffer it is given and frees them in
        /// Dispose.
        /// </summary>
        public class Model : IDisposable, IEnumerable<Model.VertexData>
        {
            /// <summary>
            /// One vertex attribute stream, vertexCount elements of dimension components each,
            /// with no padding between elements.
            /// </summary>
            public class VertexData : IDisposable
            {
                private NativeArray<byte> m_Data;

                public VertexAttribute attribute { get; }
                public VertexAttributeFormat format { get; }
                public int dimension { get; }
                public bool isPacked { get; }
                public NativeArray<byte> data => m_Data;

                /// <summary>
                /// Bytes of one vertex, for example 12 for Float32 x 3.
                /// </summary>
                public int elementSize => format.FormatToSize() * dimension;

                public VertexData(VertexAttribute attribute, VertexAttributeFormat format, int dimension, NativeArray<byte> data, bool isPacked = false)
                {
                    this.attribute = attribute;
                    this.format = format;
                    this.dimension = dimension;
                    this.isPacked = isPacked;
                    m_Data = data;
                }

                /// <summary>
                /// Replaces the stream with a persistent copy of newData; format and dimension stay.
                /// </summary>
                public unsafe void SetNewData<T>(NativeArray<T> newData) where T : struct
                {
                    var bytes = new NativeArray<byte>(newData.Length * UnsafeUtility.SizeOf<T>(), Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                    UnsafeUtility.MemCpy(bytes.GetUnsafePtr(), newData.GetUnsafeReadOnlyPtr(), bytes.Length);
                    m_Data.Dispose();
                    m_Data = bytes;
                }

                public void Dispose()
                {
                    m_Data.Dispose();
                }
            }

            public struct BoneInfo
            {
                public int id;
                public string name;
                public Matrix4x4 bindPose;
                public Vector3 localPosition;
                public Quaternion localRotation;
                public Vector3 localScale;
                public int parentIndex;

                /// <summary>
                /// Bones are the same bone when their names match.
                /// </summary>
                public class Comparer : IEqualityComparer<BoneInfo>
                {
                    public static readonly Comparer defaultComparer = new Comparer();

                    public bool Equals(BoneInfo x, BoneInfo y) => x.name == y.name;

                    public int GetHashCode(BoneInfo obj) => obj.name?.GetHashCode() ?? 0;
                }
            }

            private NativeArray<int> m_Indices;
            private VertexData[] m_VertexData;
            private SubMeshDescriptor[] m_SubMeshes;
            private NativeArray<byte> m_ShapeData;

            public string name { get; set; }
            public Matrix4x4 transform { get; set; }
            public int vertexCount { get; set; }
            public int rootBoneIndex { get; set; }
            public BoneInfo[] bones { get; set; }
            public bool useBoneHierarchy { get; set; }
            public IAsset sourceAsset { get; set; }
            public Colossal.Animations.AnimationClip animationClip { get; private set; }

            /// <summary>
            /// The index buffer itself, so writes through it change the model.
            /// </summary>
            public NativeArray<int> indices => m_Indices;
            public int indexCount => m_Indices.Length;
            public SubMeshDescriptor[] subMeshes => m_SubMeshes;
            public int subMeshCount => m_SubMeshes?.Length ?? 0;
            public int attributesCount => m_VertexData.Length;

            /// <summary>
            /// Shape-major blend shape deltas: shapeCount blocks of vertexCount deltas.
            /// </summary>
            public NativeArray<byte> shapeData => m_ShapeData;
            public int shapeCount { get; private set; }

            public bool hasSkin => HasAttribute(VertexAttribute.BlendIndices) || HasAttribute(VertexAttribute.BlendWeight);

            public bool isValid => m_Indices.IsCreated && indexCount > 0 && vertexCount > 0 && subMeshCount > 0 && HasAttribute(VertexAttribute.Position);

            public Model(string name, Matrix4x4 transform, int vertexCount, NativeArray<int> indices, VertexData[] vertexData, SubMeshDescriptor[] subMeshes, int rootBoneIndex = -1, BoneInfo[] bones = null)
            {
                this.name = name;
                this.transform = transform;
                this.vertexCount = vertexCount;
                this.rootBoneIndex = rootBoneIndex;
                this.bones = bones;
                m_Indices = indices;
                m_VertexData = vertexData ?? Array.Empty<VertexData>();
                m_SubMeshes = subMeshes ?? Array.Empty<SubMeshDescriptor>();
            }

            public IEnumerator<VertexData> GetEnumerator() => ((IEnumerable<VertexData>)m_VertexData).GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

            private int IndexOf(VertexAttribute attribute)
            {
                for (int i = 0; i < m_VertexData.Length; i++)
                {
                    if (m_VertexData[i].attribute == attribute)
                        return i;
                }

                return -1;
            }

            /// <summary>
            /// The stream of the attribute, or null when the model has none.
            /// </summary>
            public VertexData GetAttributeData(VertexAttribute attribute)
            {
                int index = IndexOf(attribute);
                return index < 0 ? null : m_VertexData[index];
            }

            public bool HasAttribute(VertexAttribute attribute) => IndexOf(attribute) >= 0;

            /// <summary>
            /// Puts the stream in place of the one of the same attribute, which is disposed, or
            /// adds it when there is none. Safe while the model is enumerated.
            /// </summary>
            public void ReplaceAttribute(VertexData vertexData)
            {
                int index = IndexOf(vertexData.attribute);
                if (index < 0)
                {
                    m_VertexData = m_VertexData.Append(vertexData).ToArray();
                    return;
                }

                if (m_VertexData[index] != vertexData)
                    m_VertexData[index].Dispose();
                m_VertexData[index] = vertexData;
            }

            /// <summary>
            /// Views the stream's bytes as T, over the model's own buffer. When one vertex holds
            /// fewer bytes than one T, the stream is first widened to T, keeping its format and
            /// zeroing the new components (a float2 UV read as float4 gets z = w = 0); otherwise
            /// nothing is converted, so a T smaller than a vertex gives one element per component
            /// (a UInt32 x 4 stream read as uint has 4 * vertexCount elements). format and
            /// dimension name the layout the caller expects and are not checked. A missing
            /// attribute gives a default (not created) array.
            /// </summary>
            public NativeArray<T> GetAttribute<T>(VertexAttribute attribute, VertexAttributeFormat? format = null, int dimension = 0)
                where T : struct
            {
                int index = IndexOf(attribute);
                return index < 0 ? default : View<T>(index);
            }

            /// <summary>
            /// GetAttribute, or a new stream of vertexCount elements when the attribute is
            /// missing. The new stream takes the given format and dimension; a missing one is
            /// derived from T (Color32 gives UNorm8, uint UInt32, other 4-byte components
            /// Float32), and its memory follows options.
            /// </summary>
            public NativeArray<T> AddOrGetAttribute<T>(VertexAttribute attribute, VertexAttributeFormat? format = null, int dimension = 0, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
                where T : struct
            {
                int index = IndexOf(attribute);
                if (index >= 0)
                    return View<T>(index);

                int size = UnsafeUtility.SizeOf<T>();
                var newFormat = format ?? DeriveFormat<T>(dimension > 0 ? size / dimension : Math.Min(size, 4));
                int componentSize = newFormat.FormatToSize();
                int newDimension = dimension > 0 ? dimension : size / componentSize;

                var data = new NativeArray<byte>(vertexCount * componentSize * newDimension, Allocator.Persistent, options);
                ReplaceAttribute(new VertexData(attribute, newFormat, newDimension, data));
                return View<T>(IndexOf(attribute));
            }

            public NativeArray<T> AddOrGetAttribute<T>(VertexAttribute attribute, int dimension, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
                where T : struct
            {
                return AddOrGetAttribute<T>(attribute, null, dimension, options);
            }

            private static VertexAttributeFormat DeriveFormat<T>(int componentSize) where T : struct
            {
                if (typeof(T) == typeof(Color32) || componentSize == 1)
                    return VertexAttributeFormat.UNorm8;
                if (componentSize == 2)
                    return VertexAttributeFormat.Float16;
                if (typeof(T) == typeof(uint))
                    return VertexAttributeFormat.UInt32;
                if (typeof(T) == typeof(int))
                    return VertexAttributeFormat.SInt32;
                return VertexAttributeFormat.Float32;
            }

            private unsafe NativeArray<T> View<T>(int index) where T : struct
            {
                var stream = m_VertexData[index];
                int size = UnsafeUtility.SizeOf<T>();
                int oldSize = stream.elementSize;
                if (size > oldSize)
                {
                    int componentSize = stream.format.FormatToSize();
                    if (size % componentSize != 0)
                        throw new InvalidOperationException($"Model {name}: {stream.attribute} ({stream.format} x {stream.dimension}) can't be widened to {typeof(T).Name}");

                    var wide = new NativeArray<byte>(vertexCount * size, Allocator.Persistent, NativeArrayOptions.ClearMemory);
                    UnsafeUtility.MemCpyStride(wide.GetUnsafePtr(), size, stream.data.GetUnsafeReadOnlyPtr(), oldSize, oldSize, vertexCount);
                    stream = new VertexData(stream.attribute, stream.format, size / componentSize, wide, stream.isPacked);
                    ReplaceAttribute(stream);
                }

                return stream.data.Reinterpret<T>(1);
            }

            public NativeSlice<int> GetIndices(int subMesh)
            {
                var desc = m_SubMeshes[subMesh];
                return new NativeSlice<int>(m_Indices, desc.indexStart, desc.indexCount);
            }

            public Span<int> GetIndicesAsSpan(int subMesh)
            {
                var desc = m_SubMeshes[subMesh];
                return m_Indices.AsSpan().Slice(desc.indexStart, desc.indexCount);
            }

            public unsafe IntPtr GetIndicesReadOnlyPtr()
            {
                return (IntPtr)m_Indices.GetUnsafeReadOnlyPtr();
            }

            /// <summary>
            /// Takes ownership of data, shapeCount blocks of vertexCount BlendShapeDelta each.
            /// </summary>
            public void SetShapeData(NativeArray<byte> data, int shapeCount)
            {
                if (m_ShapeData != data)
                    m_ShapeData.Dispose();
                m_ShapeData = data;
                this.shapeCount = shapeCount;
            }

            public void SetAnimationClip(Colossal.Animations.AnimationClip clip)
            {
                animationClip = clip;
            }

            /// <summary>
            /// One model per submesh, each holding only the vertices its indices reach (the range
            /// from the lowest to the highest index used), with indices rebased onto them. A model
            /// with a single submesh returns itself.
            /// </summary>
            public unsafe Model[] SplitBySubMeshes()
            {
                if (subMeshCount <= 1)
                    return new[] { this };

                var models = new Model[subMeshCount];
                for (int s = 0; s < subMeshCount; s++)
                {
                    var desc = m_SubMeshes[s];

                    int first = int.MaxValue;
                    int last = -1;
                    for (int i = 0; i < desc.indexCount; i++)
                    {
                        int idx = m_Indices[desc.indexStart + i] + desc.baseVertex;
                        first = Math.Min(first, idx);
                        last = Math.Max(last, idx);
                    }

                    if (last < 0)
                        first = 0;
                    int count = last - first + 1;

                    var indices = new NativeArray<int>(desc.indexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                    for (int i = 0; i < desc.indexCount; i++)
                        indices[i] = m_Indices[desc.indexStart + i] + desc.baseVertex - first;

                    var vertexData = new VertexData[m_VertexData.Length];
                    for (int a = 0; a < m_VertexData.Length; a++)
                    {
                        var src = m_VertexData[a];
                        int elementSize = src.elementSize;
                        var data = new NativeArray<byte>(count * elementSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                        UnsafeUtility.MemCpy(data.GetUnsafePtr(), (byte*)src.data.GetUnsafeReadOnlyPtr() + (long)first * elementSize, data.Length);
                        vertexData[a] = new VertexData(src.attribute, src.format, src.dimension, data, src.isPacked);
                    }

                    desc.indexStart = 0;
                    desc.baseVertex = 0;
                    desc.firstVertex = 0;
                    desc.vertexCount = count;

                    var model = new Model(name, transform, count, indices, vertexData, new[] { desc }, rootBoneIndex, bones)
                    {
                        useBoneHierarchy = useBoneHierarchy,
                        sourceAsset = sourceAsset,
                        animationClip = animationClip,
                    };

                    if (shapeCount > 0 && m_ShapeData.IsCreated && vertexCount > 0)
                    {
                        int deltaSize = m_ShapeData.Length / (shapeCount * vertexCount);
                        var shapes = new NativeArray<byte>(shapeCount * count * deltaSize, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                        for (int k = 0; k < shapeCount; k++)
                        {
                            UnsafeUtility.MemCpy((byte*)shapes.GetUnsafePtr() + (long)k * count * deltaSize,
                                (byte*)m_ShapeData.GetUnsafeReadOnlyPtr() + ((long)k * vertexCount + first) * deltaSize,
                                (long)count * deltaSize);
                        }

                        model.SetShapeData(shapes, shapeCount);
                    }

                    models[s] = model;
                }

                return models;
            }

            /// <summary>
            /// Builds a Unity mesh: every stream interleaved into vertex stream 0 in attribute
            /// order, 32-bit indices, the submeshes with their own bounds, bind poses and one blend
            /// shape frame per shape.
            /// </summary>
            public unsafe Mesh ToUnityMesh(bool hideAndDontSave = true)
            {
                var mesh = new Mesh
                {
                    name = name,
                    hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None,
                };

                var streams = m_VertexData.OrderBy(v => v.attribute).ToArray();
                var descriptors = new VertexAttributeDescriptor[streams.Length];
                int stride = 0;
                for (int i = 0; i < streams.Length; i++)
                {
                    descriptors[i] = new VertexAttributeDescriptor(streams[i].attribute, streams[i].format, streams[i].dimension, 0);
                    stride += streams[i].elementSize;
                }

                mesh.SetVertexBufferParams(vertexCount, descriptors);
                using (var vertices = new NativeArray<byte>(vertexCount * stride, Allocator.Temp, NativeArrayOptions.UninitializedMemory))
                {
                    int offset = 0;
                    foreach (var stream in streams)
                    {
                        UnsafeUtility.MemCpyStride((byte*)vertices.GetUnsafePtr() + offset, stride,
                            stream.data.GetUnsafeReadOnlyPtr(), stream.elementSize, stream.elementSize, vertexCount);
                        offset += stream.elementSize;
                    }

                    mesh.SetVertexBufferData(vertices, 0, 0, vertices.Length);
                }

                mesh.SetIndexBufferParams(indexCount, IndexFormat.UInt32);
                mesh.SetIndexBufferData(m_Indices, 0, 0, indexCount);

                mesh.subMeshCount = subMeshCount;
                for (int i = 0; i < subMeshCount; i++)
                {
                    mesh.SetSubMesh(i, m_SubMeshes[i], MeshUpdateFlags.DontRecalculateBounds);
                }

                if (subMeshCount > 0)
                {
                    var bounds = m_SubMeshes[0].bounds;
                    for (int i = 1; i < subMeshCount; i++)
                        bounds.Encapsulate(m_SubMeshes[i].bounds);
                    mesh.bounds = bounds;
                }

                if (bones != null)
                    mesh.bindposes = bones.Select(b => b.bindPose).ToArray();

                if (shapeCount > 0 && m_ShapeData.IsCreated)
                {
                    // Each delta is a position offset followed by a normal offset.
                    var deltas = m_ShapeData.Reinterpret<Vector3>(1);
                    for (int k = 0; k < shapeCount; k++)
                    {
                        var deltaVertices = new Vector3[vertexCount];
                        var deltaNormals = new Vector3[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            deltaVertices[v] = deltas[(k * vertexCount + v) * 2];
                            deltaNormals[v] = deltas[(k * vertexCount + v) * 2 + 1];
                        }

                        mesh.AddBlendShapeFrame($"Shape{k}", 100f, deltaVertices, deltaNormals, null);
                    }
                }

                return mesh;
            }

            public void Dispose()
            {
                m_Indices.Dispose();
                foreach (var vertexData in m_VertexData)
                    vertexData?.Dispose();
                m_ShapeData.Dispose();
            }
        }
    }
}
