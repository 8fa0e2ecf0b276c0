using System.Collections.Generic;
using Unity.Mathematics;

namespace Colossal.AssetPipeline
{
    public struct TextureInfoExport
    {
        public string path { get; set; }
        public bool isLinear { get; set; }
    }

    public struct TextureExport
    {
        public string key { get; set; }
        /// <summary>
        /// When true, the texture weight comes from the blend's textureWeights; otherwise
        /// textureVariationIndices selects it.
        /// </summary>
        public bool isBlendable { get; set; } //whether it belongs to blend asset list > use corresponding index from index weights from bleninfo (skin blend instance), else will be referenced by variation index
        public string slot { get; set; }
        public List<int> textureVariationIndices { get; set; }
    }
}
