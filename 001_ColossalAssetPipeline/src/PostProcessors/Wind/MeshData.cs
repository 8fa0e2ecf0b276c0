using Colossal.AssetPipeline.Importers;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Wind
{
    /// <summary>
    /// Read access to one model's vertices for the wind baker. Indices are global: the model's own
    /// index plus vertexOffset, the number of vertices in the models before it, so the indices of
    /// several models never collide. The getters take such a global index.
    /// </summary>
    internal class MeshData
    {
        private readonly int m_VertexOffset;
        private readonly NativeSlice<int>[] m_Indices;

        private readonly FloatStream m_Positions;
        private readonly FloatStream m_Normals;
        private readonly FloatStream m_Tangents;
        private readonly FloatStream m_UV0;
        private readonly FloatStream m_FloatColors;
        private readonly NativeArray<byte> m_ByteColors;

        /// <summary>
        /// Vertex colours are read from 8-bit RGBA or from float RGB(A) streams; other formats
        /// count as no colours.
        /// </summary>
        public bool hasColors { get; }

        public MeshData(ModelImporter.Model model, int vertexOffset)
        {
            m_VertexOffset = vertexOffset;

            m_Indices = new NativeSlice<int>[model.subMeshCount];
            for (int sub = 0; sub < m_Indices.Length; ++sub)
            {
                m_Indices[sub] = model.GetIndices(sub);
            }

            m_Positions = new FloatStream(model.GetAttributeData(VertexAttribute.Position));
            m_Normals = new FloatStream(model.GetAttributeData(VertexAttribute.Normal));
            m_Tangents = new FloatStream(model.GetAttributeData(VertexAttribute.Tangent));
            m_UV0 = new FloatStream(model.GetAttributeData(VertexAttribute.TexCoord0));

            var colors = model.GetAttributeData(VertexAttribute.Color);
            if (colors != null && colors.dimension == 4 &&
                (colors.format == VertexAttributeFormat.UNorm8 || colors.format == VertexAttributeFormat.UInt8))
            {
                m_ByteColors = colors.data;
                hasColors = true;
            }
            else
            {
                m_FloatColors = new FloatStream(colors);
                hasColors = m_FloatColors.isValid && m_FloatColors.dimension >= 3;
            }
        }

        /// <summary>
        /// The global index of the i-th index of submesh sub.
        /// </summary>
        public int GetIndex(int sub, int i)
        {
            return m_VertexOffset + m_Indices[sub][i];
        }

        public Vector3 GetPosition(int index)
        {
            int v = index - m_VertexOffset;
            return new Vector3(m_Positions.Get(v, 0, 0.0f), m_Positions.Get(v, 1, 0.0f), m_Positions.Get(v, 2, 0.0f));
        }

        /// <summary>
        /// A model without normals reads as facing up.
        /// </summary>
        public Vector3 GetNormal(int index)
        {
            int v = index - m_VertexOffset;
            return new Vector3(m_Normals.Get(v, 0, 0.0f), m_Normals.Get(v, 1, 1.0f), m_Normals.Get(v, 2, 0.0f));
        }

        /// <summary>
        /// A model without tangents reads as +X with positive handedness.
        /// </summary>
        public Vector4 GetTangent(int index)
        {
            int v = index - m_VertexOffset;
            return new Vector4(m_Tangents.Get(v, 0, 1.0f), m_Tangents.Get(v, 1, 0.0f), m_Tangents.Get(v, 2, 0.0f), m_Tangents.Get(v, 3, 1.0f));
        }

        public Vector2 GetUV0(int index)
        {
            int v = index - m_VertexOffset;
            return new Vector2(m_UV0.Get(v, 0, 0.0f), m_UV0.Get(v, 1, 0.0f));
        }

        /// <summary>
        /// Float colours are clamped to 0..1 and rounded to 8 bits; without colours this gives
        /// opaque white.
        /// </summary>
        public Color32 GetColor(int index)
        {
            int v = index - m_VertexOffset;
            if (m_ByteColors.IsCreated)
            {
                return new Color32(m_ByteColors[v * 4], m_ByteColors[v * 4 + 1], m_ByteColors[v * 4 + 2], m_ByteColors[v * 4 + 3]);
            }

            return new Color32(ToByte(m_FloatColors.Get(v, 0, 1.0f)), ToByte(m_FloatColors.Get(v, 1, 1.0f)),
                ToByte(m_FloatColors.Get(v, 2, 1.0f)), ToByte(m_FloatColors.Get(v, 3, 1.0f)));
        }

        private static byte ToByte(float value)
        {
            return (byte)(Mathf.Clamp01(value) * 255.0f + 0.5f);
        }

        /// <summary>
        /// A Float32 vertex stream read component by component; a missing stream or component
        /// reads as the given fallback.
        /// </summary>
        private readonly struct FloatStream
        {
            private readonly NativeArray<float> m_Values;
            public readonly int dimension;

            public FloatStream(ModelImporter.Model.VertexData data)
            {
                if (data != null && data.format == VertexAttributeFormat.Float32)
                {
                    m_Values = data.data.Reinterpret<float>(sizeof(byte));
                    dimension = data.dimension;
                }
                else
                {
                    m_Values = default;
                    dimension = 0;
                }
            }

            public bool isValid => dimension > 0;

            public float Get(int vertex, int component, float fallback)
            {
                return component < dimension ? m_Values[vertex * dimension + component] : fallback;
            }
        }
    }
}
