using System.Collections.Generic;
using System.IO;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.IO;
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
        /// Reads filePath into settings. With mergeWithAncestry, the files of the same name in
        /// rootPath and in every folder between it and the file's folder are read first, from
        /// the root down, so the nearer file wins. The default rules are expanded once, after the
        /// last file. False when a file does not hold a JSON object.
        /// </summary>
        public bool Import(string rootPath, string filePath, bool mergeWithAncestry, bool expand, ref T settings, FileReport report)
        {
            var files = new List<string>();
            if (mergeWithAncestry)
                files.AddRange(GetAncestors(rootPath, filePath));
            files.Add(filePath);

            for (int i = 0; i < files.Count; i++)
            {
                if (!Read(files[i], null, expand && i == files.Count - 1, ref settings, report))
                    return false;
            }

            return true;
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
                report?.AddWarning($"{filePath} does not hold a JSON object. Ignored.");
                return false;
            }

            // Boxed, so a struct is filled in place and copied back.
            object boxed = settings;
            JSON.Populate(root, boxed);
            settings = (T)boxed;

            report?.AddMessage($"Merged {filePath}", Severity.Debug);
            Expand(root, mappingPrefix, expand, ref settings, report);
            return true;
        }

        private static IEnumerable<string> GetAncestors(string rootPath, string filePath)
        {
            string fileName = Path.GetFileName(filePath);
            string root = rootPath.ToURI().TrimEnd('/');
            string folder = Path.GetDirectoryName(filePath).ToURI().TrimEnd('/');
            if (!folder.StartsWith(root))
                yield break;

            // Root first, then each folder down to the parent of the file's own folder.
            string current = root;
            foreach (string part in folder.Substring(root.Length).Split(new[] { '/' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = current + "/" + fileName;
                if (LongFile.Exists(candidate))
                    yield return candidate;
                current += "/" + part;
            }
        }
    }
}
