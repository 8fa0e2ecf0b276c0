using System;
using System.Collections.Generic;

namespace Colossal.AssetPipeline.PostProcessors
{
    /// <summary>
    /// The output side of a LOD bake: the simplified index buffers of one level, in the order of
    /// the input meshes. It is cleared before each level.
    /// </summary>
    internal class LODOutputData : IDisposable
    {
        /// <summary>
        /// Entry i holds the simplified indices of input mesh i, or null for a skipped model.
        /// </summary>
        public List<int[]> meshOptIndexBuffers = new List<int[]>();

        /// <summary>
        /// copyLOD collects the index buffers copied out of the MeshOptimizer. makeCopy asks for a
        /// copy of the simplifier's own output state (the InstaLOD path), which this pipeline does
        /// not hold.
        /// </summary>
        public LODOutputData(bool makeCopy, bool copyLOD)
        {
        }

        public void Clear()
        {
            meshOptIndexBuffers.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
