using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Unity.Mathematics;
using UnityEngine.Rendering;
using static Colossal.Tests.PostProcessors.PostProcessorInputs;

namespace Colossal.Tests.PostProcessors
{
    /// <summary>Skin: one rig for every part of a LOD and across LODs.</summary>
    public class SkinPostProcessorTests
    {
        /// <summary>
        /// Citizen01: the head is skinned to Root and Neck, the mouth to Jaw alone, the eyes not at
        /// all; every part ends on the merged rig, its bone indices rewritten to it.
        /// </summary>
        [Fact]
        public void PartsShareOneMergedRig()
        {
            var (settings, citizen) = Import("Citizen01");
            var lods = Lods(citizen);
            var models = lods[0].geometry.models;
            Assert.Equal(new[] { "Jaw" }, models[3].bones.Select(b => b.name));

            Assert.NotNull(Run<SkinPostProcessor>(settings, $"{root}/Citizen01", "Citizen01", lods));

            foreach (var model in models)
            {
                Assert.Equal(new[] { ("Root", -1), ("Neck", 0), ("Jaw", -1) }, model.bones.Select(b => (b.name, b.parentIndex)));
                Assert.Equal(0, model.rootBoneIndex);
            }
            // Eyes: a rigid rig to the root bone; mouth: Jaw moved from 0 to 2; head: Root and Neck kept.
            Assert.Equal(new uint[] { 0 }, models[0].GetAttribute<uint>(VertexAttribute.BlendIndices).Distinct());
            Assert.Equal(1, models[1].GetAttributeData(VertexAttribute.BlendIndices).dimension);
            Assert.Equal(new uint[] { 2 }, models[3].GetAttribute<uint>(VertexAttribute.BlendIndices).Distinct());
            Assert.Equal(new uint[] { 0, 1 }, models[2].GetAttribute<uint>(VertexAttribute.BlendIndices).Distinct().OrderBy(i => i));
            lods[0].geometry.Dispose();
        }

        private static ModelImporter.Model Skinned(string name, uint index, params string[] bones)
        {
            var model = Triangle(name, Stream(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32, 4, Enumerable.Repeat(index, 12).ToArray()));
            model.bones = bones.Select((b, i) => new ModelImporter.Model.BoneInfo { name = b, parentIndex = i - 1 }).ToArray();
            model.rootBoneIndex = 0;
            return model;
        }

        /// <summary>
        /// A LOD's part takes the bones of the same part one LOD up, its bone indices rewritten to them; a bone it adds
        /// keeps its parent.
        /// </summary>
        [Fact]
        public void LodBonesMergeWithThePreviousLod()
        {
            var lods = new List<LOD>
            {
                new LOD(new Geometry(new[] { Skinned("Body", 1, "Root", "Arm") }), new Surface[0], 0),
                new LOD(new Geometry(new[] { Skinned("Body_LOD1", 0, "Arm", "Hand") }), new Surface[0], 1),
            };

            Execute(new SkinPostProcessor(), SkinPostProcessor.PostProcessSettings.GetDefault(), "Bodies", lods);

            var lod1 = lods[1].geometry.models[0];
            Assert.Equal(new[] { ("Root", -1), ("Arm", 0), ("Hand", 1) }, lod1.bones.Select(b => (b.name, b.parentIndex)));
            Assert.Equal(new uint[] { 1 }, lod1.GetAttribute<uint>(VertexAttribute.BlendIndices).Distinct());
            Assert.Equal(new uint[] { 1 }, lods[0].geometry.models[0].GetAttribute<uint>(VertexAttribute.BlendIndices).Distinct());
            lods.ForEach(l => l.geometry.Dispose());
        }
    }
}
