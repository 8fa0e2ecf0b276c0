using System.Runtime.CompilerServices;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;

namespace Colossal.Tests.Pipeline
{
    /// <summary>A temporary folder for a test's input files, removed on Dispose; data is tests/data.</summary>
    public sealed class TestFolder : IDisposable
    {
        public string path { get; } = Path.Combine(Path.GetTempPath(), "pipeline-tests-" + Guid.NewGuid().ToString("N"));

        public TestFolder() => Directory.CreateDirectory(path);

        /// <summary>Found above the test binaries, or above this file when they are built elsewhere (BuildRoot).</summary>
        public static string data => Path.Combine(Root(AppContext.BaseDirectory) ?? Root(Source()), "tests", "data");

        private static string Root(string dir)
        {
            while (dir != null && !File.Exists(Path.Combine(dir, "Colossal.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static string Source([CallerFilePath] string file = "") => file;

        public string Write(string relativePath, string text) => Write(relativePath, System.Text.Encoding.UTF8.GetBytes(text));

        public string Write(string relativePath, byte[] bytes)
        {
            var file = path + "/" + relativePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, bytes);
            return file;
        }

        public string Copy(string dataPath, string relativePath) => Write(relativePath, File.ReadAllBytes(Path.Combine(data, dataPath)));

        public void Dispose() => Directory.Delete(path, true);

        /// <summary>
        /// Settings as the example reads them for a group: the defaults, then the settings file (settings.json or a
        /// catalog) over them when it exists, else the default rules. report is the file's report (null without a file).
        /// </summary>
        public static (Settings settings, Report.FileReport report, bool ok) ReadSettings(string mainAsset, string rootPath = null, string file = null)
        {
            var settings = Settings.GetDefault(mainAsset);
            var asset = new Report().AddAsset(mainAsset);
            if (!File.Exists(file))
            {
                SettingsImporter.Expand(ref settings, asset);
                return (settings, null, true);
            }

            var report = asset.AddFile(new SourceAssetCollector.Asset(file, rootPath));
            var ok = ImporterCache.GetInstance<SettingsImporter>().TryImport(rootPath, file, false, true, ref settings, report);
            return (settings, report, ok);
        }
    }
}
