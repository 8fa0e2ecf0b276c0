/*
 * Data holders for animation export: bone lists for templates and props plus the animations, with
 * each bone entry pairing a target index with bone names.
 */
using System.Collections.Generic;

namespace Colossal.AssetPipeline
{
#pragma warning disable 282

    public struct AnimationExportData
    {
        public List<AnimationExportBoneData> templatesBones;
        public List<AnimationExportBoneData> propBones;
        public List<AnimationExportAsset> animations;
    }

    public struct AnimationExportBoneData
    {
        public int targetIndex;
        public string[] boneNames;
    }
#pragma warning restore 282
}
