/*
 * Builds the modding toolchain folder path under the game content path; the fallback-asset and
 * example-asset paths both derive from it.
 */
using Colossal.PSI.Environment;

namespace Colossal.AssetPipeline
{
    public static class AssetPipelinePath
    {
        private static readonly string kModdingPah = $"{EnvPath.kContentPath}/Game/.ModdingToolchain";
        public static readonly string kAssetFallbackPath = $"{kModdingPah}/shared_assets_fallback";
        public static readonly string kExampleAssetsPath = $"{kModdingPah}/ExampleAssets";
    }
}
