using System;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    /// <summary>
    /// Resource describing how one kind of asset is baked into an impostor: which baking material
    /// replaces each source shader, and where the rendering material takes the baked textures.
    /// </summary>
    public class ImpostorPipelineAsset : ScriptableObject
    {
        [Serializable]
        public struct ShaderBinding
        {
            public Shader sourceShader;
            public Material bakingMaterial;
        }

        /// <summary>
        /// Each source shader may appear only once.
        /// </summary>
        public ShaderBinding[] m_Baking = Array.Empty<ShaderBinding>();

        public ImpostorRenderingSettings m_Rendering = ImpostorRenderingSettings.Default;
    }
}
