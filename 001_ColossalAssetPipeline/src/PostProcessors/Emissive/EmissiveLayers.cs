/*
 * Keeps, for each light ID 0–255, the colour and luminance of the brightest light seen with that
 * ID. The ID travels in the alpha byte of a Color32, and entries start at -1, which IsValid reads
 * as empty.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public struct EmissiveLayerData
    {
        public byte index;
        public float3 color;
        public float luminance;
        public float intensity;

        public bool IsValid => luminance >= 0;
    }

    public class EmissiveLayers
    {
        public const int kMaxIDs = 256;
        public const uint MaxLayers = kMaxIDs;

        public readonly EmissiveLayerData[] layers = new EmissiveLayerData[kMaxIDs];

        public EmissiveLayers()
        {
            for (int i = 0; i < layers.Length; ++i)
            {
                layers[i].index = 0;
                layers[i].color = -1;
                layers[i].luminance = -1;
                layers[i].intensity = -1;
            }
        }

        public void AddLight(Color32 colorAndID)
        {
            var id = colorAndID.a;
            var col = (Color)colorAndID;
            col.a = ColorUtils.Luminance(ref col);
            // An empty slot takes the first light; after that only a strictly brighter one
            // replaces it, and intensity is never touched here.
            if (!layers[id].IsValid || col.a > layers[id].luminance)
            {
                layers[id].color = new(col.r, col.g, col.b);
                layers[id].luminance = col.a;
            }
        }
    }
}
