// Replaces the product's native library Colossal.AssetPipeline.Native: the array conversions of
// NativeMath (octahedral normals and tangents, float to half, dropped mantissa bits).
#include "Mesh.h"

#include <algorithm>
#include <cmath>
#include <cstring>

namespace
{
    // Octahedral map of a direction onto [-1, 1]^2.
    void Octahedral(const float* v, float& u, float& w)
    {
        float sum = std::fabs(v[0]) + std::fabs(v[1]) + std::fabs(v[2]);
        float x = sum > 0 ? v[0] / sum : 0, y = sum > 0 ? v[1] / sum : 0;
        if (v[2] < 0)
        {
            float ox = (1 - std::fabs(y)) * (x >= 0 ? 1.0f : -1.0f);
            float oy = (1 - std::fabs(x)) * (y >= 0 ? 1.0f : -1.0f);
            x = ox;
            y = oy;
        }
        u = x;
        w = y;
    }

    int16_t SNorm16(float v)
    {
        return (int16_t)std::lround(std::clamp(v, -1.0f, 1.0f) * 32767.0f);
    }

    uint16_t FloatToHalf(float value)
    {
        uint32_t f;
        memcpy(&f, &value, 4);
        uint32_t sign = (f >> 16) & 0x8000;
        uint32_t exponent = (f >> 23) & 0xff;
        uint32_t mantissa = f & 0x7fffff;
        if (exponent == 0xff) // infinity, NaN
            return (uint16_t)(sign | 0x7c00 | (mantissa ? 0x200 : 0));
        int e = (int)exponent - 127 + 15;
        if (e >= 31) // too large
            return (uint16_t)(sign | 0x7c00);
        if (e <= 0) // subnormal or zero
        {
            if (e < -10)
                return (uint16_t)sign;
            mantissa |= 0x800000;
            int shift = 14 - e;
            uint32_t half = mantissa >> shift;
            uint32_t rest = mantissa & ((1u << shift) - 1);
            uint32_t midpoint = 1u << (shift - 1);
            if (rest > midpoint || (rest == midpoint && (half & 1)))
                half++;
            return (uint16_t)(sign | half);
        }
        uint32_t half = sign | ((uint32_t)e << 10) | (mantissa >> 13);
        uint32_t rest = mantissa & 0x1fff;
        if (rest > 0x1000 || (rest == 0x1000 && (half & 1)))
            half++; // may carry into the exponent, which rounds up correctly
        return (uint16_t)half;
    }
}

// float3 normals into two SNorm16 a normal.
NATIVE_API void ArrayNormalsToOctahedral(const float* src, int32_t count, int16_t* dst)
{
    for (int32_t i = 0; i < count; i++)
    {
        float u, v;
        Octahedral(src + i * 3, u, v);
        dst[i * 2] = SNorm16(u);
        dst[i * 2 + 1] = SNorm16(v);
    }
}

// float4 tangents into 32 bits a tangent: bits 0-15 the first octahedral coordinate as UNorm16,
// bits 16-30 the second as UNorm15, bit 31 set when the bitangent sign (w) is negative.
NATIVE_API void ArrayTangentsToOctahedral(const float* src, int32_t count, uint32_t* dst)
{
    for (int32_t i = 0; i < count; i++)
    {
        float u, v;
        Octahedral(src + i * 4, u, v);
        uint32_t qu = (uint32_t)std::lround((std::clamp(u, -1.0f, 1.0f) * 0.5f + 0.5f) * 65535.0f);
        uint32_t qv = (uint32_t)std::lround((std::clamp(v, -1.0f, 1.0f) * 0.5f + 0.5f) * 32767.0f);
        dst[i] = qu | (qv << 16) | (src[i * 4 + 3] < 0 ? 0x80000000u : 0);
    }
}

// count elements of srcDim floats into dstDim halves; components past srcDim are zero.
NATIVE_API void ArrayFloatToHalf(const float* src, int32_t count, int32_t srcDim, uint16_t* dst, int32_t dstDim)
{
    for (int32_t i = 0; i < count; i++)
        for (int32_t c = 0; c < dstDim; c++)
            dst[i * dstDim + c] = c < srcDim ? FloatToHalf(src[i * srcDim + c]) : 0;
}

// Rounds away the lowest `bits` mantissa bits of each float, in place.
NATIVE_API void ArrayFloatDropMantissaBits(float* data, int32_t count, int32_t bits)
{
    bits = std::clamp(bits, 0, 23);
    if (bits == 0)
        return;
    uint32_t mask = ~((1u << bits) - 1);
    for (int32_t i = 0; i < count; i++)
    {
        uint32_t f;
        memcpy(&f, &data[i], 4);
        if (((f >> 23) & 0xff) == 0xff)
            continue;
        uint32_t rounded = (f + (1u << (bits - 1))) & mask;
        if (((rounded >> 23) & 0xff) == 0xff) // rounding must not reach infinity
            rounded = f & mask;
        memcpy(&data[i], &rounded, 4);
    }
}
