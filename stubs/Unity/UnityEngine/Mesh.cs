// Stand-in for the Unity engine (UnityEngine.Mesh): vertex streams laid out by their attribute descriptors, an index buffer, submeshes, bind poses and blend shapes, all kept on the CPU and given back through both the simple (vertices, triangles, ...) and the advanced API.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Vertex data lives in one byte array per stream, laid out by the attribute descriptors sorted
    /// by attribute: a stream's stride is the sum of its attributes' sizes, and vertex v's
    /// attribute sits at v * stride + offset, so Position and Normal as Float32 x3 in stream 0 give
    /// a stride of 24 with the normal at byte 12. The simple setters add or reshape an attribute as
    /// Float32 (colours as UNorm8) in stream 0 and write into it; indices are raw UInt16 or UInt32
    /// bytes that submeshes slice.
    /// </summary>
    public sealed unsafe class Mesh : Object
    {
        private struct BlendShapeFrame
        {
            public float weight;
            public Vector3[] deltaVertices;
            public Vector3[] deltaNormals;
            public Vector3[] deltaTangents;
        }

        private sealed class BlendShape
        {
            public string name;
            public readonly List<BlendShapeFrame> frames = new List<BlendShapeFrame>();
        }

        private VertexAttributeDescriptor[] m_Layout = new VertexAttributeDescriptor[0];
        private byte[][] m_Streams = new byte[0][];
        private int m_VertexCount;
        private byte[] m_Indices = new byte[0];
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;
        private readonly List<SubMeshDescriptor> m_SubMeshes = new List<SubMeshDescriptor>();
        private readonly List<BlendShape> m_BlendShapes = new List<BlendShape>();
        private Matrix4x4[] m_BindPoses = new Matrix4x4[0];
        private Bounds m_Bounds;

        public Mesh()
        {
        }

        public int vertexCount => m_VertexCount;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        private int IndexSize => m_IndexFormat == IndexFormat.UInt16 ? 2 : 4;

        private int IndexCount => m_Indices.Length / IndexSize;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("subMeshCount can't be negative");
                }
                while (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                }
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new SubMeshDescriptor(0, 0));
                }
            }
        }

        public Matrix4x4[] bindposes
        {
            get => (Matrix4x4[])m_BindPoses.Clone();
            set => m_BindPoses = value != null ? (Matrix4x4[])value.Clone() : new Matrix4x4[0];
        }

        // ---- vertex layout and streams ----

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            ThrowIfDestroyed();
            Relayout(attributes ?? new VertexAttributeDescriptor[0], vertexCount);
        }

        public void SetVertexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            ThrowIfDestroyed();
            if (stream < 0 || stream >= m_Streams.Length)
            {
                throw new ArgumentException($"Mesh '{name}': vertex stream {stream} is not in the layout (call SetVertexBufferParams first)");
            }
            int size = UnsafeUtility.SizeOf<T>();
            long dstOffset = (long)meshBufferStart * size;
            long bytes = (long)count * size;
            if (dataStart < 0 || count < 0 || dataStart + count > data.Length || dstOffset + bytes > m_Streams[stream].Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), $"Mesh '{name}': SetVertexBufferData range is outside the data or the vertex buffer");
            }
            fixed (byte* dst = m_Streams[stream])
            {
                UnsafeUtility.MemCpy(dst + dstOffset, (byte*)data.GetUnsafeReadOnlyPtr() + (long)dataStart * size, bytes);
            }
        }

        private static int AttributeSize(VertexAttributeDescriptor a)
        {
            switch (a.format)
            {
                case VertexAttributeFormat.Float32:
                case VertexAttributeFormat.UInt32:
                case VertexAttributeFormat.SInt32:
                    return 4 * a.dimension;
                case VertexAttributeFormat.Float16:
                case VertexAttributeFormat.UNorm16:
                case VertexAttributeFormat.SNorm16:
                case VertexAttributeFormat.UInt16:
                case VertexAttributeFormat.SInt16:
                    return 2 * a.dimension;
                default:
                    return a.dimension;
            }
        }

        private static int Stride(VertexAttributeDescriptor[] layout, int stream)
        {
            int stride = 0;
            foreach (var a in layout)
            {
                if (a.stream == stream)
                {
                    stride += AttributeSize(a);
                }
            }
            return stride;
        }

        // Attributes lie in each stream in Unity's fixed attribute order.
        private static int Offset(VertexAttributeDescriptor[] layout, VertexAttribute attribute)
        {
            var own = layout.First(a => a.attribute == attribute);
            int offset = 0;
            foreach (var a in layout)
            {
                if (a.stream == own.stream && a.attribute < attribute)
                {
                    offset += AttributeSize(a);
                }
            }
            return offset;
        }

        // Moves to a new layout and vertex count; attributes kept with the same format and
        // dimension keep their data.
        private void Relayout(VertexAttributeDescriptor[] attributes, int vertexCount)
        {
            var layout = attributes.OrderBy(a => a.attribute).ToArray();
            if (layout.Select(a => a.attribute).Distinct().Count() != layout.Length)
            {
                throw new ArgumentException($"Mesh '{name}': a vertex attribute appears more than once in the layout");
            }
            int streamCount = layout.Length == 0 ? 0 : layout.Max(a => a.stream) + 1;
            var streams = new byte[streamCount][];
            for (int s = 0; s < streamCount; s++)
            {
                streams[s] = new byte[Stride(layout, s) * vertexCount];
            }

            int keep = Math.Min(vertexCount, m_VertexCount);
            foreach (var a in layout)
            {
                int old = Array.FindIndex(m_Layout, o => o.attribute == a.attribute);
                if (old < 0 || m_Layout[old].format != a.format || m_Layout[old].dimension != a.dimension)
                {
                    continue;
                }
                var o2 = m_Layout[old];
                int size = AttributeSize(a);
                int srcStride = Stride(m_Layout, o2.stream);
                int dstStride = Stride(layout, a.stream);
                int srcOffset = Offset(m_Layout, a.attribute);
                int dstOffset = Offset(layout, a.attribute);
                for (int v = 0; v < keep; v++)
                {
                    Buffer.BlockCopy(m_Streams[o2.stream], v * srcStride + srcOffset, streams[a.stream], v * dstStride + dstOffset, size);
                }
            }

            m_Layout = layout;
            m_Streams = streams;
            m_VertexCount = vertexCount;
        }

        private void EnsureAttribute(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int count)
        {
            var layout = m_Layout.Where(a => a.attribute != attribute || (a.format == format && a.dimension == dimension)).ToList();
            if (!layout.Any(a => a.attribute == attribute))
            {
                layout.Add(new VertexAttributeDescriptor(attribute, format, dimension, 0));
            }
            if (layout.Count != m_Layout.Length || count != m_VertexCount || !layout.SequenceEqual(m_Layout.OrderBy(a => a.attribute)))
            {
                Relayout(layout.ToArray(), count);
            }
        }

        private float ReadComponent(VertexAttributeDescriptor a, byte* p, int component)
        {
            switch (a.format)
            {
                case VertexAttributeFormat.Float32: return ((float*)p)[component];
                case VertexAttributeFormat.Float16: return TexelCodec.HalfToFloat(((ushort*)p)[component]);
                case VertexAttributeFormat.UNorm8: return p[component] / 255F;
                case VertexAttributeFormat.SNorm8: return Math.Max(((sbyte*)p)[component] / 127F, -1F);
                case VertexAttributeFormat.UNorm16: return ((ushort*)p)[component] / 65535F;
                case VertexAttributeFormat.SNorm16: return Math.Max(((short*)p)[component] / 32767F, -1F);
                case VertexAttributeFormat.UInt8: return p[component];
                case VertexAttributeFormat.SInt8: return ((sbyte*)p)[component];
                case VertexAttributeFormat.UInt16: return ((ushort*)p)[component];
                case VertexAttributeFormat.SInt16: return ((short*)p)[component];
                case VertexAttributeFormat.UInt32: return ((uint*)p)[component];
                default: return ((int*)p)[component];
            }
        }

        // Reads one attribute of every vertex as up to four floats; missing components are 0.
        private Vector4[] ReadAttribute(VertexAttribute attribute)
        {
            int index = Array.FindIndex(m_Layout, a => a.attribute == attribute);
            if (index < 0)
            {
                return new Vector4[0];
            }
            var a = m_Layout[index];
            int stride = Stride(m_Layout, a.stream);
            int offset = Offset(m_Layout, attribute);
            var result = new Vector4[m_VertexCount];
            fixed (byte* stream = m_Streams[a.stream])
            {
                for (int v = 0; v < m_VertexCount; v++)
                {
                    byte* p = stream + v * stride + offset;
                    var value = Vector4.zero;
                    for (int c = 0; c < Math.Min(4, a.dimension); c++)
                    {
                        value[c] = ReadComponent(a, p, c);
                    }
                    result[v] = value;
                }
            }
            return result;
        }

        private void WriteFloats(VertexAttribute attribute, int dimension, int count, Func<int, Vector4> value)
        {
            ThrowIfDestroyed();
            EnsureAttribute(attribute, VertexAttributeFormat.Float32, dimension, count);
            var a = m_Layout.First(x => x.attribute == attribute);
            int stride = Stride(m_Layout, a.stream);
            int offset = Offset(m_Layout, attribute);
            fixed (byte* stream = m_Streams[a.stream])
            {
                for (int v = 0; v < count; v++)
                {
                    float* p = (float*)(stream + v * stride + offset);
                    Vector4 x = value(v);
                    for (int c = 0; c < dimension; c++)
                    {
                        p[c] = x[c];
                    }
                }
            }
        }

        private void CheckLength(int length, string what)
        {
            if (length != m_VertexCount)
            {
                throw new ArgumentException($"Mesh.{what} is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
            }
        }

        public Vector3[] vertices
        {
            get => ReadAttribute(VertexAttribute.Position).Select(v => (Vector3)v).ToArray();
            set
            {
                var values = value ?? new Vector3[0];
                WriteFloats(VertexAttribute.Position, 3, values.Length, i => values[i]);
            }
        }

        public Vector3[] normals
        {
            get => ReadAttribute(VertexAttribute.Normal).Select(v => (Vector3)v).ToArray();
            set
            {
                var values = value ?? new Vector3[0];
                CheckLength(values.Length, nameof(normals));
                WriteFloats(VertexAttribute.Normal, 3, values.Length, i => values[i]);
            }
        }

        public Vector4[] tangents
        {
            get => ReadAttribute(VertexAttribute.Tangent);
            set
            {
                var values = value ?? new Vector4[0];
                CheckLength(values.Length, nameof(tangents));
                WriteFloats(VertexAttribute.Tangent, 4, values.Length, i => values[i]);
            }
        }

        public Vector2[] uv
        {
            get => ReadAttribute(VertexAttribute.TexCoord0).Select(v => (Vector2)v).ToArray();
            set
            {
                var values = value ?? new Vector2[0];
                CheckLength(values.Length, nameof(uv));
                WriteFloats(VertexAttribute.TexCoord0, 2, values.Length, i => values[i]);
            }
        }

        public Color32[] colors32
        {
            get => ReadAttribute(VertexAttribute.Color).Select(v => (Color32)(Color)v).ToArray();
            set
            {
                ThrowIfDestroyed();
                var values = value ?? new Color32[0];
                CheckLength(values.Length, nameof(colors32));
                EnsureAttribute(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, values.Length);
                var a = m_Layout.First(x => x.attribute == VertexAttribute.Color);
                int stride = Stride(m_Layout, a.stream);
                int offset = Offset(m_Layout, VertexAttribute.Color);
                fixed (byte* stream = m_Streams[a.stream])
                {
                    for (int v = 0; v < values.Length; v++)
                    {
                        byte* p = stream + v * stride + offset;
                        p[0] = values[v].r;
                        p[1] = values[v].g;
                        p[2] = values[v].b;
                        p[3] = values[v].a;
                    }
                }
            }
        }

        // ---- indices and submeshes ----

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            ThrowIfDestroyed();
            int[] old = ReadIndices(0, Math.Min(indexCount, IndexCount));
            m_IndexFormat = format;
            m_Indices = new byte[indexCount * IndexSize];
            WriteIndices(0, old);
        }

        public void SetIndexBufferData<T>(NativeArray<T> data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            ThrowIfDestroyed();
            int size = UnsafeUtility.SizeOf<T>();
            long dstOffset = (long)meshBufferStart * size;
            long bytes = (long)count * size;
            if (dataStart < 0 || count < 0 || dataStart + count > data.Length || dstOffset + bytes > m_Indices.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count), $"Mesh '{name}': SetIndexBufferData range is outside the data or the index buffer");
            }
            fixed (byte* dst = m_Indices)
            {
                UnsafeUtility.MemCpy(dst + dstOffset, (byte*)data.GetUnsafeReadOnlyPtr() + (long)dataStart * size, bytes);
            }
        }

        private int[] ReadIndices(int start, int count)
        {
            var result = new int[Math.Max(0, count)];
            fixed (byte* p = m_Indices)
            {
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = m_IndexFormat == IndexFormat.UInt16 ? ((ushort*)p)[start + i] : ((int*)p)[start + i];
                }
            }
            return result;
        }

        private void WriteIndices(int start, int[] values)
        {
            fixed (byte* p = m_Indices)
            {
                for (int i = 0; i < values.Length; i++)
                {
                    if (m_IndexFormat == IndexFormat.UInt16)
                    {
                        ((ushort*)p)[start + i] = (ushort)values[i];
                    }
                    else
                    {
                        ((int*)p)[start + i] = values[i];
                    }
                }
            }
        }

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            ThrowIfDestroyed();
            if (index < 0 || index >= m_SubMeshes.Count)
            {
                throw new IndexOutOfRangeException($"Specified sub mesh ({index}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({m_SubMeshes.Count}).");
            }
            if (desc.indexStart < 0 || desc.indexCount < 0 || desc.indexStart + desc.indexCount > IndexCount)
            {
                throw new ArgumentException($"Mesh '{name}': submesh {index} indices {desc.indexStart}+{desc.indexCount} are out of the index buffer ({IndexCount})");
            }
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0)
            {
                desc = WithComputedRange(desc);
                m_SubMeshes[index] = desc;
                RecalculateMeshBoundsFromSubMeshes();
                return;
            }
            m_SubMeshes[index] = desc;
        }

        public SubMeshDescriptor GetSubMesh(int index)
        {
            if (index < 0 || index >= m_SubMeshes.Count)
            {
                throw new IndexOutOfRangeException($"Specified sub mesh ({index}) is out of range. Must be greater or equal to 0 and less than subMeshCount ({m_SubMeshes.Count}).");
            }
            return m_SubMeshes[index];
        }

        // The vertex range and bounds of the vertices the submesh's indices reach.
        private SubMeshDescriptor WithComputedRange(SubMeshDescriptor desc)
        {
            int[] indices = ReadIndices(desc.indexStart, desc.indexCount);
            Vector3[] positions = vertices;
            if (indices.Length == 0)
            {
                desc.firstVertex = 0;
                desc.vertexCount = 0;
                desc.bounds = default;
                return desc;
            }
            int min = int.MaxValue;
            int max = int.MinValue;
            foreach (int i in indices)
            {
                min = Math.Min(min, i + desc.baseVertex);
                max = Math.Max(max, i + desc.baseVertex);
            }
            desc.firstVertex = min;
            desc.vertexCount = max - min + 1;
            if (positions.Length > 0)
            {
                var b = new Bounds(positions[indices[0] + desc.baseVertex], Vector3.zero);
                foreach (int i in indices)
                {
                    b.Encapsulate(positions[i + desc.baseVertex]);
                }
                desc.bounds = b;
            }
            return desc;
        }

        private void RecalculateMeshBoundsFromSubMeshes()
        {
            bool any = false;
            var b = new Bounds();
            foreach (var sm in m_SubMeshes)
            {
                if (sm.indexCount == 0)
                {
                    continue;
                }
                if (!any)
                {
                    b = sm.bounds;
                    any = true;
                }
                else
                {
                    b.Encapsulate(sm.bounds);
                }
            }
            m_Bounds = b;
        }

        /// <summary>
        /// The indices come back without the submesh's base vertex, whereas Unity's GetIndices adds
        /// it by default (applyBaseVertex is true).
        /// </summary>
        public int[] GetIndices(int submesh)
        {
            SubMeshDescriptor desc = GetSubMesh(submesh);
            return ReadIndices(desc.indexStart, desc.indexCount);
        }

        // All submeshes' triangle indices, with their base vertex added.
        public int[] triangles
        {
            get
            {
                var result = new List<int>();
                foreach (var sm in m_SubMeshes)
                {
                    if (sm.topology == MeshTopology.Triangles)
                    {
                        result.AddRange(ReadIndices(sm.indexStart, sm.indexCount).Select(i => i + sm.baseVertex));
                    }
                }
                return result.ToArray();
            }
            set
            {
                ThrowIfDestroyed();
                var values = value ?? new int[0];
                if (values.Length % 3 != 0)
                {
                    throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                }
                if (values.Any(i => i < 0 || i >= m_VertexCount))
                {
                    throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                }
                m_Indices = new byte[values.Length * IndexSize];
                WriteIndices(0, values);
                m_SubMeshes.Clear();
                m_SubMeshes.Add(WithComputedRange(new SubMeshDescriptor(0, values.Length)));
                RecalculateBounds();
            }
        }

        public void RecalculateBounds()
        {
            ThrowIfDestroyed();
            Vector3[] positions = vertices;
            if (positions.Length == 0)
            {
                m_Bounds = default;
                return;
            }
            var b = new Bounds(positions[0], Vector3.zero);
            foreach (var p in positions)
            {
                b.Encapsulate(p);
            }
            m_Bounds = b;
            for (int i = 0; i < m_SubMeshes.Count; i++)
            {
                m_SubMeshes[i] = WithComputedRange(m_SubMeshes[i]);
            }
        }

        // ---- blend shapes ----

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            ThrowIfDestroyed();
            if (deltaVertices == null || deltaVertices.Length != m_VertexCount)
            {
                throw new ArgumentException($"Mesh '{name}': blend shape '{shapeName}' needs {m_VertexCount} vertex deltas");
            }
            BlendShape shape = m_BlendShapes.FirstOrDefault(s => s.name == shapeName);
            if (shape == null)
            {
                shape = new BlendShape { name = shapeName };
                m_BlendShapes.Add(shape);
            }
            else if (shape.frames.Count > 0 && frameWeight <= shape.frames[shape.frames.Count - 1].weight)
            {
                throw new ArgumentException($"Mesh '{name}': frames of blend shape '{shapeName}' must be added in increasing weight");
            }
            shape.frames.Add(new BlendShapeFrame
            {
                weight = frameWeight,
                deltaVertices = (Vector3[])deltaVertices.Clone(),
                deltaNormals = (Vector3[])deltaNormals?.Clone(),
                deltaTangents = (Vector3[])deltaTangents?.Clone(),
            });
        }
    }
}
