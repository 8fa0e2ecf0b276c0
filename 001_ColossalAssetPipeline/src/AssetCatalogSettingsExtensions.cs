/*
 * Gathers the source files that a character asset catalog import needs, and merges extension
 * catalogs into a base Settings object. GetCatalogAssets walks every character group in parallel
 * and resolves template, overlay, deformable, shape and prop indices into texture, model and
 * settings.json paths under the root. It then imports each settings.json it found and merges that
 * file's asset mappings back into the caller's Settings. RedirectCatalogIndices pairs suffixed
 * AssetCatalog and CharacterDescriptor files and lets GetIndexRedirections append the extension's
 * assets to the base lists, recording old-to-new indices. It hands those maps to
 * ApplyRedirectionToCharacterGroups, which rewrites the extension's groups and appends them. Both
 * paths mutate the Settings passed in, and index lists inside the extension's data are edited in
 * place as they are rewritten.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.Core.Utils;

namespace Colossal.AssetPipeline
{
    /// <summary>
    /// Extension methods and helpers over Settings; the class holds no mutable state, only file
    /// name constants and the two compiled extension patterns.
    /// </summary>
    public static class AssetCatalogSettingsExtensions
    {
        /// <summary>
        /// Keys of the per-type redirection maps that GetIndexRedirections builds and
        /// ApplyRedirectionToCharacterGroups reads.
        /// </summary>
        public enum AssetType
        {
            Deformable = 0,
            Overlay = 1,
            Prop = 2,
            Shape = 3,
            Template = 4,
        }

        /// <summary>
        /// Base catalog file names; suffixed variants are recognised by the patterns below instead.
        /// </summary>
        public static readonly string[] kCatalogSettings = { "CharacterDescriptor.json", "AssetCatalog.json" };
        public const string kAssetCatalogSettings = "AssetCatalog.json";
        public const string kCharacterDescriptorSettings = "CharacterDescriptor.json";
        /// <summary>
        /// Matches a suffixed catalog name and captures the suffix, underscore included, as the
        /// extension group: a name such as AssetCatalog_Winter.json yields _Winter. The base
        /// AssetCatalog.json has no underscore part and does not match. The pattern is not
        /// anchored, so a match can sit inside a longer name.
        /// </summary>
        private const string kAssetCatalogExtensionPattern = @"AssetCatalog(?<extension>_\S+){1}\.json";
        private const string kCharacterDescriptorExtensionPattern = @"CharacterDescriptor(?<extension>_\S+){1}\.json";
        /// <summary>
        /// Both patterns are tried on every asset name in RedirectCatalogIndices, so a catalog and
        /// a descriptor with the same suffix land under the same key.
        /// </summary>
        private static readonly Regex[] kCatalogExtensionSettings =
        {
            new Regex(kAssetCatalogExtensionPattern), new Regex(kCharacterDescriptorExtensionPattern),
        };

        /// <summary>
        /// True only when groups is non-null and holds at least one entry; a null list yields null,
        /// which is not equal to true.
        /// </summary>
        public static bool IsAssetCatalogImport(this Settings settings)
        {
            return settings.groups?.Any() == true;
        }

        /// <summary>
        /// Creates every list and the animation data empty, so importers and the merge code can Add
        /// to them without null checks; fields not set here keep their defaults.
        /// </summary>
        public static Settings GetDefault()
        {
            return new Settings
            {
                animationExportData = new AnimationExportData(),
                deformableAssets = new List<ModelExportAsset>(),
                groups = new List<GroupExportInfo>(),
                materials = new List<MaterialExport>(),
                overlayAssets = new List<OverlayExportAsset>(),
                propAssets = new List<ModelExportAsset>(),
                shapeAssets = new List<ShapeExportAsset>(),
                templateAssets = new List<ModelExportAsset>(),
                textures = new List<TextureInfoExport>(),
            };
        }

        // Extensibility Settings are used to add new assets to the template, so we need to redirect the indices to the correct ones
        // https://stackoverflow.com/questions/5206027/get-positions-of-all-true-elements-of-a-bool-collection-via-linq
        public static IEnumerable<int> IndicesWhere<T>(this IEnumerable<T> self, Func<T, bool> predicate)
        {
            // Yields the zero-based positions of matching items lazily, in source order; the
            // counter advances for every item, matching or not. Example: over [a, b, a] with item
            // == a it yields 0 and 2.
            int index = 0;
            foreach (var item in self)
            {
                if (predicate(item))
                    yield return index;
                index++;
            }
        }

        /// <summary>
        /// Turns the weight at weightIndex from a global index into shapeAssets into a position
        /// among the shapes of one template. A weightIndex outside the list gives a default
        /// IndexWeight. The shape is found by assetName in the filtered list, and First throws if
        /// no shape has that name. Example: shapeAssets [A for template 0, B for template 1, C for
        /// template 1], templateIndex 1 and a stored index of 2 give name C and filtered list [B,
        /// C], so the result is index 1 with the same weight.
        /// </summary>
        private static IndexWeight GetShapeIndexWeight(this Settings settings, int templateIndex, List<IndexWeight> indexWeights, int weightIndex)
        {
            if (weightIndex < 0 || weightIndex > indexWeights.Count - 1)
            {
                return new IndexWeight();
            }

            return new IndexWeight()
            {
                index = settings.shapeAssets.Where(sa => sa.templateIndex == templateIndex)
                    .IndicesWhere(sa => sa.assetName == settings.shapeAssets[indexWeights[weightIndex].index].assetName)
                    .First(),
                weight = indexWeights[weightIndex].weight,
            };
        }

        /// <summary>
        /// Fills the eight fixed slots from the first eight weights; with fewer weights the
        /// remaining slots stay default, and weights past the eighth are ignored.
        /// </summary>
        public static IndexWeight8 GetShapeIndices(this Settings settings, int templateIndex, List<IndexWeight> indexWeights)
        {
            return new IndexWeight8
            {
                w0 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 0),
                w1 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 1),
                w2 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 2),
                w3 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 3),
                w4 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 4),
                w5 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 5),
                w6 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 6),
                w7 = GetShapeIndexWeight(settings, templateIndex, indexWeights, 7),
            };
        }

        /// <summary>
        /// Collects every material connection of the overlays bound to templateIndex. It counts the
        /// distinct material indices below materialIndex and multiplies that count by the total
        /// number of connections, duplicates included. Example: connection material indices [3, 3,
        /// 5, 7] and materialIndex 6 give distinct {3, 5, 7}, two of which are below 6, times 4
        /// connections, so 8. A template with no overlays gives 0.
        /// </summary>
        public static int GetOverlayOffset(this Settings settings, int templateIndex, int materialIndex)
        {
            var overlayMaterialConnections =
                settings.overlayAssets.Where(o => o.templateIndex == templateIndex).SelectMany(o => o.overlayMaterialConnections).ToArray();
            return overlayMaterialConnections
                       .Select(omc => omc.materialIndex).Distinct().Count(index => index < materialIndex) *
                   overlayMaterialConnections
                       .Count();
        }

        /// <summary>
        /// For each deformable variation, looks up the pair (assetGuid, the deformable's own guid)
        /// in assetGuids and, when it is found, writes a weight-1 entry holding that pair's
        /// position at insertionIndex. Both ref arguments carry state between calls: insertionIndex
        /// moves on by one per match, so repeated calls fill the array in order. The caller must
        /// size indexWeights for every match or the write throws. Pairs that are not found are
        /// skipped without using a slot.
        /// </summary>
        public static void GetRenderObjectsCullWeights(this Settings settings, string assetGuid, List<DeformableVariationExportAsset> deformableIndices,
            List<(string assetGuid, string deformableGuid)> assetGuids, ref int insertionIndex, ref IndexWeight[] indexWeights)
        {
            for (var i = 0; i < deformableIndices.Count; i++)
            {
                var deformableIndex = assetGuids.FindIndex(a =>
                    a.assetGuid == assetGuid && a.deformableGuid == settings.deformableAssets[deformableIndices[i].deformableAssetIndex].assetGuid);
                if (deformableIndex != -1)
                {
                    indexWeights[insertionIndex] = new IndexWeight { index = deformableIndex, weight = 1 };
                    insertionIndex++;
                }
            }
        }

        /// <summary>
        /// Returns the set of absolute source paths that a catalog import must bring in, and merges
        /// per-asset settings.json data into settingsRef. Indices stored in the groups are used
        /// without bounds checks, so an index past its list throws.
        /// </summary>
        public static HashSet<string> GetCatalogAssets(ref Settings settingsRef, string rootPath, bool useParallelImport, Asset report)
        {
            // A ref parameter cannot be captured by a lambda or a local function, so the parallel
            // body uses this copy of the reference; both point at the same Settings object.
            var curSettingsRef = settingsRef;

            // Use Bag since files are only added, better thread-safety
            var assets = new ConcurrentBag<string>();
            // Pairs of asset name and settings.json path, imported after the file walk.
            var settingAssets = new ConcurrentBag<(string, string)>();

            using (report.AddImportStep("Importing Catalog Data"))
            {
                // import model of each character
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = useParallelImport ? Environment.ProcessorCount : 1,
                };
                report.AddMessage($"Importing assets for : {settingsRef.groups.Count} character groups", Severity.Normal);
                var templateIndices = new ConcurrentBag<int>();
                // Each group runs on its own worker when parallel import is on, and one at a time
                // otherwise. Shared output goes only through the concurrent bags; the per-group
                // set is local to the body. An exception thrown inside the body, such as a missing
                // deformable model, surfaces from Parallel.ForEach wrapped in an
                // AggregateException.
                Parallel.ForEach(settingsRef.groups, parallelOptions, group =>
                {
                    // Collect all materials to ensure we copy the material of deformables, props and shapes. This prevents unassigned materials
                    var materialAssets = new HashSet<string>();

                    // Load all Models with settings and materials
                    foreach (var character in group.characters)
                    {
                        // Keep track of template indices to ensure just added prop textures are not copied
                        templateIndices.Add(character.blendInstance.templateAssetIndex);
                        // Load model of main template
                        var modelExport = curSettingsRef.templateAssets[character.blendInstance.templateAssetIndex];

                        // Load material of renderObjects
                        foreach (var skinnedRenderObject in modelExport.skinnedRenderObjects)
                        {
                            // Material textures are gathered per render object; GetMaterialAssets
                            // keeps only textures whose files exist.
                            materialAssets.UnionWith(GetMaterialAssets(skinnedRenderObject.materialExportIndex, curSettingsRef));
                        }

                        // Only the first LOD's model path is collected, and only when the file
                        // exists; the other LODs are not added here.
                        var assetPathFbx = System.IO.Path.Combine(rootPath, modelExport.LODData.First().fbxPath);
                        if (System.IO.LongFile.Exists(assetPathFbx))
                        {
                            assets.Add(assetPathFbx);
                        }

                        // The template's settings.json is keyed by the first render object's mesh
                        // name; First throws when the template has no render objects.
                        var settingPath = System.IO.Path.Combine(rootPath, modelExport.path, "settings.json");
                        if (System.IO.LongFile.Exists(settingPath))
                        {
                            settingAssets.Add((modelExport.skinnedRenderObjects.First().meshName, settingPath));
                        }

                        // Load Overlay materials
                        foreach (var overlay in character.overlayAssetsIndices)
                        {
                            // Adds the overlay's connected materials and the texture of every
                            // variant region of every atlas. Texture indices are deduplicated
                            // before paths are built, but region texture paths are added without
                            // an existence check.
                            var overlayExportAsset = curSettingsRef.overlayAssets[overlay.overlayAssetIndex];
                            var materialIndices = overlayExportAsset.overlayMaterialConnections.Select(c => c.materialIndex).ToHashSet();
                            materialAssets.UnionWith(GetMaterialAssets(materialIndices, curSettingsRef));

                            // Textures of overlay information
                            var textureIndices = overlayExportAsset.overlayMaterialConnections
                                .SelectMany(c => c.overlayAtlasInformations)
                                .SelectMany(c => c.variantRegions)
                                .Select(c => c.textureIndex)
                                .ToHashSet();
                            materialAssets.UnionWith(textureIndices.Select(t => System.IO.Path.Combine(rootPath, curSettingsRef.textures[t].path)));
                        }

                        // Deformables
                        foreach (var deformableAssetsIndex in character.blendInstance.deformableAssetsIndices)
                        {
                            var deformable = curSettingsRef.deformableAssets[deformableAssetsIndex.deformableAssetIndex];
                            foreach (var skinnedRenderObject in deformable.skinnedRenderObjects)
                            {
                                materialAssets.UnionWith(GetMaterialAssets(skinnedRenderObject.materialExportIndex, curSettingsRef));
                            }

                            // Unlike a template, a deformable must have its model at
                            // <path>/<assetName>.fbx; a missing file throws.
                            assetPathFbx = System.IO.Path.Combine(rootPath, deformable.path, deformable.assetName + ".fbx");
                            if (!System.IO.LongFile.Exists(assetPathFbx))
                            {
                                throw new Exception($"Couldn't find model for deformable '{deformable.assetName}'");
                            }

                            // The model goes into the group's set rather than straight into the
                            // bag, and is flushed with the textures at the end of the group.
                            materialAssets.Add(assetPathFbx);
                            settingPath = System.IO.Path.Combine(rootPath, deformable.path, "settings.json");
                            if (System.IO.LongFile.Exists(settingPath))
                            {
                                settingAssets.Add((deformable.assetName, settingPath));
                            }

                            // The optional <assetName>_ControlMask.png is added only when it
                            // exists.
                            var deformableMaskPath = System.IO.Path.Combine(rootPath, deformable.path, deformable.assetName + "_ControlMask.png");
                            if (System.IO.LongFile.Exists(deformableMaskPath))
                            {
                                materialAssets.Add(deformableMaskPath);
                            }

                            // Load culling
                            foreach (var cullInformation in deformable.skinnedRenderObjects.SelectMany(sro => sro.cullingInformation))
                            {
                                // Culling textures of the deformable's render objects are added
                                // when their files exist.
                                var info = System.IO.Path.Combine(rootPath, curSettingsRef.textures[cullInformation.textureIndex].path);
                                if (System.IO.LongFile.Exists(info))
                                {
                                    materialAssets.Add(info);
                                }
                            }
                        }

                        // Shapes
                        foreach (var shapeIndices in character.blendInstance.shapeWeights)
                        {
                            // Shapes contribute only material textures; no model or settings file
                            // is collected for them.
                            var shapeAsset = curSettingsRef.shapeAssets[shapeIndices.index];
                            foreach (var skinnedRenderObject in shapeAsset.skinnedRenderObjects)
                            {
                                materialAssets.UnionWith(GetMaterialAssets(skinnedRenderObject.materialExportIndex, curSettingsRef));
                            }
                        }
                    }

                    // Each group's set reaches the shared bag once, after all of its characters
                    // are done; paths repeated across groups are removed by the final ToHashSet.
                    assets.AddRange(materialAssets);
                });

                // Template culling
                foreach (var templateIndex in templateIndices.Distinct().ToArray())
                {
                    // Template culling runs after the parallel loop, once per distinct template,
                    // so each template's cull textures are checked once however many characters
                    // share it.
                    foreach (var cullInformation in curSettingsRef.templateAssets[templateIndex].skinnedRenderObjects.SelectMany(sro => sro.cullingInformation))
                    {
                        var cullPath = System.IO.Path.Combine(rootPath, curSettingsRef.textures[cullInformation.textureIndex].path);
                        if (System.IO.LongFile.Exists(cullPath) && !assets.Contains(cullPath))
                        {
                            assets.Add(cullPath);
                        }
                    }
                }

                // Prop and Prop Animation
                var allProps = settingsRef.propAssets.Select(p => p.assetName).ToList();
                // Names of the props that have bone data; a targetIndex past propAssets throws. A
                // prop is collected only if its name is in this set and an animation of a
                // collected template animates it.
                var propBones = settingsRef.animationExportData.propBones.Select(p => allProps[p.targetIndex]).ToHashSet();

                foreach (var animation in settingsRef.animationExportData.animations)
                {
                    // Animations of templates that no character uses are skipped.
                    if (!templateIndices.Contains(animation.templateIndex))
                    {
                        continue;
                    }

                    foreach (var prop in animation.propAnimationData)
                    {
                        var propAsset = settingsRef.propAssets[prop.targetIndex];
                        if (!propBones.Contains(propAsset.assetName))
                        {
                            continue;
                        }

                        // A fresh list per prop, so the duplicate check below only covers this
                        // prop's own paths.
                        var materialAssets = new List<string>();
                        foreach (var skinnedRenderObject in propAsset.skinnedRenderObjects)
                        {
                            materialAssets.AddRange(GetMaterialAssets(skinnedRenderObject.materialExportIndex, settingsRef));
                        }

                        // Emissive maps are probed as <path>/<assetName><id>.png for each id in
                        // the union of both constant lists; only existing files are added, once
                        // each.
                        foreach (var mapId in Constants.Material.kEmissiveMapIDs.Union(Constants.Material.kEmissiveMaps))
                        {
                            var emissivePath = System.IO.Path.Combine(rootPath, propAsset.path, propAsset.assetName + mapId + ".png");
                            if (System.IO.LongFile.Exists(emissivePath) && !materialAssets.Contains(emissivePath))
                            {
                                materialAssets.Add(emissivePath);
                            }
                        }

                        assets.AddRange(materialAssets);

                        // The prop model path is added without checking that the file exists.
                        var assetPathFbx = System.IO.Path.Combine(rootPath, propAsset.path, propAsset.assetName + ".fbx");
                        assets.Add(assetPathFbx);
                        var settingPath = System.IO.Path.Combine(rootPath, propAsset.path, "settings.json");
                        // The prop's settings.json is queued for the import step below.
                        if (System.IO.LongFile.Exists(settingPath))
                        {
                            settingAssets.Add((propAsset.assetName, settingPath));
                        }
                    }
                }
            }

            // GI Dummies
            foreach (var filename in new[]
                    {
                        "Identity512_MaskMap.png", "Identity1024_MaskMap.png", "Identity2048_MaskMap.png", "Identity4096_MaskMap.png",
                        "White512_ControlMask.png", "White1024_ControlMask.png", "White2048_ControlMask.png", "White4096_ControlMask.png",
                    })
            {
                // Dummy textures in the Common folder are added whenever they are present, whether
                // or not any group uses them.
                var path = System.IO.Path.Combine(rootPath, "Common", filename);

                if (System.IO.LongFile.Exists(path))
                {
                    assets.Add(path);
                }
            }

            // Removes identical (name, path) pairs, so a settings file reached from several
            // characters is imported once.
            var settingsFiles = settingAssets.ToHashSet();
            foreach (var (assetName, settingsPath) in settingsFiles)
            {
                // Don't overwrite rootPath during this step
                var settingsAsset = new SourceAssetCollector.Asset(settingsPath, rootPath);
                // The importer is chosen by file extension; if it is not a SettingsImporter, the
                // file is skipped.
                if (ImporterCache.GetImporter(System.IO.Path.GetExtension(settingsAsset.path), null) is SettingsImporter settingsImporter)
                {
                    // Each file is imported into a fresh Settings, so its data can be merged
                    // selectively below.
                    var additionalSettings = new Settings();
                    var fileReport = report.AddFile(settingsAsset);
                    settingsImporter.Import(settingsPath, assetName, ref additionalSettings, fileReport);
                    if (additionalSettings.assetMapping != null)
                    {
                        foreach (var assetKvp in additionalSettings.assetMapping)
                        {
                            // Mappings merge first come, first served: a key already in
                            // settingsRef keeps its value. Only a newly added key copies the
                            // import settings of its elements, and an element already present
                            // keeps its existing import settings. An element missing from the
                            // file's importSettings throws KeyNotFoundException.
                            if (settingsRef.assetMapping.TryAdd(assetKvp.Key, assetKvp.Value))
                            {
                                foreach (var element in assetKvp.Value)
                                {
                                    settingsRef.importSettings.TryAdd(element, additionalSettings.importSettings[element]);
                                }
                            }
                        }
                    }

                    // Procedural animation is switched on globally once any file asks for it, and
                    // the asset name is recorded for that file.
                    if (additionalSettings.useProceduralAnimation)
                    {
                        settingsRef.useProceduralAnimation = true;
                        settingsRef.createProceduralAnimationForPrefab.Add(assetName);
                    }
                }
            }

            // "*" is key since we want to catch all additional asset with GI setups
            if (settingsRef.assetMapping.TryGetValue("*", out var globalAssets) && !globalAssets.Contains("LODS"))
            {
                // The negative lookahead matches every name except the ones that have their own
                // settings file. With no settings files the alternative is empty, so every name
                // matches.
                var pattern = $@"(?!({(settingsFiles.Any() ? string.Join("|", settingsFiles.Select(a => a.Item1)) : "")})$)([^\n]*)";
                // The global mapping is expanded with #characterLOD.Geometry as its only filter.
                var globalFilter = new List<string> { "#characterLOD.Geometry" };
                SettingsImporter.ExpandAssetMapping(pattern, globalFilter, ref settingsRef, report);
            }

            // Runs after every change this method makes to assetMapping, so the cached patterns
            // see the merged mappings.
            settingsRef.CacheRegexPatterns();
            // The bag can hold repeats from different groups, so ToHashSet returns each path once.
            return assets.ToHashSet();

            // Resolves each material's texture exports to paths, using only the first variation of
            // each export. Settings is passed in because the ref parameter cannot be captured.
            // Files that do not exist are dropped, and an index past materials or textures throws.
            HashSet<string> GetMaterialAssets(IEnumerable<int> indices, Settings settings)
            {
                var materialAssets = new HashSet<string>();
                foreach (var materialIndex in indices)
                {
                    foreach (var textureExport in settings.materials[materialIndex].textureExports.ToList())
                    {
                        var texturePath = System.IO.Path.Combine(rootPath, settings.textures[textureExport.textureVariationIndices.First()].path);
                        if (System.IO.LongFile.Exists(texturePath))
                        {
                            materialAssets.Add(texturePath);
                        }
                    }
                }

                return materialAssets;
            }
        }

        /// <summary>
        /// Editor Extensibility allows adding new assets, but it shifts the indices for the template, deformable, shape and overlay assets.
        /// This method returns a dictionary containing the redirections for the different asset types
        /// </summary>
        /// <param name="settings">Settings which can have been altered by an extension</param>
        /// <param name="extensionSettings">Settings of the extension.json</param>
        public static Dictionary<AssetType, Dictionary<int, int>> GetIndexRedirections(this Settings settings, Settings extensionSettings)
        {
            // Every type gets an entry up front, so lookups by AssetType never miss even when an
            // extension list is empty.
            var redirections = new Dictionary<AssetType, Dictionary<int, int>>
            {
                { AssetType.Deformable, new Dictionary<int, int>() },
                { AssetType.Overlay, new Dictionary<int, int>() },
                { AssetType.Prop, new Dictionary<int, int>() },
                { AssetType.Shape, new Dictionary<int, int>() },
                { AssetType.Template, new Dictionary<int, int>() },
            };

            // Templates are processed first because the deformable, shape, overlay and animation
            // passes look up their template indices in the Template map. An extension asset whose
            // templateIndex is not a key there throws KeyNotFoundException.
            for (var ti = 0; ti < extensionSettings.templateAssets.Count; ti++)
            {
                var templateAsset = extensionSettings.templateAssets[ti];
                // A template with a new guid is appended. For each render object only the first
                // material is copied: its textures are appended to settings.textures and the first
                // variation index of each export is re-pointed to the new position. The material
                // is then appended and materialExportIndex[0] is set to its position. Example:
                // with 10 base textures, a material with two exports appends textures at 10 and
                // 11, and its exports point at them.
                if (settings.templateAssets.All(t => t.assetGuid != templateAsset.assetGuid))
                {
                    for (var index = 0; index < templateAsset.skinnedRenderObjects.Count; index++)
                    {
                        var skinnedRenderObject = templateAsset.skinnedRenderObjects[index];
                        if (skinnedRenderObject.materialExportIndex.Any())
                        {
                            var material = extensionSettings.materials[skinnedRenderObject.materialExportIndex.First()];
                            for (int i1 = 0; i1 < material.textureExports.Count; i1++)
                            {
                                settings.textures.Add(extensionSettings.textures[material.textureExports[i1].textureVariationIndices.First()]);
                                material.textureExports[i1].textureVariationIndices[0] = settings.textures.Count() - 1;
                            }

                            settings.materials.Add(material);
                            templateAsset.skinnedRenderObjects[index].materialExportIndex[0] = settings.materials.Count() - 1;
                        }
                    }

                    settings.templateAssets.Add(templateAsset);
                }

                // Maps the extension position to the base position whether the template was new or
                // already there; an existing one keeps its base index. Example: a base with 3
                // templates and an extension of [new X, existing Y at 0] gives 0→3 and 1→0.
                var redirectTemplateIndex = settings.templateAssets.FindIndex(t => t.assetGuid == templateAsset.assetGuid);
                redirections[AssetType.Template].Add(ti, redirectTemplateIndex);

                // Cull entries are merged by guid per render object, pairing render objects by
                // position, so the base template must have at least as many render objects as the
                // extension's or the lookup throws. Each new cull texture is appended and its
                // entry re-pointed to it before the entry is added.
                for (var skinIndex = 0; skinIndex < templateAsset.skinnedRenderObjects.Count; skinIndex++)
                {
                    var renderObject = settings.templateAssets[redirectTemplateIndex].skinnedRenderObjects[skinIndex];
                    var extensionObject = templateAsset.skinnedRenderObjects[skinIndex];
                    for (var cullIndex = 0; cullIndex < extensionObject.cullingInformation.Count; cullIndex++)
                    {
                        var cullInformation = extensionObject.cullingInformation[cullIndex];
                        if (renderObject.cullingInformation.Any(c => c.assetGuid == cullInformation.assetGuid))
                        {
                            continue;
                        }

                        settings.textures.Add(extensionSettings.textures[cullInformation.textureIndex]);
                        cullInformation.textureIndex = settings.textures.Count() - 1;

                        settings.templateAssets[redirectTemplateIndex].skinnedRenderObjects[skinIndex].cullingInformation.Add(cullInformation);
                    }
                }
            }

            // Deformables follow the template steps and are matched by guid; their templateIndex
            // is rewritten through the Template map before they are appended.
            for (var di = 0; di < extensionSettings.deformableAssets.Count; di++)
            {
                var deformableAsset = extensionSettings.deformableAssets[di];
                if (settings.deformableAssets.All(t => t.assetGuid != deformableAsset.assetGuid))
                {
                    for (var index = 0; index < deformableAsset.skinnedRenderObjects.Count; index++)
                    {
                        var skinnedRenderObject = deformableAsset.skinnedRenderObjects[index];
                        if (skinnedRenderObject.materialExportIndex.Any())
                        {
                            var material = extensionSettings.materials[skinnedRenderObject.materialExportIndex.First()];
                            for (int i1 = 0; i1 < material.textureExports.Count; i1++)
                            {
                                settings.textures.Add(extensionSettings.textures[material.textureExports[i1].textureVariationIndices.First()]);
                                material.textureExports[i1].textureVariationIndices[0] = settings.textures.Count() - 1;
                            }

                            settings.materials.Add(material);
                            deformableAsset.skinnedRenderObjects[index].materialExportIndex[0] = settings.materials.Count() - 1;
                        }
                    }

                    deformableAsset.templateIndex = redirections[AssetType.Template][deformableAsset.templateIndex];
                    settings.deformableAssets.Add(deformableAsset);
                }

                var redirectDeformableIndex = settings.deformableAssets.FindIndex(d => d.assetGuid == deformableAsset.assetGuid);
                redirections[AssetType.Deformable].Add(di, redirectDeformableIndex);

                for (var skinIndex = 0; skinIndex < deformableAsset.skinnedRenderObjects.Count; skinIndex++)
                {
                    var renderObject = settings.deformableAssets[redirectDeformableIndex].skinnedRenderObjects[skinIndex];
                    var extensionObject = deformableAsset.skinnedRenderObjects[skinIndex];
                    for (var cullIndex = 0; cullIndex < extensionObject.cullingInformation.Count; cullIndex++)
                    {
                        var cullInformation = extensionObject.cullingInformation[cullIndex];
                        if (renderObject.cullingInformation.Any(c => c.assetGuid == cullInformation.assetGuid))
                        {
                            continue;
                        }

                        settings.textures.Add(extensionSettings.textures[cullInformation.textureIndex]);
                        cullInformation.textureIndex = settings.textures.Count() - 1;

                        settings.deformableAssets[redirectDeformableIndex].skinnedRenderObjects[skinIndex].cullingInformation.Add(cullInformation);
                    }
                }
            }

            // A new shape copies the first material of each render object the way templates do and
            // has its templateIndex redirected; cull information is not merged for shapes.
            for (var si = 0; si < extensionSettings.shapeAssets.Count; si++)
            {
                var shapeAsset = extensionSettings.shapeAssets[si];
                // Shapes are matched by path, overlays and props by assetName.
                if (settings.shapeAssets.All(t => t.path != shapeAsset.path))
                {
                    for (var index = 0; index < shapeAsset.skinnedRenderObjects.Count; index++)
                    {
                        var skinnedRenderObject = shapeAsset.skinnedRenderObjects[index];
                        if (skinnedRenderObject.materialExportIndex.Any())
                        {
                            var material = extensionSettings.materials[skinnedRenderObject.materialExportIndex.First()];
                            for (int i1 = 0; i1 < material.textureExports.Count; i1++)
                            {
                                settings.textures.Add(extensionSettings.textures[material.textureExports[i1].textureVariationIndices.First()]);
                                material.textureExports[i1].textureVariationIndices[0] = settings.textures.Count() - 1;
                            }

                            settings.materials.Add(material);
                            shapeAsset.skinnedRenderObjects[index].materialExportIndex[0] = settings.materials.Count() - 1;
                        }
                    }

                    shapeAsset.templateIndex = redirections[AssetType.Template][shapeAsset.templateIndex];
                    settings.shapeAssets.Add(shapeAsset);
                }

                var redirectShapeIndex = settings.shapeAssets.FindIndex(d => d.path == shapeAsset.path);
                redirections[AssetType.Shape].Add(si, redirectShapeIndex);
            }

            for (var oi = 0; oi < extensionSettings.overlayAssets.Count; oi++)
            {
                var overlayAsset = extensionSettings.overlayAssets[oi];
                if (settings.overlayAssets.All(t => t.assetName != overlayAsset.assetName))
                {
                    // Append overlay connections
                    for (var mi = 0; mi < overlayAsset.overlayMaterialConnections.Count; mi++)
                    {
                        var overlayAtlasConnection = overlayAsset.overlayMaterialConnections[mi];
                        // Finds which render object of the overlay's extension template has the
                        // connection's material as its first material. It then takes the first
                        // material of the render object at the same position in the redirected
                        // base template. FindIndex gives -1 when nothing matches, and indexing
                        // with -1 throws.
                        var overlayMaterialIndex = extensionSettings.templateAssets[overlayAsset.templateIndex].skinnedRenderObjects.FindIndex(
                            sro => sro.materialExportIndex.First() == overlayAtlasConnection.materialIndex);
                        var redirectMaterialIndex =
                            settings.templateAssets[redirections[AssetType.Template][overlayAsset.templateIndex]]
                                .skinnedRenderObjects[overlayMaterialIndex].materialExportIndex.First();
                        overlayAtlasConnection.materialIndex = redirectMaterialIndex;
                        // Connections and regions are copied, edited and stored back into their
                        // lists, so the change holds even when the elements are value types.
                        overlayAsset.overlayMaterialConnections[mi] = overlayAtlasConnection;

                        for (int i1 = 0; i1 < overlayAtlasConnection.overlayAtlasInformations.Count; i1++)
                        {
                            // The extension's texture of each region is appended, and the region is
                            // pointed at it in the base list.
                            var regions = overlayAtlasConnection.overlayAtlasInformations[i1].variantRegions;
                            for (var ri = 0; ri < regions.Count; ri++)
                            {
                                var region = regions[ri];
                                // Every region appends its texture, even when several regions
                                // share one texture index.
                                settings.textures.Add(extensionSettings.textures[region.textureIndex]);
                                region.textureIndex = settings.textures.Count - 1;
                                regions[ri] = region;
                            }
                        }
                    }

                    // The overlay's template is redirected only after its connections have used
                    // the extension index above.
                    overlayAsset.templateIndex = redirections[AssetType.Template][overlayAsset.templateIndex];
                    settings.overlayAssets.Add(overlayAsset);
                }

                var redirectOverlayIndex = settings.overlayAssets.FindIndex(d => d.assetName == overlayAsset.assetName);
                redirections[AssetType.Overlay].Add(oi, redirectOverlayIndex);
            }

            // Props are matched by assetName and have no template index to redirect; their first
            // materials are copied like those of the other types.
            for (var pi = 0; pi < extensionSettings.propAssets.Count; pi++)
            {
                var propAsset = extensionSettings.propAssets[pi];
                if (settings.propAssets.All(p => p.assetName != propAsset.assetName))
                {
                    for (var index = 0; index < propAsset.skinnedRenderObjects.Count; index++)
                    {
                        var skinnedRenderObject = propAsset.skinnedRenderObjects[index];
                        if (skinnedRenderObject.materialExportIndex.Any())
                        {
                            var material = extensionSettings.materials[skinnedRenderObject.materialExportIndex.First()];
                            for (int i1 = 0; i1 < material.textureExports.Count; i1++)
                            {
                                settings.textures.Add(extensionSettings.textures[material.textureExports[i1].textureVariationIndices.First()]);
                                material.textureExports[i1].textureVariationIndices[0] = settings.textures.Count() - 1;
                            }

                            settings.materials.Add(material);
                            propAsset.skinnedRenderObjects[index].materialExportIndex[0] = settings.materials.Count() - 1;
                        }
                    }

                    settings.propAssets.Add(propAsset);
                }

                var redirectPropIndex = settings.propAssets.FindIndex(t => t.assetName == propAsset.assetName);
                redirections[AssetType.Prop].Add(pi, redirectPropIndex);
            }

            // Template bone entries are redirected, then added only when no base entry targets the
            // same template, so base data wins on conflict.
            for (var i = 0; i < extensionSettings.animationExportData.templatesBones.Count; i++)
            {
                var templateBones = extensionSettings.animationExportData.templatesBones[i];
                templateBones.targetIndex = redirections[AssetType.Template][templateBones.targetIndex];
                if (settings.animationExportData.templatesBones.All(tb => tb.targetIndex != templateBones.targetIndex))
                {
                    settings.animationExportData.templatesBones.Add(templateBones);
                }
            }

            // Prop bone entries follow the same rule through the Prop map.
            for (var i = 0; i < extensionSettings.animationExportData.propBones.Count; i++)
            {
                var propBones = extensionSettings.animationExportData.propBones[i];
                propBones.targetIndex = redirections[AssetType.Prop][propBones.targetIndex];
                if (settings.animationExportData.propBones.All(tb => tb.targetIndex != propBones.targetIndex))
                {
                    settings.animationExportData.propBones.Add(propBones);
                }
            }

            // Each animation is first redirected to its base template, then skipped if the base
            // already has one with the same template and name. Otherwise its template data target
            // is set to that template, each shape and prop target is remapped, and it is appended.
            for (var i = 0; i < extensionSettings.animationExportData.animations.Count; i++)
            {
                var animation = extensionSettings.animationExportData.animations[i];
                animation.templateIndex = redirections[AssetType.Template][animation.templateIndex];

                if (settings.animationExportData.animations.Any(a => a.templateIndex == animation.templateIndex && a.name == animation.name))
                {
                    continue;
                }

                animation.templateAnimationData.targetIndex = animation.templateIndex;
                for (var index = 0; index < animation.shapeAnimationData.Count; index++)
                {
                    var shapeAnimationData = animation.shapeAnimationData[index];
                    shapeAnimationData.targetIndex = redirections[AssetType.Shape][animation.shapeAnimationData[index].targetIndex];
                    animation.shapeAnimationData[index] = shapeAnimationData;
                }

                for (var index = 0; index < animation.propAnimationData.Count; index++)
                {
                    var propAnimationData = animation.propAnimationData[index];
                    propAnimationData.targetIndex = redirections[AssetType.Prop][animation.propAnimationData[index].targetIndex];
                    animation.propAnimationData[index] = propAnimationData;
                }

                settings.animationExportData.animations.Add(animation);
            }

            // Identity entries are removed, so the maps list only moved indices, and callers treat
            // a missing key as unchanged. Example: {0→3, 1→1} becomes {0→3}. The five type keys
            // remain, possibly with empty maps.
            foreach (var redirectionCategory in redirections.Keys.ToList())
            {
                redirections[redirectionCategory] =
                    redirections[redirectionCategory].Where(r => r.Key != r.Value).ToDictionary(r => r.Key, r => r.Value);
            }

            return redirections;
        }

        /// <summary>
        /// For each catalog suffix, imports the suffixed AssetCatalog and merges its assets into
        /// settings, then appends the suffixed CharacterDescriptor's groups with their indices
        /// rewritten. Content hashes of the base files let an extension file whose text equals its
        /// base be skipped.
        /// </summary>
        public static void RedirectCatalogIndices(this Settings settings, string projectRootPath,
            SourceAssetCollector.AssetGroup<SourceAssetCollector.Asset> assets, (ImportStep, Asset) report)
        {
            // -1 stands for a missing base file; the hashes come from string.GetHashCode of the
            // whole text and are only compared within this call.
            var sourceHash = -1;
            var descriptorHash = -1;
            var extensionTypesSettings = new Dictionary<string, List<SourceAssetCollector.Asset>>();
            foreach (var asset in assets)
            {
                if (asset.name == kAssetCatalogSettings)
                {
                    sourceHash = System.IO.LongFile.ReadAllText(asset.path).GetHashCode();
                }
                else if (asset.name == kCharacterDescriptorSettings)
                {
                    descriptorHash = System.IO.LongFile.ReadAllText(asset.path).GetHashCode();
                }

                // A name that matches a pattern is grouped under its captured suffix, so a catalog
                // and a descriptor sharing a suffix form one pair.
                foreach (var regex in kCatalogExtensionSettings)
                {
                    if (regex.IsMatch(asset.name))
                    {
                        var extensionTypeKey = regex.Match(asset.name).Groups["extension"].Value;
                        if (extensionTypesSettings.ContainsKey(extensionTypeKey))
                        {
                            extensionTypesSettings[extensionTypeKey].Add(asset);
                        }
                        else
                        {
                            extensionTypesSettings.Add(extensionTypeKey, new List<SourceAssetCollector.Asset> { asset });
                        }
                    }
                }
            }

            foreach (var pairsValue in extensionTypesSettings)
            {
                // Each suffix starts from empty settings and no redirections, so nothing carries
                // over between pairs.
                var curSettings = GetDefault();
                var redirections = new Dictionary<AssetType, Dictionary<int, int>>();
                // SingleOrDefault throws if two files of the same kind share a suffix; a missing
                // file is recognised below by an empty name.
                var sourceCatalog = pairsValue.Value.SingleOrDefault(a => new Regex(kAssetCatalogExtensionPattern).IsMatch(a.name));
                var extensionCatalog = pairsValue.Value.SingleOrDefault(a => new Regex(kCharacterDescriptorExtensionPattern).IsMatch(a.name));
                // A pair is processed only when it has a descriptor whose text differs from the
                // base descriptor's.
                if (!string.IsNullOrEmpty(extensionCatalog.name) && System.IO.LongFile.ReadAllText(extensionCatalog.path).GetHashCode() != descriptorHash)
                {
                    if (!string.IsNullOrEmpty(sourceCatalog.name))
                    {
                        var settingsImporter = ImporterCache.GetImporter(System.IO.Path.GetExtension(sourceCatalog.name), null) as SettingsImporter;
                        if (settingsImporter == null)
                        {
                            // Without a settings importer for the catalog, the whole pair is
                            // skipped, descriptor included.
                            continue;
                        }

                        // The catalog is imported and merged only when its text differs from the
                        // base catalog. Otherwise the redirections stay empty and the descriptor's
                        // groups are added with their indices as written.
                        var lastIndexHash = System.IO.LongFile.ReadAllText(sourceCatalog.path).GetHashCode();
                        if (lastIndexHash != sourceHash)
                        {
                            var sourceFileReport = report.Item2.AddFile(sourceCatalog);
                            settingsImporter.TryImport(projectRootPath, sourceCatalog.path, false,
                                false, ref curSettings, sourceFileReport);
                            // Evaluate INDEX redirection for all types, based on comparison of current sourceSettings and added extensions
                            redirections = GetIndexRedirections(settings, curSettings);
                        }
                    }

                    if (redirections.Any() && string.IsNullOrEmpty(sourceCatalog.name))
                    {
                        report.Item1.AddWarning("Ignoring index redirections of " + sourceCatalog.name + " because there was no matching CharacterDescriptor file");
                    }
                    else
                    {
                        var descriptorImporter = ImporterCache.GetImporter(System.IO.Path.GetExtension(extensionCatalog.name), null) as SettingsImporter;
                        if (descriptorImporter == null)
                        {
                            continue;
                        }

                        var extensionFileReport = report.Item2.AddFile(extensionCatalog);
                        // The descriptor is imported into its own Settings and only its groups are
                        // taken; its other lists are not merged.
                        var extensionSettings = GetDefault();
                        descriptorImporter.TryImport(projectRootPath, extensionCatalog.path,
                            false, false, ref extensionSettings, extensionFileReport);

                        // Apply redirections, by overwriting the settings (us)
                        curSettings.groups = extensionSettings.groups;
                        // The groups go into settings, the same object the catalog's assets were
                        // merged into, so the rewritten indices point at entries in it.
                        ApplyRedirectionToCharacterGroups(settings, curSettings, redirections);
                    }
                }
            }
        }

        /// <summary>
        /// Appends the extension's groups to settings, rewriting the indices in each character
        /// through the maps. Returns at once when the extension has no groups; settings.groups must
        /// be non-null.
        /// </summary>
        public static void ApplyRedirectionToCharacterGroups(this Settings settings, Settings extensionSettings,
            Dictionary<AssetType, Dictionary<int, int>> redirections)
        {
            if (extensionSettings.groups == null)
            {
                return;
            }

            foreach (var group in extensionSettings.groups)
            {
                // A group is skipped when a base group's first character has the same group value;
                // First throws on a group with no characters.
                if (settings.groups.Any(g => g.characters.First().group == group.characters.First().group))
                {
                    continue;
                }

                // With an empty map set, the group is added unchanged.
                if (redirections.Any())
                {
                    for (int ci = 0; ci < group.characters.Count; ci++)
                    {
                        var character = group.characters[ci];
                        var blendInstance = character.blendInstance;
                        // Indices without an entry are left as they are, which covers the identity
                        // entries that GetIndexRedirections removed.
                        if (redirections.TryGetValue(AssetType.Template, out var templateRedirections))
                        {
                            if (templateRedirections.TryGetValue(blendInstance.templateAssetIndex, out var redirectIndex))
                            {
                                blendInstance.templateAssetIndex = redirectIndex;
                            }
                        }

                        // Texture weights are remapped through the Shape map as well.
                        if (redirections.TryGetValue(AssetType.Shape, out var shapeRedirections))
                        {
                            // Weights are copied, changed and written back, so the change holds
                            // even when they are value types.
                            for (int i1 = 0; i1 < blendInstance.shapeWeights.Count; i1++)
                            {
                                var weight = blendInstance.shapeWeights[i1];
                                if (shapeRedirections.TryGetValue(weight.index, out var shapeRedirect))
                                {
                                    weight.index = shapeRedirect;
                                    blendInstance.shapeWeights[i1] = weight;
                                }
                            }

                            for (int i1 = 0; i1 < blendInstance.textureWeights.Count; i1++)
                            {
                                var weight = blendInstance.textureWeights[i1];
                                if (shapeRedirections.TryGetValue(weight.index, out var shapeRedirect))
                                {
                                    weight.index = shapeRedirect;
                                    blendInstance.textureWeights[i1] = weight;
                                }
                            }
                        }

                        if (redirections.TryGetValue(AssetType.Deformable, out var deformableRedirections))
                        {
                            for (int i1 = 0; i1 < blendInstance.deformableAssetsIndices.Count; i1++)
                            {
                                var weight = blendInstance.deformableAssetsIndices[i1];
                                if (deformableRedirections.TryGetValue(weight.deformableAssetIndex, out var deformableIndex))
                                {
                                    weight.deformableAssetIndex = deformableIndex;
                                    blendInstance.deformableAssetsIndices[i1] = weight;
                                }
                            }
                        }

                        // The edited blend instance is stored back into blends[0] before overlays
                        // are handled, and the character is stored back into the group at the end
                        // of the loop.
                        character.blends[0] = blendInstance;
                        if (redirections.TryGetValue(AssetType.Overlay, out var overlayRedirections))
                        {
                            for (int i1 = 0; i1 < character.overlayAssetsIndices.Count; i1++)
                            {
                                var weight = character.overlayAssetsIndices[i1];
                                if (overlayRedirections.TryGetValue(weight.overlayAssetIndex, out var overlayIndex))
                                {
                                    weight.overlayAssetIndex = overlayIndex;
                                    character.overlayAssetsIndices[i1] = weight;
                                }
                            }
                        }

                        group.characters[ci] = character;
                    }
                }

                // The group object is added by reference, so later edits to it through
                // extensionSettings also show in settings.
                settings.groups.Add(group);
            }
        }
    }
}
