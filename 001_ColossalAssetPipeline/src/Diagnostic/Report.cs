/*
 * Builds a diagnostic tree for an asset import, with Asset entries holding FileReports, AssetData
 * entries shared by name and type, and Prefabs holding components, all inheriting errors,
 * warnings, messages and import steps from ReportBase. Asset.AddFile registers each FileReport in
 * a static map that AssetData.AddFile and GetFileReport read, so files must be added to an Asset
 * first, and a new Report clears that map. Error and warning counts roll up from steps, files and
 * components to the Report. ToString renders the tree as indented text with same-named steps
 * merged, and Log writes it at error, warning or info level.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Colossal.Collections.Generic;
using Colossal.AssetPipeline.Collectors;
using Colossal.Logging;

namespace Colossal.AssetPipeline.Diagnostic
{
    public class Report : ReportBase
    {
        /// <summary>
        /// A named, timed node in the step tree that can hold its own messages and child steps;
        /// wrap its use in a using block so Dispose fills in time.
        /// </summary>
        public class ImportStep : ReportBase, IDisposable
        {
            public readonly string name;
            public TimeSpan time;
            private PerformanceCounter perf;

            public ImportStep(string name, PerformanceCounter perf = null)
            {
                this.name = name;
                this.perf = perf;
            }

            /// <summary>
            /// Copies the counter's resultAndRestart value into time on each call; a step built
            /// without a counter, as UniqueSteps builds them, keeps whatever time was set on it.
            /// </summary>
            public void Dispose()
            {
                if (perf != null) time = perf.resultAndRestart;
            }

            public override string ToString()
            {
                var s = name;
                // Time is shown only when non-zero, as hours:minutes:seconds:milliseconds with a
                // trailing s, so a step named Load that took 1.5 seconds prints Load
                // [00:00:01:500s].
                if (time != TimeSpan.Zero) s += $" [{time:hh\\:mm\\:ss\\:fff}s]";
                return s;
            }
        }

        /// <summary>
        /// Path and size of a file as the report sees it; IAddressableAsset adds the guid and type
        /// that ReportAssetData copies.
        /// </summary>
        public interface IFile
        {
            string path { get; }
            long size { get; }
        }

        public interface IAddressableAsset : IFile
        {
            Hash128 guid { get; }
            Type type { get; }
        }

        /// <summary>
        /// One output asset, keyed in Report by name plus type; it links to the FileReports of the
        /// source files it was built from, and its counts include theirs.
        /// </summary>
        public class AssetData : ReportBase
        {
            public readonly string name;
            public readonly Type type;
            public readonly bool generated;
            /// <summary>
            /// Default struct until AssignAssetData runs, so ToString and the Details size total
            /// read zeroed values for an entry that never got info.
            /// </summary>
            public ReportAssetData assetData { get; set; }
            public IReadOnlyList<FileReport> files => m_Files;
            /// <summary>
            /// Starts at 1 for the creating call; Report.AddAssetData raises it for each later call
            /// with the same name and type, and AddInfoToAsset does not.
            /// </summary>
            public int referenceCount = 1;

            private readonly List<FileReport> m_Files = new List<FileReport>();

            public AssetData(string name, Type type, bool generated)
            {
                this.name = name;
                this.type = type;
                this.generated = generated;
            }

            public void AddFile(IAsset asset)
            {
                AddFile(asset.collectedAsset);
            }

            /// <summary>
            /// Links a source file that an Asset already registered through Asset.AddFile; the
            /// FileReport is found in the shared static map, so an unregistered file becomes an
            /// error on this entry instead of an exception.
            /// </summary>
            public void AddFile(SourceAssetCollector.Asset asset)
            {
                if (s_FileMap.TryGetValue(asset, out var file))
                {
                    // Contains uses FileReport equality, which compares the wrapped ReportFile, so
                    // the same file added twice is listed once.
                    if (!m_Files.Contains(file)) m_Files.Add(file);
                }
                else AddError($"{asset} key was not found");
            }

            public void AddFiles(IEnumerable<SourceAssetCollector.Asset> assets)
            {
                foreach (var asset in assets) AddFile(asset);
            }

            public void AddFiles(IEnumerable<IAsset> assets)
            {
                foreach (var asset in assets) AddFile(asset);
            }

            /// <summary>
            /// Replaces any earlier info with a snapshot of the asset's path, size, guid and type,
            /// tagged with this entry's generated flag.
            /// </summary>
            public void AssignAssetData(IAddressableAsset asset)
            {
                assetData = new ReportAssetData(asset, generated);
            }

            /// <summary>
            /// Shows the asset info followed by the reference count, for example a texture entry
            /// used three times ends in - 3 reference(s); the first part comes from
            /// ReportAssetData.ToString.
            /// </summary>
            public override string ToString()
            {
                return $"{assetData} - {referenceCount} reference(s)";
            }

            /// <summary>
            /// Own errors and step errors come from the base, plus those of every linked file; the
            /// three other overrides follow the same pattern.
            /// </summary>
            public override int errorsCount
            {
                get
                {
                    var count = base.errorsCount;
                    foreach (var file in files) count += file.errorsCount;
                    return count;
                }
            }

            public override bool hasErrors
            {
                get
                {
                    var has = base.hasErrors;
                    foreach (var file in files) has |= file.hasErrors;
                    return has;
                }
            }

            public override int warningsCount
            {
                get
                {
                    var count = base.warningsCount;
                    foreach (var file in files) count += file.warningsCount;
                    return count;
                }
            }

            public override bool hasWarnings
            {
                get
                {
                    var has = base.hasWarnings;
                    foreach (var file in files) has |= file.hasWarnings;
                    return has;
                }
            }
        }

        /// <summary>
        /// A prefab with an ordered list of named components, each a separate ReportBase; counts
        /// roll up from components in the same way as AssetData does from files.
        /// </summary>
        public class Prefab : ReportBase
        {
            public readonly string name;
            public IReadOnlyList<Component> components => m_Components;
            private readonly List<Component> m_Components = new List<Component>();

            public Prefab(string name)
            {
                this.name = name;
            }

            public override string ToString() => name;

            /// <summary>
            /// Returns the new component so the caller can add errors, warnings or steps to it
            /// directly.
            /// </summary>
            public Component AddComponent(string name)
            {
                var component = new Component(name);
                m_Components.Add(component);
                return component;
            }

            public class Component : ReportBase
            {
                public readonly string name;

                public Component(string name)
                {
                    this.name = name;
                }

                public override string ToString() => name;
            }

            public override int errorsCount
            {
                get
                {
                    var count = base.errorsCount;
                    foreach (var component in components) count += component.errorsCount;
                    return count;
                }
            }

            public override bool hasErrors
            {
                get
                {
                    var has = base.hasErrors;
                    foreach (var component in components) has |= component.hasErrors;
                    return has;
                }
            }

            public override int warningsCount
            {
                get
                {
                    var count = base.warningsCount;
                    foreach (var component in components) count += component.warningsCount;
                    return count;
                }
            }

            public override bool hasWarnings
            {
                get
                {
                    var has = base.hasWarnings;
                    foreach (var component in components) has |= component.hasWarnings;
                    return has;
                }
            }
        }

        /// <summary>
        /// A source asset group; it owns the FileReports for its files and registers each one in
        /// the static map that AssetData.AddFile and GetFileReport read.
        /// </summary>
        public class Asset : ReportBase
        {
            public readonly string name;
            private readonly ConcurrentQueue<FileReport> m_Files = new ConcurrentQueue<FileReport>();

            public Asset(string name)
            {
                this.name = name;
            }
            
            /// <summary>
            /// Each call creates a new FileReport and queues it here.
            /// </summary>
            public FileReport AddFile(SourceAssetCollector.Asset asset)
            {
                var file = new FileReport(new ReportFile(asset));
                // TryAdd keeps the first FileReport for a collected asset, so if the same file is
                // added again, here or under another Asset, lookups still return the first one
                // while this Asset lists the new one.
                s_FileMap.TryAdd(asset, file);
                m_Files.Enqueue(file);
                return file;
            }

            /// <summary>
            /// Same as the other overload, keyed by the asset's collectedAsset.
            /// </summary>
            public FileReport AddFile(IAsset asset)
            {
                var file = new FileReport(new ReportFile(asset.collectedAsset));
                s_FileMap.TryAdd(asset.collectedAsset, file);
                m_Files.Enqueue(file);
                return file;
            }

            public override int errorsCount
            {
                get
                {
                    var count = base.errorsCount;
                    foreach (var file in files) count += file.errorsCount;
                    return count;
                }
            }
            
            public override bool hasErrors
            {
                get
                {
                    var has = base.hasErrors;
                    foreach (var file in files) has |= file.hasErrors;
                    return has;
                }
            }
            
            public override int warningsCount
            {
                get
                {
                    var count = base.warningsCount;
                    foreach (var file in files) count += file.warningsCount;
                    return count;
                }
            }
            
            public override bool hasWarnings
            {
                get
                {
                    var has = base.hasWarnings;
                    foreach (var file in files) has |= file.hasWarnings;
                    return has;
                }
            }
            
            /// <summary>
            /// Live view of the concurrent queue; enumerating it while other threads add files is
            /// allowed and yields a snapshot.
            /// </summary>
            public IReadOnlyCollection<FileReport> files => m_Files;
        }

        /// <summary>
        /// Per-file report node with size fields that callers set; two FileReports are equal when
        /// their ReportFile values are equal, which AssetData.AddFile relies on to skip duplicates.
        /// </summary>
        public class FileReport : ReportBase, IEquatable<FileReport>
        {
            public int originalSize;
            public int encodedSize;
            public int compressedSize;
            public ReportFile file { get; private set; }

            public FileReport(ReportFile file)
            {
                this.file = file;
            }

            public bool Equals(FileReport other)
            {
                if (ReferenceEquals(null, other)) return false;
                if (ReferenceEquals(this, other)) return true;
                return file.Equals(other.file);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                // Exact type check, so a subclass instance never equals a plain FileReport.
                if (obj.GetType() != this.GetType()) return false;
                return Equals((FileReport) obj);
            }

            public override int GetHashCode()
            {
                return file.GetHashCode();
            }

            /// <summary>
            /// Goes through object.Equals, which handles null on either side before calling the
            /// overridden Equals.
            /// </summary>
            public static bool operator ==(FileReport left, FileReport right)
            {
                return Equals(left, right);
            }

            public static bool operator !=(FileReport left, FileReport right)
            {
                return !Equals(left, right);
            }
        }

        /// <summary>
        /// Static, so it is shared by every Report in the process; keyed by the collected source
        /// asset.
        /// </summary>
        private static ConcurrentDictionary<SourceAssetCollector.Asset, FileReport> s_FileMap =
            new ConcurrentDictionary<SourceAssetCollector.Asset, FileReport>();

        public TimeSpan totalTime;

        private readonly ConcurrentQueue<Asset> m_Assets = new ConcurrentQueue<Asset>();
        private readonly ConcurrentQueue<Prefab> m_Prefabs = new ConcurrentQueue<Prefab>();
        private readonly ConcurrentQueue<AssetData> m_AssetDatas = new ConcurrentQueue<AssetData>();

        public Report()
        {
            // Constructing a Report wipes the map, so files registered for an earlier Report can
            // no longer be looked up; create the Report before adding any files.
            s_FileMap.Clear();
        }

        /// <summary>
        /// Assets are never deduplicated: each call queues a new entry even for a repeated name,
        /// and the same holds for AddPrefab.
        /// </summary>
        public Asset AddAsset(string name)
        {
            var asset = new Asset(name);
            m_Assets.Enqueue(asset);
            return asset;
        }

        public Prefab AddPrefab(string name)
        {
            var prefab = new Prefab(name);
            m_Prefabs.Enqueue(prefab);
            return prefab;
        }

        /// <summary>
        /// The lookup and the Enqueue or count raise happen under one lock, so concurrent calls
        /// with the same name and type share one entry.
        /// </summary>
        public AssetData AddAssetData(string name, Type type, bool generated = false)
        {
            lock (m_AssetDatas)
            {
                var report = m_AssetDatas.FirstOrDefault(x => x.name == name && x.type == type);
                // The generated flag counts only on first creation; a later call with a different
                // flag just raises referenceCount.
                if (report == null)
                {
                    report = new AssetData(name, type, generated);
                    m_AssetDatas.Enqueue(report);
                }
                else report.referenceCount++;
                return report;
            }
        }

        /// <summary>
        /// Read without the lock; returns null when no entry has this name and type.
        /// </summary>
        public AssetData GetAssetData(string name, Type type)
        {
            return m_AssetDatas.FirstOrDefault(x => x.name == name && x.type == type);
        }

        /// <summary>
        /// Attaches file info to the entry for name and type, creating it as generated if it does
        /// not exist yet; unlike AddAssetData, this leaves referenceCount unchanged.
        /// </summary>
        public void AddInfoToAsset(string name, Type type, IAddressableAsset asset)
        {
            AssetData data;
            lock (m_AssetDatas)
            {
                data = m_AssetDatas.FirstOrDefault(x => x.name == name && x.type == type);
                if (data == null)
                {
                    data = new AssetData(name, type, true);
                    m_AssetDatas.Enqueue(data);
                }
            }

            data.AssignAssetData(asset);
        }

        /// <summary>
        /// Strict counterpart to AssetData.AddFile: an unregistered source asset throws
        /// KeyNotFoundException instead of becoming a report error.
        /// </summary>
        public FileReport GetFileReport(IAsset asset)
        {
            if (s_FileMap.TryGetValue(asset.collectedAsset, out var report)) return report;
            else throw new KeyNotFoundException($"{asset} key was not found");
        }
        
        public IReadOnlyCollection<Asset> assets => m_Assets;
        public IReadOnlyCollection<Prefab> prefabs => m_Prefabs;
        public IReadOnlyCollection<AssetData> assetDatas => m_AssetDatas;
        
        /// <summary>
        /// Merges steps that share a name into fresh ImportStep copies and counts how often each
        /// name ran, so repeated steps print once. For example, Load 2s, Save 1s, Load 3s becomes
        /// Load with 5s and 2 executions, and Save with 1s and 1 execution.
        /// </summary>
        private static ICollection<(ImportStep, int)> UniqueSteps(IReadOnlyCollection<ImportStep> steps)
        {
            var result = new OrderedDictionary<string, (ImportStep, int)>();
            foreach (var step in steps)
            {
                var name = step.name;
                // Later steps of a known name add their time and copy their messages, errors,
                // warnings and child steps into the merged copy; child steps are added by
                // reference and are merged by name only when PrintSteps recurses into them.
                if (result.TryGetValue(name, out var r))
                {
                    var importStep = r.Item1;
                    importStep.time += step.time;
                    foreach (var message in step.messages) importStep.AddMessage(message);
                    foreach (var error in step.errors) importStep.AddError(error);
                    foreach (var warning in step.warnings) importStep.AddWarning(warning);
                    foreach (var s in step.steps) importStep.AddImportStep(s);
                    // r is a copy of the tuple, so the raised count must be written back into the
                    // dictionary.
                    result[name] = (importStep, ++r.Item2);
                }
                else
                {
                    // The copy is built without a PerformanceCounter, so disposing it never
                    // overwrites the summed time, and the original steps are left unchanged.
                    var importStep = new ImportStep(step.name);
                    importStep.time = step.time;
                    foreach (var message in step.messages) importStep.AddMessage(message);
                    foreach (var error in step.errors) importStep.AddError(error);
                    foreach (var warning in step.warnings) importStep.AddWarning(warning);
                    foreach (var s in step.steps) importStep.AddImportStep(s);
                    result.Add(name, (importStep, 1));
                }
            }

            // Values holds one pair of merged step and execution count per distinct name.
            return result.Values;
        }
        
        /// <summary>
        /// Prints one node: its merged steps first, then messages at or above the severity, then
        /// all warnings and all errors under their own headers; the severity filter applies to
        /// messages only.
        /// </summary>
        public static void PrintReportBase(IndentedStringBuilder builder, ReportBase step, Severity severity)
        {
            PrintSteps(builder, step.steps, severity);

            foreach (var message in step.messages)
            {
                if (message.Item2 >= severity) builder.AppendLine($"{message.Item1}");
            }

            if (step.warnings.Count > 0)
            {
                builder.AppendLine($"Warnings: ");
                using (builder.indent.scoped)
                {
                    foreach (var warning in step.warnings) builder.AppendLine($"{warning}");
                }
            }

            if (step.errors.Count > 0)
            {
                builder.AppendLine($"Errors: ");
                using (builder.indent.scoped)
                {
                    foreach (var error in step.errors) builder.AppendLine($"{error}");
                }
            }
        }
        
        public static void PrintSteps(IndentedStringBuilder builder, IReadOnlyCollection<ImportStep> steps, Severity severity)
        {
            // Null or empty step lists print nothing, not even a header.
            if (steps == null || steps.Count == 0) return;
            
            foreach (var step in UniqueSteps(steps))
            {
                // Each merged step prints as its name and optional time followed by the run count,
                // for example Load [00:00:05:000s] (2 execution(s)).
                builder.Append($"{step.Item1.ToString()}");
                builder.Append(" (");
                builder.Append($"{step.Item2}");
                builder.AppendLine(" execution(s))");
                // The nested call prints the merged step's messages, warnings, errors and merged
                // child steps one indent deeper.
                using (builder.indent.scoped) PrintReportBase(builder, step.Item1, severity);
            }
        }

        /// <summary>
        /// Totals over the whole tree: the Report's own entries and steps plus every Asset,
        /// AssetData and Prefab, each of which already includes its files, components and steps.
        /// The flags and counts below follow the same layout.
        /// </summary>
        public override int errorsCount
        {
            get
            {
                var count = base.errorsCount;
                foreach (var asset in assets) count += asset.errorsCount;
                foreach (var data in assetDatas) count += data.errorsCount;
                foreach (var prefab in prefabs) count += prefab.errorsCount;
                return count;
            }
        }

        public override bool hasErrors
        {
            get
            {
                var has = base.hasErrors;
                foreach (var asset in assets) has |= asset.hasErrors;
                foreach (var data in assetDatas) has |= data.hasErrors;
                foreach (var prefab in prefabs) has |= prefab.hasErrors;
                return has;
            }
        }

        public override int warningsCount
        {
            get
            {
                var count = base.warningsCount;
                foreach (var asset in assets) count += asset.warningsCount;
                foreach (var data in assetDatas) count += data.warningsCount;
                foreach (var prefab in prefabs) count += prefab.warningsCount;
                return count;
            }
        }

        public override bool hasWarnings
        {
            get
            {
                var has = base.hasWarnings;
                foreach (var asset in assets) has |= asset.hasWarnings;
                foreach (var data in assetDatas) has |= data.hasWarnings;
                foreach (var prefab in prefabs) has |= prefab.hasWarnings;
                return has;
            }
        }

        public void Log(ILog log)
        {
            // Uses the log's effective level as the threshold, cast to Severity, so messages below
            // that level are left out of the text.
            Log(log, (Severity)log.effectivenessLevel.severity);
        }

        public void Log(ILog log, Severity overrideSeverity)
        {
            // The whole summary goes out as one entry whose level is error if any node has an
            // error, otherwise warning if any has a warning, otherwise info.
            if (hasErrors)
            {
                log.Error(ToString(overrideSeverity));
            }
            else if (hasWarnings)
            {
                log.Warn(ToString(overrideSeverity));
            }
            else
            {
                log.Info(ToString(overrideSeverity));
            }
        }

        public override string ToString()
        {
            return ToString(Severity.Normal);
        }

        /// <summary>
        /// Builds the text in five sections: a header with totals, Flow for the Report's own steps
        /// and messages, Processed files per Asset, Details per AssetData, and Prefabs when there
        /// are any; each section indents one level under its heading.
        /// </summary>
        public string ToString(Severity severity)
        {
            // Created before any text is built; its result is read for the Overhead figure at the
            // end of Details.
            var perf = new PerformanceCounter();
            
            var builder = new IndentedStringBuilder();
            
            builder.Append($"---Import summary---");

            // The totals appear only when non-zero, so a report with no errors or warnings prints
            // just the header text.
            if (hasErrors) builder.Append($" {errorsCount} errors");
            if (hasWarnings) builder.Append($" {warningsCount} warnings");
            
            builder.AppendLine();

            builder.AppendLine("Flow:");
            using (builder.indent.scoped)
            {
                PrintReportBase(builder, this, severity);
                builder.AppendLine($"Total execution time: {totalTime:hh\\:mm\\:ss\\:fff}s");
                builder.AppendLine();
            }

            long size = 0;
            int count = 0;
            builder.AppendLine("Processed files:");
            using (builder.indent.scoped)
            {
                // Every Asset is listed with its own report contents, then each of its files with
                // that file's contents indented beneath.
                foreach (var a in assets)
                {
                    builder.AppendLine($"- {a.name} -");
                    PrintReportBase(builder, a, severity);
                    foreach (var file in a.files)
                    {
                        builder.AppendLine($"{file.file}");
                        using (builder.indent.scoped)
                            PrintReportBase(builder, file, severity);
                        // Sizes are summed per FileReport entry. The same file registered under
                        // two assets is counted twice; a missing file (size -1) adds nothing.
                        size += Math.Max(0, file.file.size);
                        count++;
                    }
                }

                builder.AppendLine($"Files: {count} Total size of processed files on disk: {FormatUtils.FormatBytes(size)}");
                builder.AppendLine();
            }

            builder.AppendLine("Details:");
            using (builder.indent.scoped)
            {
                // The same counters are reused for Details, which totals asset sizes from the
                // AssetData entries rather than source file sizes.
                size = 0;
                count = 0;
                foreach (var asset in assetDatas)
                {
                    builder.AppendLine($"{asset}");
                    using (builder.indent.scoped)
                    {
                        PrintReportBase(builder, asset, severity);
                        foreach (var fileReport in asset.files)
                        {
                            builder.AppendLine($"{fileReport.file}");
                            using (builder.indent.scoped)
                                PrintReportBase(builder, fileReport, severity);
                        }
                    }

                    // Each AssetData counts once however many references it has; an entry without
                    // AssignAssetData adds a size of 0.
                    size += asset.assetData.size;
                    count++;
                }

                builder.AppendLine($"Assets: {count} Total size of assets on disk: {FormatUtils.FormatBytes(size)} Total time: {totalTime:hh\\:mm\\:ss\\:fff}s Overhead: {perf.result:hh\\:mm\\:ss\\:fff}s");
                builder.AppendLine();
            }

            // The Prefabs section is left out entirely when no prefab was added.
            if (prefabs.Count > 0)
            {
                builder.AppendLine("Prefabs:");
                using (builder.indent.scoped)
                {
                    foreach (var prefab in prefabs)
                    {
                        builder.AppendLine($"{prefab}");
                        using (builder.indent.scoped)
                        {
                            PrintReportBase(builder, prefab, severity);
                            foreach (var component in prefab.components)
                            {
                                builder.AppendLine($"{component}");
                                using (builder.indent.scoped) PrintReportBase(builder, component, severity);
                            }
                        }
                    }
                }
            }

            builder.AppendLine("---End summary---");
            return builder.ToString();
        }
    }
}
