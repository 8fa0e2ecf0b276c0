/*
 * Builds Unity Hash128 identifiers for pipeline assets. Each GetHash overload hashes the root path
 * joined with the asset's name and a kind-specific extension, so the same asset under the same
 * root always gets the same hash. When the root path is null, each overload falls back to a random
 * hash.
 */
using Colossal.AssetPipeline.Import;
using UnityEngine;

namespace Colossal.AssetPipeline {
  public static class HashUtils {

    /// <summary>
    /// Not deterministic: each call mixes the current UTC ticks, the time since startup and the
    /// device identifier.
    /// </summary>
    public static Hash128 CreateNew()
    {
      Hash128 hash = new Hash128();
      GetRandomHash(ref hash);
      return hash;
    }
    
    private static void GetRandomHash(ref Hash128 hash)
    {
      hash.Calculate($"{System.DateTime.UtcNow.Ticks}{Time.realtimeSinceStartupAsDouble}{SystemInfo.deviceUniqueIdentifier}");
    }
    
    /// <summary>
    /// Uses the same path form as GetHash(Object, rootPath), so for an object named prefabName the
    /// suffix equals that hash. A null sourcePath concatenates as empty, giving /prefabName.Prefab,
    /// so this never takes the random branch.
    /// </summary>
    public static string GetObjectName(string prefabName, string sourcePath)
    {
      return $"{prefabName}_{GetHash(sourcePath + "/" + prefabName + ".Prefab")}";
    }

    /// <summary>
    /// Hashes rootPath as given, with no name or extension appended.
    /// </summary>
    public static Hash128 GetHash(string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath);
      }
      else
      {
        GetRandomHash(ref hash);  
      }
      
      return hash;
    }

    public static Hash128 GetHash(UnityEngine.Object so, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + so.name + ".Prefab");
      }
      else
      {
        GetRandomHash(ref hash);
      }
      return hash;
    }

    public static Hash128 GetHash(LOD lod, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        // The extension keeps a geometry hash apart from a prefab, surface or texture hash with
        // the same name under the same root.
        hash.Calculate(rootPath + "/" + lod.name + ".Geometry");
      }
      else
      {
        GetRandomHash(ref hash);
      }

      return hash;
    }

    public static Hash128 GetHash(Colossal.Animations.AnimationClip animation, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + animation.name + ".AnimationClip");
      }
      else
      {
        GetRandomHash(ref hash);
      }
      return hash;
    }

    public static Hash128 GetHash(Colossal.AssetPipeline.Surface surface, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + surface.name + ".Surface");
      }
      else
      {
        GetRandomHash(ref hash);
      }
      return hash;
    }

    public static Hash128 GetHash(Colossal.Animations.Animation animation, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + animation.name + ".Animation");
      }
      else
      {
        GetRandomHash(ref hash);
      }

      return hash;
    }

    /// <summary>
    /// This overload and the UnityEngine.Texture overload share the .Texture extension, so both
    /// give equal hashes for equal names and roots.
    /// </summary>
    public static Hash128 GetHash(Colossal.AssetPipeline.Importers.TextureImporter.ITexture texture, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + texture.name + ".Texture");
      }
      else
      {
        GetRandomHash(ref hash);
      }
      return hash;
    }

    public static Hash128 GetHash(UnityEngine.Texture texture, string rootPath)
    {
      Hash128 hash = new Hash128();
      if (rootPath != null)
      {
        hash.Calculate(rootPath + "/" + texture.name + ".Texture");
      }
      else
      {
        GetRandomHash(ref hash);
      }
      return hash;
    }
  }
}
