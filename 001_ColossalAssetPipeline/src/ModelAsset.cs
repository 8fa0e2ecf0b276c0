using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Importers;

namespace Colossal.AssetPipeline
{
    public class ModelAsset : Asset<ModelImporter, ModelImporter.ModelList>
    {
        /// <summary>
        /// Builds a model that has no real file, like TextureAsset.CreateDummy; the path looks
        /// like "?:/Foo.Model".
        /// </summary>
        public static ModelAsset CreateDummy(string name, string dummyPath, bool validateFileName = true)
        {
            var path = "?:/" + dummyPath + ".Model";
            var dummySourceAsset = new SourceAssetCollector.Asset(path,
                (string)null,
                new string[] { path }
            );
            // The importer is null, so nothing may rely on importer for a dummy model.
            return new ModelAsset(name, dummySourceAsset, null, validateFileName);
        }

        public ModelAsset(string name, SourceAssetCollector.Asset sourceAsset, ModelImporter importer, bool validateFileName) : base(name, sourceAsset, importer, validateFileName)
        {
        }
    }
}
