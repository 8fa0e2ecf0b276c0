using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    // Settings the ImpostorPostProcess script uses for finding where to place the values
    [Serializable]
    public struct ImpostorRenderingSettings
    {
        /// <summary>
        /// Target material whose texture slots receive the baked outputs.
        /// </summary>
        public UnityEngine.Material Material;
        
        public static ImpostorRenderingSettings Default
        {
            get
            {
                ImpostorRenderingSettings ret = new ImpostorRenderingSettings();
                ret.Material = null;
                // By default alpha goes to texture slot 0 and depth to slot 2, with no material or
                // further bindings.
                ret.AlphaTextureIndex = 0;
                ret.DepthTextureIndex = 2;
                ret.TextureBindings = null;
                
                return ret;
            }
        }
        
        public int AlphaTextureIndex; // Index to where the alpha texture should be stored
        public int DepthTextureIndex; // Index to where the depth texture should be stored
        
        public BakeMaterials.TextureBinding[] TextureBindings; // TextureIndex + ShaderCBV Name
    }
}
