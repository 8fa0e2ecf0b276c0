/*
 * Decodes a PNG or TIFF file into a raw pipeline texture, then applies the optional processing
 * steps chosen in ImportSettings. The file is read into a native buffer and the native image
 * library reports width, height, channels and bit depth. A second native call decodes the pixels
 * into a new buffer, which becomes the texture's first raw mip. Sampler settings are copied over,
 * then single-channel conversion, 16-bit enforcement, mip generation and block compression run in
 * that fixed order, each only when its flag is set.
 */
using System;
using System.IO;
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Native;
using Colossal.Json;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Profiling;
using UnityEngine;

namespace Colossal.AssetPipeline.Importers
{
    /// <summary>
    /// Imports common image formats as textures, that are similar in use to what can be used in Unity
    /// i.e. this same texture format can be loaded into a Texture2D using Texture2D.LoadRawTextureData
    /// </summary>
    [Extension(".png", ".tif", ".tiff")]
    public class DefaultTextureImporter : TextureImporter
    {
        /// <summary>
        /// Shared by every Import call, so all imports appear under a single profiler entry.
        /// </summary>
        private static readonly ProfilerMarker s_ProfImport = new ProfilerMarker($"{nameof(DefaultTextureImporter)}.Import");

        public struct ImportSettings : ISettings
        {
            public bool normalMap;
            public bool linearTexture;
            public bool computeMips;
            public bool singleChannel;
            public bool keep16Bit;
            public bool compressBC;
            public int compressionEffort;
            public FilterMode filterMode;
            public TextureWrapMode wrapMode;
            public int anisoLevel;
            public bool alphaIsTransparency;
            public NativeTextures.BlockCompressionFormat overrideCompressionFormat;

            /// <summary>
            /// Defaults describe an sRGB colour texture with mips, balanced block compression,
            /// bilinear clamped sampling and anisotropy 16.
            /// </summary>
            public static ImportSettings GetDefault()
            {
                return new ImportSettings()
                {
                    normalMap = false,
                    linearTexture = false,
                    computeMips = true,
                    singleChannel = false,
                    keep16Bit = false,
                    compressBC = true,
                    compressionEffort = NativeTextures.CompressionProfile.BALANCED,
                    overrideCompressionFormat = NativeTextures.BlockCompressionFormat.Default,
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                    anisoLevel = 16,
                    alphaIsTransparency = true,
                };
            }
        }

        public override ISettings GetDefaultSettings()
        {
            return ImportSettings.GetDefault();
        }

        /// <summary>
        /// Unboxes the generic settings into ImportSettings; settings of any other struct type make
        /// the cast throw InvalidCastException.
        /// </summary>
        public override Texture Import(ISettings importSettings, string filePath, FileReport report = null)
        {
            return Import((ImportSettings)importSettings, filePath, report);
        }

        public unsafe Texture Import(ImportSettings importSettings, string filePath, FileReport report = null)
        {
            using var scope = s_ProfImport.Auto();

            // The step is only recorded when a report is passed, and the settings are serialized
            // to JSON so the report shows exactly what was used.
            using var step = report?.AddImportStep($"Imported by {GetType().Name} [{displayName}] - " +
                $"Import settings: {importSettings.ToJSONString()}");
            using var file = AssetUtils.ReadFileIntoNativeArray(filePath);
            // Both cases are stopped here, before any native call sees the buffer.
            if (!file.IsCreated || file.Length == 0)
                throw new ModelImportException($"Texture file {filePath} not found or is empty");
            
            // Only plain colour textures are flagged sRGB; setting either linearTexture or
            // normalMap makes the data linear.
            var isSRGB = !importSettings.linearTexture && !importSettings.normalMap;
            var outputTexture = new Texture(Path.GetFileNameWithoutExtension(filePath), filePath, file.Length, isSRGB);
            outputTexture.normalMap = importSettings.normalMap;

            NativeTextures.ImageFileInfo imgInfo;
            if (NativeTextures.FileGetInfo(
                (IntPtr)file.GetUnsafeReadOnlyPtr(),
                file.Length,
                out imgInfo) == 0)
            {
                throw new TextureImportException($"Failed to load image info from {filePath} in FileGetInfo");
            }

            outputTexture.info = imgInfo;

            // With keep16Bit off, a 16-bit source is sized at 8 bits per channel here, and
            // FileLoad is called without the 16-bit flag, so the buffer size and the decode
            // request agree.
            if (!importSettings.keep16Bit)
                outputTexture.info.bpp = 8;

            // Example: a 1024x1024 four-channel image needs 1024*1024*4*1 = 4,194,304 bytes at 8
            // bpp, or twice that when keep16Bit keeps a 16 bpp source.
            int sizeOutput = outputTexture.info.width * outputTexture.info.height * outputTexture.info.channels * (outputTexture.info.bpp / 8);

            // Persistent because the buffer outlives this call: on success it is handed to the
            // texture's rawMips rather than disposed here.
            var image = new NativeArray<byte>(sizeOutput, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            int bytesRead = NativeTextures.FileLoad(
                (IntPtr)file.GetUnsafeReadOnlyPtr(),
                file.Length,
                importSettings.keep16Bit ? NativeTextures.LoadFlags.kFlags_16Bits : 0,
                (IntPtr)image.GetUnsafeReadOnlyPtr(),
                image.Length);
            // FileLoad must fill the whole buffer. A short count is treated as failure, and the
            // buffer is disposed before throwing so it is not leaked.
            if (bytesRead != image.Length)
            {
                image.Dispose();
                throw new TextureImportException($"Failed to load image info from {filePath} in FileLoad");
            }

            outputTexture.rawMips.Add(image);

            outputTexture.filterMode = importSettings.filterMode;
            outputTexture.wrapMode = importSettings.wrapMode;
            outputTexture.anisoLevel = importSettings.anisoLevel;

            // Channel and bit-depth changes run before mip generation and compression, so those
            // later steps see the final pixel layout.
            if (importSettings.singleChannel)
                outputTexture.ConvertToSingleChannel();
            if (importSettings.keep16Bit)
                outputTexture.Ensure16BitsPerChannel();

            // The clamp flag for mip filtering comes from the wrap mode.
            if (importSettings.computeMips)
                outputTexture.ComputeMips(
                    wrapClamp: importSettings.wrapMode == TextureWrapMode.Clamp,
                    alphaIsTransparency: importSettings.alphaIsTransparency
                    );

            // Compression comes last, on the texture as all earlier steps left it.
            if (importSettings.compressBC)
                outputTexture.CompressBC(importSettings.compressionEffort, importSettings.overrideCompressionFormat);


            return outputTexture;
        }
    }
}
