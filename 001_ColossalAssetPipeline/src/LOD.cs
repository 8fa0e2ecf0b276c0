/*
 * Pairs one geometry with the surfaces that shade it at a given detail level, and can build a
 * Unity GameObject hierarchy from them. UnityInstance creates the meshes, materials and child
 * objects. It records every resource it creates so that its Dispose can destroy them together with
 * the root.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline {
  public class LOD : System.IDisposable {

    public Geometry geometry;
    public Surface[] surfaces;
    public readonly int level;

    /// <summary>
    /// Tree with level 2 gives Tree_LOD2; Tree_LOD2 is returned unchanged, and level 0 never adds a
    /// suffix.
    /// </summary>
    public static string MakeName(string name, int level)
    {
      // "_LODx" is the suffix string used by the game
      if (level != 0 && !name.EndsWith($"_LOD{level}"))
        return $"{name}_LOD{level}";
      return name;
    }

    public LOD(Geometry geometry, Surface[] surfaces, int level)
    {
      this.geometry = geometry;
      this.surfaces = surfaces;
      this.level = level;
    }

    public void Dispose()
    {
      geometry?.Dispose();
      if (surfaces != null) {
        foreach (var surface in surfaces) {
          surface.Dispose();
        }
      }
    }

    public UnityInstance ToGameObject(bool hideAndDontSave) => new UnityInstance(this,hideAndDontSave);
    
    /// <summary>
    /// Prefers the geometry's name, then the first surface's name, and throws when neither exists.
    /// </summary>
    public string name {
      get {
        if (geometry != null)
          return geometry.name;
        else if (surfaces != null && surfaces.Length > 0)
          return surfaces[0].name;
        else
          throw new System.IO.InvalidDataException("Invalid LOD info provided");
      }
    }

    public class UnityInstance : System.IDisposable {
      private GameObject m_Root;
      public GameObject root => m_Root;

      private List<UnityEngine.Object> m_Resources = new List<UnityEngine.Object>();
      /// <summary>
      /// Needs non-null geometry and surfaces, since both are dereferenced here.
      /// </summary>
      public UnityInstance(LOD lod, bool hideAndDontSave)
      {
        m_Root = new GameObject(lod.name);
        m_Root.transform.localPosition = Vector3.zero;
        var meshes = lod.geometry.ToUnityMeshes(hideAndDontSave);
        m_Resources.AddRange(meshes);
        var materials = new Material[lod.surfaces.Length];
        for (int i = 0; i < lod.surfaces.Length; ++i) {
          materials[i] = lod.surfaces[i].ToUnityMaterial(hideAndDontSave);
          // Collects the textures that ToUnityMaterial set on the material so that Dispose
          // destroys them too.
          foreach (var kv in lod.surfaces[i].textures) {
            m_Resources.Add(materials[i].GetTexture(kv.Key));
          }
        }

        m_Resources.AddRange(materials);

        // Surfaces are consumed in order across all meshes: meshes with 2 and 1 submeshes take
        // materials 0 and 1, then 2. Fewer surfaces than total submeshes throws.
        var materialIndex = 0;
        foreach (var mesh in meshes) {
          GameObject submesh = new GameObject(mesh.name) {
            transform = { parent = m_Root.transform, localPosition = Vector3.zero }
          };
          submesh.AddComponent<MeshFilter>().sharedMesh = mesh;
          MeshRenderer mr = submesh.AddComponent<MeshRenderer>();
          var sm = new Material[mesh.subMeshCount];
          for (int i = 0; i < mesh.subMeshCount; ++i)
            sm[i] = materials[materialIndex++];
          mr.sharedMaterials = sm;
        }
      }
      public void Dispose()
      {
        foreach (var o in m_Resources)
        {
          CoreUtils.Destroy(o);
        }
        // Destroying the root also removes the child objects created in the constructor.
        CoreUtils.Destroy(m_Root);
      }
    }
  }
}
