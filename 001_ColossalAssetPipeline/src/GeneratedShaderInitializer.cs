using Microsoft.Win32.SafeHandles;
using UnityEngine;
using Colossal.IO.AssetDatabase.Internal;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

internal static class GeneratedShaderInitializer
{
    /// <summary>
    /// Runs once after assemblies load and before the first scene loads, so these shader resources
    /// exist before any post-processor executes.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    private static void Initialize()
    {
        // The two-letter members are called exactly as named; keep this list in step with the
        // shader holders the post-processors use.
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.ax.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.az.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.bb.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.cg.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.ci.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.ResolveShader.cc.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.MarkStencilShader.ce.Initialize();
    }
}
