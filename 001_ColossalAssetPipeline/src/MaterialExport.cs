/*
 * Holds an exported material's name, its shader and the textures bound to it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Colossal.AssetPipeline
{
    public struct MaterialExport
    {
        public string name { get; set; }
        public string shader { get; set; }
        public List<TextureExport> textureExports { get; set; }
    }
}
