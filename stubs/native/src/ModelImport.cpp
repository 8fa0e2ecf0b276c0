// Replaces the product's native library Colossal.AssetPipeline.Native: FBX scenes read from memory
// through libassimp (NativeModelImport.LoadFromMemory and the scene getters).
//
// Everything leaves in the engine's convention: left-handed (x mirrored, triangles flipped),
// scaled by ImportSettings.Scale, matrices column-major, quaternions x, y, z, w. One mesh comes
// out per FBX node that holds geometry, with one submesh per material.
#include "Mesh.h"

#include <assimp/Importer.hpp>
#include <assimp/config.h>
#include <assimp/postprocess.h>
#include <assimp/scene.h>

#include <algorithm>
#include <cmath>
#include <cstdlib>
#include <cstring>
#include <map>
#include <memory>

namespace
{
    // NativeModelImport.ImportSettings (bools marshal as 4 bytes)
    struct ImportSettings
    {
        double Scale;
        int32_t VertexColorsSRGB; // always false at the callers: colours stay as the file has them
        int32_t CalculateTangents;
        int32_t OptimizeForGpu;
        int32_t CharacterImport; // nothing differs here: every skin bone is kept in any case
        float AnimSampleRate;
    };

    struct SceneAnimDesc
    {
        int32_t nodeCount;
        int32_t sampleCount;
        float fps;
    };

    // Name is malloc'ed: the marshaller frees it.
    struct NodeAnimDesc
    {
        char* Name;
        int32_t Id;
        int32_t ParentId;
    };

    struct AnimTransformSample
    {
        float pos[3];
        float rot[4];
        float scale[3];
    };

    struct NodeAnim
    {
        std::string name;
        int32_t id;
        int32_t parentId;
        std::vector<AnimTransformSample> samples;
    };

    struct Scene
    {
        std::string error;
        std::vector<std::unique_ptr<Mesh>> meshes;
        std::vector<NodeAnim> anims;
        int32_t sampleCount = 0;
        float fps = 0;
        std::vector<int32_t> boneParents;
    };

    // The conversion into the engine's space: x mirrored and every length scaled.
    struct Converter
    {
        float scale;

        aiVector3D Point(const aiVector3D& v) const { return aiVector3D(-v.x * scale, v.y * scale, v.z * scale); }
        aiVector3D Direction(const aiVector3D& v) const { return aiVector3D(-v.x, v.y, v.z); }

        void Quaternion(const aiQuaternion& q, float* out) const
        {
            out[0] = q.x;
            out[1] = -q.y;
            out[2] = -q.z;
            out[3] = q.w;
        }

        // C * m * C^-1 with C = diag(-scale, scale, scale).
        aiMatrix4x4 Matrix(const aiMatrix4x4& m) const
        {
            const float sign[3] = {-1, 1, 1};
            aiMatrix4x4 r = m;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                    r[i][j] = m[i][j] * sign[i] * sign[j];
                r[i][3] = m[i][3] * sign[i] * scale;
            }
            return r;
        }

        void ColumnMajor(const aiMatrix4x4& m, float* out) const
        {
            aiMatrix4x4 c = Matrix(m);
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    out[col * 4 + row] = c[row][col];
        }

        void Decompose(const aiMatrix4x4& m, float* position, float* rotation, float* scaling) const
        {
            aiVector3D s, p;
            aiQuaternion q;
            Matrix(m).Decompose(s, q, p);
            position[0] = p.x;
            position[1] = p.y;
            position[2] = p.z;
            rotation[0] = q.x;
            rotation[1] = q.y;
            rotation[2] = q.z;
            rotation[3] = q.w;
            scaling[0] = s.x;
            scaling[1] = s.y;
            scaling[2] = s.z;
        }
    };

    struct Nodes
    {
        std::vector<const aiNode*> list; // depth-first, root first
        std::map<const aiNode*, int32_t> index;
        std::map<std::string, const aiNode*> byName;
        std::map<const aiNode*, aiMatrix4x4> global;

        void Add(const aiNode* node, const aiMatrix4x4& parent)
        {
            index[node] = (int32_t)list.size();
            list.push_back(node);
            byName.emplace(node->mName.C_Str(), node);
            global[node] = parent * node->mTransformation;
            for (unsigned i = 0; i < node->mNumChildren; i++)
                Add(node->mChildren[i], global[node]);
        }

        const aiNode* Find(const aiString& name) const
        {
            auto it = byName.find(name.C_Str());
            return it == byName.end() ? nullptr : it->second;
        }

        int32_t IndexOf(const aiNode* node) const
        {
            auto it = index.find(node);
            return it == index.end() ? -1 : it->second;
        }

        // Index in `members` (sorted node indices) of the nearest ancestor of node found there.
        int32_t ParentIn(const aiNode* node, const std::vector<int32_t>& members) const
        {
            for (const aiNode* p = node->mParent; p; p = p->mParent)
            {
                auto it = std::lower_bound(members.begin(), members.end(), IndexOf(p));
                if (it != members.end() && *it == IndexOf(p))
                    return (int32_t)(it - members.begin());
            }
            return -1;
        }
    };

    Attribute MakeAttribute(int32_t attribute, int32_t format, int32_t dimension, int32_t vertexCount)
    {
        Attribute a{attribute, format, dimension, {}};
        a.data.resize(a.stride() * vertexCount);
        return a;
    }

    std::string ShapeName(const aiAnimMesh* shape, unsigned index)
    {
        return shape->mName.length ? std::string(shape->mName.C_Str()) : "shape" + std::to_string(index);
    }

    std::unique_ptr<Mesh> BuildMesh(const aiScene* scene, const aiNode* node, const Nodes& nodes, const Converter& cv, const ImportSettings& settings)
    {
        auto mesh = std::make_unique<Mesh>();
        mesh->name = node->mName.C_Str();
        cv.ColumnMajor(nodes.global.at(node), mesh->transform);

        std::vector<const aiMesh*> parts;
        for (unsigned i = 0; i < node->mNumMeshes; i++)
            parts.push_back(scene->mMeshes[node->mMeshes[i]]);

        // What the parts hold between them decides the streams of the whole mesh.
        bool hasNormals = false, hasTangents = false, hasColors = false;
        int uvDimension[AI_MAX_NUMBER_OF_TEXTURECOORDS] = {};
        std::vector<int32_t> boneNodes;
        std::vector<std::string> shapeNames;
        int32_t vertexCount = 0;
        for (const aiMesh* part : parts)
        {
            vertexCount += (int32_t)part->mNumVertices;
            hasNormals |= part->HasNormals();
            hasTangents |= settings.CalculateTangents && part->HasTangentsAndBitangents();
            hasColors |= part->HasVertexColors(0);
            for (int k = 0; k < AI_MAX_NUMBER_OF_TEXTURECOORDS; k++)
                if (part->HasTextureCoords(k))
                    uvDimension[k] = std::max(uvDimension[k], (int)std::max(2u, part->mNumUVComponents[k]));
            for (unsigned b = 0; b < part->mNumBones; b++)
            {
                const aiNode* boneNode = nodes.Find(part->mBones[b]->mName);
                int32_t index = boneNode ? nodes.IndexOf(boneNode) : -1;
                if (index >= 0 && std::find(boneNodes.begin(), boneNodes.end(), index) == boneNodes.end())
                    boneNodes.push_back(index);
            }
            for (unsigned s = 0; s < part->mNumAnimMeshes; s++)
            {
                std::string name = ShapeName(part->mAnimMeshes[s], s);
                if (std::find(shapeNames.begin(), shapeNames.end(), name) == shapeNames.end())
                    shapeNames.push_back(name);
            }
        }
        std::sort(boneNodes.begin(), boneNodes.end());
        mesh->vertexCount = vertexCount;

        // Bones, parents before children; local transforms are relative to the parent bone.
        for (int32_t nodeIndex : boneNodes)
        {
            const aiNode* boneNode = nodes.list[nodeIndex];
            Bone bone;
            bone.name = boneNode->mName.C_Str();
            bone.id = nodeIndex;
            bone.parentIndex = nodes.ParentIn(boneNode, boneNodes);
            aiMatrix4x4 local = boneNode->mTransformation;
            if (bone.parentIndex >= 0)
                local = aiMatrix4x4(nodes.global.at(nodes.list[boneNodes[bone.parentIndex]])).Inverse() * nodes.global.at(boneNode);
            cv.Decompose(local, bone.position, bone.rotation, bone.scale);
            mesh->bones.push_back(bone);
        }
        mesh->rootBoneIndex = mesh->bones.empty() ? -1 : 0;

        Attribute position = MakeAttribute(kPosition, kFloat32, 3, vertexCount);
        Attribute normal = MakeAttribute(kNormal, kFloat32, 3, vertexCount);
        Attribute tangent = MakeAttribute(kTangent, kFloat32, 4, vertexCount);
        Attribute color = MakeAttribute(kColor, kFloat32, 4, vertexCount);
        std::vector<Attribute> uvs;
        for (int k = 0; k < AI_MAX_NUMBER_OF_TEXTURECOORDS; k++)
            uvs.push_back(MakeAttribute(kTexCoord0 + k, kFloat32, std::max(uvDimension[k], 1), uvDimension[k] ? vertexCount : 0));
        Attribute weights = MakeAttribute(kBlendWeight, kFloat32, 4, vertexCount);
        Attribute boneIndices = MakeAttribute(kBlendIndices, kUInt32, 4, vertexCount);
        for (const std::string& name : shapeNames)
            mesh->shapes.push_back({name, std::vector<BlendShapeDelta>(vertexCount)});

        float* pos = (float*)position.data.data();
        float* nrm = (float*)normal.data.data();
        float* tan = (float*)tangent.data.data();
        float* col = (float*)color.data.data();
        float* wgt = (float*)weights.data.data();
        uint32_t* bid = (uint32_t*)boneIndices.data.data();

        int32_t base = 0;
        for (const aiMesh* part : parts)
        {
            for (unsigned v = 0; v < part->mNumVertices; v++)
            {
                int32_t o = base + (int32_t)v;
                aiVector3D p = cv.Point(part->mVertices[v]);
                memcpy(pos + o * 3, &p, sizeof(float) * 3);
                if (part->HasNormals())
                {
                    aiVector3D n = cv.Direction(part->mNormals[v]);
                    memcpy(nrm + o * 3, &n, sizeof(float) * 3);
                    if (hasTangents && part->HasTangentsAndBitangents())
                    {
                        aiVector3D t = cv.Direction(part->mTangents[v]);
                        aiVector3D b = cv.Direction(part->mBitangents[v]);
                        memcpy(tan + o * 4, &t, sizeof(float) * 3);
                        tan[o * 4 + 3] = ((n ^ t) * b) < 0 ? -1.0f : 1.0f;
                    }
                }
                if (part->HasVertexColors(0))
                    memcpy(col + o * 4, &part->mColors[0][v], sizeof(float) * 4);
                else
                    std::fill(col + o * 4, col + o * 4 + 4, 1.0f);
                for (int k = 0; k < AI_MAX_NUMBER_OF_TEXTURECOORDS; k++)
                {
                    if (!part->HasTextureCoords(k))
                        continue;
                    float* uv = (float*)uvs[k].data.data() + o * uvDimension[k];
                    for (int c = 0; c < std::min(uvDimension[k], 3); c++)
                        uv[c] = part->mTextureCoords[k][v][c];
                }
            }

            for (unsigned f = 0; f < part->mNumFaces; f++)
            {
                const aiFace& face = part->mFaces[f];
                if (face.mNumIndices != 3)
                    continue;
                // The mirror turns the winding over, so two corners swap.
                mesh->indices.push_back(base + (int32_t)face.mIndices[0]);
                mesh->indices.push_back(base + (int32_t)face.mIndices[2]);
                mesh->indices.push_back(base + (int32_t)face.mIndices[1]);
            }
            int32_t start = mesh->subMeshes.empty() ? 0 : mesh->subMeshes.back().indexStart + mesh->subMeshes.back().indexCount;
            mesh->subMeshes.push_back({start, (int32_t)mesh->indices.size() - start});

            // Skin: the four largest influences of each vertex, summing to one.
            std::vector<std::vector<std::pair<float, uint32_t>>> influences(part->mNumVertices);
            for (unsigned b = 0; b < part->mNumBones; b++)
            {
                const aiBone* aiB = part->mBones[b];
                const aiNode* boneNode = nodes.Find(aiB->mName);
                if (!boneNode)
                    continue;
                uint32_t boneIndex = (uint32_t)(std::lower_bound(boneNodes.begin(), boneNodes.end(), nodes.IndexOf(boneNode)) - boneNodes.begin());
                cv.ColumnMajor(aiB->mOffsetMatrix, mesh->bones[boneIndex].bindpose);
                for (unsigned w = 0; w < aiB->mNumWeights; w++)
                    influences[aiB->mWeights[w].mVertexId].push_back({aiB->mWeights[w].mWeight, boneIndex});
            }
            for (unsigned v = 0; v < part->mNumVertices; v++)
            {
                auto& list = influences[v];
                std::sort(list.begin(), list.end(), [](const auto& a, const auto& b) { return a.first > b.first; });
                if (list.size() > 4)
                    list.resize(4);
                float sum = 0;
                for (const auto& i : list)
                    sum += i.first;
                for (size_t i = 0; i < list.size(); i++)
                {
                    wgt[(base + v) * 4 + i] = sum > 0 ? list[i].first / sum : 0;
                    bid[(base + v) * 4 + i] = list[i].second;
                }
            }

            // Blend shapes: the file holds whole shapes, the engine takes deltas.
            for (unsigned s = 0; s < part->mNumAnimMeshes; s++)
            {
                const aiAnimMesh* shape = part->mAnimMeshes[s];
                size_t shapeIndex = std::find(shapeNames.begin(), shapeNames.end(), ShapeName(shape, s)) - shapeNames.begin();
                BlendShapeDelta* deltas = mesh->shapes[shapeIndex].deltas.data() + base;
                for (unsigned v = 0; v < part->mNumVertices && v < shape->mNumVertices; v++)
                {
                    if (shape->HasPositions())
                    {
                        aiVector3D d = cv.Point(shape->mVertices[v] - part->mVertices[v]);
                        memcpy(deltas[v].position, &d, sizeof(float) * 3);
                    }
                    if (shape->HasNormals() && part->HasNormals())
                    {
                        aiVector3D d = cv.Direction(shape->mNormals[v] - part->mNormals[v]);
                        memcpy(deltas[v].normal, &d, sizeof(float) * 3);
                    }
                }
            }
            base += (int32_t)part->mNumVertices;
        }

        // Streams in the engine's order.
        mesh->attributes.push_back(std::move(position));
        if (hasNormals)
            mesh->attributes.push_back(std::move(normal));
        if (hasTangents)
            mesh->attributes.push_back(std::move(tangent));
        if (hasColors)
            mesh->attributes.push_back(std::move(color));
        for (int k = 0; k < AI_MAX_NUMBER_OF_TEXTURECOORDS; k++)
            if (uvDimension[k])
                mesh->attributes.push_back(std::move(uvs[k]));
        if (!boneNodes.empty())
        {
            mesh->attributes.push_back(std::move(weights));
            mesh->attributes.push_back(std::move(boneIndices));
        }

        if (settings.OptimizeForGpu)
        {
            std::vector<uint32_t> remap;
            mesh->OptimizeForGPU(remap);
        }
        return mesh;
    }

    template <typename Key>
    size_t KeyBefore(const Key* keys, unsigned count, double time)
    {
        size_t k = 0;
        while (k + 1 < count && keys[k + 1].mTime <= time)
            k++;
        return k;
    }

    aiVector3D SampleVector(const aiVectorKey* keys, unsigned count, double time, const aiVector3D& rest)
    {
        if (count == 0)
            return rest;
        size_t k = KeyBefore(keys, count, time);
        if (k + 1 >= count || time <= keys[k].mTime)
            return keys[k].mValue;
        float f = (float)((time - keys[k].mTime) / (keys[k + 1].mTime - keys[k].mTime));
        return keys[k].mValue + (keys[k + 1].mValue - keys[k].mValue) * f;
    }

    aiQuaternion SampleQuaternion(const aiQuatKey* keys, unsigned count, double time, const aiQuaternion& rest)
    {
        if (count == 0)
            return rest;
        size_t k = KeyBefore(keys, count, time);
        if (k + 1 >= count || time <= keys[k].mTime)
            return keys[k].mValue;
        float f = (float)((time - keys[k].mTime) / (keys[k + 1].mTime - keys[k].mTime));
        aiQuaternion q;
        aiQuaternion::Interpolate(q, keys[k].mValue, keys[k + 1].mValue, f);
        return q.Normalize();
    }

    // The first animation of the file, each animated node sampled at `rate` (the file's own
    // rate when the asked one is not positive).
    void SampleAnimation(const aiScene* scene, const Nodes& nodes, const Converter& cv, float askedRate, Scene& out)
    {
        if (scene->mNumAnimations == 0)
            return;
        const aiAnimation* anim = scene->mAnimations[0];
        double ticksPerSecond = anim->mTicksPerSecond > 0 ? anim->mTicksPerSecond : 25.0;
        out.fps = (float)ticksPerSecond;
        double rate = askedRate > 0 ? askedRate : ticksPerSecond;
        double seconds = anim->mDuration / ticksPerSecond;
        out.sampleCount = (int32_t)std::floor(seconds * rate + 0.5) + 1;

        for (unsigned c = 0; c < anim->mNumChannels; c++)
        {
            const aiNodeAnim* channel = anim->mChannels[c];
            const aiNode* node = nodes.Find(channel->mNodeName);
            NodeAnim nodeAnim;
            nodeAnim.name = channel->mNodeName.C_Str();
            nodeAnim.id = node ? nodes.IndexOf(node) : -1;
            nodeAnim.parentId = node && node->mParent ? nodes.IndexOf(node->mParent) : -1;

            aiVector3D restScale(1, 1, 1), restPosition;
            aiQuaternion restRotation;
            if (node)
                node->mTransformation.Decompose(restScale, restRotation, restPosition);

            for (int32_t i = 0; i < out.sampleCount; i++)
            {
                double time = i / rate * ticksPerSecond;
                AnimTransformSample sample;
                aiVector3D p = cv.Point(SampleVector(channel->mPositionKeys, channel->mNumPositionKeys, time, restPosition));
                aiVector3D s = SampleVector(channel->mScalingKeys, channel->mNumScalingKeys, time, restScale);
                memcpy(sample.pos, &p, sizeof(sample.pos));
                cv.Quaternion(SampleQuaternion(channel->mRotationKeys, channel->mNumRotationKeys, time, restRotation), sample.rot);
                memcpy(sample.scale, &s, sizeof(sample.scale));
                nodeAnim.samples.push_back(sample);
            }
            out.anims.push_back(std::move(nodeAnim));
        }
    }

    // The scene's bone hierarchy: the skin bones of every mesh, or the animated nodes when no
    // mesh is skinned; each entry holds the index of its nearest ancestor in the list, or -1.
    void BuildBoneHierarchy(const Nodes& nodes, Scene& out)
    {
        std::vector<int32_t> members;
        for (const auto& mesh : out.meshes)
            for (const Bone& bone : mesh->bones)
                members.push_back(bone.id);
        if (members.empty())
            for (const NodeAnim& anim : out.anims)
                if (anim.id >= 0)
                    members.push_back(anim.id);
        std::sort(members.begin(), members.end());
        members.erase(std::unique(members.begin(), members.end()), members.end());
        for (int32_t member : members)
            out.boneParents.push_back(nodes.ParentIn(nodes.list[member], members));
    }
}

NATIVE_API Scene* LoadFromMemory(const void* data, int32_t length, const ImportSettings* settings)
{
    Scene* out = new Scene();

    Assimp::Importer importer;
    importer.SetPropertyBool(AI_CONFIG_IMPORT_FBX_PRESERVE_PIVOTS, false);
    importer.SetPropertyBool(AI_CONFIG_IMPORT_REMOVE_EMPTY_BONES, false);
    importer.SetPropertyInteger(AI_CONFIG_PP_SBP_REMOVE, aiPrimitiveType_POINT | aiPrimitiveType_LINE);
    importer.SetPropertyInteger(AI_CONFIG_PP_LBW_MAX_WEIGHTS, 4);
    unsigned flags = aiProcess_Triangulate | aiProcess_JoinIdenticalVertices | aiProcess_SortByPType |
        aiProcess_GenSmoothNormals | aiProcess_LimitBoneWeights;
    if (settings->CalculateTangents)
        flags |= aiProcess_CalcTangentSpace;

    const aiScene* scene = importer.ReadFileFromMemory(data, (size_t)length, flags, "fbx");
    if (!scene)
    {
        out->error = importer.GetErrorString();
        if (out->error.empty())
            out->error = "the file could not be read as a model";
        return out;
    }

    Converter cv{(float)settings->Scale};
    Nodes nodes;
    nodes.Add(scene->mRootNode, aiMatrix4x4());
    for (const aiNode* node : nodes.list)
        if (node->mNumMeshes > 0)
            out->meshes.push_back(BuildMesh(scene, node, nodes, cv, *settings));
    SampleAnimation(scene, nodes, cv, settings->AnimSampleRate, *out);
    BuildBoneHierarchy(nodes, *out);
    return out;
}

NATIVE_API const char* GetErrorMessage(const Scene* scene)
{
    return scene->error.c_str();
}

NATIVE_API void Free(Scene* scene)
{
    delete scene;
}

NATIVE_API int32_t GetMeshCount(const Scene* scene)
{
    return (int32_t)scene->meshes.size();
}

NATIVE_API Mesh* GetMeshPtr(const Scene* scene, int32_t index)
{
    return scene->meshes[index].get();
}

NATIVE_API void GetSceneAnimDesc(const Scene* scene, SceneAnimDesc* desc)
{
    desc->nodeCount = (int32_t)scene->anims.size();
    desc->sampleCount = scene->sampleCount;
    desc->fps = scene->fps;
}

NATIVE_API void GetNodeAnimDesc(const Scene* scene, int32_t node, NodeAnimDesc* desc)
{
    const NodeAnim& anim = scene->anims[node];
    desc->Name = strdup(anim.name.c_str());
    desc->Id = anim.id;
    desc->ParentId = anim.parentId;
}

NATIVE_API void GetNodeAnimSamples(const Scene* scene, int32_t node, AnimTransformSample* samples)
{
    const NodeAnim& anim = scene->anims[node];
    memcpy(samples, anim.samples.data(), anim.samples.size() * sizeof(AnimTransformSample));
}

NATIVE_API int32_t GetBoneCount(const Scene* scene)
{
    return (int32_t)scene->boneParents.size();
}

NATIVE_API void GetHierarchyParentIndex(const Scene* scene, int32_t bone, int32_t* parentIndex)
{
    *parentIndex = scene->boneParents[bone];
}
