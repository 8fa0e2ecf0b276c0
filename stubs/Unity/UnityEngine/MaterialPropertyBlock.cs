// Stand-in for the Unity engine (UnityEngine.MaterialPropertyBlock): per-draw property values, kept by property id for draws that render nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Values are only stored: this block has no getters, unlike Unity's, which reads them back
    /// with GetFloat, GetVector and GetTexture.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Texture> m_Textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Vector4> m_Vectors = new Dictionary<int, Vector4>();

        public void Clear()
        {
            m_Textures.Clear();
            m_Floats.Clear();
            m_Vectors.Clear();
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => m_Textures[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetFloat(int nameID, float value) => m_Floats[nameID] = value;

        public void SetColor(string name, Color value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => m_Vectors[nameID] = value;
    }
}
