/*
 * Finds window geometry in each imported model, groups it into floors and rooms, and bakes
 * per-vertex interior-mapping data into the mesh. Execute picks a bake mode from the settings and
 * runs it on each sub-model. Each mode calls BuildWindowsAndRooms: connected triangles become
 * islands, islands become windows, windows are grouped into floors, merged and split, and then
 * merged into rooms. Each bake then walks the rooms by facing bit and, through UpdateUVs, writes a
 * packed room code into the vertex colour and window- and room-relative coordinates into a UV
 * channel. Depending on the mode it also writes per-vertex rotations or replaces the normals and
 * tangents.
 */
using static Colossal.AssetPipeline.Diagnostic.Report;
using Colossal.AssetPipeline.Importers;
using Colossal.Json;
using Colossal.Logging;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using static Unity.Mathematics.math;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    /// <summary>
    /// Runs with priority 0, and ShouldExecute accepts every model, so each model imported with
    /// this post-processor is baked.
    /// </summary>
    public class WindowsPostProcessor : IModelPostProcessor, ISettingable
    {
        /// <summary>
        /// Chooses what the bake writes besides colours. TangentSpace writes coordinates into
        /// TexCoord0 only. WindowSpace also stores a per-vertex rotation in TexCoord3.
        /// OverrideTangent replaces vertex normals and tangents with those of the window.
        /// </summary>
        public enum BakeMode
        {
            TangentSpace,
            WindowSpace,
            OverrideTangent
        }

        /// <summary>
        /// Settings read by Execute. floorHeight is passed down to the floor slicing and merging,
        /// and maxWindowDistance to room merging.
        /// </summary>
        public struct PostProcessSettings : ISettings
        {
            public BakeMode bakeMode;
            public float floorHeight;
            public float maxWindowDistance;

            /// <summary>
            /// WindowSpace, a floor height of 3 and a window distance of 2 are what
            /// GetDefaultSettings returns.
            /// </summary>
            public static PostProcessSettings GetDefault()
            {
                return new PostProcessSettings
                {
                    bakeMode = BakeMode.WindowSpace,
                    floorHeight = 3f,
                    maxWindowDistance = 2f
                };
            }
        }

        /// <summary>
        /// Holds the same three kinds of lists that BuildWindowsAndRooms fills: windows, rooms and
        /// floors.
        /// </summary>
        public struct DebugData
        {
            public List<Window> Windows;
            public List<Room> Rooms;
            public List<Floor> Floors;
        }

        public int priority => 0;

        /// <summary>
        /// The marker's Auto scope in Execute covers the whole bake, including every sub-model.
        /// </summary>
        private static readonly Unity.Profiling.ProfilerMarker s_ProfExecute = new("WindowsPostProcessor.Execute");

        public ISettings GetDefaultSettings()
        {
            return PostProcessSettings.GetDefault();
        }

        public bool ShouldExecute(Context context, ModelAsset model)
        {
            return true;
        }


        public void Execute(Context context, ModelAsset model, FileReport report)
        {
            // The settings are unboxed to PostProcessSettings, so a settings object of any other
            // type makes this cast throw.
            Execute((PostProcessSettings)context.settings, model, report);
        }

        private void Execute(PostProcessSettings settings, ModelAsset model, FileReport report)
        {
            using var profScope = s_ProfExecute.Auto();
            // The import step records this post-processor and its settings as pretty-printed JSON,
            // and it is disposed when the bake finishes.
            using (report.AddImportStep("Post processed by " + PPUtils.GetPostProcessorString(GetType(), true) +
                $" - Import settings: {settings.ToJSONString(EncodeOptions.PrettyPrint | EncodeOptions.EnforceHierarchyOrder)}"))
            {
                // These lists are reused for every model; BuildWindowsAndRooms clears them first, so
                // a model only gets its own windows, rooms and floors.
                var dataDebug = new List<Window>();
                var roomResult = new List<Room>();
                var floors = new List<Floor>();
                // Only the first index buffer of each sub-model is read, because subMesh stays 0
                // for every call.
                int subMesh = 0;
                float floorHeight = settings.floorHeight;
                float maxWindowDistance = settings.maxWindowDistance;
                switch (settings.bakeMode)
                {
                    case BakeMode.WindowSpace:
                        foreach (var asset in model.instance.models)
                            BakeInteriorWindows_WindowSpace(asset, subMesh, floorHeight, maxWindowDistance, dataDebug, roomResult, floors);
                        break;
                    case BakeMode.OverrideTangent:
                        foreach (var asset in model.instance.models)
                            BakeInteriorWindows_WindowSpaceOverride(asset, subMesh, floorHeight, maxWindowDistance, dataDebug, roomResult, floors);
                        break;
                    // An enum value outside the three named ones falls through to the
                    // tangent-space bake.
                    default:
                    case BakeMode.TangentSpace:
                        foreach (var asset in model.instance.models)
                            BakeInteriorWindows_Tangent(asset, subMesh, floorHeight, maxWindowDistance, dataDebug, roomResult, floors);
                        break;

                }
            }
        }

        /// <summary>
        /// Packs the facing into bits 24 and up, roomId from bit 16, and Index modulo 65535 in the
        /// low bits. For example, Encode(2, 3, 5) gives 0x02030005, which FromInt turns into the
        /// colour R=5, G=0, B=3, A=2.
        /// </summary>
        static int Encode(int Facing, int roomId, int Index) => (Facing << 24) | ((roomId) << 16) | (Index % 65535);

        /// <summary>
        /// Builds one Triangle per index triple and links triangles that share a vertex index.
        /// Vertices that sit at the same position but have different indices, such as at hard
        /// edges, do not connect triangles.
        /// </summary>
        static void ExtractTriangles(List<Triangle> triangles, ReadOnlySpan<float3> vertices, ReadOnlySpan<int> indices)
        {
            // Maps each vertex index to the positions in triangles of every triangle that uses it.
            Dictionary<int, List<int>> neighbour_refs = new Dictionary<int, List<int>>();
            triangles.Capacity = indices.Length / 3;

            for (int i = 0; i < indices.Length; i += 3)
            {
                // curr is the position the new triangle takes in the list. The map stores
                // positions rather than the objects themselves.
                int curr = triangles.Count;
                triangles.Add(new Triangle(i, indices, vertices));

                for (int j = 0; j < 3; j++)
                {
                    int v = indices[i + j];

                    List<int> list;
                    if (neighbour_refs.TryGetValue(v, out list))
                        list.Add(curr);
                    else
                    {
                        list = new List<int>();
                        list.Add(curr);
                        neighbour_refs[v] = list;
                    }
                }
            }

            // For each vertex used by more than one triangle, the first triangle listed for it is
            // linked to each later one. Pairs among the later triangles are not linked directly
            // here.
            foreach (var tris in neighbour_refs)
            {
                if (tris.Value.Count > 1)
                {
                    var tri = triangles[tris.Value[0]];
                    for (int i = 1; i < tris.Value.Count; i++)
                    {
                        tri.AddNeighbour(triangles[tris.Value[i]]);
                    }
                }
            }
        }

        /// <summary>
        /// Each island gathers the triangles reached by RecursiveAdd from a seed triangle, over the
        /// neighbour links made in ExtractTriangles.
        /// </summary>
        static void GenerateTrianglesAndIslands(ReadOnlySpan<float3> vertices, ReadOnlySpan<int> indices, out List<Triangle> triangles, out List<Island> islands)
        {
            triangles = new List<Triangle>();
            islands = new List<Island>();

            ExtractTriangles(triangles, vertices, indices);

            foreach (var tr in triangles)
            {
                // A triangle starts a new island only if its added flag is still false when the
                // loop reaches it.
                if (tr.added == false)
                {
                    Island island = new Island();
                    island.RecursiveAdd(tr);
                    islands.Add(island);
                }
            }
        }

        /// <summary>
        /// Groups windows into floors in three merge passes over Slice objects. It then writes one
        /// Floor per surviving slice and stores that floor's index on each of its windows.
        /// </summary>
        static void ExtractFloors(List<Window> windows, List<Floor> outFloors, float floorHeight)
        {
            List<Slice> floors = new List<Slice>();

            foreach (var window in windows)
                floors.Add(new Slice(window));

            floors.Sort();
            // conservative merge
            // floors are sorted smallest to largest
            // So, if I have accepted a target, there are no edge cases
            // where a smaller floor (after the current index) would fit inside
            // any of the accepted targets, as the Source is always the largest
            // of the two
            // so, I only need to check floors before the current index
            for (int i = floors.Count - 1; i >= 0; i--)
            {
                Slice source = floors[i];
                for (int j = 0; j < i; j++)
                {
                    Slice target = floors[j];
                    if (target.ConservativeMerge(source, floorHeight))
                    {
                        floors.RemoveAt(i);
                        break;
                    }
                }
            }

            int oldCount = floors.Count;
            // can't do a removeat loop, since the order matters
            // for the merge result, but this doesn't need the existing order
            var score_list = new List<ScoredSlice>();
            // Scores every pair (j, i) with j below i among the surviving slices. Only pairs whose
            // score passes Within(20) are kept for merging.
            for (int i = oldCount - 1; i >= 0; i--)
            {
                var source = floors[i];
                for (int j = 0; j < i; j++)
                {
                    var score = new ScoredSlice(floors[j], source);
                    if (score.Within(20))
                        score_list.Add(score);
                }
            }

            // The pairs are merged in the order given by ScoredSlice's comparison, not in list
            // order. This is why the merges are collected first instead of being done while
            // scanning.
            score_list.Sort();

            foreach (var score in score_list)
            {
                score.Target.Merge(score.Source, floorHeight);
            }
            // Slices left with no windows after the scored merges are dropped before the last
            // pass.
            floors.RemoveAll((item) => item.Windows.Count == 0);

            // second attempt
            // window merging should affect floor merging
            // in particular for building groups that may have
            // more connection after window merging
            for (int i = floors.Count - 1; i >= 0; i--)
            {
                var source = floors[i];
                for (int j = 0; j < i; j++)
                {
                    var target = floors[j];
                    if (target.Merge(source, floorHeight))
                    {
                        floors.RemoveAt(i);
                        break;
                    }
                }
            }

            // window.floor matches the index in outFloors only because BuildWindowsAndRooms clears
            // that list before it is filled.
            for (int i = 0; i < floors.Count; i++)
            {
                var floor = new Floor(floors[i].FloorBounds);
                outFloors.Add(floor);
                foreach (var window in floors[i].Windows)
                {
                    window.floor = i;
                }
            }
        }

        /// <summary>
        /// Turns islands into windows in this order: one window per island, floors from those
        /// unmerged windows, a room from the UVs, merging, normals, then splitting. Floors are
        /// therefore computed before windows are merged.
        /// </summary>
        static void BuildWindows(List<Window> windows, List<Floor> floors, List<Island> islands, ReadOnlySpan<int> indices,
            ReadOnlySpan<float3> normals, ReadOnlySpan<float3> vertices, ReadOnlySpan<float2> uvs, float floorHeight)
        {
            foreach (var island in islands)
            {
                var window = new Window();
                window.AddIsland(island);
                windows.Add(window);
            }

            ExtractFloors(windows, floors, floorHeight);

            foreach (var window in windows)
            {
                window.DetermineRoom(uvs, indices);
            }

            // Uses the same backward pattern as the floor passes. Each window is merged into the
            // first earlier window whose Merge returns true, and it is then removed.
            for (int i = windows.Count - 1; i >= 0; i--)
            {
                var source = windows[i];
                for (int j = 0; j < i; j++)
                {
                    if (windows[j].Merge(source))
                    {
                        windows.RemoveAt(i);
                        break;
                    }
                }
            }

            // Normals and tangents are computed on the merged windows before Split, which is given
            // the same indices and normals.
            foreach (var window in windows)
            {
                window.CalculateNormalTangent(indices, normals, vertices);
            }

            int count = windows.Count;
            var innerWindows = new List<Window>();
            // Windows whose Split returns a list are replaced by its pieces. The pieces are kept
            // in innerWindows, so this loop, which only covers the first count entries, does not
            // split them again.
            for (int i = count - 1; i >= 0; i--)
            {
                List<Window> inner = windows[i].Split(indices, normals);
                if (inner != null)
                {
                    innerWindows.AddRange(inner);
                    windows.RemoveAt(i);
                }
            }

            // The split pieces get their own normal and tangent before they are appended to the
            // end of windows.
            foreach (var window in innerWindows)
            {
                window.CalculateNormalTangent(indices, normals, vertices);
            }
            windows.AddRange(innerWindows);
        }

        /// <summary>
        /// Starts with one room per window, merges rooms within MaxWindowDistance using the
        /// backward pattern, and then numbers the rooms that remain.
        /// </summary>
        static void BuildRooms(List<Room> result, List<Window> windows, List<Floor> floors, float MaxWindowDistance)
        {
            foreach (var window in windows)
            {
                result.Add(new Room(window, floors));
            }

            for (int i = result.Count - 1; i >= 0; i--)
            {
                var source = result[i];
                for (int j = 0; j < i; j++)
                {
                    if (result[j].Merge(source, MaxWindowDistance, floors))
                    {
                        result.RemoveAt(i);
                        break;
                    }
                }
            }

            // A room's index is its final position in result. The bake loops count rooms in the
            // same order, so roomCount matches RoomIndex.
            for (int i = 0; i < result.Count; i++)
            {
                var room = result[i];
                room.RoomIndex = i;

                foreach (var kvp in room.WindowMap)
                {
                    // Entries in WindowMap can hold null lists; these are skipped.
                    if (kvp.Value == null) continue;

                    foreach (var item in kvp.Value)
                    {
                        item.roomIndex = i;
                    }
                }
            }
        }

        /// <summary>
        /// Splits an int into four bytes, from lowest to highest, as R, G, B and A. For example,
        /// 0x02030005 becomes (5, 0, 3, 2).
        /// </summary>
        private static Color32 FromInt(int value)
        {
            return new Color32((byte)(value & 255), (byte)((value >> 8) & 255), (byte)((value >> 16) & 255), (byte)((value >> 24) & 255));
        }

        /// <summary>
        /// Used by OverrideTangent. For each vertex of the window it writes the packed room code
        /// into the colour and, where the arrays exist, the window's normal and a tangent whose w
        /// is the up vector dotted with the normalized cross of tangent and normal.
        /// </summary>
        private static void UpdateUVs(Window window, int data, ReadOnlySpan<int> indices, NativeArray<Color32> colors, NativeArray<float3> vertices, NativeArray<float2> uvs,
           NativeArray<float3> windowNormals, NativeArray<float4> windowTangents, float3 tangent, float3 up, float3 normal, float3 center, float width, float height)
        {
            foreach (var tri in window.triangles)
            {
                for (int i = 0; i < 3; i++)
                {
                    var index = indices[tri.startIndex + i];
                    // Removes the offset along the normal, so position lies in the plane through
                    // center that faces the window.
                    float dist = Vector3.Dot(normal, vertices[index] - center);
                    float3 position = vertices[index] - center - (dist * normal);
                    var uv = new float4();
                    uv.x = 0;
                    // Dividing by 1.0001 times the size keeps the edges just inside 0 to 1. An
                    // offset of half the height gives 0.5 - 0.5/1.0001, which is about 0.00005.
                    uv.y = 0.5f - Vector3.Dot(up, position) / (height * 1.0001f);
                    uv.z = 0.5f + Vector3.Dot(tangent, position) / (width * 1.0001f);
                    uv.w = 0.5f - Vector3.Dot(up, position) / (height * 1.0001f);

                    // The horizontal coordinate is measured again from the window's own center and
                    // width, not from the room's.
                    dist = Vector3.Dot(normal, vertices[index] - window.center);
                    position = vertices[index] - window.center - (dist * normal);

                    uv.x = 0.5f + Vector3.Dot(window.tangent, position) / (window.width * 1.0001f);

                    if (windowNormals.IsCreated)
                        windowNormals[index] = window.normal;

                    if (windowTangents.IsCreated)
                        windowTangents[index] = new Vector4(window.tangent.x, window.tangent.y, window.tangent.z, Vector3.Dot(window.up, Vector3.Cross(window.tangent, window.normal).normalized));

                    colors[index] = FromInt(data);
                }
            }

        }

        /// <summary>
        /// Used by the TangentSpace and WindowSpace bakes. For each vertex of the window it writes
        /// the room code into the colour and a float4 into uvs. x and y come from the window's
        /// center, width and up vector; z comes from the room's center, tangent and width; w comes
        /// from the up vector, or from the rotation when one is stored.
        /// </summary>
        private static void UpdateUVs(Window window, int data, ReadOnlySpan<int> indices, NativeArray<Color32> colors, NativeArray<float3> vertices, NativeArray<float4> uvs,
            NativeArray<quaternion> windowRotation, float3 tangent, float3 up, float3 normal, float3 center, float width, float height)
        {
            float3 noYnormal = normal;
            // Normals whose up component is below 0.707, about cos 45°, are flattened to
            // horizontal. Offsets on walls are then removed only sideways, and vertex height stays
            // in the projection. Normals that point more steeply up keep their full direction.
            if (Vector3.Dot(Vector3.up, normal) < 0.707)
            {
                noYnormal.y = 0f;
                noYnormal = normalize(noYnormal);
            }

            foreach (var tri in window.triangles)
            {
                for (int i = 0; i < 3; i++)
                {
                    var index = indices[tri.startIndex + i];
                    // dist is measured along the full normal but subtracted along noYnormal, so on
                    // sloped walls the projected point is not exactly in the plane.
                    float dist = dot(normal, vertices[index] - center);
                    float3 position = vertices[index] - center - (dist * noYnormal);
                    var uv = new float4();
                    uv.x = 0;
                    uv.y = 0.5f - Vector3.Dot(window.up, position) / (height * 1.0001f);
                    uv.z = 0.5f - Vector3.Dot(tangent, position) / (width * 1.0001f);
                    uv.w = 0.5f - Vector3.Dot(up, position) / (height * 1.0001f);

                    // Only WindowSpace passes a created rotation array; TangentSpace passes
                    // default. In WindowSpace the rotation looks along -normal with the given up,
                    // and w is replaced by the tangent's alignment with that rotation's right
                    // axis.
                    if (windowRotation.IsCreated)
                    {
                        var rotation = Quaternion.LookRotation(-normal, up).normalized;
                        windowRotation[index] = new float4(rotation.x, rotation.y, rotation.z, rotation.w);
                        uv.w = dot(tangent, rotation * Vector3.right);
                    }


                    dist = Vector3.Dot(normal, vertices[index] - window.center);
                    position = vertices[index] - window.center - (dist * noYnormal);

                    uv.x = 0.5f + Vector3.Dot(window.tangent, position) / (window.width * 1.0001f);
                    // x and y are clamped to 0 to 1 after the 1.0001 scaling. z and w are written
                    // unclamped.
                    uv.x = Mathf.Clamp01(uv.x);
                    uv.y = Mathf.Clamp01(uv.y);
                    colors[index] = FromInt(data);
                    uvs[index] = uv;
                }
            }
        }

        /// <summary>
        /// The order matters: triangles and islands, then windows and floors, then rooms that
        /// depend on both. The caller's lists are cleared first, then filled.
        /// </summary>
        public static void BuildWindowsAndRooms(ReadOnlySpan<float3> vertices, ReadOnlySpan<float3> normals, ReadOnlySpan<float2> uvs, ReadOnlySpan<int> indices,
            List<Window> windows, List<Room> rooms, List<Floor> floors, float floorHeight, float maxWindowDistance,
            out List<Triangle> triangles, out List<Island> islands)
        {
            // The lists are cleared before anything is added, so indices stored later, such as
            // window.floor and roomIndex, match positions in these lists.
            windows.Clear();
            rooms.Clear();
            floors.Clear();
            GenerateTrianglesAndIslands(vertices, indices, out triangles, out islands);

            BuildWindows(windows, floors, islands, indices, normals, vertices, uvs, floorHeight);

            BuildRooms(rooms, windows, floors, maxWindowDistance);
        }

        /// <summary>
        /// Writes the room code into the colour attribute, which is added if missing. It writes
        /// coordinates into TexCoord0, which is read again as float4 after BuildWindowsAndRooms has
        /// used it as float2 for DetermineRoom. No rotation is stored.
        /// </summary>
        private static void BakeInteriorWindows_Tangent(ModelImporter.Model source, int subMesh, float floorHeight, float maxWindowDistance, List<Window> windows, List<Room> rooms, List<Floor> floors)
        {
            var vertices = source.GetAttribute<float3>(VertexAttribute.Position);
            var normals = source.GetAttribute<float3>(VertexAttribute.Normal);
            var colors = source.AddOrGetAttribute<Color32>(VertexAttribute.Color, VertexAttributeFormat.UNorm8);
            var uv = source.GetAttribute<float2>(VertexAttribute.TexCoord0);
            var indices = source.GetIndicesAsSpan(subMesh);
            BuildWindowsAndRooms(vertices, normals, uv, indices, windows, rooms, floors, floorHeight, maxWindowDistance, out var triangles, out var islands);
            var tangents = source.GetAttribute<float4>(VertexAttribute.TexCoord0);
            int roomCount = 0;

            // Facing is a bit set. Each set bit among 1, 2, 4, 8 and 16 bakes that facing's
            // windows with its own code, and a room can have several bits set.
            foreach (var room in rooms)
            {
                int data = 0;
                // For bits 1 and 2 the room's width comes from its x extent. For bits 4 and 8 it
                // comes from the z extent. Height always comes from the y extent.
                if ((room.Facing & 1) != 0)
                {
                    data = Encode(1, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[1])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, tangents, default, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }

                if ((room.Facing & 2) != 0)
                {
                    data = Encode(2, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[2])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, tangents, default, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 4) != 0)
                {
                    data = Encode(4, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[4])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, tangents, default, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 8) != 0)
                {
                    data = Encode(8, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[8])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, tangents, default, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                // Windows with bit 16 use their own width and height instead of the room's bounds,
                // while the room center is still used.
                if ((room.Facing & 16) != 0)
                {
                    data = Encode(16, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[16])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, tangents, default, window.tangent, window.up, window.normal,
                            room.Bounds.center, window.width, window.height);
                    }
                }

                // The counter is incremented for every room, whether or not it has any facing bits
                // set, so it stays equal to the room's position in the list.
                roomCount++;
            }
        }

        /// <summary>
        /// Same room and facing walk as the tangent-space bake. It also adds TexCoord3 as a
        /// quaternion channel, so UpdateUVs stores each vertex's window rotation and takes w from
        /// it.
        /// </summary>
        private static void BakeInteriorWindows_WindowSpace(ModelImporter.Model source, int subMesh, float floorHeight, float maxWindowDistance,
            List<Window> windows, List<Room> rooms, List<Floor> floors)
        {
            var vertices = source.GetAttribute<float3>(VertexAttribute.Position);
            var normals = source.GetAttribute<float3>(VertexAttribute.Normal);
            var colors = source.AddOrGetAttribute<Color32>(VertexAttribute.Color, VertexAttributeFormat.UNorm8);
            var uv = source.GetAttribute<float2>(VertexAttribute.TexCoord0);
            var tangents = source.AddOrGetAttribute<quaternion>(VertexAttribute.TexCoord3);
            var indices = source.GetIndicesAsSpan(subMesh);
            BuildWindowsAndRooms(vertices, normals, uv, indices, windows, rooms, floors, floorHeight, maxWindowDistance, out var triangles, out var islands);
            var extUVs = source.GetAttribute<float4>(VertexAttribute.TexCoord0);
            int roomCount = 0;

            foreach (var room in rooms)
            {
                int data = 0;
                if ((room.Facing & 1) != 0)
                {
                    data = Encode(1, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[1])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, extUVs, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }

                if ((room.Facing & 2) != 0)
                {
                    data = Encode(2, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[2])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, extUVs, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 4) != 0)
                {
                    data = Encode(4, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[4])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, extUVs, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 8) != 0)
                {
                    data = Encode(8, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[8])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, extUVs, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 16) != 0)
                {
                    data = Encode(16, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[16])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, extUVs, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, window.width, window.height);
                    }
                }

                roomCount++;
            }
        }
        /// <summary>
        /// Same room and facing walk, but it calls the UpdateUVs overload that overwrites the
        /// mesh's normal and tangent attributes with the window's values and writes the colour
        /// code.
        /// </summary>
        private static void BakeInteriorWindows_WindowSpaceOverride(ModelImporter.Model source, int subMesh, float floorHeight, float maxWindowDistance,
         List<Window> windows, List<Room> rooms, List<Floor> floors)
        {
            var vertices = source.GetAttribute<float3>(VertexAttribute.Position);
            var normals = source.GetAttribute<float3>(VertexAttribute.Normal);
            var tangents = source.GetAttribute<float4>(VertexAttribute.Tangent);
            var colors = source.AddOrGetAttribute<Color32>(VertexAttribute.Color, VertexAttributeFormat.UNorm8);
            var uv = source.GetAttribute<float2>(VertexAttribute.TexCoord0);
            var indices = source.GetIndicesAsSpan(subMesh);
            BuildWindowsAndRooms(vertices, normals, uv, indices, windows, rooms, floors, floorHeight, maxWindowDistance, out var triangles, out var islands);
            int roomCount = 0;

            foreach (var room in rooms)
            {
                int data = 0;
                if ((room.Facing & 1) != 0)
                {
                    data = Encode(1, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[1])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, uv, normals, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }

                if ((room.Facing & 2) != 0)
                {
                    data = Encode(2, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[2])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, uv, normals, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.x * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 4) != 0)
                {
                    data = Encode(4, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[4])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, uv, normals, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 8) != 0)
                {
                    data = Encode(8, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[8])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, uv, normals, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, room.Bounds.extents.z * 2f, room.Bounds.extents.y * 2f);
                    }
                }
                if ((room.Facing & 16) != 0)
                {
                    data = Encode(16, room.RoomID, roomCount);
                    foreach (var window in room.WindowMap[16])
                    {
                        UpdateUVs(window, data, indices, colors, vertices, uv, normals, tangents, window.tangent, window.up, window.normal,
                            room.Bounds.center, window.width, window.height);
                    }
                }

                roomCount++;
            }
        }
    }
}
