// Replaces the product's native library Colossal.AssetPipeline.Native: image files (PNG through
// stb_image, TIFF through libtiff), mip resizing through stb_image_resize and block compression
// (BC1 and BC5 through stb_dxt, BC7 through the encoder in BC7.cpp) for NativeTextures.
//
// Loaded images are always RGBA, rows bottom first (the engine's texture order).
#include "BC7.h"
#include "Mesh.h"

#include <stb_dxt.h>
#include <stb_image.h>
#include <stb_image_resize.h>
#include <tiffio.h>

#include <algorithm>
#include <cstring>
#include <vector>

namespace
{
    enum ImageFileFormat : int32_t
    {
        kFormatUnknown = 0,
        kFormatRaw = 1,
        kFormatPNG = 2,
        kFormatTIFF = 3,
    };

    enum LoadFlags : int32_t
    {
        kFlags_16Bits = 1,
    };

    enum BlockCompressionFormat : int32_t
    {
        kBCUnknown = 0,
        kBC1 = 1,
        kBC5 = 2,
        kBC7 = 3,
    };

    // NativeTextures.ImageFileInfo
    struct ImageFileInfo
    {
        int32_t width;
        int32_t height;
        int32_t channels;
        int32_t bpp;
        int32_t containsAlpha;
        int32_t fileFormatCompression;
        int32_t fileFormat;
    };

    bool IsTiff(const uint8_t* data, int32_t length)
    {
        return length >= 4 && ((data[0] == 'I' && data[1] == 'I' && data[2] == 42 && data[3] == 0) ||
                               (data[0] == 'M' && data[1] == 'M' && data[2] == 0 && data[3] == 42));
    }

    bool IsPng(const uint8_t* data, int32_t length)
    {
        static const uint8_t kSignature[8] = {0x89, 'P', 'N', 'G', '\r', '\n', 0x1a, '\n'};
        return length >= 8 && memcmp(data, kSignature, 8) == 0;
    }

    void FlipRows(uint8_t* pixels, int width, int height, int pixelSize)
    {
        std::vector<uint8_t> row((size_t)width * pixelSize);
        for (int y = 0; y < height / 2; y++)
        {
            uint8_t* a = pixels + (size_t)y * row.size();
            uint8_t* b = pixels + (size_t)(height - 1 - y) * row.size();
            memcpy(row.data(), a, row.size());
            memcpy(a, b, row.size());
            memcpy(b, row.data(), row.size());
        }
    }

    // libtiff over a buffer in memory.
    struct MemoryFile
    {
        const uint8_t* data;
        toff_t size;
        toff_t position;
    };

    tmsize_t TiffRead(thandle_t handle, void* buffer, tmsize_t size)
    {
        MemoryFile* file = (MemoryFile*)handle;
        tmsize_t count = (tmsize_t)std::min<toff_t>((toff_t)size, file->size - std::min(file->position, file->size));
        memcpy(buffer, file->data + file->position, (size_t)count);
        file->position += (toff_t)count;
        return count;
    }

    tmsize_t TiffWrite(thandle_t, void*, tmsize_t)
    {
        return 0;
    }

    toff_t TiffSeek(thandle_t handle, toff_t offset, int whence)
    {
        MemoryFile* file = (MemoryFile*)handle;
        if (whence == SEEK_CUR)
            offset += file->position;
        else if (whence == SEEK_END)
            offset += file->size;
        file->position = offset;
        return offset;
    }

    int TiffClose(thandle_t)
    {
        return 0;
    }

    toff_t TiffSize(thandle_t handle)
    {
        return ((MemoryFile*)handle)->size;
    }

    int TiffMap(thandle_t handle, void** base, toff_t* size)
    {
        MemoryFile* file = (MemoryFile*)handle;
        *base = (void*)file->data;
        *size = file->size;
        return 1;
    }

    void TiffUnmap(thandle_t, void*, toff_t)
    {
    }

    TIFF* OpenTiff(MemoryFile& file)
    {
        TIFFSetWarningHandler(nullptr);
        TIFFSetErrorHandler(nullptr);
        return TIFFClientOpen("memory", "r", (thandle_t)&file, TiffRead, TiffWrite, TiffSeek, TiffClose, TiffSize, TiffMap, TiffUnmap);
    }

    bool TiffInfo(TIFF* tif, ImageFileInfo* info)
    {
        uint32_t width = 0, height = 0;
        uint16_t bits = 8, samples = 1, compression = COMPRESSION_NONE, extraCount = 0;
        uint16_t* extra = nullptr;
        if (!TIFFGetField(tif, TIFFTAG_IMAGEWIDTH, &width) || !TIFFGetField(tif, TIFFTAG_IMAGELENGTH, &height))
            return false;
        TIFFGetFieldDefaulted(tif, TIFFTAG_BITSPERSAMPLE, &bits);
        TIFFGetFieldDefaulted(tif, TIFFTAG_SAMPLESPERPIXEL, &samples);
        TIFFGetFieldDefaulted(tif, TIFFTAG_COMPRESSION, &compression);
        TIFFGetFieldDefaulted(tif, TIFFTAG_EXTRASAMPLES, &extraCount, &extra);
        info->width = (int32_t)width;
        info->height = (int32_t)height;
        info->channels = 4;
        info->bpp = bits == 16 ? 16 : 8;
        info->containsAlpha = extraCount > 0 || samples == 2 || samples == 4 ? 1 : 0;
        info->fileFormatCompression = compression;
        info->fileFormat = kFormatTIFF;
        return true;
    }

    // Contiguous 8- or 16-bit grey or RGB(A) scanlines into RGBA of `outBits`, bottom row first;
    // alpha stays as stored. False for the layouts left to libtiff's RGBA reader.
    bool TiffLoadScanlines(TIFF* tif, const ImageFileInfo& info, int outBits, uint8_t* dst)
    {
        uint16_t bits = 8, samples = 1, planar = PLANARCONFIG_CONTIG, format = SAMPLEFORMAT_UINT, photometric = PHOTOMETRIC_MINISBLACK;
        TIFFGetFieldDefaulted(tif, TIFFTAG_BITSPERSAMPLE, &bits);
        TIFFGetFieldDefaulted(tif, TIFFTAG_SAMPLESPERPIXEL, &samples);
        TIFFGetFieldDefaulted(tif, TIFFTAG_PLANARCONFIG, &planar);
        TIFFGetFieldDefaulted(tif, TIFFTAG_SAMPLEFORMAT, &format);
        TIFFGetField(tif, TIFFTAG_PHOTOMETRIC, &photometric);
        bool grey = photometric == PHOTOMETRIC_MINISBLACK && samples <= 2;
        bool rgb = photometric == PHOTOMETRIC_RGB && (samples == 3 || samples == 4);
        if (TIFFIsTiled(tif) || planar != PLANARCONFIG_CONTIG || format != SAMPLEFORMAT_UINT || (bits != 8 && bits != 16) || !(grey || rgb))
            return false;
        std::vector<uint8_t> line((size_t)TIFFScanlineSize(tif));
        for (int y = 0; y < info.height; y++)
        {
            if (TIFFReadScanline(tif, line.data(), (uint32_t)y, 0) < 0)
                return false;
            size_t row = (size_t)(info.height - 1 - y) * info.width * 4;
            for (int x = 0; x < info.width; x++)
            {
                uint32_t in[4];
                for (int c = 0; c < samples; c++)
                {
                    size_t i = (size_t)x * samples + c;
                    in[c] = bits == 16 ? ((const uint16_t*)line.data())[i] : line[i];
                }
                uint32_t max = bits == 16 ? 0xffff : 0xff;
                uint32_t rgba[4] = {in[0], grey ? in[0] : in[1], grey ? in[0] : in[2], samples == 2 ? in[1] : samples == 4 ? in[3] : max};
                for (int c = 0; c < 4; c++)
                {
                    uint32_t v = rgba[c];
                    if (outBits == 16)
                        ((uint16_t*)dst)[row + (size_t)x * 4 + c] = (uint16_t)(bits == 16 ? v : v * 257);
                    else
                        dst[row + (size_t)x * 4 + c] = (uint8_t)(bits == 16 ? (v + 128) / 257 : v);
                }
            }
        }
        return true;
    }

    int32_t TiffLoad(const uint8_t* data, int32_t length, bool want16, uint8_t* dst, int32_t dstLength)
    {
        MemoryFile file{data, (toff_t)length, 0};
        TIFF* tif = OpenTiff(file);
        if (!tif)
            return 0;
        ImageFileInfo info{};
        int32_t written = 0;
        if (TiffInfo(tif, &info))
        {
            bool sixteen = want16 && info.bpp == 16;
            size_t pixels = (size_t)info.width * info.height;
            size_t size = pixels * 4 * (sixteen ? 2 : 1);
            if (size <= (size_t)dstLength)
            {
                if (TiffLoadScanlines(tif, info, sixteen ? 16 : 8, dst))
                {
                    written = (int32_t)size;
                }
                else
                {
                    // Other layouts (palette, YCbCr, tiles...) through libtiff's RGBA reader, which
                    // premultiplies unassociated alpha.
                    std::vector<uint32_t> raster(pixels);
                    if (TIFFReadRGBAImageOriented(tif, (uint32_t)info.width, (uint32_t)info.height, raster.data(), ORIENTATION_BOTLEFT, 0))
                    {
                        for (size_t i = 0; i < pixels; i++)
                        {
                            uint8_t rgba[4] = {(uint8_t)TIFFGetR(raster[i]), (uint8_t)TIFFGetG(raster[i]), (uint8_t)TIFFGetB(raster[i]), (uint8_t)TIFFGetA(raster[i])};
                            for (int c = 0; c < 4; c++)
                            {
                                if (sixteen)
                                    ((uint16_t*)dst)[i * 4 + c] = (uint16_t)(rgba[c] << 8 | rgba[c]);
                                else
                                    dst[i * 4 + c] = rgba[c];
                            }
                        }
                        written = (int32_t)size;
                    }
                }
            }
        }
        TIFFClose(tif);
        return written;
    }
}

NATIVE_API int32_t FileGetInfo(const uint8_t* data, int32_t length, ImageFileInfo* info)
{
    memset(info, 0, sizeof(*info));
    if (IsTiff(data, length))
    {
        MemoryFile file{data, (toff_t)length, 0};
        TIFF* tif = OpenTiff(file);
        if (!tif)
            return 0;
        bool ok = TiffInfo(tif, info);
        TIFFClose(tif);
        return ok ? 1 : 0;
    }

    int width, height, components;
    if (!stbi_info_from_memory(data, length, &width, &height, &components))
        return 0;
    info->width = width;
    info->height = height;
    info->channels = 4;
    info->bpp = stbi_is_16_bit_from_memory(data, length) ? 16 : 8;
    info->containsAlpha = components == 2 || components == 4 ? 1 : 0;
    info->fileFormat = IsPng(data, length) ? kFormatPNG : kFormatUnknown;
    return 1;
}

// RGBA, 8 bits a channel, or the file's 16 bits with kFlags_16Bits; returns the bytes written.
NATIVE_API int32_t FileLoad(const uint8_t* data, int32_t length, int32_t flags, uint8_t* dst, int32_t dstLength)
{
    bool want16 = (flags & kFlags_16Bits) != 0;
    if (IsTiff(data, length))
        return TiffLoad(data, length, want16, dst, dstLength);

    int width, height, components;
    bool sixteen = want16 && stbi_is_16_bit_from_memory(data, length);
    void* pixels = sixteen
        ? (void*)stbi_load_16_from_memory(data, length, &width, &height, &components, 4)
        : (void*)stbi_load_from_memory(data, length, &width, &height, &components, 4);
    if (!pixels)
        return 0;
    size_t size = (size_t)width * height * 4 * (sixteen ? 2 : 1);
    int32_t written = 0;
    if (size <= (size_t)dstLength)
    {
        memcpy(dst, pixels, size);
        FlipRows(dst, width, height, 4 * (sixteen ? 2 : 1));
        written = (int32_t)size;
    }
    stbi_image_free(pixels);
    return written;
}

// One mip step with a box filter: sRGB-correct when asked, edges clamped or wrapped, colour
// weighted by alpha when alpha is transparency.
NATIVE_API void ImageResize(const void* src, int32_t srcWidth, int32_t srcHeight, void* dst, int32_t dstWidth, int32_t dstHeight, int32_t channels, int32_t bpp, int32_t sRGB, int32_t wrapClamp, int32_t alphaIsTransparency)
{
    int alpha = channels == 4 ? 3 : channels == 2 ? 1 : STBIR_ALPHA_CHANNEL_NONE;
    int flags = alphaIsTransparency ? 0 : STBIR_FLAG_ALPHA_PREMULTIPLIED;
    stbir_edge edge = wrapClamp ? STBIR_EDGE_CLAMP : STBIR_EDGE_WRAP;
    stbir_colorspace space = sRGB ? STBIR_COLORSPACE_SRGB : STBIR_COLORSPACE_LINEAR;
    int pixelSize = channels * bpp / 8;
    if (bpp == 16)
        stbir_resize_uint16_generic((const uint16_t*)src, srcWidth, srcHeight, srcWidth * pixelSize, (uint16_t*)dst, dstWidth, dstHeight, dstWidth * pixelSize,
            channels, alpha, flags, edge, STBIR_FILTER_BOX, space, nullptr);
    else
        stbir_resize_uint8_generic((const uint8_t*)src, srcWidth, srcHeight, srcWidth * pixelSize, (uint8_t*)dst, dstWidth, dstHeight, dstWidth * pixelSize,
            channels, alpha, flags, edge, STBIR_FILTER_BOX, space, nullptr);
}

// RGBA8 into BC1 (8 bytes a block), BC5 (red and green, 16 bytes) or BC7 (16 bytes), blocks row
// by row; partial blocks at the edges repeat the last row and column. Returns 0 for another
// format.
NATIVE_API int32_t BlockCompress(const uint8_t* src, int32_t width, int32_t height, uint8_t* dst, int32_t format, int32_t flags, int32_t effort)
{
    (void)flags; // sRGB changes nothing in these encoders
    if (format != kBC1 && format != kBC5 && format != kBC7)
        return 0;
    int blocksX = (width + 3) / 4, blocksY = (height + 3) / 4;
    uint8_t pixels[64];
    for (int by = 0; by < blocksY; by++)
    {
        for (int bx = 0; bx < blocksX; bx++)
        {
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    int sx = std::min(bx * 4 + x, width - 1), sy = std::min(by * 4 + y, height - 1);
                    memcpy(pixels + (y * 4 + x) * 4, src + ((size_t)sy * width + sx) * 4, 4);
                }
            }
            if (format == kBC1)
            {
                stb_compress_dxt_block(dst, pixels, 0, effort > 0 ? STB_DXT_HIGHQUAL : STB_DXT_NORMAL);
                dst += 8;
            }
            else if (format == kBC5)
            {
                uint8_t rg[32];
                for (int i = 0; i < 16; i++)
                {
                    rg[i * 2] = pixels[i * 4];
                    rg[i * 2 + 1] = pixels[i * 4 + 1];
                }
                stb_compress_bc5_block(dst, rg);
                dst += 16;
            }
            else
            {
                EncodeBC7Block(pixels, dst, effort);
                dst += 16;
            }
        }
    }
    return 1;
}
