/*
 * Wraps collected source files as typed assets and adds extension helpers used around them.
 * IAsset.Create asks the importer cache for an importer matching the source path, and that
 * importer builds the concrete asset. ConcreteAsset stores the name, importer and collected
 * source, and Asset also splits the name into naming-scheme fields when asked to. The extensions
 * filter asset groups by concrete type, test ImportMode bits, and pack two 8-bit ids into a Module
 * value: sub id in bits 16–23 and extension id in bits 24–31.
 */
namespace Colossal.AssetPipeline;

using System.Collections.Generic;
using System.IO;
using Colossal.AssetPipeline;
using Colossal.AssetPipeline.Collectors;
using Colossal.AssetPipeline.Importers;
using Colossal.AssetPipeline.Diagnostic;
using Colossal.IO;
using Unity.Mathematics;
using static Colossal.AssetPipeline.Importers.ImporterCache;

public static class Extensions
{
    /// <summary>
    /// Lazily yields, in group order, each asset that is a T. A null predicate lets all of them
    /// through; otherwise only those it accepts are yielded.
    /// </summary>
    public static IEnumerable<T> FilterBy<T>(this SourceAssetCollector.AssetGroup<IAsset> assetGroup, System.Func<T, bool> predicate = null)
        where T : IAsset
    {
        foreach (var asset in assetGroup)
        {
            if (asset is T tAsset)
            {
                if (predicate != null)
                {
                    if (predicate(tAsset))
                    {
                        yield return tAsset;
                    }
                }
                else
                {
                    yield return tAsset;
                }
            }
        }
    }

    /// <summary>
    /// Returns the first T the predicate accepts, or default (null for reference types) when none
    /// does. Unlike FilterBy, the predicate must not be null.
    /// </summary>
    public static T Find<T>(this SourceAssetCollector.AssetGroup<IAsset> assetGroup, System.Func<T, bool> predicate)
        where T : IAsset
    {
        foreach (var asset in assetGroup)
        {
            if (asset is T tAsset)
            {
                if (predicate(tAsset))
                {
                    return tAsset;
                }
            }
        }

        return default;
    }

    internal static bool IsBase(this Module module)
    {
        // True only when every set bit of module is also set in Module.Base, so a zero module
        // passes.
        return (module & Module.Base) == module;
    }

    internal static bool IsSub(this Module module)
    {
        return GetSubId(module) != 0;
    }

    internal static bool IsExtension(this Module module)
    {
        return GetExtensionId(module) != 0;
    }

    internal static int GetSubId(this Module module)
    {
        // Reads bits 16–23; for example 0x00050000 gives 5.
        return ((int)module >> 16) & 0xFF;
    }

    internal static int GetExtensionId(this Module module)
    {
        // The right shift keeps the sign bit, but the 0xFF mask keeps the result in 0–255 even
        // when bit 31 is set.
        return ((int)module >> 24) & 0xFF;
    }

    internal static Module SetSubId(this Module module, int id)
    {
        // Clears bits 16–23 and writes only the low 8 bits of id there, so id 0x105 stores 5. All
        // other bits are kept.
        return (Module)(((int)module & ~0x00FF0000) | ((id << 16) & 0x00FF0000));
    }

    internal static Module SetExtensionId(this Module module, int id)
    {
        // Keeps bits 0–23 and shifts id into bits 24–31; for example id 3 sets the top byte to
        // 0x03 and leaves the lower bits unchanged.
        return (Module)(((int)module & 0x00FFFFFF) | (id << 24));
    }

    public static bool Has(this ImportMode mode, ImportMode flag)
    {
        // True when mode shares any bit with flag, so a multi-bit flag matches even if only one of
        // its bits is set.
        return (mode & flag) != 0;
    }
}

public interface IAsset : System.IEquatable<IAsset>
{
    string name { get; }
    string fileName { get; }
    string path { get; }
    string hashPath { get; }
    Hash128 fallbackGuid { get; }
    SourceAssetCollector.Asset collectedAsset { get; }

    public static IAsset Create(Settings settings, string name, SourceAssetCollector.Asset sourceAsset)
    {
        // Returns null when the cache finds no importer for the path; otherwise the importer
        // decides which concrete asset to build.
        if (GetImporter<IAssetImporter>(sourceAsset.path, out var importer, settings.importerTypeHints))
        {
            return importer.CreateAsset(settings, name, sourceAsset);
        }
        return null;
    }
}

/// <summary>
/// Basic asset representation.
/// </summary>
/// <typeparam name="TImporter">The importer that can handle this asset type.</typeparam>
/// <typeparam name="TAsset">The concrete asset type.</typeparam>
public abstract class ConcreteAsset<TImporter, TAsset> : IAsset where TImporter : IAssetImporter
{
    public readonly TImporter importer;
    public TAsset instance;

    public string fileName => collectedAsset.name;
    public string path => collectedAsset.path;
    public string hashPath => collectedAsset.hashPath;
    public Hash128 fallbackGuid => collectedAsset.fallbackGuid;
    public string name { get; }
    public SourceAssetCollector.Asset collectedAsset { get; }

    /// <summary>
    /// Being private, it forces derived types through the protected constructor, which always sets
    /// name, importer and source.
    /// </summary>
    private ConcreteAsset()
    {
    }

    protected ConcreteAsset(string name, SourceAssetCollector.Asset sourceAsset, TImporter importer)
    {
        this.name = name;
        this.importer = importer;
        collectedAsset = sourceAsset;
        instance = default(TAsset);
    }

    public override string ToString()
    {
        return $"{name} at {collectedAsset.path} ({collectedAsset.hash})";
    }

    public bool Equals(IAsset other)
    {
        if (other == null)
        {
            return false;
        }
        // Two assets are equal when their names match and their paths share a directory, whatever
        // their file names or extensions.
        return name == other.name && Path.GetDirectoryName(path) == Path.GetDirectoryName(other.path);
    }

    public override bool Equals(object obj)
    {
        return obj is IAsset other && Equals(other);
    }

    public override int GetHashCode()
    {
        // Hashing only the name stays consistent with Equals, since equal assets always have equal
        // names.
        return name.GetHashCode();
    }
}

/// <summary>
/// Asset representation that uses CC naming scheme.
/// </summary>
/// <typeparam name="TImporter">The importer that can handle this asset type.</typeparam>
/// <typeparam name="TAsset">The concrete asset type.</typeparam>
public class Asset<TImporter, TAsset> : ConcreteAsset<TImporter, TAsset> where TImporter : IAssetImporter
{
    public readonly string theme;
    public readonly string assetName;
    public readonly int level;
    public readonly int2 lotSize;
    public readonly Module module;
    public readonly int lod;
    public readonly string material;
    public readonly string suffix;

    public Asset(string name, SourceAssetCollector.Asset sourceAsset, TImporter importer, bool validateFileName)
        : base(name, sourceAsset, importer)
    {
        // With validation off, the parsed fields keep their language defaults: null strings, zero
        // numbers and the default Module value.
        if (validateFileName)
        {
            AssetUtils.ParseName(this.name, out theme, out assetName, out level, out lotSize, out module, out lod, out material, out suffix);
        }
    }
}

public class TextureAsset : Asset<TextureImporter, TextureImporter.Texture>
{
    public static TextureAsset CreateDummy(string name, string dummyPath, bool validateFileName)
    {
        // Builds a placeholder path, e.g. dummyPath "Foo" becomes "?:/Foo.Texture". It is passed
        // both as the path and as the only element of the string array.
        var path = "?:/" + dummyPath + ".Texture";
        var dummySourceAsset = new SourceAssetCollector.Asset(path,
            (string)null,
            new string[] { path }
        );
        // The dummy is built with a null importer.
        return new TextureAsset(name, dummySourceAsset, null, validateFileName);
    }

    public TextureAsset(string name, SourceAssetCollector.Asset sourceAsset, TextureImporter importer, bool validateFileName) : base(name, sourceAsset, importer, validateFileName)
    {
    }

    /// <summary>
    /// Both properties read and write through instance, which the base constructor sets to
    /// default(TAsset).
    /// </summary>
    public bool hasAlpha
    {
        get { return instance.hasAlpha; }
        set { instance.hasAlpha = value; }
    }
    public int mipBias
    {
        get { return instance.mipBias; }
        set { instance.mipBias = value; }
    }
}
