// Stand-in for the Unity engine (UnityEngine.Shader): shaders are not compiled here, so Find gives a named placeholder that declares no properties; PropertyToID gives stable ids per name.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> s_PropertyIds = new Dictionary<string, int>();
        private static readonly List<string> s_PropertyNames = new List<string>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Any name gives a shader, made on first request. Unity's Find returns null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            lock (s_Shaders)
            {
                if (!s_Shaders.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader(name) { hideFlags = HideFlags.DontSave };
                    s_Shaders[name] = shader;
                }
                return shader;
            }
        }

        public static int PropertyToID(string name)
        {
            lock (s_PropertyIds)
            {
                if (!s_PropertyIds.TryGetValue(name, out int id))
                {
                    id = s_PropertyNames.Count;
                    s_PropertyNames.Add(name);
                    s_PropertyIds.Add(name, id);
                }
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (s_PropertyIds)
            {
                return id >= 0 && id < s_PropertyNames.Count ? s_PropertyNames[id] : null;
            }
        }

        /// <summary>
        /// Placeholders declare nothing, unlike a compiled Unity shader.
        /// </summary>
        public int GetPropertyCount() => 0;

        public int FindPropertyIndex(string propertyName) => -1;

        public string GetPropertyName(int propertyIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(propertyIndex), $"Shader '{name}' has no property at index {propertyIndex}");
        }

        public ShaderPropertyType GetPropertyType(int propertyIndex)
        {
            throw new ArgumentOutOfRangeException(nameof(propertyIndex), $"Shader '{name}' has no property at index {propertyIndex}");
        }
    }
}
