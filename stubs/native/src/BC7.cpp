// Replaces the product's native library Colossal.AssetPipeline.Native: a small BC7 block encoder
// (no served package has one). It writes every block in mode 6: one subset, RGBA endpoints of
// seven bits plus a p-bit each, and 4-bit indices. Endpoints come from the principal axis of the
// block's colours and are refined by least squares.
#include "BC7.h"

#include <algorithm>
#include <cmath>
#include <cstring>

namespace
{
    const int kWeights[16] = {0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64};

    struct Endpoint
    {
        int value[4]; // 8-bit values, as the decoder rebuilds them
        int q[4];     // 7-bit stored values
        int p;
    };

    // The nearest endpoint a 7-bit value and a shared p-bit can express; alpha counts more, so
    // that opaque and fully transparent endpoints stay exact.
    Endpoint Quantize(const float* c)
    {
        Endpoint best{};
        float bestError = 1e30f;
        for (int p = 0; p < 2; p++)
        {
            Endpoint e{};
            e.p = p;
            float error = 0;
            for (int i = 0; i < 4; i++)
            {
                int q = (int)std::lround((std::clamp(c[i], 0.0f, 255.0f) - p) / 2.0f);
                e.q[i] = std::clamp(q, 0, 127);
                e.value[i] = (e.q[i] << 1) | p;
                float d = e.value[i] - c[i];
                error += d * d * (i == 3 ? 8.0f : 1.0f);
            }
            if (error < bestError)
            {
                bestError = error;
                best = e;
            }
        }
        return best;
    }

    // Picks the nearest palette entry for every pixel; returns the squared error.
    float ChooseIndices(const uint8_t* rgba, const Endpoint& e0, const Endpoint& e1, int* indices)
    {
        int palette[16][4];
        for (int i = 0; i < 16; i++)
            for (int c = 0; c < 4; c++)
                palette[i][c] = ((64 - kWeights[i]) * e0.value[c] + kWeights[i] * e1.value[c] + 32) >> 6;
        float total = 0;
        for (int p = 0; p < 16; p++)
        {
            int bestError = 1 << 30;
            for (int i = 0; i < 16; i++)
            {
                int error = 0;
                for (int c = 0; c < 4; c++)
                {
                    int d = palette[i][c] - rgba[p * 4 + c];
                    error += d * d;
                }
                if (error < bestError)
                {
                    bestError = error;
                    indices[p] = i;
                }
            }
            total += (float)bestError;
        }
        return total;
    }

    // Least-squares endpoints for fixed indices; false when every pixel took the same weight.
    bool Refit(const uint8_t* rgba, const int* indices, float* c0, float* c1)
    {
        float aa = 0, ab = 0, bb = 0, ax[4] = {}, bx[4] = {};
        for (int p = 0; p < 16; p++)
        {
            float b = kWeights[indices[p]] / 64.0f;
            float a = 1 - b;
            aa += a * a;
            ab += a * b;
            bb += b * b;
            for (int c = 0; c < 4; c++)
            {
                ax[c] += a * rgba[p * 4 + c];
                bx[c] += b * rgba[p * 4 + c];
            }
        }
        float det = aa * bb - ab * ab;
        if (std::fabs(det) < 1e-6f)
            return false;
        for (int c = 0; c < 4; c++)
        {
            c0[c] = (ax[c] * bb - bx[c] * ab) / det;
            c1[c] = (bx[c] * aa - ax[c] * ab) / det;
        }
        return true;
    }

    struct BitWriter
    {
        uint8_t* out;
        int bit = 0;

        void Write(uint32_t value, int count)
        {
            for (int i = 0; i < count; i++, bit++)
                if (value & (1u << i))
                    out[bit >> 3] |= (uint8_t)(1u << (bit & 7));
        }
    };
}

void EncodeBC7Block(const uint8_t* rgba, uint8_t* block, int effort)
{
    // Principal axis of the colours through their mean, by power iteration.
    float mean[4] = {};
    for (int p = 0; p < 16; p++)
        for (int c = 0; c < 4; c++)
            mean[c] += rgba[p * 4 + c] / 16.0f;
    float cov[4][4] = {};
    for (int p = 0; p < 16; p++)
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                cov[i][j] += (rgba[p * 4 + i] - mean[i]) * (rgba[p * 4 + j] - mean[j]);
    float axis[4] = {1, 1, 1, 1};
    for (int iteration = 0; iteration < 8; iteration++)
    {
        float next[4] = {};
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                next[i] += cov[i][j] * axis[j];
        float length = std::sqrt(next[0] * next[0] + next[1] * next[1] + next[2] * next[2] + next[3] * next[3]);
        if (length < 1e-6f)
            break;
        for (int i = 0; i < 4; i++)
            axis[i] = next[i] / length;
    }
    float low = 0, high = 0;
    for (int p = 0; p < 16; p++)
    {
        float t = 0;
        for (int c = 0; c < 4; c++)
            t += (rgba[p * 4 + c] - mean[c]) * axis[c];
        low = std::min(low, t);
        high = std::max(high, t);
    }
    float c0[4], c1[4];
    for (int c = 0; c < 4; c++)
    {
        c0[c] = mean[c] + low * axis[c];
        c1[c] = mean[c] + high * axis[c];
    }

    Endpoint e0 = Quantize(c0), e1 = Quantize(c1);
    int indices[16];
    float error = ChooseIndices(rgba, e0, e1, indices);
    for (int pass = 0; pass < effort && error > 0; pass++)
    {
        int tryIndices[16];
        if (!Refit(rgba, indices, c0, c1))
            break;
        Endpoint t0 = Quantize(c0), t1 = Quantize(c1);
        float tryError = ChooseIndices(rgba, t0, t1, tryIndices);
        if (tryError >= error)
            break;
        e0 = t0;
        e1 = t1;
        error = tryError;
        memcpy(indices, tryIndices, sizeof(indices));
    }

    // The first pixel's index is stored without its top bit, so it must be below 8.
    if (indices[0] >= 8)
    {
        std::swap(e0, e1);
        for (int& index : indices)
            index = 15 - index;
    }

    memset(block, 0, 16);
    BitWriter writer{block};
    writer.Write(1u << 6, 7); // mode 6
    for (int c = 0; c < 4; c++)
    {
        writer.Write((uint32_t)e0.q[c], 7);
        writer.Write((uint32_t)e1.q[c], 7);
    }
    writer.Write((uint32_t)e0.p, 1);
    writer.Write((uint32_t)e1.p, 1);
    for (int p = 0; p < 16; p++)
        writer.Write((uint32_t)indices[p], p == 0 ? 3 : 4);
}
