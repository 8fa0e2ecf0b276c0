/*
 * Turns a mesh's index buffer and UVs into groups of triangles lit by emissive light IDs, with at
 * most four IDs per group kept in fixed slots. GatherTriangles rasterizes each triangle in UV
 * space over the light-ID textures, keeps those that touch a nonzero ID, and maps each vertex
 * index to positions in the kept list; the grouping and sorting methods find neighbours through
 * that map. GatherTriangleGroups collects sets connected by shared vertex indices, SortGroup
 * orders a set outward from a corner, SplitGroups cuts it into runs of four IDs or fewer, and
 * PreserveOrdering keeps IDs in stable slots.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Unity.Collections;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public static class Helpers
    {

        /// <summary>
        /// Maps a UV to the nearest texel: scale to pixels, subtract half a texel to reach texel
        /// centres, round, then clamp. Example with width 4: u 1.0 gives 3.5, which rounds to 4 and
        /// is clamped to 3.
        /// </summary>
        private static Vector2Int GetXY(NativeArray<float2> uv, int index, int width, int height)
        {
            float fX = uv[index].x * width - 0.5f;
            float fY = uv[index].y * height - 0.5f;
            int iX = Mathf.RoundToInt(fX);
            int iY = Mathf.RoundToInt(fY);

            iX = Mathf.Clamp(iX, 0, width - 1);
            iY = Mathf.Clamp(iY, 0, height - 1);

            return new Vector2Int(iX, iY);
        }

        /// <summary>
        /// Paints every pixel the rasterizer reports for a triangle with one fixed colour in the
        /// error texture.
        /// </summary>
        private struct ErrorTriangleShader : TriangleRaster.IShader
        {
            public ErrorTexture errorOutput;
            public Color32 color;
            public void Execute(int x, int y, int yTimesWidth)
            {
                errorOutput[x, y] = color;
            }
        }

        private static void DrawErrorTriangleWithColor(ErrorTexture errorOutput, float2 p0, float2 p1, float2 p2, Color32 color)
        {
            ErrorTriangleShader shader = new ErrorTriangleShader();
            shader.errorOutput = errorOutput;
            shader.color = color;
            TriangleRaster.DrawTriangle(shader, errorOutput.Width, errorOutput.Height, p0, p1, p2);
        }

        private struct GatherTriLightsShader : TriangleRaster.IShader
        {
            public EmissiveSourceTextures source;
            public List<byte> triLights;

            /// <summary>
            /// Reads the first byte of the 4-byte texel at this pixel in each light-ID texture, so
            /// each texture must be width by height texels laid out row by row. ID 0 means no
            /// light; every other ID is added once, in the order first met.
            /// </summary>
            public unsafe void Execute(int x, int y, int yTimesWidth)
            {
                int index = yTimesWidth + x;
                foreach (var pData in source.lightIds)
                {
                    byte* lightIdTex = (byte*)pData.ToPointer();
                    byte id = lightIdTex[index * 4];
                    
                    if (id != 0)
                    {
                        if (!triLights.Contains(id))
                        {
                            triLights.Add(id);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns true when any triangle touches more than four light IDs. Such triangles are
        /// painted red in errorOutput but are still kept, so later steps must cope with them.
        /// </summary>
        public static bool GatherTriangles(
            EmissiveSourceTextures source,
            NativeArray<int> indices,
            NativeArray<float2> uv,
            int width,
            int height,
            out List<Triangle> triangleList,
            out Dictionary<int, List<int>> vertexToTriangleMap,
            ErrorTexture errorOutput)
        {
            bool found = false;
        
            triangleList = new List<Triangle>();
            vertexToTriangleMap = new Dictionary<int, List<int>>();
            GatherTriLightsShader gatherTriLightsShader = new GatherTriLightsShader();
            gatherTriLightsShader.source = source;
        
            // indices must hold whole triangles, three entries each.
            for (var i = 0; i < indices.Length; i += 3)
            {
                var index0 = indices[i + 0];
                var index1 = indices[i + 1];
                var index2 = indices[i + 2];

                // triIndex is the position of the triangle's first entry in indices, not a
                // triangle count; SplitGroups uses it to write remapped vertices back.
                Triangle tri = new Triangle
                {
                    triIndex = i,
                    index0 = index0,
                    index1 = index1,
                    index2 = index2,
                    p0 = uv[index0],
                    p1 = uv[index1],
                    p2 = uv[index2],
                    lights = new List<byte>()
                };

                // The shader struct carries a reference to this triangle's own list, so the IDs
                // the rasterizer finds land in tri.lights.
                gatherTriLightsShader.triLights = tri.lights;
                TriangleRaster.DrawTriangle(gatherTriLightsShader, width, height, tri.p0, tri.p1, tri.p2);

                // Triangles with no light are dropped and never enter the map, so the only map
                // keys are vertices of lit triangles.
                if (tri.lights.Count > 0)
                {
                    if (tri.lights.Count > 4)
                    {
                        found = true;
                        DrawErrorTriangleWithColor(errorOutput, tri.p0, tri.p1, tri.p2, new Color32(255, 0, 0, 255));
                    }

                    // Map values are positions in triangleList, not in indices. Example: if the
                    // triangle at indices[6..8] is the second one kept, li is 1, and 1 is appended
                    // for each of its three vertices.
                    var li = triangleList.Count;
                    triangleList.Add(tri);

                    if (!vertexToTriangleMap.TryGetValue(tri.index0, out var tris))
                    {
                        tris = new List<int>();
                        vertexToTriangleMap[tri.index0] = tris;
                    }

                    tris.Add(li);

                    if (!vertexToTriangleMap.TryGetValue(tri.index1, out tris))
                    {
                        tris = new List<int>();
                        vertexToTriangleMap[tri.index1] = tris;
                    }

                    tris.Add(li);

                    if (!vertexToTriangleMap.TryGetValue(tri.index2, out tris))
                    {
                        tris = new List<int>();
                        vertexToTriangleMap[tri.index2] = tris;
                    }

                    tris.Add(li);
                }
            }
            
            return found;
        }

        /// <summary>
        /// Each unvisited triangle seeds a new group, and the recursive walk claims everything
        /// reachable through shared vertex indices, so each kept triangle ends up in exactly one
        /// group. Triangles that meet only at equal positions but use different vertex indices fall
        /// into separate groups.
        /// </summary>
        public static void GatherTriangleGroups(List<Triangle> triangleList, Dictionary<int, List<int>> vertexToTriangle, out List<TriangleGroup> groups)
        {
            groups = new List<TriangleGroup>();
            var processed = new bool[triangleList.Count];

            for (int triIndex = 0; triIndex < triangleList.Count; triIndex++)
            {
                if (processed[triIndex] == true)
                {
                    continue;
                }
                
                var group = new TriangleGroup();
                GatherTrianglesGroup(processed, triIndex, group, triangleList, vertexToTriangle);

                groups.Add(group);
            }
        }

        /// <summary>
        /// Depth-first visit through the triangle lists of the three vertices. Every vertex of a
        /// kept triangle is a map key, so these lookups find an entry. group.lights is left empty
        /// here; light IDs are read from the triangles later.
        /// </summary>
        private static void GatherTrianglesGroup(
            bool[] processed,
            int triIndex,
            TriangleGroup group,
            List<Triangle> triangleList,
            Dictionary<int, List<int>> vertexToTriangle)
        {
            group.triangles.Add(triIndex);
            processed[triIndex] = true;

            var tri = triangleList[triIndex];
            var tris0 = vertexToTriangle[tri.index0];
            var tris1 = vertexToTriangle[tri.index1];
            var tris2 = vertexToTriangle[tri.index2];
            
            foreach (var i in tris0)
            {
                if (i == triIndex)
                {
                    continue;
                }

                if (!processed[i])
                {
                    GatherTrianglesGroup(processed, i, group, triangleList, vertexToTriangle);
                }
            }

            foreach (var i in tris1)
            {
                if (i == triIndex)
                {
                    continue;
                }

                if (!processed[i])
                {
                    GatherTrianglesGroup(processed, i, group, triangleList, vertexToTriangle);
                }
            }

            foreach (var i in tris2)
            {
                if (i == triIndex)
                {
                    continue;
                }

                if (!processed[i])
                {
                    GatherTrianglesGroup(processed, i, group, triangleList, vertexToTriangle);
                }
            }
        }

        /// <summary>
        /// Walks the group's triangles in order, gathering their IDs into a run until the next
        /// triangle would push the run past four distinct IDs; the run is then closed with sorted
        /// IDs and a new one begins. group.triangles must not be empty, and a single triangle with
        /// more than four IDs still forms a run of its own.
        /// </summary>
        public static void SplitGroups(TriangleGroup group, List<Triangle> triangleList, MeshData meshData, Span<int> indices, List<TriangleGroup> outGroup)
        {
            List<int> visited = new List<int>();
            Dictionary<int, int> verts = new Dictionary<int, int>();
            var g = new TriangleGroup();
            g.triangles.Add(group.triangles[0]);
            g.lights.AddRange(triangleList[group.triangles[0]].lights);
            visited.Add(triangleList[group.triangles[0]].index0);
            visited.Add(triangleList[group.triangles[0]].index1);
            visited.Add(triangleList[group.triangles[0]].index2);
            for (int i = 1; i < group.triangles.Count; i++)
            {
                var t = triangleList[group.triangles[i]];
                // Counts how many IDs the run would hold after adding this triangle. Example: run
                // {1,2,3} and triangle {3,4,5} give 3 + 2 = 5, which forces a split, while
                // triangle {3,4} gives 4 and joins.
                int newLights = g.lights.Count;
                foreach (var id in t.lights)
                {
                    if (!g.lights.Contains(id))
                    {
                        newLights++;
                    }
                }

                if (newLights > 4)
                {
                    g.lights.Sort();
                    outGroup.Add(g);
                    g = new TriangleGroup();
                    verts.Clear();
                    // Every remaining triangle that uses a vertex of the closed run is pointed at
                    // a copy of that vertex, with one copy per original cached in verts. The index
                    // buffer and triangleList are updated to match, so no later run shares a
                    // vertex index with a closed one.
                    for (int j = i; j < group.triangles.Count; j++)
                    {
                        bool changed = false;
                        var t2 = triangleList[group.triangles[j]];
                        if (visited.Contains(t2.index0))
                        {
                            if (!verts.ContainsKey(t2.index0))
                            {
                                verts[t2.index0] = meshData.CopyVertex(t2.index0);
                            }

                            t2.index0 = verts[t2.index0];
                            changed = true;
                        }
                        if (visited.Contains(t2.index1))
                        {
                            if (!verts.ContainsKey(t2.index1))
                            {
                                verts[t2.index1] = meshData.CopyVertex(t2.index1);
                            }

                            t2.index1 = verts[t2.index1];
                            changed = true;
                        }
                        if (visited.Contains(t2.index2))
                        {
                            if (!verts.ContainsKey(t2.index2))
                            {
                                verts[t2.index2] = meshData.CopyVertex(t2.index2);
                            }

                            t2.index2 = verts[t2.index2];
                            changed = true;
                        }

                        if (changed)
                        {
                            indices[t2.triIndex + 0] = t2.index0;
                            indices[t2.triIndex + 1] = t2.index1;
                            indices[t2.triIndex + 2] = t2.index2;
                            triangleList[group.triangles[j]] = t2;
                        }
                    }

                    // Reloads the current triangle, since the remap above may have replaced its
                    // vertex indices, and starts tracking vertices afresh for the new run.
                    t = triangleList[group.triangles[i]];
                    visited.Clear();
                }
                foreach (var id in t.lights)
                {
                    if (!g.lights.Contains(id))
                    {
                        g.lights.Add(id);
                    }
                }
                g.triangles.Add(group.triangles[i]);
                if (!visited.Contains(t.index0))
                {
                    visited.Add(t.index0);
                }
                if (!visited.Contains(t.index1))
                {
                    visited.Add(t.index1);
                }
                if (!visited.Contains(t.index2))
                {
                    visited.Add(t.index2);
                }
            }

            g.lights.Sort();
            outGroup.Add(g);
        }

        /// <summary>
        /// Gives each group a four-slot light layout in which an ID also present in the previous
        /// group stays in the same slot. splitGroups must be non-empty, and the first group is
        /// passed through unchanged and unpadded. Freed and padding slots are filled lowest first,
        /// and 0 marks an empty slot.
        /// </summary>
        public static void PreserveOrdering(List<TriangleGroup> splitGroups, List<TriangleGroup> groups) {
            var workingLightSet = splitGroups[0].lights;
            Queue<int> availableSlots = new Queue<int>(4);
            List<byte> prevIdsUsed = new List<byte>(4);
            groups.Add(splitGroups[0]);
            for (int i = 1; i < splitGroups.Count; ++i)
            {
                availableSlots.Clear();
                prevIdsUsed.Clear();
                var newGroup = splitGroups[i];
                var newWorkingLightSet = new List<byte>();
                newWorkingLightSet.AddRange(workingLightSet);
                for (int j = 0; j < workingLightSet.Count; ++j)
                {
                    var found = false;
                    for (int k = 0; k < newGroup.lights.Count; ++k)
                    {
                        if (workingLightSet[j] == newGroup.lights[k])
                        {
                            found = true;
                            prevIdsUsed.Add(workingLightSet[j]);
                            break;
                        }
                    }

                    if (!found)
                    {
                        newWorkingLightSet[j] = 0;
                        availableSlots.Enqueue(j);
                    }
                }

                for (int j = workingLightSet.Count; j < 4; ++j)
                {
                    newWorkingLightSet.Add(0);
                    availableSlots.Enqueue(j);
                }

                // Example: previous slots [3,5,7] and new IDs {5,9}. IDs 3 and 7 free slots 0 and
                // 2, padding frees slot 3, 5 stays in slot 1 and 9 takes slot 0, giving [9,5,0,0].
                // Each group must hold at most four IDs, as only four slots can be dequeued.
                for (int j = 0; j < newGroup.lights.Count; ++j)
                {
                    if (!prevIdsUsed.Contains(newGroup.lights[j]))
                    {
                        newWorkingLightSet[availableSlots.Dequeue()] = newGroup.lights[j];
                    }
                }
                
                workingLightSet = newWorkingLightSet;
                // The group's own lights list is overwritten in place, so the same TriangleGroup
                // objects held in splitGroups show the slot layout too.
                newGroup.lights.Clear();
                newGroup.lights.AddRange(newWorkingLightSet);
                
                groups.Add(newGroup);
            }
        }

        /// <summary>
        /// Greedy choice of a starting triangle. A candidate replaces the current choice when its
        /// centroid is lower in both x and y, or lower in x with a smaller neighbour count, which
        /// is the sum of the map list lengths of its three vertices. Example: a current centroid
        /// (0.5,0.5) with count 12 loses to (0.4,0.6) with count 9. Returns the triangleList
        /// position and outputs the chosen centroid.
        /// </summary>
        private static int FindCornerTriangle(List<int> triangles, List<Triangle> triangleList, Dictionary<int, List<int>> vertexMap, out float2 corner)
        {
            var selected = triangleList[triangles[0]];
            var selectedIndex = 0;
            var count = vertexMap[selected.index0].Count + vertexMap[selected.index1].Count + vertexMap[selected.index2].Count;
            corner = (selected.p0 + selected.p1 + selected.p2) / 3.0f;

            for (var i = 1; i < triangles.Count; i++)
            {
                var cur = triangleList[triangles[i]];
                var curCenter = (cur.p0 + cur.p1 + cur.p2) / 3.0f;
                var curCount = vertexMap[cur.index0].Count + vertexMap[cur.index1].Count + vertexMap[cur.index2].Count;
                if (curCenter.x < corner.x && curCenter.y < corner.y)
                {
                    selectedIndex = i;
                    corner = curCenter;
                    count = curCount;
                }
                else if (curCenter.x < corner.x && curCount < count)
                {
                    selectedIndex = i;
                    corner = curCenter;
                    count = curCount;
                }
            }

            return triangles[selectedIndex];
        }

        /// <summary>
        /// Reorders the group by growing a frontier of neighbours from the corner triangle, always
        /// taking the frontier triangle whose centroid is nearest the corner, which stays fixed.
        /// Vertex indices must be keys of vertexMap, which holds for triangles as GatherTriangles
        /// left them but not for vertices SplitGroups replaced with copies. The group must also be
        /// connected through the map, so the frontier does not run dry before every triangle is
        /// placed.
        /// </summary>
        public static void SortGroup(TriangleGroup group, Dictionary<int, List<int>> vertexMap, List<Triangle> triangleList)
        {
            List<int> newTriangles = new List<int>(group.triangles.Count);

            var current = FindCornerTriangle(group.triangles, triangleList, vertexMap, out var curPos);
            var explore = new List<int>(); // search neighbors, closest to center
            
            while (newTriangles.Count < group.triangles.Count)
            {
                newTriangles.Add(current);
                var tri = triangleList[current];
                var tris0 = vertexMap[tri.index0];
                var tris1 = vertexMap[tri.index1];
                var tris2 = vertexMap[tri.index2];
                for (var i = 0; i < tris0.Count; i++)
                {
                    var t = tris0[i];
                    // Skips triangles already placed or queued, so each enters the frontier at
                    // most once.
                    if (!newTriangles.Contains(t) && !explore.Contains(t))
                    {
                        explore.Add(t);
                    }
                }

                for (var i = 0; i < tris1.Count; i++)
                {
                    var t = tris1[i];
                    if (!newTriangles.Contains(t) && !explore.Contains(t))
                    {
                        explore.Add(t);
                    }
                }

                for (var i = 0; i < tris2.Count; i++)
                {
                    var t = tris2[i];
                    if (!newTriangles.Contains(t) && !explore.Contains(t))
                    {
                        explore.Add(t);
                    }
                }

                current = GetNextTriangle(curPos, explore, triangleList);
            }
            
            group.triangles = newTriangles;
        }

        /// <summary>
        /// Linear scan for the smallest squared centroid distance, where ties keep the earlier
        /// entry. The winner is removed from explore, and -1 comes back only when explore is empty.
        /// </summary>
        private static int GetNextTriangle(float2 center, List<int> explore, List<Triangle> triangleList)
        {
            var findIndex = -1;
            var closest = float.MaxValue;
            
            for (var i = 0; i < explore.Count; i++)
            {
                var tri = triangleList[explore[i]];
                var d = math.lengthsq((tri.p0 + tri.p1 + tri.p2) / 3.0f - center);
                if (d < closest)
                {
                    findIndex = i;
                    closest = d;
                }
            }

            int ret = -1;
            if (findIndex != -1)
            {
                ret = explore[findIndex];
                explore.RemoveAt(findIndex);
            }

            return ret;
        }
    }
}
