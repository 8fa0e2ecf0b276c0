// Replaces the product's native library Colossal.AssetPipeline.Native: a small BC7 block encoder
// (no served package has one).
#pragma once

#include <cstdint>

// Encodes 16 RGBA8 pixels (row by row) into one 16-byte BC7 block in mode 6. `effort` is the
// number of endpoint refinement passes after the first fit.
void EncodeBC7Block(const uint8_t* rgba, uint8_t* block, int effort);
