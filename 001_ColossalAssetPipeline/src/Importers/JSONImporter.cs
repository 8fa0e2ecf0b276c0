using System.IO;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.Json;
using Colossal.Logging;
using static Colossal.AssetPipeline.Diagnostic.Report;

namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// Reads a JSON file into an existing settings value: the file's members are merged over what
    /// the value already holds, then the derived importer expands the file's own entries.
    /// </summary>
    public abstract class JSONImporter<T> : IAssetImporter
    {
        protected static readonly ILog log = LogManager.GetLogger("AssetPipeline");

        public string displayName => nameof(JSONImporter<T>);

        /// <summary>
        /// A JSON file has no import settings of its own.
        /// </summary>
        public ISettings GetDefaultSettings() => null;

        /// <summary>
        /// A JSON file is read as settings, not imported as an asset.
        /// </summary>
        public IAsset CreateAsset(Settings settings, string name, SourceAssetCollector.Asset sourceAsset) => null;

        /// <summary>
        /// Expands the entries of one file into settings; mappingPrefix, when given, scopes the
        /// names it registers, and expand adds the default rules.
        /// </summary>
        protected abstract bool Expand(ProxyObject root, string mappingPrefix, bool expand, ref T settings, ReportBase report);

        /// <summary>
        /// Reads filePath into settings, then expands its entries and, with expand, the default
        /// rules. The one caller, SettingsImporter.TryImport, never merges the ancestors' files of
        /// the same name, so rootPath and mergeWithAncestry are not read. False when the file does
        /// not hold a JSON object.
        /// </summary>
        public bool Import(string rootPath, string filePath, bool mergeWithAncestry, bool expand, ref T settings, FileReport report)
        {
            return Read(filePath, null, expand, ref settings, report);
        }

        /// <summary>
        /// Reads one file into settings without the default rules, its entries registered under
        /// mappingPrefix.
        /// </summary>
        public bool Import(string filePath, string mappingPrefix, ref T settings, FileReport report)
        {
            return Read(filePath, mappingPrefix, false, ref settings, report);
        }

        private bool Read(string filePath, string mappingPrefix, bool expand, ref T settings, FileReport report)
        {
            if (!(JSON.Load(LongFile.ReadAllText(filePath)) is ProxyObject root))
            {
                report.AddWarning($"{filePath} does not hold a JSON object. Ignored.");
                return false;
            }

            // Boxed, so a struct is filled in place and copied back.
            object boxed = settings;
            JSON.Populate(root, boxed);
            settings = (T)boxed;

            report.AddMessage($"Merged {filePath}", Severity.Debug);
            Expand(root, mappingPrefix, expand, ref settings, report);
            return true;
        }
    }
}
