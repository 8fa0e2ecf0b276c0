// Replaces the product's native library Colossal.AssetPipeline.Native: the mesh container shared by
// the FBX import and the mesh tools, and the plain structs the managed binding passes.
#pragma once

#include <cstdint>
#include <string>
#include <vector>

#define NATIVE_API extern "C" __attribute__((visibility("default")))

// UnityEngine.Rendering.VertexAttribute
enum VertexAttribute : int32_t
{
    kPosition = 0,
    kNormal = 1,
    kTangent = 2,
    kColor = 3,
    kTexCoord0 = 4,
    kBlendWeight = 12,
    kBlendIndices = 13,
};

// UnityEngine.Rendering.VertexAttributeFormat
enum VertexAttributeFormat : int32_t
{
    kFloat32 = 0,
    kFloat16 = 1,
    kUNorm8 = 2,
    kSNorm8 = 3,
    kUNorm16 = 4,
    kSNorm16 = 5,
    kUInt8 = 6,
    kSInt8 = 7,
    kUInt16 = 8,
    kSInt16 = 9,
    kUInt32 = 10,
    kSInt32 = 11,
};

int FormatToSize(int32_t format);

// NativeModelImport.AttributeData: one non-interleaved stream.
struct AttributeData
{
    int32_t attribute;
    int32_t format;
    int32_t dimension;
    void* data;
};

// NativeModelImport.SubMeshDesc
struct SubMeshDesc
{
    int32_t indexStart;
    int32_t indexCount;
};

// NativeModelImport.MeshDesc (Name is malloc'ed: the marshaller frees it)
struct MeshDesc
{
    char* Name;
    int32_t indexCount;
    int32_t vertexCount;
    int32_t uniqueVertexCount;
    int32_t attributesCount;
    int32_t subMeshCount;
    int32_t boneCount;
    int32_t rootBoneIndex;
    int32_t blendShapeCount;
};

// NativeModelImport.BlendShapeDelta
struct BlendShapeDelta
{
    float position[3];
    float normal[3];
};

// Matrices are column-major (UnityEngine.Matrix4x4 memory order), quaternions x, y, z, w.
struct Bone
{
    std::string name;
    int32_t id = 0;
    float bindpose[16] = {};
    float position[3] = {};
    float rotation[4] = {0, 0, 0, 1};
    float scale[3] = {1, 1, 1};
    int32_t parentIndex = -1;
};

struct Attribute
{
    int32_t attribute;
    int32_t format;
    int32_t dimension;
    std::vector<uint8_t> data;

    size_t stride() const { return (size_t)FormatToSize(format) * dimension; }
};

struct BlendShape
{
    std::string name;
    std::vector<BlendShapeDelta> deltas; // one a vertex
};

struct Mesh
{
    std::string name;
    int32_t vertexCount = 0;
    std::vector<Attribute> attributes;
    std::vector<int32_t> indices;
    std::vector<SubMeshDesc> subMeshes;
    std::vector<Bone> bones;
    int32_t rootBoneIndex = -1;
    std::vector<BlendShape> shapes;
    float transform[16] = {1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1};

    // Keeps the vertices remap[i] != ~0u, moving vertex i to remap[i]; newCount vertices remain.
    void RemapVertices(const std::vector<uint32_t>& remap, size_t newCount);
    // Vertex cache order per submesh, then vertex fetch order; remap[old] = new or ~0u.
    void OptimizeForGPU(std::vector<uint32_t>& remap);
};
