/*
 * Plain data structs describing exported characters. A character names its group and its overlay
 * variations and holds a list of blends. Each blend points at a template asset and carries weights
 * for shapes and textures plus deformable variations. IndexWeight8 packs eight index-weight pairs
 * into fixed fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Colossal.AssetPipeline
{
    public struct GroupExportInfo
    {
        public List<CharacterExportInfo> characters { get; set; }
    }

    public struct IndexWeight8
    {
        public IndexWeight w0;
        public IndexWeight w1;
        public IndexWeight w2;
        public IndexWeight w3;
        public IndexWeight w4;
        public IndexWeight w5;
        public IndexWeight w6;
        public IndexWeight w7;

        /// <summary>
        /// The array needs at least eight entries; entries past the eighth are ignored and a
        /// shorter array throws IndexOutOfRangeException.
        /// </summary>
        public IndexWeight8(IndexWeight[] weights)
        {
            w0 = weights[0];
            w1 = weights[1];
            w2 = weights[2];
            w3 = weights[3];
            w4 = weights[4];
            w5 = weights[5];
            w6 = weights[6];
            w7 = weights[7];
        }
    }

    public struct OverlayVariationExportAsset
    {
        public string name { get; set; }
        public int overlayAssetIndex { get; set; }
        public int variationIndex { get; set; }
    }

    public struct DeformableVariationExportAsset
    {
        public string name { get; set; }
        public int deformableAssetIndex { get; set; }
        public int variationIndex { get; set; }
    }

    [Serializable]
    public struct BlendInfo
    {
        public int templateAssetIndex { get; set; }
        public float templateWeight { get; set; }
        public List<IndexWeight> shapeWeights { get; set; }
        public List<IndexWeight> textureWeights { get; set; }
        public List<DeformableVariationExportAsset> deformableAssetsIndices { get; set; }
    }

    public struct CharacterExportInfo
    {
        public List<OverlayVariationExportAsset> overlayAssetsIndices;
        private string m_Name;
        private string m_Group;
        private List<BlendInfo> m_Blends;

        public string name
        {
            // The readonly getters let these be read on readonly instances without a defensive
            // copy.
            readonly get => m_Name;
            set => m_Name = value;
        }

        public string group
        {
            readonly get => m_Group;
            set => m_Group = value;
        }
        
        public List<BlendInfo> blends
        {
            readonly get => m_Blends;
            set => m_Blends = value;
        }

        /// <summary>
        /// Takes the first blend; an empty list throws InvalidOperationException and a null list
        /// throws ArgumentNullException.
        /// </summary>
        public BlendInfo blendInstance => blends.First();
    }
}
