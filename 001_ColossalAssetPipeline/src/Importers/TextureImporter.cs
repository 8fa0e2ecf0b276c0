/*
 * Holds decoded images as per-mip native byte buffers, reshapes them and turns them into Unity
 * textures. A concrete importer's Import returns a Texture: mip 0 is in rawMips and info describes
 * its layout. Conversions then rewrite mip 0 and info in place. ComputeMips appends the smaller
 * levels, and CompressBC fills compressedMips from every raw level. TextureArray groups Textures
 * of equal size as slices and forwards per-slice requests to them, while format and mip queries
 * prefer compressed data whenever a Texture has any. Each Texture owns its native buffers until
 * Dispose frees them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Colossal.AssetPipeline.Collectors;
using static Colossal.AssetPipeline.Diagnostic.Report;

namespace Colossal.AssetPipeline.Importers
{
    [BurstCompile]
    public abstract partial class TextureImporter : IAssetImporter, ISettingable
    {
        /// <summary>
        /// If not -1, will override the effort set in import settings.
        ///
        /// To be used for developer testing only.
        /// </summary>
        public static int overrideCompressionEffort = -1;

        /// <summary>
        /// Lets callers read mip bytes by slice and mip and build a Unity texture without knowing
        /// whether they hold a single Texture or a TextureArray. The raw members expose
        /// uncompressed data and the compressed members block-compressed data. In both
        /// implementations the unprefixed members (format, mipsCount, GetMipData) follow the
        /// compressed data once a Texture has any.
        /// </summary>
        public interface ITexture : IDisposable
        {
            string name { get; }
            int width { get; }
            int height { get; }
            int mipsCount { get; }
            int rawMipsCount { get; }
            int compressedMipsCount { get; }

            GraphicsFormat format { get; }
            GraphicsFormat rawFormat { get; }
            GraphicsFormat compressedFormat { get; }

            TextureDimension dimension { get; }
            int depth { get; }

            FilterMode filterMode { get; set; }
            TextureWrapMode wrapMode { get; set; }
            int anisoLevel { get; }
            int mipBias { get; set; }

            NativeArray<byte> GetMipData(int slice, int mip);
            NativeArray<byte> GetRawMipData(int slice, int mip);
            NativeArray<byte> GetCompressedMipData(int slice, int mip);

            UnityEngine.Texture ToUnityTexture(bool hideAndDontSave = true);
            UnityEngine.Texture ToUnityTextureRaw(bool hideAndDontSave = true);

            IAsset sourceAsset { get; }
        }

        /// <summary>
        /// Stacks Texture objects as the slices of a 2D array texture, with depth equal to the
        /// slice count. Almost every property reads from slice 0, so at least one slice must exist
        /// before any of them is used. Setters such as filterMode, wrapMode and mipBias change only
        /// slice 0.
        /// </summary>
        public class TextureArray : ITexture
        {
            /// <summary>
            /// Optional base name. When it is null or empty, name falls back to slice 0's name, and
            /// either way _Array is appended, so rocks gives rocks_Array.
            /// </summary>
            private string m_name;
            /// <summary>
            /// Slices are owned here: Dispose disposes each of them.
            /// </summary>
            private List<Texture> m_Textures = new();

            public string name => string.IsNullOrEmpty(m_name) ? m_Textures[0].name + "_Array" : m_name + "_Array";

            public int width => m_Textures[0].info.width;
            public int height => m_Textures[0].info.height;
            public int mipsCount => m_Textures[0].mipsCount;
            public int mipBias { get{ return m_Textures[0].mipBias; } set { m_Textures[0].mipBias = value; } }
            public int rawMipsCount => m_Textures[0].rawMips.Count;
            public int compressedMipsCount => m_Textures[0].compressedMips.Count;

            public GraphicsFormat format => m_Textures[0].format;
            public GraphicsFormat rawFormat => m_Textures[0].rawFormat;
            public GraphicsFormat compressedFormat => m_Textures[0].compressedFormat;

            public TextureDimension dimension => TextureDimension.Tex2DArray;
            public int depth => m_Textures.Count;

            /// <summary>
            /// Source path of each slice, in slice order.
            /// </summary>
            public IEnumerable<string> paths => m_Textures.Select(t => t.path);

            public FilterMode filterMode { get { return m_Textures[0].filterMode; } set { m_Textures[0].filterMode = value; } }
            public TextureWrapMode wrapMode { get { return m_Textures[0].wrapMode; } set { m_Textures[0].wrapMode = value; } }
            public int anisoLevel => m_Textures[0].anisoLevel;

            public IAsset sourceAsset => m_Textures[0].sourceAsset;

            /// <summary>
            /// Each slice is a plain 2D Texture, so the array's slice index picks the list entry
            /// and 0 is passed down as the slice; the Texture rejects any other slice number.
            /// </summary>
            public NativeArray<byte> GetMipData(int slice, int mip)
            {
                return m_Textures[slice].GetMipData(0, mip);
            }

            public NativeArray<byte> GetRawMipData(int slice, int mip)
            {
                return m_Textures[slice].GetRawMipData(0, mip);
            }

            public NativeArray<byte> GetCompressedMipData(int slice, int mip)
            {
                return m_Textures[slice].GetCompressedMipData(0, mip);
            }

            /// <summary>
            /// Takes the textures as given, without the size check that AddSlice applies.
            /// </summary>
            public TextureArray(IEnumerable<Texture> textures)
            {
                m_Textures.AddRange(textures);
            }

            public TextureArray() { }

            public TextureArray(string name)
            {
                m_name = name;
            }

            /// <summary>
            /// Compares against slice 0 only. An empty array accepts any size, so the first slice
            /// added sets the width and height for all later ones.
            /// </summary>
            private bool CheckTextureSize(Texture texture)
            {
                if (m_Textures.Count > 0)
                {
                    var w = m_Textures[0].width;
                    var h = m_Textures[0].height;

                    return texture.width == w && texture.height == h;
                }

                return true;
            }

            /// <summary>
            /// Returns false and leaves the array unchanged when the size differs from slice 0:
            /// adding a 256x256 slice to 512x512 slices is refused. The caller keeps ownership of a
            /// refused texture, since Dispose here never sees it.
            /// </summary>
            public bool AddSlice(Texture texture)
            {
                if (CheckTextureSize(texture))
                {
                    m_Textures.Add(texture);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Built once by ToUnityTexture or ToUnityTextureRaw and handed back by later calls of
            /// either one, with only its hide flags refreshed.
            /// </summary>
            private Texture2DArray m_CachedObject;

            /// <summary>
            /// Falls back to the raw path when slice 0 has no compressed mips. The mip count and
            /// compressed format also come from slice 0, so every slice must carry the same number
            /// of compressed mips in that format.
            /// </summary>
            public UnityEngine.Texture ToUnityTexture(bool hideAndDontSave = true)
            {
                if (compressedMipsCount == 0)
                {
                    return ToUnityTextureRaw(hideAndDontSave);
                }

                if (m_CachedObject != null)
                {
                    m_CachedObject.hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None;
                    return m_CachedObject;
                }

                // DontInitializePixels and DontUploadUponCreate leave the texture empty until the
                // mip data is set and Apply runs. Filter and wrap are fixed to Trilinear and Clamp
                // here rather than taken from the slices.
                var texture = new Texture2DArray(
                    width,
                    height,
                    depth,
                    compressedFormat,
                    TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate)
                {
                    name = name, hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None,
                    filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp
                };

                for (var i = 0; i < depth; i++)
                {
                    for (var m = 0; m < compressedMipsCount; m++)
                    {
                        // Writes the compressed bytes of mip m of slice i into level m of layer i,
                        // covering every slice and every level.
                        texture.SetPixelData(GetCompressedMipData(i, m), m, i);
                    }
                }

                // Passing false uploads the supplied mip chain as is, instead of regenerating the
                // lower levels from level 0.
                texture.Apply(false);

                return m_CachedObject = texture;
            }

            /// <summary>
            /// Same steps as ToUnityTexture but with rawFormat and the raw mip chain. It also
            /// returns the cached object when one exists, whichever path built it.
            /// </summary>
            public UnityEngine.Texture ToUnityTextureRaw(bool hideAndDontSave = true)
            {
                if (m_CachedObject != null)
                {
                    m_CachedObject.hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None;
                    return m_CachedObject;
                }

                var texture = new Texture2DArray(
                    width,
                    height,
                    depth,
                    rawFormat,
                    TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate)
                {
                    name = name, hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None,
                    filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp
                };

                for (var i = 0; i < depth; i++)
                {
                    for (var m = 0; m < rawMipsCount; m++)
                    {
                        texture.SetPixelData(GetRawMipData(i, m), m, i);
                    }
                }

                texture.Apply(false);

                return m_CachedObject = texture;
            }

            /// <summary>
            /// Disposes every slice's native mip buffers and empties the list; the cached Unity
            /// texture object is left as it is.
            /// </summary>
            public void Dispose()
            {
                foreach (var t in m_Textures)
                {
                    t.Dispose();
                }

                m_Textures.Clear();
            }
        }

        #region Textures

        [BurstCompile]
        public partial class Texture : ITexture
        {
            /// <summary>
            /// Source identifier. Together with name and fileDataLength it feeds GetHashCode, and
            /// it appears in warning messages.
            /// </summary>
            public readonly string path;
            public readonly long fileDataLength;

            /// <summary>
            /// Layout of mip 0: width, height, channel count and bpp. Here bpp counts bits per
            /// channel, not per pixel, so an RGBA8 image has bpp 8 and 4 channels. Conversions
            /// rewrite it in place, so each later step sees the current layout.
            /// </summary>
            public Native.NativeTextures.ImageFileInfo info;
            /// <summary>
            /// Uncompressed mip chain. Index 0 is full size, and each later level is half the
            /// previous one, rounded down and never below 1. These are persistent native
            /// allocations owned by this texture and freed in Dispose.
            /// </summary>
            public List<NativeArray<byte>> rawMips = new();
            /// <summary>
            /// Block-compressed bytes, one entry per raw mip, filled by CompressBC. Once this is
            /// non-empty, format, mipsCount and GetMipData switch to it.
            /// </summary>
            public List<NativeArray<byte>> compressedMips = new();

            /// <summary>
            /// Colour-space flag. It picks the RGBA8 raw format in the constructor, is passed to
            /// ImageResize and BlockCompress, and selects the sRGB variants of BC1 and BC7.
            /// ConvertToSingleChannel and Ensure16BitsPerChannel clear it.
            /// </summary>
            private bool sRGB;
            public string name { get; init; }
            public int width => info.width;
            public int height => info.height;
            public int mipsCount => compressedMips.Count > 0 ? compressedMipsCount : rawMipsCount;
            public GraphicsFormat format => compressedMips.Count > 0 ? compressedFormat : rawFormat;
            public GraphicsFormat rawFormat { get; private set; }
            public GraphicsFormat compressedFormat { get; private set; }
            public int rawMipsCount => rawMips.Count;
            public int compressedMipsCount => compressedMips.Count;
            public TextureDimension dimension => TextureDimension.Tex2D;
            public int depth => 1;

            public FilterMode filterMode { get; set; } = FilterMode.Trilinear;
            public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Clamp;
            public int anisoLevel { get; set; } = 16;

            public bool normalMap { get; set; }
            public bool hasAlpha { get; set; }
            public int mipBias { get; set; }
            public IAsset sourceAsset { get; set; }

            /// <summary>
            /// Uses the compressed chain as soon as it holds any mip, otherwise the raw one.
            /// </summary>
            public NativeArray<byte> GetMipData(int slice, int mip)
            {
                return compressedMips.Count > 0 ? GetCompressedMipData(slice, mip) : GetRawMipData(slice, mip);
            }

            /// <summary>
            /// Returns the stored buffer itself, not a copy, so writes through it change this
            /// texture, which still owns and disposes it. Only slice 0 and mips 0 to
            /// rawMips.Count-1 are valid; anything else throws.
            /// </summary>
            public NativeArray<byte> GetRawMipData(int slice, int mip)
            {
                if (slice != 0)
                    throw new Exception($"Requesting slice {slice} from 2D texture");
                if (mip < 0 || mip >= rawMips.Count)
                    throw new Exception($"Requesting mip {mip} out of {rawMips.Count}");

                return rawMips[mip];
            }

            public NativeArray<byte> GetCompressedMipData(int slice, int mip)
            {
                if (slice != 0)
                    throw new Exception($"Requesting slice {slice} from 2D texture");
                if (mip < 0 || mip >= compressedMips.Count)
                    throw new Exception($"Requesting mip {mip} out of {compressedMips.Count}");

                return compressedMips[mip];
            }

            /// <summary>
            /// Used when info and mip data are assigned afterwards, as CreateUncompressed1Mip does.
            /// rawFormat starts as RGBA8, sRGB or UNorm according to the flag.
            /// </summary>
            public Texture(string name, string path, long fileDataLength, bool sRGB)
            {
                this.name = name;
                this.path = path;
                this.fileDataLength = fileDataLength;
                this.sRGB = sRGB;
                rawFormat = sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm;
            }

            /// <summary>
            /// Use to import an external Unity texture as a source.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="path">Just a name, since the data is now bundled into the source.</param>
            /// <param name="unityTexture"></param>
            /// <exception cref="TextureImportException">If the Unity texture is compressed.</exception>
            public Texture(string name, string path, Texture2D unityTexture)
            {
                this.name = name;
                this.path = path;
                rawFormat = unityTexture.graphicsFormat;

                if (GraphicsFormatUtility.IsCompressedFormat(rawFormat))
                {
                    throw new TextureImportException(
                        $"Can only create Texture out of a non-compressed Unity texture. Unity texture {unityTexture.name} was {unityTexture.width}x{unityTexture.height} {rawFormat}");
                }

                // Fills info as if the data came from a raw file, so the conversions below can
                // read the layout they expect.
                info.width = unityTexture.width;
                info.height = unityTexture.height;
                info.channels = (int)GraphicsFormatUtility.GetComponentCount(rawFormat);
                // ComputeMipmapSize gives the bytes of one pixel; times 8 and divided by the
                // channel count gives bits per channel. R8G8B8A8 gives 4 bytes, 32 bits, 8 per
                // channel; R16G16B16A16 gives 8 bytes, 64 bits, 16 per channel.
                info.bpp = (int)(GraphicsFormatUtility.ComputeMipmapSize(1, 1, 1, rawFormat) * 8u) / info.channels;
                info.containsAlpha = GraphicsFormatUtility.HasAlphaChannel(rawFormat) ? 1 : 0;
                info.fileFormat = Native.NativeTextures.ImageFileFormat.Raw;
                info.fileFormatCompression = 0;
                // For a 64x64 RGBA8 texture this is 64*64*8*4 = 131072.
                fileDataLength = info.width * info.height * info.bpp * info.channels;

                normalMap = false;
                sRGB = GraphicsFormatUtility.IsSRGBFormat(rawFormat);
                hasAlpha = info.containsAlpha != 0;
                filterMode = unityTexture.filterMode;
                wrapMode = unityTexture.wrapMode;
                anisoLevel = unityTexture.anisoLevel;

                // Only level 0 of the Unity texture is copied, into a persistent buffer this
                // texture owns. The source's own mips are ignored, so a chain has to come from
                // ComputeMips.
                var tempData = unityTexture.GetPixelData<byte>(0);
                var mip0Data = new NativeArray<byte>(tempData, Allocator.Persistent);

                rawMips.Add(mip0Data);
            }

            /// <summary>
            /// Create a texture with 1 mip, out of already known trusted data.
            ///
            /// If these dimensions are not supported by the color space, it is your responsability to up- or downsample first.
            /// </summary>
            /// <param name="name"></param>
            /// <param name="width"></param>
            /// <param name="height"></param>
            /// <param name="sRGB"></param>
            /// <param name="data"></param>
            /// <returns></returns>
            public static Texture CreateUncompressed1Mip(string name,
                int width, int height,
                bool sRGB, NativeArray<byte> data)
            {
                // Ownership of data passes to the returned texture: it becomes rawMips[0] and is
                // disposed with it. info describes 4 channels of 8 bits, matching the RGBA8 raw
                // format the constructor picks, so data must hold width*height*4 bytes.
                var tex = new Texture(name, "Dummy", 0, sRGB);
                tex.info = new Native.NativeTextures.ImageFileInfo
                {
                    width = width, height = height, channels = 4, bpp = 8, containsAlpha = 1, fileFormat =
                        Native.NativeTextures.ImageFileFormat.Raw
                };
                tex.rawMips.Add(data);
                return tex;
            }

            /// <summary>
            /// Frees every raw and compressed mip buffer and empties both lists, so a second call
            /// has nothing left to free. The cached Unity texture is not touched.
            /// </summary>
            public void Dispose()
            {
                foreach (var rawMip in rawMips)
                {
                    rawMip.Dispose();
                }

                rawMips.Clear();

                foreach (var compressedMip in compressedMips)
                {
                    compressedMip.Dispose();
                }

                compressedMips.Clear();
            }

            /// <summary>
            /// Each marker is named Texture.&lt;method&gt; and wraps one conversion through an Auto
            /// scope, so each step shows up separately in the profiler.
            /// </summary>
            private static readonly ProfilerMarker s_ProfConvertSingleChannel = new(nameof(Texture) + "." + nameof(ConvertToSingleChannel));
            private static readonly ProfilerMarker s_ProfEnsure16Bits = new(nameof(Texture) + "." + nameof(Ensure16BitsPerChannel));
            private static readonly ProfilerMarker s_ProfComputeMips = new(nameof(Texture) + "." + nameof(ComputeMips));
            private static readonly ProfilerMarker s_ProfCompressBC = new(nameof(Texture) + "." + nameof(CompressBC));
            private static readonly ProfilerMarker s_ProfSwapChannels = new(nameof(Texture) + "." + nameof(SwapChannels));
            private static readonly ProfilerMarker s_ProfCopyChannel = new(nameof(Texture) + "." + nameof(CopyChannel));

            /// <summary>
            /// Multiply-by-23-and-add combination of name, path and fileDataLength; two textures
            /// with equal values in all three hash alike, whatever their pixel data.
            /// </summary>
            public override int GetHashCode()
            {
                var hash = name.GetHashCode();
                hash = 23 * hash + path.GetHashCode();
                hash = 23 * hash + fileDataLength.GetHashCode();
                return hash;
            }

            /// <summary>
            /// Keeps only channel 0 of mip 0. MemCpyStride copies bpc bytes per pixel, reading
            /// stride bytes apart and writing them packed. RGBA8 has stride 4 and bpc 1, keeping
            /// every fourth byte; RGB16 has stride 6 and bpc 2. Only rawMips[0] is rewritten, so
            /// this has to run before ComputeMips.
            /// </summary>
            public unsafe void ConvertToSingleChannel()
            {
                using var _ = s_ProfConvertSingleChannel.Auto();

                // this conversion is used to convert from RGB* to R8/R16
                sRGB = false;

                rawFormat = info.bpp == 16 ? GraphicsFormat.R16_UNorm : GraphicsFormat.R8_UNorm;

                // The stride must be taken before info.channels becomes 1, since it describes the
                // source layout.
                var stride = info.channels * (info.bpp / 8);
                int bpc = info.bpp / 8;
                info.channels = 1;

                var newMip0Data = new NativeArray<byte>(info.width * info.height * bpc, Allocator.Persistent,
                    NativeArrayOptions.ClearMemory);

                void* srcPtr = NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(rawMips[0]);
                UnsafeUtility.MemCpyStride(NativeArrayUnsafeUtility.GetUnsafePtr(newMip0Data), bpc, srcPtr, stride,
                    bpc, info.width * info.height);

                // The old mip 0 is freed and replaced, so any buffer obtained earlier through
                // GetRawMipData for mip 0 no longer points at live data.
                rawMips[0].Dispose();
                rawMips[0] = newMip0Data;
            }

            /// <summary>
            /// Valid for textures with 1 or 3 channels and 8bit per channel. Will up-scale the bit depth to 16bit per channel.
            /// </summary>
            public unsafe void Ensure16BitsPerChannel()
            {
                sRGB = false; // this conversion is used to convert from RGB* to R16/RGB16
                // The data loop keeps the existing channel count, so the format follows it.
                rawFormat = info.channels == 1 ? GraphicsFormat.R16_UNorm : info.channels == 3 ? GraphicsFormat.R16G16B16_UNorm : GraphicsFormat.R16G16B16A16_UNorm;

                // rawFormat and sRGB are already set above, so these early returns still change
                // them. Data that is already 16-bit needs no widening, and other depths only log a
                // warning.
                if (info.bpp == 16)
                {
                    return;
                }

                if (info.bpp != 8)
                {
                    Debug.LogWarning($"Unsupported bpp of {path} for 16 bit promotion: {info.bpp}");
                    return;
                }

                using var _ = s_ProfEnsure16Bits.Auto();

                // Only bpp changes; the channel count, and therefore the loop count below, stays
                // the same.
                info.bpp = 16;

                // Two bytes per channel value: a 512x512 RGB image becomes 512*512*3*2 = 1572864
                // bytes.
                var data = new NativeArray<byte>(info.width * info.height * info.channels * 2, Allocator.Persistent,
                    NativeArrayOptions.ClearMemory);

                var src = (byte*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(rawMips[0]);
                var dst = (ushort*)NativeArrayUnsafeUtility.GetUnsafePtr(data);

                for (int _i = 0, _c = info.width * info.height * info.channels; _i != _c; _i++)
                {
                    // value range shifted by 0x00->0x0000, 0x11->0x1111, 0x22->0x2222, 0x33->0x3333 etc.
                    var v = src[_i];
                    dst[_i] = (ushort)((v << 8) | v);
                }

                rawMips[0].Dispose();
                rawMips[0] = data;
            }

            /// <summary>
            /// Builds the chain by halving from rawMips[0], each level resized by the native
            /// ImageResize from the one before it, until both sides reach 1. An 8x2 texture gets
            /// 4x1, 2x1 and 1x1, so three levels are appended after whatever rawMips already holds.
            /// sRGB, wrapClamp and alphaIsTransparency are passed as 0/1 flags.
            /// </summary>
            public unsafe void ComputeMips(bool wrapClamp, bool alphaIsTransparency)
            {
                if (info.bpp != 8 && info.bpp != 16)
                {
                    Debug.LogWarning($"Unsupported bpp of {path} for mip computation: {info.bpp}");
                    return;
                }

                using var _ = s_ProfComputeMips.Auto();

                int w = info.width;
                int h = info.height;

                var prevMip = rawMips[0];

                // A 1x1 texture skips the loop and keeps its single mip.
                while (w > 1 || h > 1)
                {
                    int newWidth = Math.Max(1, w / 2);
                    int newHeight = Math.Max(1, h / 2);

                    // Bytes per channel is bpp/8, so a 4x1 RGBA16 level takes 4*1*4*2 = 32 bytes.
                    var mip = new NativeArray<byte>(newWidth * newHeight * info.channels * (info.bpp / 8),
                        Allocator.Persistent, NativeArrayOptions.ClearMemory);

                    Native.NativeTextures.ImageResize((IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(prevMip), w, h,
                        (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(mip), newWidth, newHeight, info.channels, info.bpp,
                        sRGB ? 1 : 0, wrapClamp ? 1 : 0, alphaIsTransparency ? 1 : 0);

                    w = newWidth;
                    h = newHeight;
                    // Each level is resized from the one just made, not from mip 0.
                    prevMip = mip;
                    rawMips.Add(mip);
                }
            }

            /// <summary>
            /// Only 8-bit, 4-channel data is compressed; anything else returns with compressedMips
            /// untouched. Every raw mip becomes one compressedMips entry, with width and height
            /// halved per level as in ComputeMips. Without an override, normal maps use BC5 and
            /// everything else uses BC7.
            /// </summary>
            public unsafe void CompressBC(int effort, Native.NativeTextures.BlockCompressionFormat overrideCompressedFormat=0)
            {
                if (info.bpp != 8 || info.channels != 4)
                {
                    return;
                }

                // The developer override replaces the caller's effort before the BC5 reduction
                // below, so BC5 lowers it too.
                if (overrideCompressionEffort != -1)
                {
                    effort = overrideCompressionEffort;
                }

                using var _ = s_ProfCompressBC.Auto();

                const int bytesPerBlock = 16; // always 16 bytes for BC1-BC3, BC4-BC5 and BC6-BC7 block formats

                int w = info.width;
                int h = info.height;

                // A second call replaces the earlier compressed mips, so they are freed first.
                foreach (var compressedMip in compressedMips)
                {
                    compressedMip.Dispose();
                }

                compressedMips.Clear();

                Native.NativeTextures.BlockCompressionFormat bcn;

                // Any override other than Unknown replaces the automatic choice.
                if ( overrideCompressedFormat != Native.NativeTextures.BlockCompressionFormat.Unknown )
                {
                    bcn = overrideCompressedFormat;
                }
                else
                {
                    bcn = normalMap ? Native.NativeTextures.BlockCompressionFormat.BC5 : Native.NativeTextures.BlockCompressionFormat.BC7;
                }

                if (bcn == Native.NativeTextures.BlockCompressionFormat.BC5) // performance in baking quite slow for BC5 so we limit it a little
                {
                    // Effort 5 becomes 3, and 1 becomes 0.
                    effort = Mathf.Max(0, effort - 2);
                }

                // Sets compressedFormat to the Unity format matching the block format; BC1 uses
                // the RGBA DXT1 variant. Any other format throws, and by then the earlier
                // compressed mips have already been freed.
                switch ( bcn)
                {
                    case Native.NativeTextures.BlockCompressionFormat.BC1:
                        compressedFormat = sRGB ? GraphicsFormat.RGBA_DXT1_SRGB : GraphicsFormat.RGBA_DXT1_UNorm;
                        break;
                    case Native.NativeTextures.BlockCompressionFormat.BC5:
                        compressedFormat = GraphicsFormat.RG_BC5_UNorm; // DO NOT enable srgb on these - manual conversion
                        break;
                    case Native.NativeTextures.BlockCompressionFormat.BC7:
                        compressedFormat = sRGB ? GraphicsFormat.RGBA_BC7_SRGB : GraphicsFormat.RGBA_BC7_UNorm;
                        break;
                    default:
                        throw new TextureImportException($"Unknown BCn format {bcn} for texture {name}");
                }

                for (var i = 0; i < rawMips.Count; i++)
                {
                    var mipData = rawMips[i];

                    // Rounds up to whole 4x4 blocks. A 5x3 level needs 2x1 blocks, 2*1*16 = 32
                    // bytes; 1x1 and 2x2 levels still take one full block.
                    var blocksX = (w + (4 - 1)) / 4;
                    var blocksY = (h + (4 - 1)) / 4;

                    var outputData = new NativeArray<byte>(blocksX * blocksY * bytesPerBlock, Allocator.Persistent,
                        NativeArrayOptions.ClearMemory);

                    var outputPtr = (IntPtr)NativeArrayUnsafeUtility.GetUnsafePtr(outputData);

                    var swizzleOutput = default(NativeArray<byte>);

                    // Only a normal map compressed as BC7 is repacked, into a temporary buffer of
                    // the same length; other cases hand mipData straight to the compressor.
                    if (normalMap && bcn == Native.NativeTextures.BlockCompressionFormat.BC7)
                    {
                        swizzleOutput = new NativeArray<byte>(mipData.Length, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
                        for (var j = 0; j != w * h * 4; j += 4)
                        {
                            var x = mipData[j];
                            var y = mipData[j + 1];
                            swizzleOutput[j] = 255; // A
                            swizzleOutput[j + 1] = y; // B -> G
                            swizzleOutput[j + 2] = y; // B
                            swizzleOutput[j + 3] = x; // R -> A
                        }
                    }

                    if (Native.NativeTextures.BlockCompress(
                            swizzleOutput.IsCreated
                                ? (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(swizzleOutput)
                                : (IntPtr)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(mipData),
                            w, h, outputPtr, bcn,
                            sRGB ? Native.NativeTextures.BlockCompressionFlags.sRGB : Native.NativeTextures.BlockCompressionFlags.None,
                            effort) == 0)
                    {
                        // A failed call only logs. The zero-filled output is still added, so
                        // compressedMips keeps one entry per raw mip.
                        Debug.LogWarning($"Failed to BC compress {path} mip size {w}x{h}");
                    }

                    compressedMips.Add(outputData);

                    // The temporary repacked buffer is released per mip, after the compressor has
                    // read it.
                    if (swizzleOutput.IsCreated)
                    {
                        swizzleOutput.Dispose();
                    }

                    w = Math.Max(1, w / 2);
                    h = Math.Max(1, h / 2);
                }
            }

            /// <summary>
            /// Swaps two texture channels (like R&lt;-&gt;G, R&lt;-&gt;A, etc) in place.
            ///
            /// Does not directly transfer between packed textures (like RGB_8 texture to RGBA_16).
            /// Use <see cref="TextureArray"/> of two textures instead.
            /// </summary>
            public static unsafe void SwapChannels(Texture texA, int channelA, Texture texB, int channelB)
            {
                // Swaps channels across every raw mip of two textures of equal size, bit depth and
                // mip count. Only 8 and 16 bits per channel are handled; other depths throw at the
                // first mip, before any data changes.
                using var _ = s_ProfSwapChannels.Auto();

                if (texA == null)
                    throw new NullReferenceException(nameof(texA));
                if (texB == null)
                    throw new NullReferenceException(nameof(texB));

                // Channel counts may differ between the two textures: channel 0 of an RGB texture
                // can trade with channel 3 of an RGBA one of the same bpp.
                if (channelA < 0 || channelA >= texA.info.channels)
                    throw new ArgumentOutOfRangeException(nameof(channelA));
                if (channelB < 0 || channelB >= texB.info.channels)
                    throw new ArgumentOutOfRangeException(nameof(channelB));

                if (texA.info.width != texB.info.width
                    || texA.info.height != texB.info.height
                    || texA.info.bpp != texB.info.bpp
                    || texA.rawMips.Count != texB.rawMips.Count)
                {
                    throw new InvalidOperationException(
                        $"{nameof(SwapChannels)} only works on textures of same size, bpp and mip count." +
                        $" Textures were {texA.info.width}x{texA.info.height}@{texA.info.bpp},{texA.rawMips.Count}mips and {texB.info.width}x{texB.info.height}@{texB.info.bpp},{texB.rawMips.Count}mips" +
                        $" ({texA.name} and {texB.name})");
                }

                int width = texA.info.width;
                int height = texA.info.height;

                for (int mip = 0; mip < texA.rawMips.Count; mip++)
                {
                    var ptrA = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(texA.rawMips[mip]);
                    var ptrB = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(texB.rawMips[mip]);

                    if (texA.info.bpp == 8)
                    {
                        SwapChannelsImpl(
                            width, height,
                            ptrA, ptrB,
                            texA.info.channels, texB.info.channels,
                            channelA, channelB
                        );
                    }
                    else if (texA.info.bpp == 16)
                    {
                        SwapChannelsImpl(
                            width, height,
                            (ushort*)ptrA, (ushort*)ptrB,
                            texA.info.channels, texB.info.channels,
                            channelA, channelB
                        );
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"Unsupported bpp for {nameof(SwapChannels)}: {texA.info.bpp}");
                    }

                    // Uses the same halving that built the mips, so each pointer walk covers
                    // exactly that level's pixels.
                    width = math.max(1, width / 2);
                    height = math.max(1, height / 2);
                }
            }

            public static unsafe void CopyChannel(Texture src, int srcChannel, Texture dst, int dstChannel)
            {
                // Same checks and mip walk as SwapChannels, but one-way: dst's channel is
                // overwritten and src is left unchanged.
                using var _ = s_ProfCopyChannel.Auto();

                if (src == null)
                    throw new NullReferenceException(nameof(src));
                if (dst == null)
                    throw new NullReferenceException(nameof(dst));

                if (srcChannel < 0 || srcChannel >= src.info.channels)
                    throw new ArgumentOutOfRangeException(nameof(srcChannel));
                if (dstChannel < 0 || dstChannel >= dst.info.channels)
                    throw new ArgumentOutOfRangeException(nameof(dstChannel));

                if (src.info.width != dst.info.width
                    || src.info.height != dst.info.height
                    || src.info.bpp != dst.info.bpp
                    || src.rawMips.Count != dst.rawMips.Count)
                {
                    throw new InvalidOperationException(
                        $"{nameof(CopyChannel)} only works on textures of same size, bpp and mip count." +
                        $" Textures were {src.info.width}x{src.info.height}@{src.info.bpp},{src.rawMips.Count}mips and {dst.info.width}x{dst.info.height}@{dst.info.bpp},{dst.rawMips.Count}mips" +
                        $" ({src.name} and {dst.name})");
                }

                int width = src.info.width;
                int height = src.info.height;

                for (int mip = 0; mip < src.rawMips.Count; mip++)
                {
                    var ptrSrc = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(src.rawMips[mip]);
                    var ptrDst = (byte*)NativeArrayUnsafeUtility.GetUnsafePtr(dst.rawMips[mip]);

                    if (src.info.bpp == 8)
                    {
                        CopyChannelImpl(
                            width, height,
                            ptrSrc, ptrDst,
                            src.info.channels, dst.info.channels,
                            srcChannel, dstChannel
                        );
                    }
                    else if (src.info.bpp == 16)
                    {
                        CopyChannelImpl(
                            width, height,
                            (ushort*)ptrSrc, (ushort*)ptrDst,
                            src.info.channels, dst.info.channels,
                            srcChannel, dstChannel
                        );
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            $"Unsupported bpp for {nameof(CopyChannel)}: {src.info.bpp}");
                    }

                    width = math.max(1, width / 2);
                    height = math.max(1, height / 2);
                }
            }

            [BurstCompile]
            private static unsafe void CopyChannelImpl<T>(int width, int height, T* src, T* dst,
                int srcChannels, int dstChannels, int chSrc, int chDst)
                where T : unmanaged
            {
                // Pointers advance one pixel per step by each texture's own channel count. With
                // RGBA src, chSrc 2 and single-channel dst, it reads src[2], src[6], src[10] and
                // writes dst[0], dst[1], dst[2]. T is byte for 8-bit data and ushort for 16-bit
                // data.
                for (int _i = 0, _c = width * height; _i != _c; _i++)
                {
                    dst[chDst] = src[chSrc];
                    src += srcChannels;
                    dst += dstChannels;
                }
            }

            [BurstCompile]
            private static unsafe void SwapChannelsImpl<T>(int width, int height, T* a, T* b,
                int aChannels, int bChannels, int chA, int chB)
                where T : unmanaged
            {
                // Same walk as CopyChannelImpl, but the two selected channels trade values. With
                // a and b on the same buffer this swaps two channels of one texture.
                for (int _i = 0, _c = width * height; _i != _c; _i++)
                {
                    T tmp = a[chA];
                    a[chA] = b[chB];
                    b[chB] = tmp;
                    a += aChannels;
                    b += bChannels;
                }
            }

            /// <summary>
            /// Subtracts the floor, so negative inputs also give a value in [0, 1): -1.25 gives
            /// 0.75.
            /// </summary>
            private float FractionalPart(float input)
            {
                var ipart = (int)Math.Floor(input);
                return input - ipart;
            }

            private double FractionalPart(double input)
            {
                var ipart = (int)Math.Floor(input);
                return input - ipart;
            }

            /// <summary>
            /// Bounds come first and the value last, the reverse of Mathf.Clamp's order.
            /// </summary>
            private int Clamp(int min, int max, int value)
            {
                if (value < min)
                {
                    return min;
                }

                if (value > max)
                {
                    return max;
                }

                return value;
            }

            /// <summary>
            /// Out-of-range coordinates clamp to the nearest edge texel. Mip 0 is read as row-major
            /// 4-byte Color32 texels, so the data must be 8-bit RGBA for the result to match the
            /// image.
            /// </summary>
            public Color32 GetPixel(int x, int y)
            {
                x = Clamp(0, info.width - 1, x);
                y = Clamp(0, info.height - 1, y);
                var data = rawMips[0].Reinterpret<Color32>(sizeof(byte));
                return data[x + y * info.width];
            }

            /// <summary>
            /// x and y are normalized: 0 maps to the first texel and 1 to the last. Width 6 and x
            /// 0.3 give xS 1.5, texels 1 and 2, and weight 0.5. When xS is whole, floor and ceiling
            /// pick the same texel and the weight is 0.
            /// </summary>
            public Color32 GetPixelBilinear(double x, double y)
            {
                var xS = (info.width - 1) * x;
                var yS = (info.height - 1) * y;
                var x1 = (int)Math.Floor(xS);
                var x2 = (int)Math.Ceiling(xS);
                var y1 = (int)Math.Floor(yS);
                var y2 = (int)Math.Ceiling(yS);

                var colorBL = GetPixel(x1, y1);
                var colorBR = GetPixel(x2, y1);
                var colorTL = GetPixel(x1, y2);
                var colorTR = GetPixel(x2, y2);

                // Blends horizontally within the lower and upper rows first, then vertically
                // between the two results.
                var resultTop = Color32.Lerp(colorTL, colorTR, (float)FractionalPart(xS));
                var resultBottom = Color32.Lerp(colorBL, colorBR, (float)FractionalPart(xS));

                return Color32.Lerp(resultBottom, resultTop, (float)FractionalPart(yS));
            }

            #region Unity interop

            /// <summary>
            /// Built once by either conversion below and returned by later calls of either, with
            /// only the hide flags refreshed.
            /// </summary>
            private Texture2D m_CachedObject;

            /// <summary>
            /// Uploads every raw mip in rawFormat, with the level count passed explicitly. Filter
            /// and wrap are fixed to Trilinear and Clamp rather than taken from this texture's
            /// properties.
            /// </summary>
            public UnityEngine.Texture ToUnityTextureRaw(bool hideAndDontSave = true)
            {
                if (m_CachedObject != null)
                {
                    m_CachedObject.hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None;
                    return m_CachedObject;
                }

                var texture = new Texture2D(
                    info.width,
                    info.height,
                    rawFormat,
                    rawMips.Count,
                    TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate)
                {
                    name = name, hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None,
                    filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp
                };

                for (var i = 0; i < rawMips.Count; i++)
                {
                    texture.SetPixelData(rawMips[i], i);
                }

                texture.Apply(false);

                return m_CachedObject = texture;
            }

            public UnityEngine.Texture ToUnityTexture(bool hideAndDontSave = true)
            {
                // The fallback to the raw chain comes before the cache check, and a cached object
                // is returned whichever path built it.
                if (compressedMips == null || compressedMips.Count == 0)
                {
                    return ToUnityTextureRaw(hideAndDontSave);
                }

                if (m_CachedObject != null)
                {
                    m_CachedObject.hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None;
                    return m_CachedObject;
                }

                var texture = new Texture2D(
                    info.width,
                    info.height,
                    compressedFormat,
                    compressedMips.Count,
                    TextureCreationFlags.MipChain | TextureCreationFlags.DontInitializePixels | TextureCreationFlags.DontUploadUponCreate)
                {
                    name = name, hideFlags = hideAndDontSave ? HideFlags.HideAndDontSave : HideFlags.None,
                    filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Clamp
                };

                for (var i = 0; i < compressedMips.Count; i++)
                {
                    texture.SetPixelData(compressedMips[i], i);
                }

                texture.Apply(false);

                return m_CachedObject = texture;
            }

            #endregion
        }

        #endregion

        /// <summary>
        /// Each concrete importer supplies its default settings and an Import that turns the file
        /// at filePath into a Texture, receiving a report to write into.
        /// </summary>
        public abstract ISettings GetDefaultSettings();

        public abstract Texture Import(ISettings importSettings, string filePath, FileReport report);

        public string displayName => nameof(TextureImporter);

        /// <summary>
        /// Wraps the collected source asset in a TextureAsset tied to this importer; the last
        /// argument is true unless the settings mark an asset catalog import.
        /// </summary>
        public virtual IAsset CreateAsset(Settings settings, string name,
            SourceAssetCollector.Asset sourceAsset)
        {
            return new TextureAsset(name, sourceAsset, this, !settings.IsAssetCatalogImport());
        }
    }
}
