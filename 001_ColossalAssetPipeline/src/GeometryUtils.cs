/*
 * Mesh-building helpers: bounds over the vertices an index buffer references, and assignment of
 * vertex attributes to streams with running per-stream size totals.
 */
using Colossal.AssetPipeline.Native;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline {
  public static class GeometryUtils {
      
    public static Bounds CalcBounds(Unity.Collections.NativeArray<int> indices, Unity.Collections.NativeArray<Unity.Mathematics.float3> vertices)
    {
      // The bounds start inverted so that the first encapsulated vertex defines them. Vertices
      // that no index references are ignored, and empty indices leave the box inverted.
      Bounds bb = new Bounds();
      bb.min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
      bb.max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
      foreach (int idx in indices) {
        bb.Encapsulate(vertices[idx]);
      }
      return bb;
    }

    /// <summary>
    /// Callers start the three sizes at zero and call once per attribute; each call adds
    /// FormatToSize(format) times dimension to exactly one stream. Unskinned meshes put only
    /// positions in stream 0. Skinned meshes keep position, normal and tangent in stream 0, blend
    /// weights and indices in stream 2, and everything else in stream 1.
    /// </summary>
    public static void ClassifyVertexAttribute (
        bool hasSkin,
        ref VertexAttributeDescriptor attr,
        ref int vertexSize0,
        ref int vertexSize1,
        ref int vertexSize2)
    {
      int attrSize = MeshUtilities.FormatToSize (attr.format) * attr.dimension;
      if (hasSkin == false) {
        if (attr.attribute == VertexAttribute.Position) {
          vertexSize0 += attrSize;
          attr.stream = 0;
        } else {
          vertexSize1 += attrSize;
          attr.stream = 1;
        }
        return;
      }

      switch (attr.attribute) {
        case VertexAttribute.Position:
        case VertexAttribute.Normal:
        case VertexAttribute.Tangent:
          vertexSize0 += attrSize;
          attr.stream = 0;
          break;
        case VertexAttribute.BlendWeight:
        case VertexAttribute.BlendIndices:
          vertexSize2 += attrSize;
          attr.stream = 2;
          break;
        default:
          vertexSize1 += attrSize;
          attr.stream = 1;
          break;
      }
    }
  }
}
