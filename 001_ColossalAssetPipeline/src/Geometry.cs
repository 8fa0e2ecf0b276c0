/*
 * Groups the models of one geometry and answers aggregate queries over them: skin presence,
 * validity, vertex and index totals, combined bounds and surface area. It also converts the
 * geometry to one Unity mesh per model, and Dispose passes on to every model.
 */
using static Colossal.AssetPipeline.Importers.ModelImporter;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline {
  public class Geometry : System.Collections.Generic.IEnumerable<Model>, System.IDisposable {
    /// <summary>
    /// Taken from the first model, so an empty models array throws here.
    /// </summary>
    public string name => models[0].name;
    public Model[] models;
    public bool hasSkin
    {
      get
      {
        foreach (Model m in models)
          if (m.hasSkin)
            return true;
        return false;
      }
    }
    public System.Action<UnityEngine.GameObject> OnPostDebugOutput;

    public System.Collections.Generic.IEnumerator<Model> GetEnumerator() => ((System.Collections.Generic.IEnumerable<Model>)models).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    
    /// <summary>
    /// Combines every model with a non-short-circuiting AND; an empty array counts as valid.
    /// </summary>
    public bool isValid
    {
      get
      {
        bool valid = true;
        foreach (var model in models)
          valid &= model.isValid;
        return valid;
      }
    }

    public Geometry(Model[] models)
    {
      this.models = models;
    }

    public void Dispose()
    {
      foreach (var model in models)
        model.Dispose();
    }

    /// <summary>
    /// Meshes come back in model order, which LOD.UnityInstance relies on when pairing submeshes
    /// with surfaces.
    /// </summary>
    public UnityEngine.Mesh[] ToUnityMeshes(bool hideAndDontSave = true)
    {
      UnityEngine.Mesh[] meshes = new UnityEngine.Mesh[models.Length];
      for (int i = 0; i < models.Length; ++i) {
        meshes[i] = models[i].ToUnityMesh(hideAndDontSave);
      }
      return meshes;
    }
    
    public int CalcTotalVertices()
    {
      int total = 0;
      foreach (var m in models)
        total += m.vertexCount;
      return total;
    }

    public int CalcTotalIndices()
    {
      int total = 0;
      foreach (var m in models)
        total += m.indexCount;
      return total;
    }
    
    /// <summary>
    /// Starts from Bounds3.Reset and unions the bounds of every submesh of every model.
    /// </summary>
    public Colossal.Mathematics.Bounds3 CalcBounds()
    {
      var bounds = new Colossal.Mathematics.Bounds3();
      bounds.Reset();
      foreach (var m in models) {
        foreach (var sm in m.subMeshes) {
          bounds |= new Colossal.Mathematics.Bounds3(sm.bounds);
        }
      }
      return bounds;
    }

    /// <summary>
    /// Needs Float32 positions with three components in each model and throws otherwise. Indices
    /// are read as a triangle list: with 7 indices the loop runs at i=2 and i=5, summing two
    /// triangles and ignoring the last index.
    /// </summary>
    public float CalcSurfaceArea()
    {
      float surfaceArea = 0.0f;
      foreach (var m in models) {
        var attr = m.GetAttributeData(VertexAttribute.Position);
        if (attr == null)
          throw new System.Exception($"Geometry {name} mesh #{m.name} does not have vertex positions for surface area calculation");
        if (attr.format != VertexAttributeFormat.Float32 || attr.dimension != 3)
          throw new System.Exception($"Geometry {name} mesh #{m.name} unsupported vertex format ({attr.format} x {attr.dimension}) for surface area calculation");
        // Reinterprets the raw attribute bytes, with a source element size of 1, as float3
        // positions without copying.
        var vertices = attr.data.Reinterpret<Unity.Mathematics.float3>(1);
        var indices = m.indices;
        for (int i = 2; i < indices.Length; i+=3) {
          int i1 = indices[i - 2];
          int i2 = indices[i - 1];
          int i3 = indices[i - 0];
          var tri = new Colossal.Mathematics.Triangle3(vertices[i1],vertices[i2],vertices[i3]);
          surfaceArea += tri.Area();
        }
      }
      return surfaceArea;
    }
  }
}
