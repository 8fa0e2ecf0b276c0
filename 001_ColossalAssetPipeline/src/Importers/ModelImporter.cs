using Colossal.AssetPipeline.Collectors;
using Unity.Collections;
using Unity.Mathematics;
using static Colossal.AssetPipeline.Diagnostic.Report;

namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// Base of the importers that turn a file into models.
    /// </summary>
    public abstract partial class ModelImporter : IAssetImporter
    {
        /// <summary>
        /// The models of one imported file.
        /// </summary>
        public class ModelList
        {
            public Model[] models;

            public Model this[int index] => models[index];
        }

        /// <summary>
        /// Animation samples of every animated node of a file, with the parent of each bone of
        /// its hierarchy.
        /// </summary>
        public class AnimationData
        {
            public int nodeCount;
            public AnimationNode[] nodes;
            public int[] boneParentsHierarchy;

            /// <summary>
            /// One sample of a node's local transform; laid out like the native library's
            /// transform sample, so the native buffer is reinterpreted as these.
            /// </summary>
            public struct AnimationNodeSample
            {
                public float3 pos;
                public quaternion rot;
                public float3 scale;
            }

            public struct AnimationNode
            {
                public NativeArray<AnimationNodeSample> samples;

                /// <summary>
                /// Takes ownership of the persistent buffer of samples.
                /// </summary>
                public void SetNodeSamples(NativeArray<byte> data)
                {
                    samples.Dispose();
                    samples = data.Reinterpret<AnimationNodeSample>(1);
                }
            }
        }

        public abstract ISettings GetDefaultSettings();

        public abstract bool Import<T>(ISettings importSettings, string filePath, FileReport report, out T instance);

        public abstract bool ImportAnimationData<T>(ISettings importSettings, string filePath, FileReport report, out T instance);

        public string displayName => nameof(ModelImporter);

        public virtual IAsset CreateAsset(Settings settings, string name,
            SourceAssetCollector.Asset sourceAsset)
        {
            return new ModelAsset(name, sourceAsset, this, !settings.IsAssetCatalogImport());
        }
    }
}
