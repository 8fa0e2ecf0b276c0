/*
 * Describes an exported model asset: its name, GUID and path, the FBX file for each LOD index, the
 * skinned render objects it draws and the index of its template.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Colossal.AssetPipeline
{
    public struct LODData
    {
        public int lodIndex { get; set; }
        public string fbxPath { get; set; }
    }

    public struct ModelExportAsset
    {
        public string assetName { get; set; }
        public string assetGuid { get; set; }
        public string path { get; set; }
        public List<LODData> LODData { get; set; }
        public List<SkinnedRenderObject> skinnedRenderObjects { get; set; }
        public int templateIndex { get; set; }
    }
}
