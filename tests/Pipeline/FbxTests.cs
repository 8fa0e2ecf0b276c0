/*
 * Tests FBXImporter against the SkinnedQuad.fbx test model and against broken or trimmed copies of
 * it. Import applies an optional change to the default import settings, requires Import to succeed
 * and returns the resulting models. Variant writes a copy of the model with chosen lines removed,
 * so a test can take away one part of the scene. The checks cover mesh splitting, bones, the
 * scaling of bounds, sampled animation, settings that batch or rename meshes, and the exceptions
 * for missing, empty or meshless files.
 */
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using FbxSettings = Colossal.AssetPipeline.Importers.FBXImporter.ImportSettings;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Import an .fbx into models and its animation data.</summary>
    public class FbxTests
    {
        /// <summary>
        /// A single importer from ImporterCache is shared by every test in the class.
        /// </summary>
        private static readonly FBXImporter s_Importer = ImporterCache.GetInstance<FBXImporter>();
        private static readonly string s_Quad = TestFolder.data + "/models/SkinnedQuad.fbx";

        private static ModelImporter.Model[] Import(string path, Func<FbxSettings, FbxSettings> change = null, Report.FileReport report = null)
        {
            // With no change, the default settings are used as they are.
            var settings = (change ?? (s => s))(FbxSettings.GetDefault());
            // Import must return true; an exception thrown by Import passes straight to the
            // caller, which is what the exception theory checks.
            Assert.True(s_Importer.Import(settings, path, report ?? new Report.FileReport(default), out ModelImporter.ModelList list));
            return list.models;
        }

        /// <summary>SkinnedQuad.fbx without the lines holding any of the given texts.</summary>
        private static string Variant(TestFolder folder, params string[] dropped) =>
            folder.Write("Variant.fbx", string.Join("\n", File.ReadAllLines(s_Quad).Where(l => !dropped.Any(l.Contains))));

        [Fact]
        public void ImportSplitsTheMeshBySubmeshWithSkinShapesAndAnimation()
        {
            // The import settings come from the settings read for SkinnedQuad and are chosen for
            // the file SkinnedQuad.fbx.
            var settings = TestFolder.ReadSettings("SkinnedQuad").settings;
            var fileReport = new Report().AddAsset("SkinnedQuad").AddFile(new SourceAssetCollector.Asset(s_Quad, null));

            var models = Import(s_Quad, _ => (FbxSettings)settings.GetImportSettings("SkinnedQuad.fbx", s_Importer, fileReport), fileReport);

            Assert.Equal(2, models.Length); // one per material
            // Importing through the file report records the size of the source.
            Assert.True(fileReport.originalSize > 0);
            Assert.All(models, m =>
            {
                // Each model has 6 vertices and 12 indices in one submesh, with one shape and a
                // skin.
                Assert.Equal(("Body", 6, 12, 1, 1, true), (m.name, m.vertexCount, m.indexCount, m.subMeshCount, m.shapeCount, m.hasSkin));
                Assert.Equal(new[] { ("Root", -1), ("Tip", 0) }, m.bones.Select(b => (b.name, b.parentIndex)));
                // Centimetres scaled by 0.01, x mirrored: each column is 1 cm wide and 2 cm high.
                Assert.Equal((0.01f, 0.02f), (MathF.Round(m.subMeshes[0].bounds.size.x, 4), MathF.Round(m.subMeshes[0].bounds.size.y, 4)));
            });
            // The second column's centre lies 1.5 cm toward negative x, which scales to -0.015.
            Assert.Equal(-0.015f, models[1].subMeshes[0].bounds.center.x, 4);
            var animation = models[0].animationClip.m_Animation;
            // The 62 elements are 31 frames times 2 bones, stored at frame*2+bone, so at frame 30
            // Root is element 60 and Tip is element 61.
            Assert.Equal((30, 31, 62), (animation.frameRate, animation.frameCount, animation.elements.Length));
            Assert.Equal(-0.01f, animation.elements[60].position.x, 4); // frame 30: Root moved 1 cm
            Assert.Equal(-MathF.Sqrt(0.5f), animation.elements[61].rotation.z, 4); // and Tip turned a quarter
        }

        [Fact]
        public void ImportAnimationDataSamplesEveryAnimatedNode()
        {
            Assert.True(s_Importer.ImportAnimationData(s_Importer.GetDefaultSettings(), s_Quad, null, out ModelImporter.AnimationData data));

            // The raw animation data holds 31 samples for each of the 2 nodes, indexed by frame.
            Assert.Equal((2, 31), (data.nodeCount, data.nodes[0].samples.Length));
            Assert.Equal(new[] { -1, 0 }, data.boneParentsHierarchy);
            Assert.Equal((-0.01f, 0.01f), (MathF.Round(data.nodes[0].samples[30].pos.x, 4), MathF.Round(data.nodes[1].samples[30].pos.y, 4)));

            using var folder = new TestFolder();
            // With the lines holding C: "OP",6 removed, the same call returns false.
            Assert.False(s_Importer.ImportAnimationData(s_Importer.GetDefaultSettings(), Variant(folder, "C: \"OP\",6"), null, out data));
        }

        [Fact]
        public void SettingsChooseMeshesNamesAndBones()
        {
            // BatchMeshes keeps both materials as submeshes of a single model.
            var batch = Import(s_Quad, s => { s.options = Options.BatchMeshes; return s; });
            Assert.Equal((1, 2), (batch.Length, batch[0].subMeshCount));

            var report = new Report.FileReport(default);
            // With ignoreMeshName and characterImport set, each model takes the file name, uses
            // the bone hierarchy and has no animation clip.
            Assert.All(Import(s_Quad, s => { s.ignoreMeshName = true; s.characterImport = true; return s; }, report),
                m => Assert.Equal(("SkinnedQuad", true, null), (m.name, m.useBoneHierarchy, m.animationClip)));
            // The warnings land in two places: one on the file report and one on its single import
            // step.
            Assert.Contains("ImportAnimations will be ignored", report.warnings.Single());
            Assert.Contains("does not match mesh name Body", report.steps.Single().warnings.Single());
        }

        [Theory]
        [InlineData(null, typeof(FileNotFoundException))]
        [InlineData("", typeof(ModelImportException))]
        [InlineData("; FBX 7.5.0 project file\nnot a scene", typeof(ModelImportException))]
        [InlineData("; FBX 7.5.0 project file\nObjects:  {\n}\n", typeof(ModelImportException))] // no mesh
        public void MissingEmptyBrokenOrMeshlessFilesFail(string content, Type expected)
        {
            using var folder = new TestFolder();
            // The null case points at a file that is never written.
            var path = content == null ? folder.path + "/Missing.fbx" : folder.Write("Broken.fbx", content);

            Assert.Throws(expected, () => Import(path));
        }

        [Fact]
        public void BoneWithoutAnimatedNodeKeepsItsRestPose()
        {
            using var folder = new TestFolder();

            // With the lines holding C: "OP",63,22 removed, there are still 62 elements, and Root
            // still moves at frame 30.
            var animation = Import(Variant(folder, "C: \"OP\",63,22"))[0].animationClip.m_Animation;

            Assert.Equal((62, -0.01f), (animation.elements.Length, MathF.Round(animation.elements[60].position.x, 4)));
            // Every odd element is Tip; in all 31 frames it stays at y 0.01 with an identity
            // rotation (w 1).
            Assert.All(Enumerable.Range(0, 31).Select(f => animation.elements[f * 2 + 1]), tip =>
                Assert.Equal((0.01f, 1f), (MathF.Round(tip.position.y, 4), MathF.Round(tip.rotation.w, 4))));
        }
    }
}
