/*
 * Tests the import Report tree as it is filled, printed and logged. Fill builds the same small
 * report each time: a 100-byte House.fbx under the asset House with two import steps of the same
 * name, a mesh asset data entry added twice, one baked output and an empty prefab. The tests then
 * check the counts, the printed summary text, which severities are shown, what each Log call
 * emits, and that warnings are visible from every node through ReportBase.
 */
using System.Text.RegularExpressions;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.Logging;

namespace Colossal.Tests.Pipeline
{
    /// <summary>Import report: the tree of assets, files, steps, asset data and prefabs, printed and logged.</summary>
    public class ReportTests
    {
        /// <summary>
        /// A fixed baked output: a 2048-byte mesh whose guid is hashed from its path.
        /// </summary>
        private class Baked : Report.IAddressableAsset
        {
            public string path => "Baked/House_LOD0";
            public long size => 2048;
            public Hash128 guid => HashUtils.GetHash(path);
            public Type type => typeof(UnityEngine.Mesh);
        }

        /// <summary>A report as an import fills it: a 100-byte model with a warning, its mesh and its prefab.</summary>
        private static (Report, Report.Asset, Report.AssetData, Report.Prefab) Fill(TestFolder folder)
        {
            var file = new SourceAssetCollector.Asset(folder.Write("House.fbx", new byte[100]), folder.path);
            var report = new Report();
            var asset = report.AddAsset("House");
            var fileReport = asset.AddFile(file);
            // Disposing the step closes it; its debug message only shows when the report is
            // printed at Debug.
            using (var step = fileReport.AddImportStep("Imported by FBXImporter"))
            {
                step.AddMessage("2 models");
                step.AddMessage("bone map", Severity.Debug);
                step.AddWarning("Mesh name ignored");
            }
            // A second step with the same name is printed as one entry with 2 executions.
            fileReport.AddImportStep("Imported by FBXImporter").Dispose();
            var data = report.AddAssetData("House_LOD0", typeof(UnityEngine.Mesh));
            data.AddFile(file);
            data.AssignAssetData(new Baked());
            // Adding the same name and type again gives the printed 2 reference(s).
            report.AddAssetData("House_LOD0", typeof(UnityEngine.Mesh));
            return (report, asset, data, report.AddPrefab("House"));
        }

        [Fact]
        public void ReportSumsPrintsAndLogsTheTree()
        {
            using var folder = new TestFolder();
            var (report, _, _, prefab) = Fill(folder);
            prefab.AddComponent("LodGroup").AddError("No LOD1");

            var text = report.ToString();

            Assert.Equal((1, 2), (report.errorsCount, report.warningsCount)); // the model's file counts under its mesh too
            Assert.StartsWith("---Import summary--- 1 errors 2 warnings", text);
            // The warning is printed under its step, after the info message.
            Assert.Matches(@"Imported by FBXImporter \[.*\] \(2 execution\(s\)\)\s+2 models\s+Warnings: \s+Mesh name ignored", text);
            Assert.DoesNotContain("bone map", text);
            // Only printing at Debug includes the debug message.
            Assert.Contains("bone map", report.ToString(Severity.Debug));
            Assert.Contains("Files: 1 Total size of processed files on disk: 100 B", text);
            Assert.Matches(@"Mesh:\w+ - Baked/House_LOD0 - .* - 2 reference\(s\)", text);
            Assert.Matches(@"House\s+LodGroup\s+Errors: \s+No LOD1", text);

            var logged = new List<(Level, string)>();
            // The listener filters by logger name and is removed after the calls, so messages from
            // other loggers are not counted.
            Action<string, Level, string> listener = (name, level, message) => { if (name == "PipelineTests") logged.Add((level, message)); };
            LogManager.messageLogged += listener;
            var log = LogManager.GetLogger("PipelineTests");
            report.Log(log);
            new Report().Log(log);
            Fill(folder).Item1.Log(log, Severity.Debug);
            LogManager.messageLogged -= listener;
            // The three entries match the three Log calls in order: Error for the report with an
            // error, Info for the empty report, and Warn for the Debug-level report that holds
            // only warnings.
            Assert.Equal(new[] { Level.Error, Level.Info, Level.Warn }, logged.Select(l => l.Item1));
            Assert.Contains("bone map", logged[2].Item2);
        }

        [Fact]
        public void StepsPrintOnceAndGeneratedFilesAddNoSize()
        {
            using var folder = new TestFolder();
            var (report, asset, data, prefab) = Fill(folder);
            // Each step is closed at once, so it is complete when the report is printed.
            data.AddImportStep("Packed attributes").Dispose();
            prefab.AddImportStep("Prefab built").Dispose();
            // A generated dummy counts as a second file but adds nothing to the 100 B total.
            asset.AddFile(TextureAsset.CreateDummy("House_Emissive", "Generated/House_Emissive", true));

            var text = report.ToString();

            Assert.Single(Regex.Matches(text, @"Packed attributes \["));
            Assert.Single(Regex.Matches(text, @"Prefab built \["));
            Assert.Contains("Files: 2 Total size of processed files on disk: 100 B", text);
        }

        [Fact]
        public void WarningsShowThroughTheBaseType()
        {
            using var folder = new TestFolder();
            var (report, asset, _, _) = Fill(folder);
            var other = new Report();
            other.AddPrefab("Shed").AddComponent("Collider").AddWarning("No mesh");

            // The second report's only warning is on a prefab component, yet both the prefab and
            // the report show hasWarnings.
            Assert.All(new ReportBase[] { report, asset, other, other.prefabs.Single() }, node => Assert.True(node.hasWarnings));
        }
    }
}
