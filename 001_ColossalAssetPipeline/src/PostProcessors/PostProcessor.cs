using System;
using System.Collections.Generic;
using Unity.Mathematics;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using Colossal.AssetPipeline.Diagnostic;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Native;
using Colossal.Logging;
using Colossal.PSI.Common;
using UnityEngine.Rendering;

namespace Colossal.AssetPipeline.PostProcessors
{
    /// <summary>
    /// Texture post-processors run per texture. ShouldExecute gates Execute, and settings arrive
    /// through Context.settings.
    /// </summary>
    public interface ITexturePostProcessor
    {
        public int priority { get; }
        bool ShouldExecute(Context context, TextureAsset texture);
        void Execute(Context context, TextureAsset texture, Colossal.AssetPipeline.Diagnostic.Report.FileReport report);
    }

    /// <summary>
    /// Geometry post-processors can append LODs to the list in place. The report tuple carries the
    /// parent report, the asset, its data and per-LOD data.
    /// </summary>
    public interface IGeometryPostProcessor
    {
        public int priority { get; }
        bool ShouldExecute(Context context, List<LOD> asset);
        void Execute(Context context, List<LOD> asset, (Report, Colossal.AssetPipeline.Diagnostic.Report.Asset, AssetData, AssetData[]) report);
    }

    /// <summary>
    /// Per-run inputs handed to each post-processor. settings holds that processor's own ISettings
    /// and must be cast to its concrete type.
    /// </summary>
    public readonly struct Context
    {
        public readonly string assetRootPath;
        public readonly Action<string, UnityEngine.Texture> onDebugOutputTexture;
        public readonly MainThreadDispatcher mainThreadDispatcher;
        public readonly ISettings settings;
        public readonly Settings globalSettings;

        public Context(MainThreadDispatcher mainThreadDispatcher, string assetRootPath, Action<string, UnityEngine.Texture> onDebugOutputTexture, ISettings settings, Settings globalSettings)
        {
            this.mainThreadDispatcher = mainThreadDispatcher;
            this.settings = settings;
            this.assetRootPath = assetRootPath;
            this.onDebugOutputTexture = onDebugOutputTexture;
            this.globalSettings = globalSettings;
        }
    }
}
