/*
 * Defines the Context value that carries per-run inputs into post-processors: the asset root path,
 * a callback for debug textures, the main thread dispatcher, the running processor's settings and
 * the global settings.
 */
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
    public readonly struct Context
    {
        public readonly string assetRootPath;
        public readonly Action<string, UnityEngine.Texture> onDebugOutputTexture;
        public readonly MainThreadDispatcher mainThreadDispatcher;
        /// <summary>
        /// LODPostProcessor and MipBiasPostProcessor unbox this to their own PostProcessSettings,
        /// so it must match the processor being run.
        /// </summary>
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
