// Host of the asset pipeline: imports each asset group (sub-folder) of a folder, then prints the report and the LODs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Colossal;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.PostProcessors;
using Colossal.IO;
using UnityEngine.Rendering;

public static class Program
{
    /// <summary>
    /// Every Context built in WithSettings gets this dispatcher. Tasks queued to it run only when
    /// Main's loop calls ProcessTasks, so a post-processor on the worker that waits for the main
    /// thread depends on that loop still pumping.
    /// </summary>
    private static readonly MainThreadDispatcher s_Dispatcher = new MainThreadDispatcher();
    /// <summary>
    /// One report is shared by every group. The worker writes to it, and Main reads it only after
    /// Join has returned true.
    /// </summary>
    private static readonly Report s_Report = new Report();
    /// <summary>
    /// Print writes the LOD listing here during the import. Main writes it to the console after the
    /// report.
    /// </summary>
    private static readonly StringWriter s_Output = new StringWriter();

    public static int Main(string[] args)
    {
        if (args.Length < 1 || !Directory.Exists(args[0]))
        {
            Console.Error.WriteLine("usage: dotnet run --project examples/AssetImport -- <folder>");
            return 1;
        }

        // The engine's part at start-up: the pipeline's start-up methods run once.
        UnityEngine.EngineLoop.RunInitializeOnLoadMethods(typeof(Settings).Assembly);

        // Post-processors that need the main thread dispatch to it, so the import runs on a worker
        // while this thread pumps the dispatcher.
        string root = Path.GetFullPath(args[0]).ToURI().TrimEnd('/');
        // The whole import, including caching the post-processors, runs on this thread.
        var worker = new Thread(() => ImportAll(root));
        worker.Start();
        // Join(1) waits at most a millisecond, so queued main-thread tasks are processed between
        // checks until the worker ends.
        while (!worker.Join(1))
        {
            s_Dispatcher.ProcessTasks();
        }

        // The report comes first, then the LOD listing from s_Output.
        Console.Write(s_Report.ToString());
        Console.Write(s_Output.ToString());
        return s_Report.hasErrors ? 2 : 0;
    }

    private static void ImportAll(string root)
    {
        var time = Stopwatch.StartNew();
        using (var step = s_Report.AddImportStep("Caching post processors"))
        {
            // The cache has to be filled before any of the PostProcessorCache getters below are
            // called.
            PostProcessorCache.CachePostProcessors(step);
        }

        // Sub-folders whose names start with '.' are skipped. Only folder names, not full paths,
        // go to the collector.
        var folders = Directory.GetDirectories(root).Select(Path.GetFileName).Where(x => !x.StartsWith('.'));
        // Groups are handled in ordinal order of their root path, so the output order does not
        // depend on the order the file system lists folders in.
        foreach (var group in new SourceAssetCollector(root, folders).OrderBy(g => g.rootPath, StringComparer.Ordinal))
        {
            var assetReport = s_Report.AddAsset(group.name);
            try
            {
                // An exception leaving one group is recorded as an error on that group's report,
                // and the loop goes on with the next group.
                ImportGroup(group, assetReport);
            }
            catch (Exception e)
            {
                assetReport.AddError(e.ToString());
            }
        }

        // The total covers caching the post-processors as well as every group.
        s_Report.totalTime = time.Elapsed;
    }

    private static void ImportGroup(SourceAssetCollector.AssetGroup<SourceAssetCollector.Asset> sourceGroup, Report.Asset assetReport)
    {
        // Settings: the defaults, the group's settings.json over them, then the default rules.
        var settings = Settings.GetDefault(sourceGroup.name);
        var settingsFile = sourceGroup.FirstOrDefault(a => a.name == Settings.kMainSettings);
        // Expand runs here only when there is no settings file path or TryImport returns false.
        // After a successful TryImport it is not called here.
        if (settingsFile.path == null || !ImporterCache.GetInstance<SettingsImporter>().TryImport(sourceGroup.rootPath, settingsFile.path, false, true, ref settings, assetReport.AddFile(settingsFile)))
        {
            SettingsImporter.Expand(ref settings, assetReport);
        }

        foreach (var shared in settings.UsedSharedAssets(sourceGroup, assetReport))
        {
            // Each shared asset the settings use is logged with the name it is used under.
            assetReport.AddMessage($"Shared asset {shared.Value} used as {shared.Key}");
        }

        // Sources for which Create returns null are neither reported nor imported. The set adds
        // each created asset once.
        var assets = new HashSet<IAsset>();
        // Sources are created in ordinal name order, so report entries come out in a stable order.
        foreach (var source in sourceGroup.OrderBy(a => a.name, StringComparer.Ordinal))
        {
            try
            {
                var asset = IAsset.Create(settings, Path.GetFileNameWithoutExtension(source.name), source);
                if (asset != null)
                {
                    assetReport.AddFile(asset);
                    assets.Add(asset);
                }
            }
            catch (Exception e)
            {
                // A source that fails to create gets its own file entry with only the exception
                // message, and the group continues.
                assetReport.AddFile(source).AddError(e.Message);
            }
        }

        // The group is rebuilt over the created assets so that FilterBy can select them by asset
        // type.
        var group = new SourceAssetCollector.AssetGroup<IAsset>(sourceGroup.rootPath, assets);
        // Textures are imported before models, because ImportModel binds only textures whose
        // instance is non-null.
        foreach (var texture in group.FilterBy<TextureAsset>())
        {
            ImportTexture(texture, settings, group.rootPath);
        }

        // A model whose import failed returns null surfaces and is left out of the LOD grouping.
        var models = new List<(ModelAsset asset, Surface[] surfaces)>();
        foreach (var model in group.FilterBy<ModelAsset>())
        {
            var surfaces = ImportModel(model, group, settings, assetReport);
            if (surfaces != null)
            {
                models.Add((model, surfaces));
            }
        }

        // One list of LODs per model name, its LOD files (Name_LOD1.fbx) as the further levels.
        foreach (var lodGroup in models.GroupBy(m => BaseName(m.asset)))
        {
            // Models with the same base name are sorted by LOD level. For example, Tree.fbx (lod
            // 0) and Tree_LOD1.fbx (lod 1) share the key "Tree" and give the list [LOD0, LOD1].
            var lods = lodGroup.OrderBy(m => m.asset.lod).Select(m => new LOD(new Geometry(m.asset.instance.models), m.surfaces, m.asset.lod)).ToList();
            try
            {
                // A failure is recorded under the base name. Print and the disposal of the LODs
                // still run for this group.
                PostProcessGeometry(lodGroup.Key, lods, lodGroup.Select(m => m.asset), settings, group.rootPath, assetReport);
            }
            catch (Exception e)
            {
                assetReport.AddError($"{lodGroup.Key}: {e}");
            }

            Print(group.rootPath, lods);
            foreach (var lod in lods)
            {
                // Each LOD is disposed right after it is printed.
                lod.Dispose();
            }
        }

        foreach (var texture in group.FilterBy<TextureAsset>())
        {
            // Texture instances are disposed only after every LOD has been printed and disposed,
            // because the surfaces hold these instances.
            texture.instance?.Dispose();
        }
    }

    private static void ImportTexture(TextureAsset texture, Settings settings, string rootPath)
    {
        // The file report is looked up by asset; ImportGroup added it with AddFile when the asset
        // was created.
        var file = s_Report.GetFileReport(texture);
        try
        {
            s_Report.AddAssetData(texture.name, typeof(TextureImporter.Texture)).AddFile(texture);
            var importSettings = settings.GetImportSettings(texture.fileName, texture.importer, file);
            // The importer reads the file with the settings the group's settings give for this
            // file name.
            texture.instance = texture.importer.Import(importSettings, texture.path, file);
            // The imported texture keeps a reference back to its source asset.
            texture.instance.sourceAsset = texture;
            // Only post-processors the settings enable for this file name are listed, and each
            // runs only when its ShouldExecute agrees.
            foreach (var (postProcessor, context) in WithSettings(PostProcessorCache.GetTexturePostProcessors(), texture.fileName, file, rootPath, settings))
            {
                if (postProcessor.ShouldExecute(context, texture))
                {
                    postProcessor.Execute(context, texture, file);
                }
            }
        }
        catch (Exception e)
        {
            // On failure the partial instance is disposed and set to null, so ImportModel will not
            // bind this texture to any surface.
            file.AddError(e.ToString());
            texture.instance?.Dispose();
            texture.instance = null;
        }
    }

    private static Surface[] ImportModel(ModelAsset model, SourceAssetCollector.AssetGroup<IAsset> group, Settings settings, Report.Asset assetReport)
    {
        var file = s_Report.GetFileReport(model);
        try
        {
            var importSettings = settings.GetImportSettings(model.fileName, model.importer, file);
            // The importer fills model.instance directly through the out parameter.
            model.importer.Import(importSettings, model.path, file, out model.instance);
            foreach (var m in model.instance.models)
            {
                m.sourceAsset = model;
            }

            // Animation data is only summarized in the file report. Each node's samples are
            // disposed right after that.
            if (model.importer.ImportAnimationData(importSettings, model.path, file, out ModelImporter.AnimationData animation))
            {
                file.AddMessage($"Animation data: {animation.nodeCount} nodes, {animation.nodes[0].samples.Length} samples, {animation.boneParentsHierarchy.Length} bones");
                foreach (var node in animation.nodes)
                {
                    node.samples.Dispose();
                }
            }

            // Model post-processors run before the surfaces are built, so the surfaces see the
            // processed models.
            foreach (var (postProcessor, context) in WithSettings(PostProcessorCache.GetModelPostProcessors(), model.fileName, file, group.rootPath, settings))
            {
                if (postProcessor.ShouldExecute(context, model))
                {
                    postProcessor.Execute(context, model, file);
                }
            }

            // One surface per model, holding the textures named after the model (or its LOD0).
            var textures = group.FilterBy<TextureAsset>(t => t.instance != null && IsTextureOf(t, model)).ToList();
            // There is one surface for each model in the imported instance.
            var surfaces = new Surface[model.instance.models.Length];
            for (int i = 0; i < surfaces.Length; i++)
            {
                // A single model gives its surface the asset name. Three models of "Car" give
                // "Car#0", "Car#1" and "Car#2".
                string name = surfaces.Length == 1 ? model.name : $"{model.name}#{i}";
                var surface = surfaces[i] = new Surface(name, Constants.Material.Shader.kDefault);
                var surfaceData = s_Report.AddAssetData(name, typeof(Surface));
                surfaceData.AddFile(model);
                foreach (var texture in textures)
                {
                    surfaceData.AddFile(texture);
                    // A baking property takes precedence. GetShaderProperty is asked only when the
                    // suffix has no baking property.
                    string baking = Constants.Material.GetBakingTextureProperty(texture.suffix);
                    string property = baking ?? Constants.Material.GetShaderProperty(texture.suffix, assetReport);
                    // A texture whose suffix maps to neither kind of property is listed in the
                    // surface's report but not bound.
                    if (baking != null)
                    {
                        surface.AddBakingTexture(baking, texture.instance);
                    }
                    else if (property != null)
                    {
                        surface.AddProperty(property, texture.instance);
                    }
                }

                // Surface post-processors are looked up in the settings by the surface name, not
                // by the file name.
                foreach (var (postProcessor, context) in WithSettings(PostProcessorCache.GetModelSurfacePostProcessors(), name, file, group.rootPath, settings))
                {
                    if (postProcessor.ShouldExecute(context, model, i, surface))
                    {
                        // The reports are passed as one tuple, so the post-processor can add
                        // entries at every level.
                        postProcessor.Execute(context, model, i, surface, (s_Report, assetReport, file, surfaceData));
                    }
                }
            }

            return surfaces;
        }
        catch (Exception e)
        {
            file.AddError(e.ToString());
            // Null tells ImportGroup to leave this model out of the LOD grouping.
            return null;
        }
    }

    private static void PostProcessGeometry(string name, List<LOD> lods, IEnumerable<ModelAsset> models, Settings settings, string rootPath, Report.Asset assetReport)
    {
        var sourceData = s_Report.AddAssetData(name, typeof(ModelAsset));
        sourceData.AddFiles(models);
        // The id hashes rootPath/name.ModelAsset. The size is the sum of the source file lengths
        // of every LOD file.
        AddInfo(name, typeof(ModelAsset), HashUtils.GetHash($"{rootPath}/{name}.{nameof(ModelAsset)}"), rootPath, models.Sum(m => new FileInfo(m.path).Length));
        // There is one report entry per LOD name, in the same order as lods.
        var lodData = lods.Select(l => s_Report.AddAssetData(l.name, typeof(Geometry))).ToArray();
        // Geometry settings are reported on the group's report, since no single file stands for
        // the whole LOD list.
        foreach (var (postProcessor, context) in WithSettings(PostProcessorCache.GetGeometryPostProcessors(), name, assetReport, rootPath, settings))
        {
            if (postProcessor.ShouldExecute(context, lods))
            {
                postProcessor.Execute(context, lods, (s_Report, assetReport, sourceData, lodData));
            }
        }
    }

    // The post-processors that the settings enable for name, each with the context it runs in.
    private static IEnumerable<(T, Context)> WithSettings<T>(IEnumerable<T> postProcessors, string name, ReportBase report, string rootPath, Settings settings) where T : ISettingable
    {
        // The list is produced lazily, so settings are looked up only as the caller iterates.
        foreach (var postProcessor in postProcessors)
        {
            if (settings.GetPostProcessSettings(name, postProcessor, report, out var ppSettings))
            {
                // Each enabled post-processor gets a new Context, with its own settings next to
                // the group's settings.
                yield return (postProcessor, new Context(s_Dispatcher, rootPath, null, ppSettings, settings));
            }
        }
    }

    private static string BaseName(ModelAsset model)
    {
        // The LOD suffix is removed wherever it occurs. For example, "Rock_LOD2" with lod 2 gives
        // "Rock". LOD 0 keeps its name.
        return model.lod > 0 ? model.name.Replace($"_LOD{model.lod}", string.Empty) : model.name;
    }

    private static bool IsTextureOf(TextureAsset texture, ModelAsset model)
    {
        // With a texture suffix S, a texture matches model Rock_LOD1 when its name is Rock_LOD1+S
        // or Rock+S, so LODs can share the base model's textures.
        return texture.name == model.name + texture.suffix || texture.name == BaseName(model) + texture.suffix;
    }

    // Lists each LOD and gives the report the id and size of each output asset.
    private static void Print(string rootPath, List<LOD> lods)
    {
        foreach (var lod in lods)
        {
            // The id is hashed from the LOD and the root path.
            var id = HashUtils.GetHash(lod, rootPath);
            // The size counts 4 bytes per index plus the bytes of every vertex stream. For
            // example, 300 indices with streams of 1200 and 800 bytes give 1200 + 2000 = 3200.
            AddInfo(lod.name, typeof(Geometry), id, rootPath, lod.geometry.Sum(m => m.indexCount * 4L + m.Sum(v => (long)v.data.Length)));
            s_Output.WriteLine($"LOD{lod.level} {lod.name} [{id}]");
            foreach (var model in lod.geometry.models)
            {
                s_Output.WriteLine($"    model {model.name}: {model.vertexCount} vertices, {model.indexCount} indices, {model.subMeshCount} submesh(es), {model.bones?.Length ?? 0} bone(s)");
                s_Output.WriteLine($"        {string.Join(", ", model.Select(v => $"{v.attribute} {v.format}x{v.dimension}"))}");
                if (model.bones != null)
                {
                    // A root bone (parentIndex < 0) prints as its name alone, and any other bone
                    // as name<parent.
                    s_Output.WriteLine($"        bones: {string.Join(", ", model.bones.Select(b => b.parentIndex < 0 ? b.name : $"{b.name}<{model.bones[b.parentIndex].name}"))}");
                }

                // What the post-processors bake into these streams: interior codes (Color), wind pivots (TexCoord3), bone indices.
                foreach (var stream in model.Where(v => v.attribute is VertexAttribute.Color or VertexAttribute.TexCoord3 or VertexAttribute.BlendIndices && v.elementSize % 4 == 0))
                {
                    // The elementSize % 4 check in the filter makes sure each element splits into
                    // whole 32-bit words.
                    var words = stream.data.Reinterpret<uint>(1);
                    // n is the number of words per vertex, for example 2 for an 8-byte element.
                    int n = stream.elementSize / 4;
                    // Each vertex's words are joined as 8-digit hex, so words 1 and 2 give
                    // "00000001:00000002". Distinct keeps only the different values.
                    var values = Enumerable.Range(0, model.vertexCount).Select(i => string.Join(":", Enumerable.Range(0, n).Select(k => words[i * n + k].ToString("x8")))).Distinct();
                    s_Output.WriteLine($"        {stream.attribute} values: {string.Join(" ", values)}");
                }
            }

            foreach (var surface in lod.surfaces)
            {
                id = HashUtils.GetHash(surface, rootPath);
                // Surfaces are reported with a size of 0.
                AddInfo(surface.name, typeof(Surface), id, rootPath, 0);
                s_Output.WriteLine($"    surface {surface.name} [{id}]: template {surface.template}, keywords [{string.Join(", ", surface.keywords)}]");
                // Values and emissive light layers the surface post-processors set (e.g. the impostor's frames, size and offset).
                var values = surface.floats.Select(p => $"{p.Key} {p.Value:0.###}").Concat(surface.ints.Select(p => $"{p.Key} {p.Value}"))
                    .Concat(surface.vectors.Select(p => $"{p.Key} ({p.Value.x:0.###}, {p.Value.y:0.###}, {p.Value.z:0.###}, {p.Value.w:0.###})")).ToList();
                // The values line is printed only when the surface has at least one float, int or
                // vector.
                if (values.Count > 0)
                {
                    s_Output.WriteLine($"        values: {string.Join(", ", values)}");
                }
                if (surface.emissiveLayers.Count > 0)
                {
                    s_Output.WriteLine($"        emissive layers: {string.Join(", ", surface.emissiveLayers.Select(l => $"{l.layerId} ({l.color.r:0.##}, {l.color.g:0.##}, {l.color.b:0.##}) luminance {l.luminance:0.###} intensity {l.intensity:0.###}"))}");
                }
                foreach (var (property, texture) in surface.textures)
                {
                    id = HashUtils.GetHash(texture, rootPath);
                    // The size sums the data of every mip of index 0 only.
                    AddInfo(texture.name, typeof(TextureImporter.Texture), id, rootPath, Enumerable.Range(0, texture.mipsCount).Sum(i => (long)texture.GetMipData(0, i).Length));
                    // "alpha" is printed only for a TextureImporter.Texture whose hasAlpha is
                    // true. The mip bias is printed only when it is non-zero.
                    s_Output.WriteLine($"        {property}: {texture.name} {texture.width}x{texture.height} {texture.format}, {texture.mipsCount} mip(s){(texture is TextureImporter.Texture { hasAlpha: true } ? ", alpha" : "")}{(texture.mipBias != 0 ? $", mip bias {texture.mipBias}" : "")} [{id}]");
                }
            }
        }
    }

    private static void AddInfo(string name, Type type, Hash128 guid, string rootPath, long size)
    {
        s_Report.AddInfoToAsset(name, type, new OutputAsset($"{rootPath}/{name}.{type.Name}", size, guid, type));
    }

    /// <summary>
    /// A read-only carrier of one output asset's path, size, id and type for the report.
    /// </summary>
    private readonly struct OutputAsset : Report.IAddressableAsset
    {
        public string path { get; }
        public long size { get; }
        public Hash128 guid { get; }
        public Type type { get; }

        public OutputAsset(string path, long size, Hash128 guid, Type type)
        {
            this.path = path;
            this.size = size;
            this.guid = guid;
            this.type = type;
        }
    }
}
