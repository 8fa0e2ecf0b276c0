/*
 * Gathers the surface template names as compile-time aliases of the shader preset constants, so
 * code matching a template can compare its string directly with a preset name and needs no lookup
 * table between the two.
 */
namespace Colossal.AssetPipeline.PostProcessors
{
    /// <summary>
    /// Names of the surface templates the surface post-processor compares against and picks; each
    /// equals the matching shader preset name in Constants.Material.Shader.
    /// </summary>
    public static class SurfaceTemplates
    {
        /// <summary>
        /// As consts, these values are copied into calling code when that code is compiled, so a
        /// changed preset constant reaches another assembly only after that assembly is rebuilt.
        /// </summary>
        public const string Default = Constants.Material.Shader.kDefault;
        public const string DefaultCutout = Constants.Material.Shader.kDefaultCutout;
        public const string DefaultDoubleSided = Constants.Material.Shader.kDefaultDoubleSided;
        public const string DefaultCutoutDoubleSided = Constants.Material.Shader.kDefaultCutoutDoubleSided;
        public const string DefaultGlass = Constants.Material.Shader.kDefaultGlass;
        public const string DefaultGlassDoubleSided = Constants.Material.Shader.kDefaultGlassDoubleSided;
        /// <summary>
        /// Nothing here derives one variant from another; adding a template means adding its own
        /// line that points at a matching preset constant.
        /// </summary>
        public const string Windows = Constants.Material.Shader.kWindows;
        public const string HairApproximateDyed = Constants.Material.Shader.kHairApproximateDyed;
        public const string NetCompositionMeshLit = Constants.Material.Shader.kNetCompositionMeshLit;
        public const string NetCompositionMeshLitCutout = Constants.Material.Shader.kNetCompositionMeshLitCutout;
        public const string CharacterBody = Constants.Material.Shader.kCharacterBody;
        public const string CharacterDeformable = Constants.Material.Shader.kCharacterDeformable;
        public const string CharacterDeformableCutout = Constants.Material.Shader.kCharacterDeformableCutout;
        public const string CharacterEyelashes = Constants.Material.Shader.kCharacterEyelashes;
        public const string CharacterGenericTransparent = Constants.Material.Shader.kCharacterGenericTransparent;
        public const string CharacterEye = Constants.Material.Shader.kCharacterEye;
        public const string CharacterHead = Constants.Material.Shader.kCharacterHead;
        public const string CharacterMouth = Constants.Material.Shader.kCharacterMouth;
    }
}
