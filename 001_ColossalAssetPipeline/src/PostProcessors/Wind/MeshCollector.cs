using System.Collections.Generic;
using Colossal.AssetPipeline.Importers;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Wind
{
    /// <summary>
    /// Gathers the vertices of one wind component, already transformed into the asset's space, and
    /// its triangles per submesh, then writes them out as a new model.
    /// </summary>
    internal class MeshCollector
    {
        private static int s_NextId;

        /// <summary>
        /// Unique and increasing in creation order; searches over several collectors go in id order
        /// so their result does not depend on link order.
        /// </summary>
        public int id;

        private readonly List<Vector3> m_Positions = new List<Vector3>();
        private readonly List<Vector3> m_Normals = new List<Vector3>();
        private readonly List<Vector4> m_Tangents = new List<Vector4>();
        private readonly List<Color32> m_Colors = new List<Color32>();
        private readonly List<Vector2> m_UV0 = new List<Vector2>();
        private readonly List<Vector3> m_UV3 = new List<Vector3>();
        private readonly List<List<int>> m_Indices = new List<List<int>>();

        public MeshCollector()
        {
            id = ++s_NextId;
        }

        public int VertexCount => m_Positions.Count;

        public void PushPosition(Vector3 position, Matrix4x4 xform)
        {
            m_Positions.Add(xform.MultiplyPoint3x4(position));
        }

        /// <summary>
        /// Normals go through the inverse transpose of the matrix, so they stay perpendicular to the
        /// surface under non-uniform scale; its rows are the cross products of the matrix columns
        /// over the determinant.
        /// </summary>
        public void PushNormal(Vector3 normal, Matrix4x4 xform)
        {
            var c0 = xform.MultiplyVector(Vector3.right);
            var c1 = xform.MultiplyVector(Vector3.up);
            var c2 = xform.MultiplyVector(Vector3.forward);
            var n = normal.x * Vector3.Cross(c1, c2) + normal.y * Vector3.Cross(c2, c0) + normal.z * Vector3.Cross(c0, c1);
            // Only the sign of the determinant matters once the result is normalized.
            if (Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0.0f)
                n = -n;
            m_Normals.Add(n.normalized);
        }

        /// <summary>
        /// Tangents follow the matrix itself. A mirroring matrix flips the handedness in w, so the
        /// bitangent rebuilt from the normal and tangent keeps pointing the right way.
        /// </summary>
        public void PushTangent(Vector4 tangent, Matrix4x4 xform)
        {
            var c0 = xform.MultiplyVector(Vector3.right);
            var c1 = xform.MultiplyVector(Vector3.up);
            var c2 = xform.MultiplyVector(Vector3.forward);
            var t = xform.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
            var w = Vector3.Dot(Vector3.Cross(c0, c1), c2) < 0.0f ? -tangent.w : tangent.w;
            m_Tangents.Add(new Vector4(t.x, t.y, t.z, w));
        }

        public void PushColor(Color32 color)
        {
            m_Colors.Add(color);
        }

        public void PushUV0(Vector2 uv)
        {
            m_UV0.Add(uv);
        }

        public void PushUV3(Vector3 uv)
        {
            m_UV3.Add(uv);
        }

        /// <summary>
        /// index is local to this collector; subMesh lists grow as needed.
        /// </summary>
        public void PushIndex(int index, int subMesh)
        {
            while (m_Indices.Count <= subMesh)
            {
                m_Indices.Add(new List<int>());
            }
            m_Indices[subMesh].Add(index);
        }

        public Vector3 GetPosition(int index)
        {
            return m_Positions[index];
        }

        /// <summary>
        /// Red of the vertex colour; a collector without colours reads 0.
        /// </summary>
        public byte GetColorRed(int index)
        {
            return index < m_Colors.Count ? m_Colors[index].r : (byte)0;
        }

        /// <summary>
        /// Adds the other collector's vertices after this one's, with its indices shifted by this
        /// vertex count into the same submeshes. A stream only one side has is padded with defaults
        /// so every stream stays aligned with the positions.
        /// </summary>
        public void Append(MeshCollector other)
        {
            int offset = VertexCount;
            int otherCount = other.VertexCount;

            AppendStream(m_Normals, offset, other.m_Normals, otherCount);
            AppendStream(m_Tangents, offset, other.m_Tangents, otherCount);
            AppendStream(m_Colors, offset, other.m_Colors, otherCount);
            AppendStream(m_UV0, offset, other.m_UV0, otherCount);
            AppendStream(m_UV3, offset, other.m_UV3, otherCount);
            m_Positions.AddRange(other.m_Positions);

            for (int sub = 0; sub < other.m_Indices.Count; ++sub)
            {
                foreach (var index in other.m_Indices[sub])
                {
                    PushIndex(index + offset, sub);
                }
            }
        }

        private static void AppendStream<T>(List<T> dst, int dstVertexCount, List<T> src, int srcVertexCount)
        {
            if (dst.Count == 0 && src.Count == 0)
            {
                return;
            }

            while (dst.Count < dstVertexCount)
                dst.Add(default);
            dst.AddRange(src);
            while (dst.Count < dstVertexCount + srcVertexCount)
                dst.Add(default);
        }

        /// <summary>
        /// Finds the vertex in [start, end) closest to basePos and the closest one at another
        /// position, carrying both in the ref state so a search can run over several collectors.
        /// Returns the midpoint of the two, which centres the pivot in a ring of base vertices, or
        /// the closest one alone when there is no second; basePos when nothing was found.
        /// </summary>
        public Vector3 FindPivotDist(Vector3 basePos, int start, int end,
            ref float minSqrDist0, ref float minSqrDist1,
            ref Vector3 minPoint0, ref Vector3 minPoint1)
        {
            for (int i = start; i < end; ++i)
            {
                var p = m_Positions[i];
                var sqrDist = Vector3.SqrMagnitude(p - basePos);
                bool samePoint = minSqrDist0 != float.MaxValue && Vector3.SqrMagnitude(p - minPoint0) < 1e-10F;

                if (sqrDist < minSqrDist0)
                {
                    if (!samePoint)
                    {
                        minSqrDist1 = minSqrDist0;
                        minPoint1 = minPoint0;
                    }
                    minSqrDist0 = sqrDist;
                    minPoint0 = p;
                }
                else if (sqrDist < minSqrDist1 && !samePoint)
                {
                    minSqrDist1 = sqrDist;
                    minPoint1 = p;
                }
            }

            if (minSqrDist0 == float.MaxValue)
                return basePos;
            if (minSqrDist1 == float.MaxValue)
                return minPoint0;
            return (minPoint0 + minPoint1) * 0.5F;
        }

        public Vector3 FindExtreme(Vector3 pivot, Vector3 forward, int start, int end)
        {
            float minDot0 = float.MinValue;
            float minDot1 = float.MinValue;
            Vector3 minPoint0 = Vector3.zero;
            Vector3 minPoint1 = Vector3.zero;
            return FindExtreme(pivot, forward, start, end, ref minDot0, ref minDot1, ref minPoint0, ref minPoint1);
        }

        /// <summary>
        /// Finds the vertex in [start, end) reaching furthest from pivot along forward and the
        /// furthest one at another position, carrying both in the ref state so a search can run
        /// over several collectors. Returns the midpoint of the two, which centres the pole on a
        /// tip made of several vertices, or the furthest alone when there is no second; pivot when
        /// nothing was found.
        /// </summary>
        public Vector3 FindExtreme(Vector3 pivot, Vector3 forward, int start, int end,
            ref float minDot0, ref float minDot1,
            ref Vector3 minPoint0, ref Vector3 minPoint1)
        {
            for (int i = start; i < end; ++i)
            {
                var p = m_Positions[i];
                var dot = Vector3.Dot(p - pivot, forward);
                bool samePoint = minDot0 != float.MinValue && Vector3.SqrMagnitude(p - minPoint0) < 1e-10F;

                if (dot > minDot0)
                {
                    if (!samePoint)
                    {
                        minDot1 = minDot0;
                        minPoint1 = minPoint0;
                    }
                    minDot0 = dot;
                    minPoint0 = p;
                }
                else if (dot > minDot1 && !samePoint)
                {
                    minDot1 = dot;
                    minPoint1 = p;
                }
            }

            if (minDot0 == float.MinValue)
                return pivot;
            if (minDot1 == float.MinValue)
                return minPoint0;
            return (minPoint0 + minPoint1) * 0.5F;
        }

        /// <summary>
        /// Writes the collected data as a new model named after the template, with identity
        /// transform since the vertices are already transformed. Positions and UV3 (uv3Dimension
        /// components, zero past the third) are always written; normals, tangents, colours and UV0
        /// only when the template has them and every vertex got one. The template's other streams
        /// and its bones are not carried over.
        /// </summary>
        public ModelImporter.Model WriteModel(ModelImporter.Model template, int uv3Dimension)
        {
            int vertexCount = VertexCount;
            var vertexData = new List<ModelImporter.Model.VertexData>();

            // Position comes first: bounds and other readers expect it as attribute 0.
            vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, FromList(m_Positions)));

            if (template.GetAttributeData(VertexAttribute.Normal) != null && m_Normals.Count == vertexCount)
                vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, FromList(m_Normals)));
            if (template.GetAttributeData(VertexAttribute.Tangent) != null && m_Tangents.Count == vertexCount)
                vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.Tangent, VertexAttributeFormat.Float32, 4, FromList(m_Tangents)));
            if (template.GetAttributeData(VertexAttribute.Color) != null && m_Colors.Count == vertexCount)
                vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, FromList(m_Colors)));
            if (template.GetAttributeData(VertexAttribute.TexCoord0) != null && m_UV0.Count == vertexCount)
                vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, FromList(m_UV0)));

            var uv3 = new float[vertexCount * uv3Dimension];
            for (int i = 0; i < vertexCount && i < m_UV3.Count; ++i)
            {
                var value = m_UV3[i];
                for (int c = 0; c < uv3Dimension && c < 3; ++c)
                {
                    uv3[i * uv3Dimension + c] = c == 0 ? value.x : c == 1 ? value.y : value.z;
                }
            }
            // UV3 holds bit patterns, not numbers: marked packed so no later pass rounds its floats.
            vertexData.Add(new ModelImporter.Model.VertexData(VertexAttribute.TexCoord3, VertexAttributeFormat.Float32, uv3Dimension, FromArray(uv3), isPacked: true));

            int indexCount = 0;
            foreach (var list in m_Indices)
                indexCount += list.Count;

            var indices = new NativeArray<int>(indexCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            var subMeshes = new SubMeshDescriptor[m_Indices.Count];
            int indexStart = 0;
            for (int sub = 0; sub < m_Indices.Count; ++sub)
            {
                var list = m_Indices[sub];
                int minVertex = int.MaxValue;
                int maxVertex = int.MinValue;
                var bounds = new Bounds();
                for (int j = 0; j < list.Count; ++j)
                {
                    int index = list[j];
                    indices[indexStart + j] = index;
                    minVertex = Mathf.Min(minVertex, index);
                    maxVertex = Mathf.Max(maxVertex, index);
                    // Seeding from the first vertex keeps the origin out of the bounds.
                    if (j == 0)
                        bounds = new Bounds(m_Positions[index], Vector3.zero);
                    else
                        bounds.Encapsulate(m_Positions[index]);
                }

                subMeshes[sub] = new SubMeshDescriptor
                {
                    topology = MeshTopology.Triangles,
                    baseVertex = 0,
                    indexStart = indexStart,
                    indexCount = list.Count,
                    firstVertex = list.Count > 0 ? minVertex : 0,
                    vertexCount = list.Count > 0 ? maxVertex - minVertex + 1 : 0,
                    bounds = bounds,
                };
                indexStart += list.Count;
            }

            var model = new ModelImporter.Model(template.name, Matrix4x4.identity, vertexCount, indices, vertexData.ToArray(), subMeshes);
            model.sourceAsset = template.sourceAsset;
            return model;
        }

        private static NativeArray<byte> FromList<T>(List<T> list) where T : unmanaged
        {
            return FromArray(list.ToArray());
        }

        private static unsafe NativeArray<byte> FromArray<T>(T[] array) where T : unmanaged
        {
            var size = array.Length * UnsafeUtility.SizeOf<T>();
            var data = new NativeArray<byte>(size, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            fixed (void* ptr = array)
            {
                UnsafeUtility.MemCpy(data.GetUnsafePtr(), ptr, size);
            }
            return data;
        }
    }
}
