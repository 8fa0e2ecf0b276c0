using System;
using System.Collections.Generic;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Unity.Collections;
using VertexAttributeFormat = UnityEngine.Rendering.VertexAttributeFormat;

namespace Colossal.AssetPipeline.PostProcessors
{
    /// <summary>
    /// The input side of a LOD bake: one native mesh per model, in model order, which the
    /// simplifier reads for every level. The native meshes are freed on Dispose.
    /// </summary>
    internal class LODInputData : IDisposable
    {
        /// <summary>
        /// Handles from MeshOptData.CreateInputMesh; entry i is a copy of model i.
        /// </summary>
        public List<IntPtr> meshOptInputs = new List<IntPtr>();

        /// <summary>
        /// makeCopy builds the native copies the MeshOptimizer simplifies. requireForStateReading
        /// asks for simplifier state read back from the source (the InstaLOD path), which this
        /// pipeline does not hold, so it keeps nothing for it.
        /// </summary>
        public LODInputData(Colossal.AssetPipeline.Diagnostic.Report.Asset asset, ModelImporter.Model[] models, bool requireForStateReading, bool makeCopy)
        {
            if (makeCopy)
            {
                try
                {
                    foreach (var model in models)
                    {
                        meshOptInputs.Add(MeshOptData.CreateInputMesh(asset, model));
                    }
                }
                catch
                {
                    // The caller's using never runs when the constructor throws, so the meshes
                    // made so far are freed here.
                    Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            foreach (var mesh in meshOptInputs)
            {
                NativeModelImport.FreeMesh(mesh);
            }
            meshOptInputs.Clear();
        }

        /// <summary>
        /// Reports float attribute data holding NaN or infinite values, which the simplifier
        /// cannot measure error on; an absent attribute (null) is fine.
        /// </summary>
        public static void ValidateAttribute(Colossal.AssetPipeline.Diagnostic.Report.Asset asset, string modelName, ModelImporter.Model.VertexData maybeNull)
        {
            if (maybeNull == null || maybeNull.format != VertexAttributeFormat.Float32)
            {
                return;
            }

            NativeArray<float> values = maybeNull.data.Reinterpret<float>(sizeof(byte));
            int invalidCount = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (!float.IsFinite(values[i]))
                {
                    ++invalidCount;
                }
            }

            if (invalidCount > 0)
            {
                asset.AddWarning($"Model {modelName} has {invalidCount} non-finite values in its {maybeNull.attribute} data; the LOD simplification of it may be wrong");
            }
        }
    }
}
