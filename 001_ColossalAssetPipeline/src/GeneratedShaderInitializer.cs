/*
 * Runs once at startup, after assemblies load, and calls Initialize on each DirectCall holder used
 * by attribute packing and emissive resolve.
 */
using Microsoft.Win32.SafeHandles;
using UnityEngine;
using Colossal.IO.AssetDatabase.Internal;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

/// <summary>
/// Static and internal with no state; its only job is the startup call below.
/// </summary>
internal static class GeneratedShaderInitializer
{
    /// <summary>
    /// With AfterAssembliesLoaded, Unity calls this method before the first scene loads.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterAssembliesLoaded)]
    private static void Initialize()
    {
        // Keep this list in step with the shader holders the post-processors use.
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.ArrayFloat4ToUnormDirectCall.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.ArrayUInt32To8DirectCall.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.AttributePackingPostProcessor.ArrayUInt4MaxValueDirectCall.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.BlitSmearDirectCall.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.BlitDilateDirectCall.Initialize();
        // These last two holders are nested one level deeper, inside the ResolveShader and
        // MarkStencilShader types.
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.ResolveShader.ExecuteBurstDirectCall.Initialize();
        global::Colossal.AssetPipeline.PostProcessors.Emissive.EmissiveResolve.MarkStencilShader.ExecuteBurstDirectCall.Initialize();
    }
}
