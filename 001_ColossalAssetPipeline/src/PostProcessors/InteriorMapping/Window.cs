/*
 * Window groups islands of triangles that make up one window and derives its room, frame and size
 * from mesh data. AddIsland grows a window from islands whose bounds touch or lie within 0.1 of
 * it. Merge folds a second window into this one when both are on the same floor and room, lie
 * within 0.5 and together span no more than 4 vertically. Split regroups islands by their dominant
 * facing. It reads normal, which only CalculateNormalTangent sets, so that call has to come first.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.InteriorMapping
{
    public class Window
    {
        public float3 normal { get; private set; }
        public float3 tangent { get; private set; }
        public float3 up { get; private set; }
        public float3 center { get; private set; }

        public float width { get; private set; }
        public float height { get; private set; }

        /// <summary>
        /// Cell index on a 5x5 UV grid, set by DetermineRoom; it stays -1 when the window has no
        /// triangles.
        /// </summary>
        public int room { get; private set; }
        public int roomIndex { get; set; }
        public int floor { get; set; }

        public Bounds bounds
        {
            get { return m_Bounds; }
        }

        public bool valid
        {
            get { return !m_Empty; }
        }

        public IEnumerable<Triangle> triangles
        {
            get
            {
                foreach (var island in m_Islands)
                {
                    foreach (var triangle in island.triangles)
                    {
                        yield return triangle;
                    }
                }
            }
        }

        /// <summary>
        /// Example: a first-corner UV of (0.45, 0.3) scales to (2.25, 1.5) and truncates to x 2, y
        /// 1, giving room 7. When a later triangle falls in another cell, a warning is logged and
        /// the room of the first triangle is kept.
        /// </summary>
        public void DetermineRoom(ReadOnlySpan<float2> uvs, ReadOnlySpan<int> indices)
        {
            room = -1;
            foreach (var triangle in triangles)
            {
                var index = triangle.startIndex;
                var uv = uvs[indices[index]] * 5;
                var x = (int)uv.x;
                var y = (int)uv.y;

                if (room == -1)
                {
                    room = y * 5 + x;
                }
                else if (room != y * 5 + x)
                {
                    Debug.LogWarningFormat("Window is already in a different room #{0}", room);

                    return;
                }
            }
        }

        /// <summary>
        /// Returns false for an island already held; otherwise the island's bounds are built by
        /// starting from its first triangle and encapsulating the rest.
        /// </summary>
        public bool AddIsland(Island island)
        {
            if (!m_Islands.Contains(island))
            {
                var bounds = island.first.bounds;

                var isFirst = true;
                foreach (var triangle in island.triangles)
                {
                    if (isFirst)
                    {
                        isFirst = false;
                        continue;
                    }

                    bounds.Encapsulate(triangle.bounds);
                }

                // A zero-size bounds marks a window with nothing added yet, so the first island is
                // taken without a distance test.
                if (m_Bounds.size.sqrMagnitude == 0.0f)
                {
                    m_Islands.Add(island);
                    m_Empty = false;
                    m_Bounds = bounds;
                    return true;
                }

                // Later islands join only if their bounds intersect the window's or come within
                // 0.1 of it.
                if (m_Bounds.Intersects(bounds) || Utils.ClosestDistance(m_Bounds, bounds) < 0.1f)
                {
                    m_Bounds.Encapsulate(bounds);
                    m_Islands.Add(island);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejected when either window is empty, when floor or room differ, or when the gap is 0.5
        /// or more. Example: y spans 0..2.5 and 1..4.6 combine to 4.6, which is over 4, so false is
        /// returned.
        /// </summary>
        public bool Merge(Window window)
        {
            if (m_Empty || window.m_Empty)
            {
                return false;
            }

            if (floor != window.floor)
            {
                return false;
            }

            if (room != window.room)
            {
                return false;
            }

            if (window.m_Bounds.Intersects(m_Bounds) || Utils.ClosestDistance(window.m_Bounds, m_Bounds) < 0.5f)
            {
                var yMin = Mathf.Min(m_Bounds.min.y, window.m_Bounds.min.y);
                var yMax = Mathf.Max(m_Bounds.max.y, window.m_Bounds.max.y);
                if (yMax - yMin > 4.0f)
                {
                    return false;
                }

                m_Bounds.Encapsulate(window.m_Bounds);

                foreach (var island in window.m_Islands)
                {
                    m_Islands.Add(island);
                }

                // The absorbed window is left invalid and empty, so callers can tell it apart by
                // its valid flag.
                window.m_Empty = true;
                window.m_Islands.Clear();
                window.m_Bounds = new Bounds();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a bit flag: +Z 1, -Z 2, +X 4, -X 8. The 0.7072 threshold is just over cos 45°,
        /// so a normal must lie within about 45° of an axis; anything else, such as a vertical or
        /// diagonal normal, gives 16.
        /// </summary>
        private static int DetectFacing(float3 normal)
        {
            if (math.dot(Vector3.forward, normal) > 0.7072f)
            {
                return 1;
            }

            if (math.dot(-Vector3.forward, normal) > 0.7072f)
            {
                return 2;
            }

            if (math.dot(Vector3.right, normal) > 0.7072f)
            {
                return 4;
            }

            if (math.dot(-Vector3.right, normal) > 0.7072f)
            {
                return 8;
            }

            return 16;
        }

        /// <summary>
        /// Returns null for a single island or when every island keeps the window's facing;
        /// otherwise it returns new windows built per facing group, leaving this window untouched.
        /// </summary>
        public List<Window> Split(ReadOnlySpan<int> indices, ReadOnlySpan<float3> normals)
        {
            if (m_Islands.Count == 1)
            {
                return null;
            }

            var facing = DetectFacing(normal);

            var facingIslands = new Dictionary<int, List<Island>>();
            var shouldSplit = false;
            for (var i = 0; i < m_Islands.Count; i++)
            {
                var average = float3.zero;
                foreach (var triangle in m_Islands[i].triangles)
                {
                    for (var j = 0; j < 3; j++)
                    {
                        // Sums the normalized vertex normals at all three corners of every
                        // triangle in the island.
                        average += math.normalize(normals[indices[triangle.startIndex + j]]);
                    }
                }

                average = math.normalize(average);

                var islandFacing = DetectFacing(average);
                if (islandFacing != facing)
                {
                    var dot = Vector3.Dot(average, normal);
                    // An island whose facing differs is still kept with the window's own facing
                    // when its average normal lies within about 75° of the window normal, since
                    // 0.2588 is cos 75°.
                    if (dot > 0.2588f)
                    {
                        islandFacing = facing;
                    }
                }

                if (!facingIslands.TryGetValue(islandFacing, out var list))
                {
                    list = new List<Island>();
                    facingIslands.Add(islandFacing, list);
                }

                list.Add(m_Islands[i]);
                if (!shouldSplit && islandFacing != facing)
                {
                    shouldSplit = true;
                }
            }

            if (!shouldSplit)
            {
                return null;
            }

            var splittedWindows = new List<Window>();
            var windows = new List<Window>();
            foreach (var kvp in facingIslands)
            {
                windows.Clear();

                foreach (var island in kvp.Value)
                {
                    var window = new Window();
                    window.AddIsland(island);

                    windows.Add(window);
                }

                // Walking backwards lets RemoveAt(i) drop a merged window without shifting entries
                // still to be visited. The new windows still hold default floor and room when
                // Merge runs, so only the distance and height tests decide.
                for (var i = windows.Count - 1; i >= 0; i--)
                {
                    var subject = windows[i];
                    for (var j = 0; j < i; j++)
                    {
                        if (windows[j].Merge(subject))
                        {
                            windows.RemoveAt(i);
                            break;
                        }
                    }

                    // Every window in the group gets the source window's floor and room.
                    subject.floor = floor;
                    subject.room = room;
                }

                splittedWindows.AddRange(windows);
            }

            return splittedWindows;
        }

        /// <summary>
        /// Center is the mean of all triangle corners, counting shared vertices once per use, and
        /// normal is the normalized sum of their normalized vertex normals.
        /// </summary>
        public void CalculateNormalTangent(ReadOnlySpan<int> indices, ReadOnlySpan<float3> normals, ReadOnlySpan<float3> vertices)
        {
            normal = float3.zero;
            center = float3.zero;

            var count = 0;

            foreach (var triangle in triangles)
            {
                for (var i = 0; i < 3; i++)
                {
                    var j = indices[triangle.startIndex + i];
                    center += vertices[j];

                    normal += math.normalize(normals[j]);
                    count++;
                }
            }

            center /= count;

            normal = math.normalize(normal);
            // Tangent is horizontal. When the normal is near vertical the cross product with world
            // up vanishes, so world X is used instead. It is made unit length so a tilted window
            // keeps its size.
            tangent = math.cross(normal, new float3(0, 1, 0));
            if (math.lengthsq(tangent) < math.EPSILON)
            {
                tangent = math.cross(normal, new float3(1, 0, 0));
            }
            tangent = math.normalize(tangent);

            // Tangent is a unit vector perpendicular to the unit normal, so their cross product is
            // already unit length.
            up = math.cross(tangent, normal);

            // Width and height are the extents of the corners projected onto tangent and up around
            // the center. Example: tangent offsets from -0.6 to 0.9 give a width of 1.5.
            var min = float.MaxValue;
            var max = float.MinValue;
            var yMin = float.MaxValue;
            var yMax = float.MinValue;
            foreach (var triangle in triangles)
            {
                for (var i = 0; i < 3; i++)
                {
                    var point = vertices[indices[triangle.startIndex + i]] - center;

                    var x = Vector3.Dot(tangent, point);
                    min = Mathf.Min(min, x);
                    max = Mathf.Max(max, x);

                    x = Vector3.Dot(up, point);
                    yMin = Mathf.Min(yMin, x);
                    yMax = Mathf.Max(yMax, x);
                }
            }

            width = max - min;
            height = yMax - yMin;
        }

        private List<Island> m_Islands = new List<Island>();
        private bool m_Empty = true;
        private Bounds m_Bounds;

    }
}
