/*
 * Describes a material as data: a template name that selects a preset material, typed property
 * dictionaries, keywords, textures, baking textures and emissive layers. ToUnityMaterial copies
 * the preset, applies the keywords and properties, and caches the result so later calls reuse it.
 * Dispose releases the textures and baking textures; materials are destroyed by their users, such
 * as LOD.UnityInstance.
 */
using System.Collections.Generic;
using static Colossal.AssetPipeline.Importers.TextureImporter;
using UnityEngine;

namespace Colossal.AssetPipeline {
  public class Surface : System.IDisposable, ISurface 
  {
    public struct EmissiveLayer
    {
      public Color color;
      public float luminance;
      public float intensity;
      public int layerId;
    }

    public readonly string name;
    public readonly Dictionary<string, ITexture> textures;
    public readonly Dictionary<string, Colossal.AssetPipeline.Importers.TextureImporter.Texture> bakingTextures;
    public readonly Dictionary<string, float> floats;
    public readonly Dictionary<string, int> ints;
    public readonly Dictionary<string, Vector4> vectors;
    public readonly Dictionary<string, Color> colors;
    public readonly HashSet<string> keywords;
    public readonly List<EmissiveLayer> emissiveLayers;
    /// <summary>
    /// Names a preset loaded from the Resources path AssetDatabase/Presets/Materials/ plus this
    /// value; null marks the surface as invalid.
    /// </summary>
    private string m_Template;
    public string template {
      get => m_Template;
      set => m_Template = value;
    }

    /// <summary>
    /// Set by the first ToUnityMaterial call and returned by later calls. Unity's null check treats
    /// a destroyed material as null, so after the material is destroyed the next call builds a new
    /// one.
    /// </summary>
    private Material m_CachedObject;

    public bool isValid => m_Template != null;
    public bool isImpostor => Constants.Material.Shader.IsImpostor(template);

    /// <summary>
    /// Requires a template, since the hash starts from it. Folds in each texture, float, int,
    /// vector, color and keyword with factor 23, wrapping on overflow; name, baking textures and
    /// emissive layers do not contribute. Enumeration order feeds into the result, so equal
    /// contents added in a different order can hash differently.
    /// </summary>
    public override int GetHashCode()
    {
      int result = m_Template.GetHashCode();
      foreach (var kv in textures)
      {
        result = 23 * result + kv.Key.GetHashCode();
        result = 23 * result + kv.Value.GetHashCode();
      }

      foreach (var kv in floats)
      {
        result = 23 * result + kv.Key.GetHashCode();
        result = 23 * result + kv.Value.GetHashCode();
      }

      foreach (var kv in ints)
      {
        result = 23 * result + kv.Key.GetHashCode();
        result = 23 * result + kv.Value.GetHashCode();
      }

      foreach (var kv in vectors)
      {
        result = 23 * result + kv.Key.GetHashCode();
        result = 23 * result + kv.Value.GetHashCode();
      }

      foreach (var kv in colors)
      {
        result = 23 * result + kv.Key.GetHashCode();
        result = 23 * result + kv.Value.GetHashCode();
      }

      foreach (var kv in keywords)
      {
        result = 23 * result + kv.GetHashCode();
      }

      return result;
    }

    public Surface(string name, string template = null)
    {
      textures = new Dictionary<string, ITexture>();
      bakingTextures = new Dictionary<string, Colossal.AssetPipeline.Importers.TextureImporter.Texture>();
      floats = new Dictionary<string, float>();
      ints = new Dictionary<string, int>();
      vectors = new Dictionary<string, Vector4>();
      colors = new Dictionary<string, Color>();
      keywords = new HashSet<string>();
      emissiveLayers = new List<EmissiveLayer>();
      this.name = name;
      m_Template = template;
    }

    public void Dispose() {
      foreach (var kv in textures)
      {
        kv.Value.Dispose();
      }

      foreach (var kv in bakingTextures)
      {
        kv.Value.Dispose();
      }
    }

    public void AddKeyword(string keyword) => keywords.Add(keyword);
    public void RemoveKeyword(string keyword) => keywords.Remove(keyword);

    public void AddBakingTexture(string name, Colossal.AssetPipeline.Importers.TextureImporter.Texture texture) => bakingTextures[name] = texture;
    public void RemoveBakingTexture(string name) => bakingTextures.Remove(name);

    /// <summary>
    /// Each overload overwrites a same-named value of its own type only, so one name can sit in
    /// several dictionaries at once.
    /// </summary>
    public void AddProperty(string name, float value) => floats[name] = value;
    public void AddProperty(string name, int value) => ints[name] = value;
    public void AddProperty(string name, Color value) => colors[name] = value;
    public void AddProperty(string name, Vector4 value) => vectors[name] = value;
    public void AddProperty(string name, ITexture texture) => textures[name] = texture;
    /// <summary>
    /// Uses non-short-circuit |= so the name is removed from all five dictionaries, and returns
    /// true if any removal happened; keywords and baking textures are untouched.
    /// </summary>
    public bool RemoveProperty(string name)
    {
      bool result = false;
      result |= textures.Remove(name);
      result |= floats.Remove(name);
      result |= ints.Remove(name);
      result |= vectors.Remove(name);
      result |= colors.Remove(name);
      return result;
    }

    /// <summary>
    /// Missing names throw KeyNotFoundException; the generic form also throws InvalidCastException
    /// when the stored texture is not a T.
    /// </summary>
    public ITexture GetTextureProperty(string name) => textures[name];
    public T GetTextureProperty<T>(string name) where T : ITexture => (T)textures[name];
    public float GetFloatProperty(string name) => floats[name];
    public int GetIntProperty(string name) => ints[name];
    public Vector4 GetVectorProperty(string name) => vectors[name];
    public Color GetColorProperty(string name) => colors[name];

    /// <summary>
    /// Checks the five property dictionaries only, not keywords or baking textures.
    /// </summary>
    public bool HasProperty(string name)
    {
      bool result = false;
      result |= textures.ContainsKey(name);
      result |= floats.ContainsKey(name);
      result |= ints.ContainsKey(name);
      result |= vectors.ContainsKey(name);
      result |= colors.ContainsKey(name);
      return result;
    }

    public bool HasAnyProperty(string[] names)
    {
      foreach (string name in names)
        if (HasProperty(name))
          return true;
      return false;
    }

    /// <summary>
    /// Unlike the property getters, returns null when the name is absent.
    /// </summary>
    public Colossal.AssetPipeline.Importers.TextureImporter.Texture GetBakingTexture(string name)
    {
      if (!bakingTextures.TryGetValue(name, out var texture))
        return null;
      return texture;
    }

    public bool HasBakingTexture(string name) => bakingTextures.ContainsKey(name);

    public bool HasAnyBakingTexture(string[] names)
    {
      foreach (string name in names)
        if (HasBakingTexture(name))
          return true;
      return false;
    }
    
    /// <summary>
    /// Generates a Unity Material for this Surface.
    /// </summary>
    public Material ToUnityMaterial(bool hideAndDontSave = true)
    {
      // Applied on a cache hit: re-converts every texture and refreshes the hide flags. It does
      // not copy keywords or property values, so changes made after the first call do not reach
      // the cached material.
      var applyToProperties = new System.Action<Material>(m => {
        foreach (var kv in textures)
        {
          kv.Value.ToUnityTexture(hideAndDontSave);
        }
        m.hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None;
      });

      if (m_CachedObject != null)
      {
        applyToProperties(m_CachedObject);
        return m_CachedObject;
      }
      
      // Copies the preset so that edits do not alter the shared material loaded from Resources.
      Material m = new Material(Resources.Load<Material>("AssetDatabase/Presets/Materials/" + template)) {
        name = name,
        hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None
      };
      
      // Keywords are applied before floats, so a float property with the same name as a keyword
      // overrides the 1 written here.
      foreach (string keyword in keywords) {
        var localKeyword = new UnityEngine.Rendering.LocalKeyword(m.shader, keyword);
        m.SetKeyword(localKeyword, true);
        // Some materials do not handle checks like Shader.IsKeywordEnabled(_KEYWORD) for any RP and bridge acts as workaround
        m.SetFloat(keyword, 1);
      }

      foreach (var kv in textures)
      {
        // Textures are converted with the same hide flags as the material.
        m.SetTexture(kv.Key, kv.Value.ToUnityTexture(hideAndDontSave));
      }

      foreach (var kv in floats)
      {
        m.SetFloat(kv.Key, kv.Value);
      }

      foreach (var kv in ints)
      {
        m.SetInt(kv.Key, kv.Value);
      }

      foreach (var kv in colors)
      {
        m.SetColor(kv.Key, kv.Value);
      }

      foreach (var kv in vectors)
      {
        m.SetVector(kv.Key, kv.Value);
      }

      // Stores the new material as the cache before returning it.
      return m_CachedObject = m;
    }
  }
}
