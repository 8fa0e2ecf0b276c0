// Replaces the product's native library Colossal.AssetPipeline.Native: the mesh container
// (NativeModelImport.CreateMesh and the mesh getters) and simplify, weld and GPU order through
// libmeshoptimizer.
#include "Mesh.h"

#include <meshoptimizer.h>

#include <cstdlib>
#include <cstring>

int FormatToSize(int32_t format)
{
    switch (format)
    {
        case kFloat32:
        case kUInt32:
        case kSInt32:
            return 4;
        case kFloat16:
        case kUNorm16:
        case kSNorm16:
        case kUInt16:
        case kSInt16:
            return 2;
        default:
            return 1;
    }
}

void Mesh::RemapVertices(const std::vector<uint32_t>& remap, size_t newCount)
{
    for (Attribute& attribute : attributes)
    {
        std::vector<uint8_t> data(newCount * attribute.stride());
        meshopt_remapVertexBuffer(data.data(), attribute.data.data(), vertexCount, attribute.stride(), remap.data());
        attribute.data.swap(data);
    }
    for (BlendShape& shape : shapes)
    {
        std::vector<BlendShapeDelta> deltas(newCount);
        meshopt_remapVertexBuffer(deltas.data(), shape.deltas.data(), vertexCount, sizeof(BlendShapeDelta), remap.data());
        shape.deltas.swap(deltas);
    }
    meshopt_remapIndexBuffer((uint32_t*)indices.data(), (const uint32_t*)indices.data(), indices.size(), remap.data());
    vertexCount = (int32_t)newCount;
}

void Mesh::OptimizeForGPU(std::vector<uint32_t>& remap)
{
    std::vector<uint32_t> source(indices.begin(), indices.end());
    std::vector<SubMeshDesc> ranges = subMeshes;
    if (ranges.empty())
        ranges.push_back({0, (int32_t)indices.size()});
    for (const SubMeshDesc& range : ranges)
        meshopt_optimizeVertexCache((uint32_t*)indices.data() + range.indexStart, source.data() + range.indexStart, range.indexCount, vertexCount);

    remap.resize(vertexCount);
    size_t count = meshopt_optimizeVertexFetchRemap(remap.data(), (const uint32_t*)indices.data(), indices.size(), vertexCount);
    RemapVertices(remap, count);
}

NATIVE_API Mesh* CreateMesh(int32_t vertexCount)
{
    Mesh* mesh = new Mesh();
    mesh->vertexCount = vertexCount;
    return mesh;
}

NATIVE_API void FreeMesh(Mesh* mesh)
{
    delete mesh;
}

NATIVE_API void AddMeshVertexAttribute(Mesh* mesh, const AttributeData* data)
{
    Attribute attribute{data->attribute, data->format, data->dimension, {}};
    const uint8_t* source = (const uint8_t*)data->data;
    attribute.data.assign(source, source + attribute.stride() * mesh->vertexCount);
    mesh->attributes.push_back(std::move(attribute));
}

NATIVE_API void SetMeshIndices(Mesh* mesh, int32_t count, const int32_t* indices)
{
    mesh->indices.assign(indices, indices + count);
}

NATIVE_API void AddMeshSubMesh(Mesh* mesh, const SubMeshDesc* desc)
{
    mesh->subMeshes.push_back(*desc);
}

NATIVE_API void GetMeshDesc(const Mesh* mesh, MeshDesc* desc)
{
    desc->Name = strdup(mesh->name.c_str());
    desc->indexCount = (int32_t)mesh->indices.size();
    desc->vertexCount = mesh->vertexCount;
    desc->uniqueVertexCount = mesh->vertexCount;
    desc->attributesCount = (int32_t)mesh->attributes.size();
    desc->subMeshCount = (int32_t)mesh->subMeshes.size();
    desc->boneCount = (int32_t)mesh->bones.size();
    desc->rootBoneIndex = mesh->rootBoneIndex;
    desc->blendShapeCount = (int32_t)mesh->shapes.size();
}

NATIVE_API const int32_t* GetMeshIndexBufferPtr(const Mesh* mesh)
{
    return mesh->indices.data();
}

// Vertices are already unique, so each index names its own unique vertex.
NATIVE_API const int32_t* GetMeshVertexIndexBufferPtr(const Mesh* mesh)
{
    return mesh->indices.data();
}

NATIVE_API void GetMeshVertexAttribute(const Mesh* mesh, int32_t index, AttributeData* data)
{
    const Attribute& attribute = mesh->attributes[index];
    data->attribute = attribute.attribute;
    data->format = attribute.format;
    data->dimension = attribute.dimension;
    data->data = (void*)attribute.data.data();
}

NATIVE_API void GetMeshSubMesh(const Mesh* mesh, int32_t index, SubMeshDesc* desc)
{
    *desc = mesh->subMeshes[index];
}

NATIVE_API void GetMeshTransform(const Mesh* mesh, float* matrix)
{
    memcpy(matrix, mesh->transform, sizeof(mesh->transform));
}

NATIVE_API int32_t GetMeshBoneID(const Mesh* mesh, int32_t bone)
{
    return mesh->bones[bone].id;
}

NATIVE_API const char* GetMeshBoneName(const Mesh* mesh, int32_t bone)
{
    return mesh->bones[bone].name.c_str();
}

NATIVE_API void GetMeshBoneBindpose(const Mesh* mesh, int32_t bone, float* matrix)
{
    memcpy(matrix, mesh->bones[bone].bindpose, sizeof(float) * 16);
}

NATIVE_API void GetMeshBoneTransform(const Mesh* mesh, int32_t bone, float* position, float* rotation, float* scale, int32_t* parentIndex)
{
    const Bone& b = mesh->bones[bone];
    memcpy(position, b.position, sizeof(b.position));
    memcpy(rotation, b.rotation, sizeof(b.rotation));
    memcpy(scale, b.scale, sizeof(b.scale));
    *parentIndex = b.parentIndex;
}

NATIVE_API void GetMeshBlendShape(const Mesh* mesh, int32_t shape, BlendShapeDelta* deltas)
{
    memcpy(deltas, mesh->shapes[shape].deltas.data(), sizeof(BlendShapeDelta) * mesh->vertexCount);
}

NATIVE_API void GetMeshRawBlendShape(const Mesh* mesh, int32_t shape, BlendShapeDelta* deltas)
{
    memcpy(deltas, mesh->shapes[shape].deltas.data(), sizeof(BlendShapeDelta) * mesh->vertexCount);
}

// Simplifies the whole index buffer on the float3 positions; libmeshoptimizer 0.18 weighs no
// other attribute, so attributeWeights is taken and left unused. Returns the indices written.
NATIVE_API int32_t MeshSimplify(const Mesh* mesh, int32_t targetIndexCount, float targetError, const float* attributeWeights, int32_t sloppy, int32_t* outIndices)
{
    (void)attributeWeights;
    for (const Attribute& attribute : mesh->attributes)
    {
        if (attribute.attribute != kPosition || attribute.format != kFloat32 || attribute.dimension < 3)
            continue;
        const uint32_t* indices = (const uint32_t*)mesh->indices.data();
        const float* positions = (const float*)attribute.data.data();
        size_t count = sloppy
            ? meshopt_simplifySloppy((uint32_t*)outIndices, indices, mesh->indices.size(), positions, mesh->vertexCount, attribute.stride(), targetIndexCount, targetError, nullptr)
            : meshopt_simplify((uint32_t*)outIndices, indices, mesh->indices.size(), positions, mesh->vertexCount, attribute.stride(), targetIndexCount, targetError, 0, nullptr);
        return (int32_t)count;
    }
    return 0;
}

// Merges vertices equal in every stream and drops unreferenced ones; remap[old] = new or -1.
NATIVE_API void MeshWeldVertices(Mesh* mesh, int32_t* remapOut)
{
    std::vector<meshopt_Stream> streams;
    for (const Attribute& attribute : mesh->attributes)
        streams.push_back({attribute.data.data(), attribute.stride(), attribute.stride()});
    for (const BlendShape& shape : mesh->shapes)
        streams.push_back({shape.deltas.data(), sizeof(BlendShapeDelta), sizeof(BlendShapeDelta)});

    std::vector<uint32_t> remap(mesh->vertexCount);
    size_t count = meshopt_generateVertexRemapMulti(remap.data(), (const uint32_t*)mesh->indices.data(), mesh->indices.size(), mesh->vertexCount, streams.data(), streams.size());
    memcpy(remapOut, remap.data(), remap.size() * sizeof(uint32_t));
    mesh->RemapVertices(remap, count);
}

// Vertex cache order, then vertex fetch order, in place; remap[old] = new or -1.
NATIVE_API void MeshOptimizeForGPU(Mesh* mesh, int32_t* remapOut)
{
    std::vector<uint32_t> remap;
    mesh->OptimizeForGPU(remap);
    memcpy(remapOut, remap.data(), remap.size() * sizeof(uint32_t));
}
