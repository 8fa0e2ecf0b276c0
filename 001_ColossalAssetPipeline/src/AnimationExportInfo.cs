/*
 * Loads per-frame bone transforms for an animation export from a binary file. AnimationExportAsset
 * holds the metadata and targets: one template target plus lists of shape and prop targets.
 * ReadBinFile has each target consume its slice of the stream in turn: template first, then
 * shapes, then props. Each AnimationTargetData must already carry its boneCount, since Read takes
 * the count from the struct rather than from the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Colossal.Animations;
using Unity.Mathematics;

namespace Colossal.AssetPipeline
{
    public struct AnimationTargetData
    {
        public int targetIndex;
        public int boneCount;
        
        public int[] boneIndices;
        public Animations.Animation.ElementRaw[] elements;

        /// <summary>
        /// Reads boneCount bone indices, then boneCount times frameCount transforms of seven floats
        /// each; for 3 bones over 10 frames that is 12 bytes of indices plus 30 elements of 28
        /// bytes.
        /// </summary>
        public void Read(BinaryReader reader, int frameCount)
        {
            boneIndices = new int[boneCount];
            for (int j = 0; j < boneIndices.Length; j++)
            {
                boneIndices[j] = reader.ReadInt32();
            }

            elements = new Animations.Animation.ElementRaw[boneCount * frameCount];

            for (int j = 0; j < elements.Length; j++)
            {
                float px = reader.ReadSingle();
                float py = reader.ReadSingle();
                float pz = reader.ReadSingle();
                float rx = reader.ReadSingle();
                float ry = reader.ReadSingle();
                float rz = reader.ReadSingle();
                float rw = reader.ReadSingle();

                // Negating x and z of both the position and the quaternion rotates the data 180
                // degrees about the Y axis, so position (1, 2, 3) becomes (-1, 2, -3).
                elements[j] = new Animations.Animation.ElementRaw {
                    position = new float3(-px, py, -pz),
                    rotation = new float4(-rx, ry, -rz, rw)
                };
            }
        }
    }
    
    [Serializable]
    public struct AnimationExportAsset
    {
        public int templateIndex;
        public string name;
        public int layerIndex; //AnimationLayer
        public int fps;
        public int frameCount;
        public string animationBinFile;
        public AnimationTargetData templateAnimationData;
        public List<AnimationTargetData> shapeAnimationData;
        public List<AnimationTargetData> propAnimationData;

        /// <summary>
        /// Only indices 0 to 2 map to a layer; any other value throws.
        /// </summary>
        public AnimationLayer GetAnimatedLayer()
        {
            return layerIndex switch
            {
                0 => AnimationLayer.Lipsyncing,
                1 => AnimationLayer.HeadLayer,
                2 => AnimationLayer.AbdomenLayer,
                _ => throw new ArgumentException($"There is no corresponding AnimationLayer for index {layerIndex}")
            };
        }

        public void ReadBinFile(string path)
        {
            using (var file = new FileStream(path, FileMode.Open))
            using (var reader = new BinaryReader(file))
            {
                templateAnimationData.Read(reader, frameCount);
                for (int i = 0; i < shapeAnimationData.Count; i++)
                {
                    AnimationTargetData data = shapeAnimationData[i];
                    // The list hands out copies of the struct, so the filled copy must be written
                    // back or the read arrays are lost.
                    data.Read(reader, frameCount);
                    shapeAnimationData[i] = data;
                }
                for (int i = 0; i < propAnimationData.Count; i++)
                {
                    AnimationTargetData data = propAnimationData[i];
                    data.Read(reader, frameCount);
                    propAnimationData[i] = data;
                }
            }
        }
    }
}
