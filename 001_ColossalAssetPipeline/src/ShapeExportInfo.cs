/*
 * Describes exported shape assets by name, path, shape index and template index. Each has skinned
 * render objects that refer to a mesh and materials both by export index and by name, plus culling
 * information.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Colossal.AssetPipeline
{
    public struct SkinnedRenderObject
    {
        public int meshExportIndex { get; set; }
        public List<int> materialExportIndex { get; set; }

        public string meshName { get; set; }
        public List<string> materialNames { get; set; }
        public List<CullingInformation> cullingInformation { get; set; }
    }

    public struct ShapeExportAsset
    {
        public string assetName { get; set; }
        public string path { get; set; }
        public List<SkinnedRenderObject> skinnedRenderObjects { get; set; }
        public int shapeIndex { get; set; }
        public int templateIndex { get; set; }
    }
}
