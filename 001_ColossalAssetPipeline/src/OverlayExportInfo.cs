/*
 * Describes an exported overlay asset by name and template index, linking each material, by index,
 * to a list of overlay atlas entries.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline
{
    public struct OverlayMaterialConnection
    {
        public int materialIndex { get; set; }
        public List<OverlayAtlasInformation> overlayAtlasInformations { get; set; }
    }

    public struct OverlayExportAsset
    {
        public string assetName { get; set; }
        public List<OverlayMaterialConnection> overlayMaterialConnections { get; set; }
        public int templateIndex { get; set; }
    }
}
