/*
 * Holds the string tokens of the asset naming scheme: themes, sub-type suffixes, material
 * suffixes, shader preset names, shader keywords and texture property names. It also provides
 * small lookups over these tokens. Most predicates compare exact, case-sensitive strings, while
 * the tree checks test substrings of a path. Texture suffixes taken from file names are mapped to
 * shader property names by GetShaderProperty or by the variant table GetDidimoShaderProperty. Both
 * return null for suffixes they do not map. Only the first adds a warning to the report, and only
 * when the suffix is outside the emissive and wind baking set.
 */
namespace Colossal.AssetPipeline;

using Unity.Mathematics;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.Logging;
using Colossal.PSI.Common;

public static class Constants
{
    private static ILog log = LogManager.GetLogger("AssetPipeline");

    public static class Asset
    {
        /// <summary>
        /// Holds all seventeen theme tokens declared below, so code can scan one array instead of
        /// naming each constant.
        /// </summary>
        public static readonly string[] kThemes =
        [
            kThemeEU,
            kThemeNA,
            kThemeGER,
            kThemeFR,
            kThemeUK,
            kThemeUSNE,
            kThemeUSSW,
            kThemeCN,
            kThemeEE,
            kThemeJP,
            kThemeUbPr,
            kThemeCCP1,
            kThemeCCP2,
            kThemeCCP3,
            kThemeCCP4,
            kThemeCCP5,
            kThemeCCP6,
        ];

        /// <summary>
        /// IsSubType looks suffixes up in this array, so a token added here becomes recognised
        /// there.
        /// </summary>
        public static readonly string[] kSubTypes =
        [
            kExtension,
            kSub
        ];

        public const string kThemeEU = "EU";
        public const string kThemeNA = "NA";
        public const string kThemeGER = "GER";
        public const string kThemeFR = "FR";
        public const string kThemeUK = "UK";
        public const string kThemeUSNE = "USNE";
        public const string kThemeUSSW = "USSW";
        public const string kThemeCN = "CN";
        public const string kThemeEE = "EE";
        public const string kThemeJP = "JP";
        public const string kThemeUbPr = "UbPr";
        public const string kThemeCCP1 = "CCP1";
        public const string kThemeCCP2 = "CCP2";
        public const string kThemeCCP3 = "CCP3";
        public const string kThemeCCP4 = "CCP4";
        public const string kThemeCCP5 = "CCP5";
        public const string kThemeCCP6 = "CCP6";
            
        public const string kSub = "Sub";
        public const string kExtension = "Ext";

        /// <summary>
        /// Exact, case-sensitive match: "Sub" returns true, but "sub" or "_Sub" return false.
        /// </summary>
        public static bool IsSubType(string suffix) => System.Array.IndexOf(kSubTypes, suffix) >= 0;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a path counts if it contains "Tree" but not
        /// "Stump", or if it contains "shared_bushes" or "Bushes". "Props/TreeStump01" is false,
        /// while "Bushes/TreeStump01" is true through the last test.
        /// </summary>
        public static bool IsTree(string path) => path.Contains("Tree") && !path.Contains("Stump") || path.Contains("shared_bushes") || path.Contains("Bushes");
        /// <summary>
        /// Case-sensitive substring test, so a lower-case "treestump" is not found.
        /// </summary>
        public static bool IsStump(string path) => path.Contains("TreeStump");
    }

    /// <summary>
    /// Material suffix tokens keep their leading underscore, so lookups must compare the full
    /// token, e.g. "_Gls" rather than "Gls".
    /// </summary>
    public static class Model
    {
        /// <summary>
        /// Valid suffix tokens for material rendering types
        /// </summary>
        public static readonly string[] kValidMaterials =
        [
            kInteriorMapWindows,
            kInteriorMapMilkWindows,
            kGlass,
            kFrostedGlass,
            kMilkGlass,
            kGrass,
            kVegetation,
            kWater,
            kWaterStream,
            kCloth,
            kTracks,
            kAdvertisement,
            kBase,
            kVegetation,
        ];

        /// <summary>
        /// Both arrays hold the same two model suffixes, body and head.
        /// </summary>
        public static readonly string[] kModelsWithVariation = { kCharacterBody, kCharacterHead };
        public static readonly string[] kModelsWithOverlay = { kCharacterBody, kCharacterHead };

        public const string kInteriorMapWindows = "_Win";
        public const string kInteriorMapMilkWindows = "_Wim";
        public const string kGlass = "_Gls";
        public const string kFrostedGlass = "_Glf";
        public const string kMilkGlass = "_Glm";
        public const string kGrass = "_Gra";
        public const string kVegetation = "_Veg";
        public const string kWater = "_Wat";
        public const string kWaterStream = "_Was";
        public const string kCloth = "_Clt";
        public const string kTracks = "_Tracks";
        public const string kAdvertisement = "_Ads";
        public const string kBase = "_Base";

        public const string kCharacterBody = "_body";
        public const string kCharacterHead = "_head";

        /// <summary>
        /// Only the two window suffixes count as interior-mapped; the glass variants do not.
        /// </summary>
        public static bool IsInteriorMapped(string material) => material == kInteriorMapWindows || material == kInteriorMapMilkWindows;
        public static bool IsMaterialValid(string material) => System.Array.IndexOf(kValidMaterials, material) >= 0;
    }

    public static class Material
    {
        /// <summary>
        /// Shader preset names. GetCharacterShader returns one of these, and IsImpostor tests
        /// against one.
        /// </summary>
        public static class Shader
        {
            public const string kDefault = "Default";
            public const string kDefaultCutout = "DefaultCutout";
            public const string kDefaultDoubleSided = "DefaultDoubleSided";
            public const string kDefaultCutoutDoubleSided = "DefaultCutoutDoubleSided";
            public const string kWindows = "Windows";
            public const string kVegetationRoot = "VegRoot";
            public const string kVegetationLeaves = "VegLeaves";
            public const string kVegImpostor = "VegImpostor";
            public const string kDefaultGlass = "DefaultGlass";
            public const string kDefaultGlassDoubleSided = "DefaultGlassDoubleSided";
            public const string kGrass = "Grass";
            public const string kBase = "Base";
            public const string kHairApproximateDyed = "HairApproximateDyed";
            public const string kNetCompositionMeshLit = "NetCompositionMeshLit";
            public const string kDefaultDecal = "DefaultDecal";
            public const string kNetCompositionMeshLitCutout = "NetCompositionMeshLitCutout";
            public const string kCharacterBody = "CharacterBody";
            public const string kCharacterDeformable = "CharacterDeformable";
            public const string kCharacterDeformableCutout = "CharacterDeformableCutout";
            public const string kCharacterGeneric = "CharacterGeneric";
            public const string kCharacterEyelashes = "CharacterEyelashes";
            public const string kCharacterGenericTransparent = "CharacterGenericTransparent";
            public const string kCharacterEye = "CharacterEye";
            public const string kCharacterHead = "CharacterHead";
            public const string kCharacterMouth = "CharacterMouth";
            public const string kWaterGeneric = "WaterGeneric";
            public const string kWaterStream = "WaterStream";

            // Didimo shaders
            // matName
            private const string kDidimoBody = "ddmo_body_MAT";
            private const string kDidimoEyeLeft = "ddmo_eyeLeft_MAT";
            private const string kDidimoEyeRight = "ddmo_eyeRight_MAT";
            private const string kDidimoHead = "ddmo_head_MAT";
            private const string kDidimoMouth = "ddmo_mouth_MAT";
            private const string kDidimoEyelashes = "ddmo_eyelashes_MAT";
            //shader name
            private const string kDidimoClothShader = "Didimo/HDRP/HDRPDidimoWithBlends";
            private const string kDidimoSkinShader = "Didimo/HDRP/HDRPSkinCrowd";
            private const string kDidimoGenericShader = "Didimo/HDRP/HDRPGenericCrowd";
            private const string kDidimoAlphaBlendShader = "Didimo/HDRP/HDRPDidimoWithAlphaWithBlends";
            private const string kDidimoDefaultShader = "Didimo/HDRP/HDRPDidimoSSSWithBlends";

            /// <summary>
            /// Chooses a preset from the material name first. Only when that name matches none of
            /// the listed material names is the normalised shader name tried. Anything still
            /// unmatched ends at kDefault. shaderName is read only in that second step, where it
            /// must not be null.
            /// </summary>
            public static string GetCharacterShader(string matName, string shaderName)
            {
                switch (matName)
                {
                    case kDidimoBody:
                        return kCharacterBody;
                    case kDidimoEyelashes:
                        return kCharacterEyelashes;
                    case kDidimoEyeLeft:
                    case kDidimoEyeRight:
                        return kCharacterEye;
                    case kDidimoHead:
                        return kCharacterHead;
                    case kDidimoMouth:
                        return kCharacterMouth;
                    default:
                        // Normalises the shader name before comparing: each "URP" becomes "HDRP"
                        // and each "_SG" is removed, so "X/URP/Y_SG" is compared as "X/HDRP/Y".
                        switch (shaderName.Replace("URP", "HDRP").Replace("_SG", ""))
                        {
                            case kDidimoSkinShader:
                                return kCharacterBody;
                            case kDidimoClothShader:
                            case kDidimoGenericShader:
                                return kCharacterDeformable;
                            case kDidimoDefaultShader:
                                return kCharacterGeneric;
                            case kDidimoAlphaBlendShader:
                                return kCharacterGenericTransparent;
                        }
                        // An unmatched shader name leaves the switch here and falls to the
                        // kDefault return below.
                        break;
                    }

                return kDefault;
            }

            /// <summary>
            /// True only for the exact vegetation impostor preset name; any other string, including
            /// a case variant, is false.
            /// </summary>
            public static bool IsImpostor(string preset) => preset switch
            {
                kVegImpostor => true,
                _ => false,
            };
        }

        public static class Keyword
        {
            public const string kTangentSpaceOcto = "_TANGENTSPACE_OCTO";
            public const string kWindHierarchyPivot = "_ANIM_HIERARCHY_PIVOT";
            public const string kEmissiveProcedural = "_EMISSIVE_PROCEDURAL";
            public const string kImpostorMappingTypeOctahedral = "_IMPOSTORMAPPINGTYPE_OCTAHEDRAL";
            public const string kImpostorMappingTypeHemiOctahedral = "_IMPOSTORMAPPINGTYPE_HEMI_OCTAHEDRAL";

            /// <summary>
            /// Only the hierarchy pivot keyword counts as wind; every other keyword here returns
            /// false.
            /// </summary>
            public static bool IsWind(string keyword) => keyword == kWindHierarchyPivot;
        }

        public static class Texture
        {
            public const string kBaseMapBin = "BaseMapBin0.png";
        }

        public const string kDummy =                    "Dummy";                    // Placeholder texture to represent missing map
        public const string kWindRangeLvlB =            "_WindRangeLvlB";           // Wind range in b channel
        public const string kWindElasticityLvlB =       "_WindElasticityLvlB";      // Wind elasticity in b channel
        public const string kInteriorAtlas =            "_InteriorAtlas";           // Custom interior atlas map
        public const string kBaseColor =                "_BaseColor";               // Standard base color map
        public const string kBaseColorMap =             "_BaseColorMap";            // Standard base color map
        public const string kControlMask =              "_ControlMask";             // This is supposed to be packed as a mask map
        public const string kMaskMap =                  "_MaskMap";                 // Standard mask map
        /// <summary>
        /// Private, so only GetDidimoShaderProperty accepts this mask suffix without a leading
        /// underscore.
        /// </summary>
        private const string kMask =                    "MaskMap";
        /// <summary>
        /// Private, and only the GetDidimoShaderProperty table maps it.
        /// </summary>
        private const string kOverlay =                 "_Overlay";
        public const string kNormalDepthMap =           "_NormalDepthMap";          // *deprecated* Legacy combined normal and depth map
        public const string kNormal =                   "_Normal";                  // *deprecated* Legacy normal map
        public const string kNormalMap =                "_NormalMap";               // Standard normal map
        public const string kEmissiveColorMap =         "_EmissiveColorMap";        // Standard emissive map
        public const string BakedEmissive =             "_BakedEmissive";           // Emissive baked by EmissiveBakingPostProcessor
        public const string kMainTex =                  "_MainTex";                 // Only b channel (blue), contains 4 semi-independent emissive sub-mask
        public const string kEmissiveMask =             "_Emissive";
        public const string kEmissive0 =                "_Emissive0";
        public const string kEmissive1 =                "_Emissive1";
        public const string kEmissive2 =                "_Emissive2";
        public const string kEmissive3 =                "_Emissive3";
        /// <summary>
        /// Index n holds the suffix ending in digit n, so code can loop over the four emissive maps
        /// in order.
        /// </summary>
        public static readonly string[] kEmissiveMaps = { kEmissive0, kEmissive1, kEmissive2, kEmissive3 };
        public const string kEmissiveID0 =              "_EmissiveID0";
        public const string kEmissiveID2 =              "_EmissiveID2";
        public const string kEmissiveID3 =              "_EmissiveID3";
        public const string kEmissiveID1 =              "_EmissiveID1";
        /// <summary>
        /// Ordered by the digit in each name, even though the constants above are declared 0, 2, 3,
        /// 1.
        /// </summary>
        public static readonly string[] kEmissiveMapIDs = { kEmissiveID0, kEmissiveID1, kEmissiveID2, kEmissiveID3 };
        public const string kWorldspaceBaseColor =      "_WorldspaceBaseColor";     // Worldspace base color map for glass. These still use planar triplanar mapping, but using project AO since that is computed in worldspace.
        public const string kWorldspaceBaseColorMap =   "_WorldspaceBaseColorMap";  // Worldspace base color map for glass.
        public const string kWorldspaceNormal =         "_WorldspaceNormal";        // Worldspace normal map for glass.
        public const string kWorldspaceNormalMap =      "_WorldspaceNormalMap";     // Worldspace normal map for glass.
        public const string kWorldspaceMaskMap =        "_WorldspaceMaskMap";       // Worldspace mask map for glass.
        public const string kWindFlutterMap =           "_WindFlutterMap";          // Wind flutter map for Vegetation.
        public const string kImpostorFrames =           "_ImpostorFrames";          // Impostor frames.
        public const string kImpostorSize =             "_ImpostorSize";            // Impostor size.
        public const string kImpostorOffset =           "_ImpostorOffset";          // Impostor offset.
        public const string kAlphaMask =                "_AlphaMask";               // Alpha mask map.
        public const string kMicronormal =              "_NormalMicro";             // Micro normal map.
        public const string kBaseMap =                  "_BaseMap2";
        public const string kBumpMap =                  "_BumpMap";
        public const string kCavityMap =                "_CavityMap";
        public const string kRoughnessMap =             "_RoughnessMap";
        public const string kTransMap =                 "_TransMap";
        public const string kWorldspaceAlbedo =         "_WorldspaceAlbedo";
        public const string kOverlayAtlas =             "_OverlayAtlas";            // Atlas files for non-semantic UV token overlays.
        public const string kAmbiantOcclusionMap =      "_AmbientOcclusionMap";

        /// <summary>
        /// These three predicates accept the same aliases that GetShaderProperty folds into one
        /// property, e.g. "_Normal" and "_NormalMap".
        /// </summary>
        public static bool IsBaseColorMap(string suffix) => suffix == kBaseColor || suffix == kBaseColorMap;

        public static bool IsNormalMap(string suffix) => suffix == kNormal || suffix == kNormalMap;

        public static bool IsMaskMap(string suffix) => suffix == kMaskMap || suffix == kControlMask;

        /// <summary>
        /// Returns the suffix itself for the four emissive maps, their four ID maps and the wind
        /// flutter map, and null for any other suffix. GetShaderProperty treats a non-null result
        /// as a sign to skip its warning.
        /// </summary>
        public static string GetBakingTextureProperty(string suffix)
        {
            switch (suffix)
            {
                case kEmissive0:
                case kEmissive1:
                case kEmissive2:
                case kEmissive3:
                case kEmissiveID0:
                case kEmissiveID1:
                case kEmissiveID2:
                case kEmissiveID3:
                case kWindFlutterMap:
                    return suffix;
            }

            return null;
        }

        /// <summary>
        /// Folds suffix aliases into one property name: "_Normal" and "_NormalMap" both give
        /// "_NormalMap", "_WorldspaceBaseColor" gives "_WorldspaceAlbedo", and "_Emissive" gives
        /// "_EmissiveColorMap". A null result means no shader slot. report is touched only for
        /// unknown suffixes, so it must be non-null whenever one can arrive.
        /// </summary>
        public static string GetShaderProperty(string suffix, Report.Asset report)
        {
            switch (suffix)
            {
                case kInteriorAtlas:
                    return kInteriorAtlas;
                case kWorldspaceBaseColor:
                case kWorldspaceBaseColorMap:
                    return kWorldspaceAlbedo;
                case kWorldspaceNormal:
                case kWorldspaceNormalMap:
                    return kWorldspaceNormalMap;
                case kWorldspaceMaskMap:
                    return kWorldspaceMaskMap;
                case kBaseColor:
                case kBaseColorMap:
                    return kBaseColorMap;
                case kControlMask:
                    return kControlMask;
                case kMaskMap:
                    return kMaskMap;
                case kNormal:
                case kNormalMap:
                    return kNormalMap;
                case kEmissiveMask:
                    return kEmissiveColorMap;
                case kMainTex:
                    return kMainTex;
                default:
                    // Emissive maps are handled specially in the renderer because they are packed together with a bunch of unknown non-standard shader properties.
                    var emissiveProperty = GetBakingTextureProperty(suffix);
                    if (emissiveProperty != null)
                    {
                        // Baking suffixes such as "_Emissive2" return null silently, without a
                        // warning.
                        return null;
                    }

                    // Any other suffix, including a null or misspelt one, is reported, and the
                    // texture gets no property.
                    report.AddWarning($"Suffix {suffix} does not resolve to any shader property. Ignoring texture...");
                    return null;
            }
        }

        /// <summary>
        /// A variant table that also accepts "MaskMap" without an underscore, "_BumpMap" as a
        /// normal map, and several extra maps that map to themselves. Unlike GetShaderProperty, it
        /// never adds anything to report.
        /// </summary>
        public static string GetDidimoShaderProperty(string suffix, Report.Asset report)
        {
            switch (suffix)
            {
                case kAlphaMask:
                    return kAlphaMask;
                case kAmbiantOcclusionMap:
                    return kAmbiantOcclusionMap;
                case kBaseColor:
                case kBaseColorMap:
                    return kBaseColorMap;
                case kBaseMap:
                    return kBaseMap;
                case kCavityMap:
                    return kCavityMap;
                case kMask:
                case kMaskMap:
                    return kMaskMap;
                case kNormal:
                case kNormalMap:
                case kBumpMap:
                    // Three normal-map spellings, the bump-map suffix among them, land on the same
                    // "_NormalMap" property.
                    return kNormalMap;
                case kMicronormal:
                    return kMicronormal;
                case kOverlay:
                    return kOverlay;
                case kRoughnessMap:
                    return kRoughnessMap;
                case kTransMap:
                    return kTransMap;
                default:
                    // Emissive maps are handled specially in the renderer because they are packed together with a bunch of unknown non-standard shader properties.
                    GetBakingTextureProperty(suffix);
                    // Every unmatched suffix, baking ones included, returns null with no warning.
                    return null;
            }
        }
    }
}
