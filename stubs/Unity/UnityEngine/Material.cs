// Stand-in for the Unity engine (UnityEngine.Material): a shader with the property values and keywords set on it, kept and given back by name or property id.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Textures, floats and vectors live in separate dictionaries keyed by the id
    /// Shader.PropertyToID gives, so a value is found only through the setter family that stored it
    /// (colours go with vectors); unset values read as null, 0 or Vector4.zero.
    /// </summary>
    public class Material : Object
    {
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();
        private readonly List<string> m_Keywords = new List<string>();
        private Shader m_Shader;

        public Material(Shader shader)
        {
            if (shader == null)
            {
                throw new ArgumentNullException(nameof(shader));
            }
            m_Shader = shader;
            name = shader.name;
        }

        // A copy of the source: its shader, values and keywords.
        public Material(Material source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            m_Shader = source.m_Shader;
            name = source.name;
            foreach (var kv in source.m_Textures)
            {
                m_Textures[kv.Key] = kv.Value;
            }
            foreach (var kv in source.m_Floats)
            {
                m_Floats[kv.Key] = kv.Value;
            }
            foreach (var kv in source.m_Vectors)
            {
                m_Vectors[kv.Key] = kv.Value;
            }
            m_Keywords.AddRange(source.m_Keywords);
        }

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;

        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public Texture GetTexture(int nameID) => m_Textures.TryGetValue(nameID, out Texture value) ? value : null;

        public string[] GetTexturePropertyNames() => m_Textures.Keys.Select(Shader.IDToName).ToArray();

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;

        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public float GetFloat(int nameID) => m_Floats.TryGetValue(nameID, out float value) ? value : 0F;

        // Integers are kept as floats, as Unity keeps them for Int properties set through SetInt.
        public void SetInt(string name, int value) => SetFloat(name, value);

        public void SetColor(string name, Color value) => SetVector(Shader.PropertyToID(name), value);

        public Color GetColor(string name) => GetVector(Shader.PropertyToID(name));

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;

        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public Vector4 GetVector(int nameID) => m_Vectors.TryGetValue(nameID, out Vector4 value) ? value : Vector4.zero;

        public string[] shaderKeywords
        {
            get => m_Keywords.ToArray();
            set
            {
                m_Keywords.Clear();
                if (value != null)
                {
                    foreach (var keyword in value)
                    {
                        EnableKeyword(keyword);
                    }
                }
            }
        }

        public void EnableKeyword(string keyword)
        {
            if (!string.IsNullOrEmpty(keyword) && !m_Keywords.Contains(keyword))
            {
                m_Keywords.Add(keyword);
            }
        }

        public void DisableKeyword(string keyword)
        {
            m_Keywords.Remove(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void SetKeyword(in LocalKeyword keyword, bool value)
        {
            if (value)
            {
                EnableKeyword(keyword.name);
            }
            else
            {
                DisableKeyword(keyword.name);
            }
        }
    }
}
