/*
 * Shared data types, enums, constants and interfaces for the asset pipeline, with no logic of
 * their own. Structs carry culling, index-weight, overlay atlas, emissive and impostor data, and
 * enums select import modes, module ranges, severities and feature levels. Each post-processor
 * interface has the same shape: a priority, a ShouldExecute check and an Execute step. Each also
 * inherits GetDefaultSettings from ISettingable, so one object both supplies its default settings
 * and does the work. Importers follow the same ISettingable contract and add a display name and
 * asset creation from a collected source asset.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections;
using Colossal.Collections;
using Colossal.IO.AssetDatabase;
using Colossal.IO.AssetDatabase.Internal;
using UnityEngine;
using UnityEngine.Rendering;
using Colossal.AssetPipeline.Diagnostic;

namespace Colossal.AssetPipeline
{
    /// <summary>
    /// Marked Serializable so serializers that honour the attribute can persist its public fields;
    /// in a default instance vertices is null, as any reference field of a struct is.
    /// </summary>
    [Serializable]
    public struct CullingInformation
    {
    public string assetGuid;

    public List<int> vertices;

    public int textureIndex;
    }

#pragma warning disable 282

    public struct IndexWeight
    {
        public int index;
        public float weight;
    }
}

namespace Colossal.AssetPipeline
{

#pragma warning disable 282

    /// <summary>
    /// Flags enum whose members are single bits, so they combine; All is Geometry | Textures = 3
    /// and leaves out Forced (1024), so forcing has to be added separately, e.g. All | Forced =
    /// 1027.
    /// </summary>
    [Flags]
    public enum ImportMode
    {
        Geometry = 1,
        Textures = 1 << 1,

        Forced = 1 << 10,
        All = Geometry | Textures,
    }

    /// <summary>
    /// Base is zero, and Sub and Extension sit on bit 16 and bit 24, so the lower 16 bits of each
    /// are clear.
    /// </summary>
    public enum Module
    {
        Base = 0,
        Sub = 65536,            // 1 << 16
        Extension = 16777216,        // 1 << 24
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline
{
#pragma warning disable 282

    /// <summary>
    /// In a default instance variantRegions is null, so code reading it has to allow for an unset
    /// list.
    /// </summary>
    public struct OverlayAtlasInformation
    {
        public List<OverlayRegion> variantRegions;
    }

    public struct OverlayRegion
    {
        public int textureIndex;
        public OverlayRect sourceRect;
        public OverlayRect targetRect;
    }

    /// <summary>
    /// Holds the same four values as a UnityEngine Rect's xMin, yMin, width and height, stored as
    /// plain floats.
    /// </summary>
    public struct OverlayRect
    {
        public float xMin;
        public float yMin;
        public float width;
        public float height;
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline
{
    namespace Diagnostic
    {
#pragma warning disable 282

        /// <summary>
        /// Levels are ordered by number with gaps between them (1000, 3000, 4000), so numeric
        /// comparison ranks Verbose below Debug below Normal.
        /// </summary>
        public enum Severity
        {
            Verbose = 1000,
            Debug = 3000,
            Normal = 4000,
        }

#pragma warning restore 282
    }
}

namespace Colossal.AssetPipeline.PostProcessors
{
#pragma warning disable 282

    /// <summary>
    /// Off is 0 and is therefore the value of any unset field of this type; each member after it is
    /// one higher, up to Highest = 5.
    /// </summary>
    public enum FeatureImportance
    {
        Off,
        Lowest,
        Low,
        Normal,
        High,
        Highest
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
#pragma warning disable 282

    /// <summary>
    /// Both fields are NativeList values holding raw pointers; native lists allocate unmanaged
    /// memory that their owner must dispose.
    /// </summary>
    public struct EmissiveSourceTextures
    {
        public NativeList<IntPtr> colors;
        public NativeList<IntPtr> lightIds;
    }

    /// <summary>
    /// Holds three vertex indices with matching 2D positions p0 to p2; triIndex is stored
    /// separately from index0 to index2.
    /// </summary>
    public struct Triangle
    {
        public int triIndex;
        public int index0;
        public int index1;
        public int index2;

        public float2 p0;
        public float2 p1;
        public float2 p2;

        public List<byte> lights;
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
#pragma warning disable 282

    /// <summary>
    /// HemiOctahedral is 0, so it is the value an unset ImpostorShape reads as.
    /// </summary>
    public enum ImpostorShape
    {
        HemiOctahedral,
        Octahedral,
    }

    public struct Snapshot
    {
        public Vector3 from;
        public Vector3 to;
        public Rect uv;
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline
{

#pragma warning disable 282

    /// <summary>
    /// Brace-wrapped tokens declared as const, so their values are compiled into every caller and
    /// changing one needs those callers rebuilt.
    /// </summary>
    public static class Semantics
    {
        public const string kNormalSemantic = "{_Normal}";
        public const string kGlassSemantic = "{_Glass}";
        public const string kModelExtensionsSemantic = "{Model}";
        public const string kTextureExtensionsSemantic = "{Texture}";

        public const string kBakeEmissiveSemantic = "{_BakeEmissive}";
        public const string kInteriorMapSemantic = "{_Interior}";
        public const string kTreeSemantic = "{_Tree}";
        public const string kBaseColorMapSemantic = "{_BaseColor}";
        public const string kWorldspaceBaseColorMapSemantic = "{_WorldspaceBaseColor}";
        public const string kWorldspaceNormalMapSemantic = "{_WorldspaceNormal}";
    }
#pragma warning restore 282
}

namespace Colossal.AssetPipeline.Importers
{
#pragma warning disable 282

    /// <summary>
    /// SplitSubmeshes is 0, so it is the value an unset Options field reads as.
    /// </summary>
    public enum Options
    {
        SplitSubmeshes = 0,
        BatchMeshes = 1,
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline
{
    public interface ISurface
    {
        void AddKeyword(string keyword);
    }

}

namespace Colossal.AssetPipeline.Importers
{
    public interface IAssetImporter : ISettingable
    {
        string displayName { get; }

        IAsset CreateAsset(Settings settings, string name, Colossal.AssetPipeline.Collectors.SourceAssetCollector.Asset sourceAsset);
    }

    public interface ISettingable
    {
        ISettings GetDefaultSettings();
    }
}

namespace Colossal.AssetPipeline.Importers.Internal
{
#pragma warning disable 282

    public interface IDeserialize
    {
        void Deserialize(System.IO.BinaryReader reader);
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline.PostProcessors
{
#pragma warning disable 282

    /// <summary>
    /// ShouldExecute and Execute take the same context and model, and Execute additionally receives
    /// a FileReport to write into.
    /// </summary>
    public interface IModelPostProcessor : Colossal.AssetPipeline.Importers.ISettingable
    {
        int priority { get; }
        bool ShouldExecute(Colossal.AssetPipeline.PostProcessors.Context context, Colossal.AssetPipeline.ModelAsset model);
        void Execute(Colossal.AssetPipeline.PostProcessors.Context context, Colossal.AssetPipeline.ModelAsset model, Colossal.AssetPipeline.Diagnostic.Report.FileReport report);
    }

    public interface IModelSurfacePostProcessor : Colossal.AssetPipeline.Importers.ISettingable
    {
        int priority { get; }
        bool ShouldExecute(Context context, ModelAsset model, int modelIndex, Surface surface);
        /// <summary>
        /// The report argument is a named tuple bundling the whole report with the asset, file and
        /// data entries for this surface.
        /// </summary>
        void Execute(Context context, ModelAsset model, int modelIndex, Surface surface, (Report report, Report.Asset assetReport, Report.FileReport reportEntry, Report.AssetData reportData) report);
    }

    public interface ITexturePostProcessor : Colossal.AssetPipeline.Importers.ISettingable
    {
        int priority { get; }
        bool ShouldExecute(Context context, TextureAsset texture);
        void Execute(Context context, TextureAsset texture, Report.FileReport report);
    }

#pragma warning restore 282
}

namespace Colossal.AssetPipeline.PostProcessors
{
#pragma warning disable 282

    public interface IGeometryPostProcessor : Colossal.AssetPipeline.Importers.ISettingable
    {
        int priority { get; }
        bool ShouldExecute(Context context, List<LOD> asset);
        /// <summary>
        /// The report tuple carries one source AssetData and an array of AssetData alongside it.
        /// </summary>
        void Execute(Context context, List<LOD> asset, (Report report, Report.Asset assetReport, Report.AssetData srcReportData, Report.AssetData[] ldoReportData) report);
    }

#pragma warning restore 282
}
