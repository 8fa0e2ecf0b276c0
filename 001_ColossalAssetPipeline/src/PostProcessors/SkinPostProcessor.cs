/*
 * Repairs vertex skinning in the geometry of each LOD so that the models of one LOD, and
 * same-named models in consecutive LODs, index into one shared bone list. Execute walks the LODs
 * in order and calls PatchSkinning on each skinned geometry, passing the previous LOD's geometry.
 * PatchSkinning gives unskinned models a rigid rig to the root bone of the first skinned model and
 * warns about incomplete skinning data. It then merges each model's bones with those of its match
 * in the previous LOD, and finally merges the bones of all models in the LOD. After each merge the
 * BlendIndices attribute is rewritten through an old-to-new index map, and rootBoneIndex is set to
 * 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine.Assertions;
using static Colossal.AssetPipeline.Importers.ModelImporter;

namespace Colossal.AssetPipeline.PostProcessors
{
    public class SkinPostProcessor : IGeometryPostProcessor, ISettingable
    {
        /// <summary>
        /// Has no fields, so the default settings are an empty value.
        /// </summary>
        public struct PostProcessSettings : ISettings
        {
            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings();
            }
        }
        
        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        /// <summary>
        /// PostProcessorCache sorts ascending, so this negative priority puts the processor ahead
        /// of geometry processors with priority 0 or higher.
        /// </summary>
        public int priority => -10;

        public bool ShouldExecute(Context context, List<LOD> assets)
        {
            // skip other rigging correction processes for trees, they need thin layout trees which might break
            if (Constants.Asset.IsTree(context.assetRootPath))
            {
                return false;
            }

            // do with the LODs, if ANY of them has skin, rather do with the geometry individually
            return assets.Any(x => x.geometry.hasSkin);
        }
        
        /// <summary>
        /// Makes the model rigidly skinned: one blend index per vertex, all pointing at
        /// rootBoneIndex, with no BlendWeight attribute. For rootBoneIndex 2 and four vertices the
        /// attribute becomes [2, 2, 2, 2].
        /// </summary>
        private static void GenerateGenericRig(Model model, int rootBoneIndex)
        {
            // The attribute is requested with uninitialized memory, which is why the loop below
            // must write every element.
            NativeArray<uint> blendIndices = model.AddOrGetAttribute<uint>(
                VertexAttribute.BlendIndices,
                VertexAttributeFormat.UInt32,
                1,
                NativeArrayOptions.UninitializedMemory);

            // Initialize all blendies to root
            for (int i = 0; i < blendIndices.Length; ++i)
            {
                blendIndices[i] = (uint) rootBoneIndex;
            }
        }

        /// <summary>
        /// Only adds warnings to the report and leaves the model unchanged.
        /// </summary>
        private static void CheckSkinning(Model model, ReportBase report)
        {
            if (model.HasAttribute(VertexAttribute.BlendIndices))
            {
                if (model.rootBoneIndex == -1)
                {
                    report.AddWarning(model.name + " is missing root bone");
                }

                if (model.bones == null)
                {
                    report.AddWarning(model.name + " is missing bind poses");
                }

                if (!model.HasAttribute(VertexAttribute.BlendWeight))
                {
                    // One blend index per vertex without weights is the rigid layout
                    // GenerateGenericRig produces, so it passes silently; more indices per vertex
                    // without weights get the rigid-skinning warning.
                    if (model.GetAttributeData(VertexAttribute.BlendIndices).dimension == 1)
                    {
                        return;
                    }

                    report.AddWarning(model.name +
                                      " has BlendIndices but no BlendWeight. Assuming rigid skinning..");
                }
            }
            else if (model.HasAttribute(VertexAttribute.BlendWeight))
            {
                report.AddWarning(model.name + " has BlendWeight but is missing BlendIndices");
            }
        }

        /// <summary>
        /// Returns the number of ancestors minus one: a root (parentIndex -1) gets -1, its child 0
        /// and a grandchild 1. The result is only used as a sort key, so the offset has no effect.
        /// </summary>
        private static int CalculateDepth(Model.BoneInfo[] bones, int boneIndex)
        {
            int depth = -1;
            for (int i = bones[boneIndex].parentIndex; i != -1; i = bones[i].parentIndex)
            {
                depth++;
            }
            
            return depth;
        }
        
        /// <summary>
        /// Merges the bone lists of several models into one list keyed by bone name, and returns
        /// for each model a map from its own bone indices to merged indices. Example: model A
        /// [root, spine] and model B [root, arm under root] give merged [root, spine, arm], with
        /// maps {0→0, 1→1} and {0→0, 1→2}.
        /// </summary>
        private static Model.BoneInfo[] MergeBoneInfos(List<Model.BoneInfo[]> bonesPerModel, out List<Dictionary<int, int>> remappings)
        {
            List<List<(int depth, int listIndex, int boneIndex)>> depthList = new(bonesPerModel.Count);

            for (int mi = 0; mi < bonesPerModel.Count; mi++)
            {
                var bones = bonesPerModel[mi];
                List<(int depth, int listIndex, int boneIndex)> infoList = new(bones.Length);
                for (int bi = 0; bi < bones.Length; bi++)
                {
                    int depth = CalculateDepth(bones, bi);

                    infoList.Add((depth, mi, bi));
                }

                // Sorting by depth puts a bone's parent, which has depth one less, ahead of it
                // within the same model. Original index breaks ties.
                infoList = infoList.OrderBy((b) => b.depth).ThenBy((b) => b.boneIndex).ToList();
                
                depthList.Add(infoList);
            }
            
            List<Model.BoneInfo> mergedBones = new List<Model.BoneInfo>();
            
            remappings = new List<Dictionary<int, int>>(bonesPerModel.Count);
            
            // LOD are sorted by depth, so we can't just use list indexes of bones anymore.
            // we have to add bones in the order of depth from least to most, then push bones in their order of lod depth
            // the LOD depth index is needed to remap the bones of the meshes correctly 
            foreach (var lodDepth in depthList)
            {
                var remapping = new Dictionary<int, int>();
                
                remappings.Add(remapping);
                
                foreach (var (depth, modelIndex, lodBoneIndex) in lodDepth)
                {
                    var modelBone = bonesPerModel[modelIndex][lodBoneIndex];

                    // Bones match by name only, so a bone that an earlier model already added is
                    // reused and keeps that model's parent index.
                    int id = mergedBones.FindIndex(x => x.name == modelBone.name);

                    if (id == -1)
                    {
                        // The parent is looked up by name in the merged list; it was visited
                        // before this bone, so it is already there and the assert holds.
                        if (modelBone.parentIndex != -1)
                        {
                            var parentModelBone = bonesPerModel[modelIndex][modelBone.parentIndex];
                            modelBone.parentIndex = mergedBones.FindIndex(x => x.name == parentModelBone.name);
                            
                            Assert.AreNotEqual(-1, modelBone.parentIndex);
                        }
    
                        mergedBones.Add(modelBone);
                        remapping[lodBoneIndex] = mergedBones.Count - 1;
                    }
                    else
                    {
                        remapping[lodBoneIndex] = id;
                    }
                }
            }

            // Index 0 of the result holds the first model's shallowest bone.
            return mergedBones.ToArray();
        }

        /// <summary>
        /// Two-list merge: the earlier LOD's bones come first, then any new ones, their parents
        /// remapped. The remapping sends indices in boneInfos to merged indices.
        /// </summary>
        private static Model.BoneInfo[] MergeBoneInfos(Model.BoneInfo[] previousLODBones, Model.BoneInfo[] boneInfos, out Dictionary<int, int> remapping)
        {
            // Union yields distinct bones: those of previousLODBones first, in order, then the
            // bones of boneInfos that Model.BoneInfo.Comparer.defaultComparer does not find
            // already present.
            List<Model.BoneInfo> mergedBones = previousLODBones.Union(boneInfos, Model.BoneInfo.Comparer.defaultComparer).ToList();

            remapping = new Dictionary<int, int>();

            // Map indices
            for (int boneIndex = 0; boneIndex < mergedBones.Count(); ++boneIndex)
            {
                int remappedBoneIndex =
                    boneInfos.ToList().FindIndex((Model.BoneInfo b) => mergedBones[boneIndex].name == b.name);

                if (remappedBoneIndex != -1)
                {
                    // Dictionary.Add throws if two merged bones share a name that also appears in
                    // boneInfos.
                    remapping.Add(remappedBoneIndex, boneIndex);
                }
            }

            // Bones appended from boneInfos still hold parent indices into boneInfos.
            for (int boneIndex = previousLODBones.Length; boneIndex < mergedBones.Count; ++boneIndex)
            {
                var bone = mergedBones[boneIndex];
                // -1 marks a root and is kept as is; a parent index with no entry in remapping
                // throws KeyNotFoundException.
                bone.parentIndex = bone.parentIndex == -1 ? -1 : remapping[bone.parentIndex];
                mergedBones[boneIndex] = bone;
            }

            return mergedBones.ToArray();
        }

        /// <summary>
        /// Times each Execute call in the Unity profiler through the scope opened there.
        /// </summary>
        private static readonly ProfilerMarker s_ProfExecute = new ProfilerMarker("SkinPostProcessor.Execute");
        
        /// <summary>
        /// Fix skinning for LOD geometry
        /// </summary>
        private static void PatchSkinning(Geometry geometry, int lodIndex, Geometry previousLOD, ReportBase report)
        {
            // Fix skinning
            Model rigModel = geometry.models.FirstOrDefault(x => x.hasSkin);
            // Every rigid rig in this LOD binds to this index. The fallback 0 is never used,
            // because the loop below only rigs models when rigModel exists.
            int rootBoneIndex = rigModel?.rootBoneIndex ?? 0;

            foreach (Model model in geometry)
            {
                if (model.hasSkin)
                {
                    CheckSkinning(model, report);
                }
                else if (model != rigModel && rigModel != null)
                {
                    report.AddMessage(
                        $"Rig missing for {model.name}. Creating rigid rig to rootBone {rootBoneIndex}",
                        Severity.Normal);
                    GenerateGenericRig(model, rootBoneIndex);
                    // The rigidly rigged model shares the rig model's bone array, so its single
                    // blend index refers into those bones.
                    model.bones = rigModel.bones;
                }
            }

            if (previousLOD != null)
            {
                foreach (Model model in geometry.models)
                {
                    // geometry process might end up removing the LOD postfix
                    // this is to get the suitable post-fix pattern
                    string replacementString = lodIndex > 1 ? $"_LOD{lodIndex - 1}" : string.Empty;

                    var matchingModel =
                        previousLOD.models.SingleOrDefault(m =>
                            m.name == model.name.Replace($"_LOD{lodIndex}", replacementString));

                    if (matchingModel != null)
                    {
                        // The previous model's bones come first, so this model takes over the
                        // previous LOD's bone order plus any extra bones of its own.
                        var mergedBones = MergeBoneInfos(matchingModel.bones, model.bones, out var remapping);

                        // Remap blend indices
                        NativeArray<uint> blendIndices =
                            model.GetAttribute<uint>(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32);

                        // Every blend index must have an entry in remapping; an index without one
                        // throws KeyNotFoundException.
                        for (int i = 0; i < blendIndices.Length; ++i)
                        {
                            blendIndices[i] = (uint) remapping[(int) (blendIndices[i])];
                        }

                        // Update to use merged root and bones
                        model.rootBoneIndex = 0;
                        model.bones = mergedBones;
                    }
                }
            }

            // This second merge works on the bones already merged with the previous LOD and
            // unifies them across all models of this LOD; a geometry with only one model keeps its
            // bones.
            var allBones = geometry.models.Select((x) => x.bones).ToList();
            
            if (allBones.Count > 1)
            {
                // remappings[i] belongs to geometry.models[i], because MergeBoneInfos keeps the
                // order of the list it is given.
                var mergedBones = MergeBoneInfos(allBones, out var remappings);

                for (int i = 0; i < geometry.models.Length; i++)
                {
                    var model = geometry.models[i];
                    var blendIndices = model.GetAttribute<uint>(VertexAttribute.BlendIndices, VertexAttributeFormat.UInt32);
                    var remapping = remappings[i];
                    
                    for (var j = 0; j < blendIndices.Length; j++)
                    {
                        blendIndices[j] = (uint) remapping[(int)(blendIndices[j])];
                    }

                    // Index 0 of the merged list is the first model's shallowest bone.
                    model.rootBoneIndex = 0;
                    model.bones = mergedBones;
                }
            }
        }

        public void Execute(Context context,
            List<LOD> assets,
            (Report report, Report.Asset assetReport, Report.AssetData srcReportData, Report.AssetData[] ldoReportData) report)
        {
            using var scope = s_ProfExecute.Auto();

            // Every message and warning from PatchSkinning goes to this import step, which is
            // disposed when Execute returns.
            using var importStep = report.srcReportData.AddImportStep(
                $"Post processed by {PPUtils.GetPostProcessorString(GetType(), true)} - Import settings: {Colossal.Json.Extensions.ToJSONString(context.settings, Colossal.Json.EncodeOptions.ReadableJson)}");

            // LODs are handled in order, so LOD i merges with LOD i-1 after that LOD has been
            // patched. Unskinned LODs are skipped but are still passed on as the previous LOD.
            for (int i = 0; i < assets.Count; i++)
            {
                var geometry = assets[i].geometry;

                if (geometry.hasSkin)
                {
                    PatchSkinning(geometry, i, i >= 1 ? assets[i - 1].geometry : null, importStep);
                }
            }
        }
    }
}
