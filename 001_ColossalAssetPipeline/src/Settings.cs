/*
 * Holds the settings for one asset-pipeline run. These are a map from file extension to importer
 * type name, named importer and post-processor settings, name-pattern mappings to those settings,
 * shared-asset rules and export lists. GetDefault fills a fresh instance with the named presets
 * built by the nested Defaults factories. CacheRegexPatterns turns assetMapping and sharedAssets
 * into private lists sorted so higher-scoring, more literal patterns come first.
 * GetPostProcessSettings and UsedSharedAssets read only those lists, so until the caches are built
 * they fall back to importer defaults and an empty result.
 */
namespace Colossal.AssetPipeline
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Colossal.AssetPipeline.Collectors;
    using Colossal.AssetPipeline.Diagnostic;
    using Colossal.AssetPipeline.Importers;
    using Colossal.AssetPipeline.Internal;
    using Colossal.AssetPipeline.Native;
    using Colossal.AssetPipeline.PostProcessors;
    using Colossal.AssetPipeline.PostProcessors.AnimationBaking;
    using Colossal.AssetPipeline.PostProcessors.Emissive;
    using Colossal.AssetPipeline.PostProcessors.Impostors;
    using Colossal.AssetPipeline.PostProcessors.InteriorMapping;
    using Colossal.AssetPipeline.PostProcessors.Wind;
    using Colossal.Json;
    using UnityEngine;
    using static Colossal.AssetPipeline.Importers.DefaultTextureImporter;
    using static Colossal.AssetPipeline.Importers.FBXImporter;
    using static Colossal.AssetPipeline.Native.NativeTextures;
    using static Colossal.AssetPipeline.PostProcessors.AlphaDetectPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.MipBiasPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.SkinPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.SurfacePostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.AnimationBaking.AnimationBakingPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveBakingPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.Impostors.ImpostorPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.InteriorMapping.EyesPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.InteriorMapping.WindowsPostProcessor;
    using static Colossal.AssetPipeline.PostProcessors.Wind.WindBakingPostProcessor;

    /// <summary>
    /// Because this is a struct, CacheRegexPatterns changes only the instance it is called on, so
    /// it must run on the stored value and not on a copy taken before the call.
    /// </summary>
    public struct Settings
    {
        #region Fields

        public const string kMainSettings = "settings.json";

        /// <summary>
        /// Each key constant below is paired in Settings.GetDefault with the result of one factory
        /// call, and that pairing is what puts a preset into importSettings.
        /// </summary>
        public static class Defaults
        {
            public static class Surface
            {
                /// <summary>
                /// Surface presets for the surface post-processor. Six of these keys differ only in
                /// the three flags passed to GetDefault(alpha, alphaClip, doubleSided).
                /// </summary>
                public const string kDefault = "#default.Surface";
                public const string kDefaultCutout = "#defaultCutout.Surface";
                public const string kDefaultDoubleSided = "#defaultDoubleSided.Surface";
                public const string kDefaultCutoutDoubleSided = "#defaultCutoutDoubleSided.Surface";
                public const string kDefaultTransparent = "#defaultTransparent.Surface";
                public const string kDefaultTransparentDoubleSided = "#defaultTransparentDoubleSided.Surface";

                public const string kInteriorMap = "#interiorMap.Surface";
                public const string kCloth = "#cloth.Surface";
                public const string kGrass = "#grass.Surface";
                public const string kVegetationBranches = "#vegetationBranches.Surface";
                public const string kVegetationLeaves = "#vegetationLeaves.Surface";
                public const string kBase = "#base.Surface";
                public const string kHairApproximateDyed = "#hairApproximateDyed.Surface";
                public const string kCharacterGenericTransparent = "#characterGenericTransparent.Surface";
                public const string kCharacterSunglassesLenses = "#characterSunglassesLenses.Surface";
                public const string kCharacterGeneric = "#characterGeneric.Surface";
                public const string kWaterGeneric = "#waterGeneric.Surface";
                public const string kWaterStream = "#waterStream.Surface";

                /// <summary>
                /// Leaves materialTemplate null and takes all three flags from the arguments. For
                /// example, kDefaultTransparentDoubleSided is built with (true, false, true), so
                /// needsAlpha and doubleSided are set and needsAlphaClip is not.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetDefault(bool alpha, bool alphaClip, bool doubleSided) => new()
                {
                    materialTemplate = null,
                    needsAlpha = alpha,
                    needsAlphaClip = alphaClip,
                    doubleSided = doubleSided,
                };

                /// <summary>
                /// The template name follows alphaClip, so the cutout template is always paired
                /// with needsAlphaClip true and the plain template with false.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetNetCompositionMeshLit(bool alphaClip) => new()
                {
                    materialTemplate = alphaClip ? "NetCompositionMeshLitCutout" : "NetCompositionMeshLit",
                    needsAlpha = false,
                    needsAlphaClip = alphaClip,
                    doubleSided = false,
                };

                public static SurfacePostProcessor.PostProcessSettings GetInteriorMap() => new()
                {
                    materialTemplate = "Windows",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                };

                public static SurfacePostProcessor.PostProcessSettings GetGrass() => new()
                {
                    materialTemplate = "Grass",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                };

                public static SurfacePostProcessor.PostProcessSettings GetVegetationBranches() => new()
                {
                    materialTemplate = "VegRoot",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                };

                /// <summary>
                /// The only template-based surface preset here that sets both needsAlphaClip and
                /// doubleSided.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetVegetationLeaves() => new()
                {
                    materialTemplate = "VegLeaves",
                    needsAlpha = false,
                    needsAlphaClip = true,
                    doubleSided = true,
                };

                public static SurfacePostProcessor.PostProcessSettings GetBase() => new()
                {
                    materialTemplate = "Base",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                };

                /// <summary>
                /// Sets sortingPriority to -2. That is below the 0 default of GetCharacterGeneric
                /// and the -1 that GetDefault passes for the sunglasses-lenses preset.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetHair() => new()

                {
                    materialTemplate = "HairApproximateDyed",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                    sortingPriority = -2,
                };

                /// <summary>
                /// Transparency is chosen only through the template name. needsAlpha and
                /// needsAlphaClip stay false in both cases, and sortingPriority is passed through
                /// unchanged.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetCharacterGeneric(bool transparent, int sortingPriority = 0) => new()
                {
                    materialTemplate = transparent ? "CharacterGenericTransparent" : "CharacterGeneric",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                    sortingPriority = sortingPriority,
                };

                /// <summary>
                /// Chooses between the two water templates. All flags stay false.
                /// </summary>
                public static SurfacePostProcessor.PostProcessSettings GetWater(bool stream) => new()
                {
                    materialTemplate = stream ? "WaterStream" : "WaterGeneric",
                    needsAlpha = false,
                    needsAlphaClip = false,
                    doubleSided = false,
                };
            }

            public static class Geometry
            {
                /// <summary>
                /// Geometry keys. Four of them are registered in GetDefault, each with its own
                /// post-processor settings type.
                /// </summary>
                public const string kDefault = "#default.Geometry"; 
                public const string kDefaultLOD = "#defaultLOD.Geometry"; 
                public const string kCharacterLOD = "#characterLOD.Geometry"; 
                public const string kDefaultSkin = "#defaultSkin.Geometry"; 
                public const string kWind = "#wind.Geometry"; 
                public const string kImpostor = "#impostor.Geometry"; 

                /// <summary>
                /// An empty initializer, so every field keeps its type's default value.
                /// </summary>
                public static SkinPostProcessor.PostProcessSettings GetDefaultSkin() => new()
                {
                };

                /// <summary>
                /// Sets only the pivot bake mode and leaves the other wind fields at their
                /// defaults.
                /// </summary>
                public static WindBakingPostProcessor.PostProcessSettings GetWind() => new()
                {
                    bakeMode = WindBakingPostProcessor.PivotBakeMode.HierarchyDecompose,
                };

                /// <summary>
                /// Fixed impostor capture values. Every call returns a new object, so changing a
                /// registered preset does not affect later calls.
                /// </summary>
                public static ImpostorPostProcessor.ImpostorSettings GetImpostor() => new()
                {
                    hemiSpherical = true,
                    frames = 10,
                    tightBounds = true,
                    tightMesh = 1.0f,
                    resolution = 2048,
                    dilate = 16,
                };

                /// <summary>
                /// Attribute-packing preset that is stored under kDefault for geometry.
                /// </summary>
                public static AttributePackingPostProcessor.PostProcessSettings GetDefault()
                {
                    // Eight flags for halfUVs, where only index 3 is false. A new array is made on
                    // each call, so presets never share one array.
                    bool[] useHalfUVs = new bool[] { true, true, true, false, true, true, true, true };

                    return new AttributePackingPostProcessor.PostProcessSettings
                    {
                        dropFloatBits = 8,
                        octaNormalsTangents = true,
                        halfUVs = useHalfUVs,
                    };
                }
            }

            public static class Model
            {
                /// <summary>
                /// Model keys. kDefault gets the FBX importer settings, and the others get
                /// post-processor settings.
                /// </summary>
                public const string kDefault = "#default.Model"; 
                public const string kInteriorMap = "#interiorMap.Model";
                public const string kDefaultEmissive = "#emissive.Model";
                public const string kDdmoEyes = "#ddmoEyes.Model";

                /// <summary>
                /// Passes straight through to the eyes post-processor's own GetDefault.
                /// </summary>
                public static EyesPostProcessor.PostProcessSettings GetDefaultDdmoEyes()
                {
                    return PostProcessors.InteriorMapping.EyesPostProcessor.PostProcessSettings.GetDefault();
                }

                /// <summary>
                /// Passes straight through to FBXImporter.ImportSettings.GetDefault.
                /// </summary>
                public static FBXImporter.ImportSettings GetDefault()
                {
                    return FBXImporter.ImportSettings.GetDefault();
                }

                /// <summary>
                /// An empty initializer, so every emissive field keeps its default.
                /// </summary>
                public static EmissiveBakingPostProcessor.PostProcessSettings GetDefaultEmissive()
                {
                    return new EmissiveBakingPostProcessor.PostProcessSettings
                    {
                    };
                }

                /// <summary>
                /// Window-space baking with a fixed floor height and a fixed maximum window
                /// distance.
                /// </summary>
                public static WindowsPostProcessor.PostProcessSettings GetInteriorMap() => new()
                {
                    bakeMode = WindowsPostProcessor.BakeMode.WindowSpace,
                    floorHeight = 3.0f,
                    maxWindowDistance = 2.0f,
                };
            }

            public static class Texture
            {
                /// <summary>
                /// Texture keys. Each "Repeat" variant is the same factory called with
                /// TextureWrapMode.Repeat in place of the Clamp default.
                /// </summary>
                public const string kDefault = "#default.Texture"; 
                public const string kDefaultRepeat = "#defaultRepeat.Texture"; 
                public const string kNormalMap = "#normalMap.Texture"; 
                public const string kNormalMapRepeat = "#normalMapRepeat.Texture"; 
                public const string kLinearMap = "#linearMap.Texture";
                public const string kLinearMapRepeat = "#linearMapRepeat.Texture";
                public const string kBakingMap = "#bakingMap.Texture";
                public const string kAlphaDetect = "#alphaDetect.Texture"; 
                public const string kMipBias = "#mipBias.Texture"; 

                /// <summary>
                /// Colour texture preset: mips and BC compression are on, and the format is forced
                /// to BC1. Wrap mode, filter and aniso level are parameters, so GetDefault can
                /// register clamp and repeat variants from one factory.
                /// </summary>
                public static DefaultTextureImporter.ImportSettings GetDefault(
                    TextureWrapMode wrapMode = TextureWrapMode.Clamp,
                    FilterMode filterMode = FilterMode.Trilinear,
                    int anisoLevel = 16) => new()
                    {
                        normalMap = false,
                        linearTexture = false,
                        computeMips = true,
                        singleChannel = false,
                        keep16Bit = false,
                        compressBC = true,
                        compressionEffort = CompressionProfile.BALANCED,
                        overrideCompressionFormat = BlockCompressionFormat.BC1,
                        wrapMode = wrapMode,
                        filterMode = filterMode,
                        anisoLevel = anisoLevel,
                    };

                /// <summary>
                /// An empty initializer, so the alpha-detect fields keep their defaults.
                /// </summary>
                public static AlphaDetectPostProcessor.PostProcessSettings GetAlphaDetect()
                {
                    return new AlphaDetectPostProcessor.PostProcessSettings
                    {
                    };
                }

                /// <summary>
                /// Passes straight through to the mip-bias post-processor's own GetDefault.
                /// </summary>
                public static PostProcessors.MipBiasPostProcessor.PostProcessSettings GetMipBias()
                {
                    return PostProcessors.MipBiasPostProcessor.PostProcessSettings.GetDefault();
                }

                /// <summary>
                /// Same as the colour preset except that normalMap is true and the forced format is
                /// BC5.
                /// </summary>
                public static DefaultTextureImporter.ImportSettings GetNormal(
                    TextureWrapMode wrapMode = TextureWrapMode.Clamp,
                    FilterMode filterMode = FilterMode.Trilinear,
                    int anisoLevel = 16) => new()
                    {
                        normalMap = true,
                        linearTexture = false,
                        computeMips = true,
                        singleChannel = false,
                        keep16Bit = false,
                        compressBC = true,
                        compressionEffort = CompressionProfile.BALANCED,
                        overrideCompressionFormat = BlockCompressionFormat.BC5,
                        wrapMode = wrapMode,
                        filterMode = filterMode,
                        anisoLevel = anisoLevel,
                    };

                /// <summary>
                /// Same as the colour preset except that linearTexture is true.
                /// </summary>
                public static DefaultTextureImporter.ImportSettings GetLinear(
                    TextureWrapMode wrapMode = TextureWrapMode.Clamp,
                    FilterMode filterMode = FilterMode.Trilinear,
                    int anisoLevel = 16) => new()
                    {
                        normalMap = false,
                        linearTexture = true,
                        computeMips = true,
                        singleChannel = false,
                        keep16Bit = false,
                        compressBC = true,
                        compressionEffort = CompressionProfile.BALANCED,
                        overrideCompressionFormat = BlockCompressionFormat.BC1,
                        wrapMode = wrapMode,
                        filterMode = filterMode,
                        anisoLevel = anisoLevel,
                    };

                /// <summary>
                /// Takes no parameters, so it is always clamp, trilinear, aniso 16. It turns off
                /// both mip generation and BC compression, and keeps linearTexture on.
                /// </summary>
                public static DefaultTextureImporter.ImportSettings GetBaking() => new()
                {
                    normalMap = false,
                    linearTexture = true,
                    computeMips = false,
                    singleChannel = false,
                    keep16Bit = false,
                    compressBC = false,
                    compressionEffort = CompressionProfile.BALANCED,
                    overrideCompressionFormat = BlockCompressionFormat.BC1,
                    filterMode = FilterMode.Trilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 16,
                };
            }
        }
        #endregion

        #region Regex Stuff
        /// <summary>
        /// One entry per assetMapping pair: the key after FormatPattern, plus its ordered list of
        /// candidate setting names. Stays null until CacheRegexPatterns runs with a non-null
        /// assetMapping.
        /// </summary>
        [Exclude] private List<(string regex, List<string> patterns)> m_AssetMappingRegexCache;

        /// <summary>
        /// An entry holds either a literal file name with file null, or a name pattern plus a
        /// suffix in file. The suffix is spliced into matching asset names by UsedSharedAssets.
        /// </summary>
        [Exclude] private List<(string regex, string file, string setting)> m_SharedAssetsRegexCache;
        #endregion

        #region Public Fields

        /// <summary>
        /// Maps a file extension, dot included, to an importer's full type name. GetDefault fills
        /// in four extensions.
        /// </summary>
        public Dictionary<string, string> importerTypeHints;

        /// <summary>
        /// Named presets, keyed by strings such as the Defaults constants. GetPostProcessSettings
        /// accepts an entry only when its runtime type equals the type of the importer's own
        /// default settings.
        /// </summary>
        [TypeHint] [MergeByKey] public Dictionary<string, ISettings> importSettings;

        /// <summary>
        /// Each key is a name pattern. Its list is tried in order, and the first name found in
        /// importSettings with the right type wins.
        /// </summary>
        public Dictionary<string, List<string>> assetMapping; // Maps asset to existing settings in importSettings.Key

        /// <summary>
        /// A key is either a literal file name or "pattern/suffix". A key containing '*' is cached
        /// only when it has exactly one '/'.
        /// </summary>
        public Dictionary<string, string> sharedAssets; // Maps texture file name to a setting.

        /// <summary>
        /// GetDefault seeds this with a single suffix, "_StaticMesh".
        /// </summary>
        public List<string> ignoreSuffixes;

        public string mainAsset;
        public bool useProceduralAnimation;

        /// <summary>
        /// Export lists. GetDefault starts each list empty and leaves animationExportData at its
        /// default.
        /// </summary>
        public List<GroupExportInfo> groups { get; set; }
        public List<TextureInfoExport> textures { get; set; }
        public List<MaterialExport> materials { get; set; }
        public List<ModelExportAsset> templateAssets { get; set; }
        public List<ModelExportAsset> deformableAssets { get; set; }
        public List<ShapeExportAsset> shapeAssets { get; set; }
        public List<OverlayExportAsset> overlayAssets { get; set; }
        public List<ModelExportAsset> propAssets { get; set; }
        public AnimationExportData animationExportData { get; set; }
        /// <summary>
        /// Named frame ranges. GetDefault leaves this null.
        /// </summary>
        public Dictionary<string, AnimationDefinition> animations;
        public bool texturesOnly;
        public List<string> createProceduralAnimationForPrefab;
        public bool setupLODs;

        #endregion

        private static readonly Colossal.Logging.ILog log = Colossal.Logging.LogManager.GetLogger("AssetPipeline");

        /// <summary>
        /// Gets the default settings.
        /// </summary>
        public static Settings GetDefault(string mainAsset)
        {
            // Each call builds new dictionaries, lists and preset objects, so one instance can be
            // changed without affecting another. assetMapping and sharedAssets start null, so
            // calling CacheRegexPatterns on this result leaves both regex caches null until those
            // maps are filled.
            return new Settings()
            {
                mainAsset = mainAsset,
                importerTypeHints = new Dictionary<string, string>()
                {
                    { ".fbx", typeof(FBXImporter).FullName },
                    { ".png", typeof(DefaultTextureImporter).FullName },
                    { ".tif", typeof(DefaultTextureImporter).FullName },
                    { ".tiff", typeof(DefaultTextureImporter).FullName },
                },
                importSettings = new Dictionary<string, ISettings>
                {
                    // Geometry.Geometry
                    { Defaults.Geometry.kDefault, Defaults.Geometry.GetDefault() },
                    { Defaults.Geometry.kDefaultSkin, Defaults.Geometry.GetDefaultSkin() },
                    { Defaults.Geometry.kWind, Defaults.Geometry.GetWind() },
                    { Defaults.Geometry.kImpostor, Defaults.Geometry.GetImpostor() },

                    // Geometry.Model
                    { Defaults.Model.kDefault, Defaults.Model.GetDefault() },
                    { Defaults.Model.kInteriorMap, Defaults.Model.GetInteriorMap() },
                    { Defaults.Model.kDefaultEmissive, Defaults.Model.GetDefaultEmissive() },
                    { Defaults.Model.kDdmoEyes, Defaults.Model.GetDefaultDdmoEyes() },

                    // Geometry Surface
                    { Defaults.Surface.kDefault, Defaults.Surface.GetDefault(false, false, false) },
                    { Defaults.Surface.kDefaultCutout, Defaults.Surface.GetDefault(false, true, false) },
                    { Defaults.Surface.kDefaultCutoutDoubleSided, Defaults.Surface.GetDefault(false, true, true) },
                    { Defaults.Surface.kDefaultDoubleSided, Defaults.Surface.GetDefault(false, false, true) },
                    { Defaults.Surface.kDefaultTransparent, Defaults.Surface.GetDefault(true, false, false) },
                    { Defaults.Surface.kDefaultTransparentDoubleSided, Defaults.Surface.GetDefault(true, false, true) },
                    { Defaults.Surface.kInteriorMap, Defaults.Surface.GetInteriorMap() },
                    { Defaults.Surface.kCloth, Defaults.Surface.GetDefault(false, true, true) },
                    { Defaults.Surface.kGrass, Defaults.Surface.GetGrass() },
                    { Defaults.Surface.kVegetationBranches, Defaults.Surface.GetVegetationBranches() },
                    { Defaults.Surface.kVegetationLeaves, Defaults.Surface.GetVegetationLeaves() },

                    // Character Surface
                    { Defaults.Surface.kBase, Defaults.Surface.GetBase() },
                    { Defaults.Surface.kHairApproximateDyed, Defaults.Surface.GetHair() },
                    { Defaults.Surface.kCharacterGeneric, Defaults.Surface.GetCharacterGeneric(false) },
                    { Defaults.Surface.kCharacterGenericTransparent, Defaults.Surface.GetCharacterGeneric(true) },
                    { Defaults.Surface.kCharacterSunglassesLenses, Defaults.Surface.GetCharacterGeneric(true, -1) },

                    // Other Surface
                    { Defaults.Surface.kWaterGeneric, Defaults.Surface.GetWater(false) },
                    { Defaults.Surface.kWaterStream, Defaults.Surface.GetWater(true) },

                    // Texture
                    { Defaults.Texture.kDefault, Defaults.Texture.GetDefault() },
                    { Defaults.Texture.kDefaultRepeat, Defaults.Texture.GetDefault(TextureWrapMode.Repeat) },
                    { Defaults.Texture.kNormalMap, Defaults.Texture.GetNormal() },
                    { Defaults.Texture.kNormalMapRepeat, Defaults.Texture.GetNormal(TextureWrapMode.Repeat) },
                    { Defaults.Texture.kLinearMap, Defaults.Texture.GetLinear() },
                    { Defaults.Texture.kLinearMapRepeat, Defaults.Texture.GetLinear(TextureWrapMode.Repeat) },
                    { Defaults.Texture.kBakingMap, Defaults.Texture.GetBaking() },
                    { Defaults.Texture.kAlphaDetect, Defaults.Texture.GetAlphaDetect() },
                    { Defaults.Texture.kMipBias, Defaults.Texture.GetMipBias() },
                },
                assetMapping = null,
                sharedAssets = null,
                ignoreSuffixes = new() { "_StaticMesh" },

                useProceduralAnimation = true,
                createProceduralAnimationForPrefab = new(),
                setupLODs = true,

                animationExportData = default,
                deformableAssets = new List<ModelExportAsset>(),
                groups = new List<GroupExportInfo>(),
                materials = new List<MaterialExport>(),
                overlayAssets = new List<OverlayExportAsset>(),
                propAssets = new List<ModelExportAsset>(),
                shapeAssets = new List<ShapeExportAsset>(),
                templateAssets = new List<ModelExportAsset>(),
                textures = new List<TextureInfoExport>(),
                animations = null,
                texturesOnly = false,
            };
        }

        /// <summary>
        /// Starts from the importer's default settings. It returns true only when a candidate name
        /// from assetMapping resolves to a preset of exactly the same type, and that preset
        /// replaces the default in settings. Otherwise it returns false and settings stays the
        /// default. report is dereferenced at once, so it must not be null. For example, with
        /// candidates "#cloth.Surface" then "#normalMapRepeat.Texture" and a
        /// DefaultTextureImporter.ImportSettings default, the first is skipped for its type and the
        /// second is returned.
        /// </summary>
        public bool GetPostProcessSettings(string name, ISettingable importer, ReportBase report, out ISettings settings)
        {
            report.AddMessage($"Collecting settings for {name} with {importer.GetType()}", Severity.Debug);
            settings = importer.GetDefaultSettings();

            // Matching is skipped when the importer has no default or when the cache has not been
            // built, and false is returned.
            if (settings != null && m_AssetMappingRegexCache != null && m_AssetMappingRegexCache.GetMatchingValues(name, out var matches, report))
            {
                report.AddMessage("  Potential matches are '" + string.Join(", ", matches) + "' for " + name, Severity.Debug);

                foreach (string match in matches)
                {
                    if (importSettings != null && importSettings.TryGetValue(match, out var newSettings))
                    {
                        // Compares exact runtime types, so a preset of a derived or unrelated
                        // settings type is passed over without a warning.
                        if (newSettings.GetType() != settings.GetType())
                        { continue; }

                        report?.AddMessage($"  Setting selected {match} for {name}", Severity.Debug);
                        settings = newSettings;
                        return true;
                    }
                    else
                    {
                        // A missing name only warns, and the loop goes on to the next candidate.
                        report.AddWarning($"{name} was looking for a setting named {match} for {importer.GetType().GetPostProcessorString(true)} that was not found. Fallback to default settings.");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ignores whether a preset matched and returns either the chosen preset or the importer's
        /// default.
        /// </summary>
        public ISettings GetImportSettings(string name, IAssetImporter importer, ReportBase report)
        {
            GetPostProcessSettings(name, importer, report, out ISettings settings);
            return settings;
        }

        /// <summary>
        /// The cast throws if the result is not a T. Since a match must share the default's type,
        /// that happens only when T does not fit the importer's default settings type.
        /// </summary>
        public T GetImportSettings<T>(string name, IAssetImporter importer, ReportBase report) where T : ISettings
        {
            GetPostProcessSettings(name, importer, report, out ISettings settings);
            return (T)settings;
        }

        /// <summary>
        /// Ranks a pattern so that more literal, specific patterns sort first. Each parenthesised
        /// group adds the average length of the word runs inside it, each word run outside groups
        /// adds its length, and then the count of '.', '*' and '?' characters is subtracted.
        /// Example: "(ab|cd)x" scores (2 + 2) / 2 = 2 for the group plus 1 for "x", with no
        /// operators, giving 3.
        /// </summary>
        private static int CalculateScore(string regex)
        {
            int score = 0;

            // Highly score files with * and ? inside them. Since they are used in expression, they must have a expression to validate the rest.
            foreach (Match match in Regex.Matches(regex, @"\((?:[^)]*)\)"))
            {
                // A word run here may start with one dot that is not escaped. ".png" counts as 4,
                // but in "\.png" the run begins at 'p' and counts as 3.
                var innerMatches = Regex.Matches(match.Value, @"(?<!\\)\.?\w+");
                if (innerMatches.Count > 0)
                {
                    // Find number of expression inside
                    score += innerMatches.Sum(innerMatch => innerMatch.Value.Length) / innerMatches.Count;
                }
            }

            // Calculate the length of each word in the pattern (that are not inside an expression), and award points based on how many characters matched.
            // Reward regex with simpler pattern.
            foreach (Match match in Regex.Matches(Regex.Replace(regex, @"\((?:[^)]*)\)", ""), @"(?<!\\)\.?\w+"))
            {
                // Groups are removed before this pass, so a group's text is never scored twice.
                score += match.Value.Length;
            }

            // Counted over the whole pattern, groups and escaped dots included.
            int operatorCount = regex.Count(c => c == '.' || c == '*' || c == '?');

            return score - operatorCount;
        }

        /// <summary>
        /// Rebuilds both caches from the current assetMapping and sharedAssets, and must be called
        /// again after either map changes. When a source map is null, its cache is left as it was
        /// and is not cleared.
        /// </summary>
        public void CacheRegexPatterns()
        {
            if (assetMapping != null)
            {
                m_AssetMappingRegexCache = new List<(string, List<string>)>();

                foreach (var pair in assetMapping)
                {
                    // Scores are computed on the pattern after FormatPattern, not on the raw key.
                    m_AssetMappingRegexCache.Add((pair.Key.FormatPattern(), pair.Value));
                }

                // Sorts by descending score, so the most specific pattern is tried first.
                // List.Sort is not stable, so entries with equal scores may end up in any order.
                m_AssetMappingRegexCache.Sort((x, y) => CalculateScore(y.regex).CompareTo(CalculateScore(x.regex)));
            }

            if (sharedAssets != null)
            {
                m_SharedAssetsRegexCache = new List<(string, string, string)>();

                foreach (var pair in sharedAssets)
                {
                    // No character wildcards are used and it is a static file name. No need to make expensive regex string operations.
                    string shortName = pair.Key;

                    if (shortName.Contains("*") == false)
                    {
                        // A literal key with exactly one '/' is stored as a raw prefix plus a
                        // suffix. For example, "roof/_Normal" gives ("roof", "_Normal", setting),
                        // and UsedSharedAssets then uses "roof" as a regex against asset names.
                        var split = shortName.Split('/');

                        if (split.Length == 2)
                        {
                            m_SharedAssetsRegexCache.Add(
                                (split[0],
                                 split[1],
                                 pair.Value));
                        }
                        else
                        {
                            // Keys with no '/' or with several '/' are kept whole, with file null,
                            // so they are added by name without any matching.
                            m_SharedAssetsRegexCache.Add((shortName, null, pair.Value));
                        }
                    }
                    else
                    {
                        // A wildcard key that does not split into exactly two parts adds nothing
                        // to the cache.
                        var split = shortName.Split('/');

                        if (split.Length == 2)
                        {
                            m_SharedAssetsRegexCache.Add(
                                (split[0].FormatPattern(),
                                 split[1],
                                 pair.Value));
                        }
                    }
                }

                // Calculate a score and sort
                m_SharedAssetsRegexCache.Sort((x, y) => CalculateScore(y.regex).CompareTo(CalculateScore(x.regex)));
            }
        }

        /// <summary>
        /// Walks the shared-asset cache in score order and returns each resolved file name with its
        /// setting name. Literal entries are added as they are. Pattern entries are tested against
        /// every asset name in the group. The result is empty when the cache was never built, and
        /// report must not be null.
        /// </summary>
        public IReadOnlyDictionary<string, string> UsedSharedAssets(SourceAssetCollector.AssetGroup<SourceAssetCollector.Asset> group, Diagnostic.Report.Asset report)
        {
            var fileToSetting = new Dictionary<string, string>();

            if (m_SharedAssetsRegexCache != null)
            {
                foreach (var sharedAssetMapping in m_SharedAssetsRegexCache)
                {
                    report.AddMessage($"Checking shared asset usage for {sharedAssetMapping.regex} ({sharedAssetMapping.setting})", Severity.Debug);

                    if (sharedAssetMapping.file == null)
                    {
                        report.AddMessage($"    {sharedAssetMapping.regex} is not an expression. Used without match check.", Severity.Debug);
                        // A name already resolved by an earlier, higher-scoring entry keeps that
                        // entry's setting.
                        fileToSetting.TryAdd(sharedAssetMapping.regex, sharedAssetMapping.setting);
                    }
                    else
                    {
                        bool used = false;

                        foreach (var asset in group)
                        {
                            report.AddMessage($"    Checking {asset.name} against {sharedAssetMapping.regex}", Severity.Debug);

                            // For example, entry ("Building.*", "_Normal") matched against
                            // "Building01.fbx" resolves to "Building01_Normal.fbx".
                            if (Regex.IsMatch(asset.name, sharedAssetMapping.regex))
                            {
                                used = true;

                                // GetFileNameWithoutExtension also drops any directory part, and
                                // GetExtension keeps the leading dot, so the suffix goes between
                                // the bare name and the extension.
                                string name = Path.GetFileNameWithoutExtension(asset.name);
                                string extension = Path.GetExtension(asset.name);
                                string finalResult = name + sharedAssetMapping.file + extension;

                                // Because entries are visited from highest score down, the first
                                // pattern that resolves a name keeps it, and lower-scoring entries
                                // only log.
                                if (fileToSetting.ContainsKey(finalResult) == false)
                                {
                                    report.AddMessage($"    Match found,resolved name is {finalResult}", Severity.Debug);
                                    fileToSetting.Add(finalResult, sharedAssetMapping.setting);
                                }
                                else
                                {
                                    report.AddMessage($"    Match found, but a previous one is already set for {finalResult}", Severity.Debug);
                                }
                            }
                        }

                        // The used flag only controls this log line. An unmatched entry adds
                        // nothing to the result.
                        if (used == false)
                        {
                            report.AddMessage($"    No match found. Discarding shared asset...", Severity.Debug);
                        }
                    }
                }
            }

            return fileToSetting;
        }

        /// <summary>
        /// A start and end frame pair, stored by name in the animations dictionary.
        /// </summary>
        public struct AnimationDefinition
        {
            public int startFrame;
            public int endFrame;
        }
    }
}
