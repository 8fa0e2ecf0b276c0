using System.Collections.Generic;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    /// <summary>
    /// Meshes an impostor is drawn on. Both live in the frame's unit square, x and y in
    /// [-0.5, 0.5] at z = 0 (texture coordinates minus 0.5), as a fan of triangles around the
    /// centre, clockwise seen from -z.
    /// </summary>
    public static class BillboardGenerator
    {
        /// <summary>
        /// A tight outline has at most this many corners.
        /// </summary>
        private const int kMaxOutlineVertices = 8;

        /// <summary>
        /// The whole square as four triangles meeting at its centre, a pyramid seen from above.
        /// </summary>
        public static Mesh CreatePyramidQuad()
        {
            var outline = new List<Vector2>
            {
                new Vector2(-0.5f, -0.5f),
                new Vector2(0.5f, -0.5f),
                new Vector2(0.5f, 0.5f),
                new Vector2(-0.5f, 0.5f),
            };
            return CreateFan("ImpostorPyramidQuad", outline);
        }

        /// <summary>
        /// A convex outline around every texel of the dim x dim mask whose alpha is not zero,
        /// reduced to at most eight corners without uncovering any of them, pushed out by extrude
        /// texels and kept inside the square. An empty mask gives the full quad.
        /// </summary>
        public static Mesh CreateTightMesh(Texture2D mask, int dim, uint extrude)
        {
            var pixels = mask.GetPixels32();

            // The outer corners of the first and last covered texel of each row are enough for
            // the hull.
            var points = new List<Vector2>();
            for (int y = 0; y < dim; ++y)
            {
                int first = -1;
                int last = -1;
                for (int x = 0; x < dim; ++x)
                {
                    if (pixels[y * dim + x].a != 0)
                    {
                        if (first < 0)
                            first = x;
                        last = x;
                    }
                }

                if (first >= 0)
                {
                    points.Add(new Vector2(first, y));
                    points.Add(new Vector2(first, y + 1));
                    points.Add(new Vector2(last + 1, y));
                    points.Add(new Vector2(last + 1, y + 1));
                }
            }

            if (points.Count == 0)
            {
                return CreatePyramidQuad();
            }

            var hull = ConvexHull(points);
            ReduceOutline(hull, kMaxOutlineVertices);
            var outline = Extrude(hull, extrude);

            for (int i = 0; i < outline.Count; ++i)
            {
                var p = outline[i];
                p.x = Mathf.Clamp(p.x, 0.0f, dim) / dim - 0.5f;
                p.y = Mathf.Clamp(p.y, 0.0f, dim) / dim - 0.5f;
                outline[i] = p;
            }

            return CreateFan("ImpostorTightMesh", outline);
        }

        /// <summary>
        /// Counter-clockwise convex hull (monotone chain); collinear points are dropped.
        /// </summary>
        private static List<Vector2> ConvexHull(List<Vector2> points)
        {
            points.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));

            var hull = new List<Vector2>(points.Count + 1);
            // Lower chain left to right, then upper chain right to left.
            for (int pass = 0; pass < 2; ++pass)
            {
                int chainStart = hull.Count;
                for (int k = 0; k < points.Count; ++k)
                {
                    var p = pass == 0 ? points[k] : points[points.Count - 1 - k];
                    while (hull.Count >= chainStart + 2 && Cross(hull[hull.Count - 1] - hull[hull.Count - 2], p - hull[hull.Count - 2]) <= 0.0f)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }
                    hull.Add(p);
                }
                // The last point of each chain starts the other one.
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>
        /// Removes edges of the convex outline until maxVertices remain. An edge goes by extending
        /// its two neighbouring edges until they meet, which only adds area, so the outline keeps
        /// covering everything; each step removes the edge adding the least area.
        /// </summary>
        private static void ReduceOutline(List<Vector2> outline, int maxVertices)
        {
            while (outline.Count > maxVertices)
            {
                int n = outline.Count;
                int bestEdge = -1;
                float bestArea = float.MaxValue;
                Vector2 bestPoint = Vector2.zero;

                for (int i = 0; i < n; ++i)
                {
                    var a = outline[(i + n - 1) % n];
                    var b = outline[i];
                    var c = outline[(i + 1) % n];
                    var d = outline[(i + 2) % n];

                    // b + t (b - a) = c + s (c - d), both rays pointing forward.
                    var r = b - a;
                    var q = c - d;
                    var denominator = Cross(r, q);
                    if (Mathf.Abs(denominator) < 1e-6f)
                        continue;

                    var w = c - b;
                    var t = Cross(w, q) / denominator;
                    var s = Cross(w, r) / denominator;
                    if (t < 0.0f || s < 0.0f)
                        continue;

                    var point = b + r * t;
                    var area = 0.5f * Mathf.Abs(Cross(point - b, c - b));
                    if (area < bestArea)
                    {
                        bestArea = area;
                        bestEdge = i;
                        bestPoint = point;
                    }
                }

                if (bestEdge < 0)
                {
                    return;
                }

                // b takes the meeting point and c goes.
                outline[bestEdge] = bestPoint;
                outline.RemoveAt((bestEdge + 1) % n);
            }
        }

        /// <summary>
        /// Moves every edge of the counter-clockwise outline outward by distance; each corner goes
        /// along its bisector to where the moved edges meet.
        /// </summary>
        private static List<Vector2> Extrude(List<Vector2> outline, float distance)
        {
            int n = outline.Count;
            var result = new List<Vector2>(n);
            for (int i = 0; i < n; ++i)
            {
                var prev = outline[(i + n - 1) % n];
                var current = outline[i];
                var next = outline[(i + 1) % n];

                var n0 = OutwardNormal(current - prev);
                var n1 = OutwardNormal(next - current);
                // |n0 + n1| / (1 + n0.n1) is 1 / cos of half the turn, the mitre length.
                var scale = distance / Mathf.Max(1.0f + Vector2.Dot(n0, n1), 1e-3f);
                result.Add(current + (n0 + n1) * scale);
            }
            return result;
        }

        private static Vector2 OutwardNormal(Vector2 edge)
        {
            // For a counter-clockwise outline the outside is on the right of each edge.
            return new Vector2(edge.y, -edge.x).normalized;
        }

        private static float Cross(Vector2 a, Vector2 b)
        {
            return a.x * b.y - a.y * b.x;
        }

        /// <summary>
        /// A centre vertex (the average of the outline) and the counter-clockwise outline, joined
        /// by triangles wound clockwise seen from -z, the side a Unity quad faces.
        /// </summary>
        private static Mesh CreateFan(string name, List<Vector2> outline)
        {
            int n = outline.Count;
            var vertices = new Vector3[n + 1];
            var center = Vector2.zero;
            for (int i = 0; i < n; ++i)
            {
                vertices[i] = new Vector3(outline[i].x, outline[i].y, 0.0f);
                center += outline[i];
            }
            center /= n;
            vertices[n] = new Vector3(center.x, center.y, 0.0f);

            var triangles = new int[n * 3];
            for (int i = 0; i < n; ++i)
            {
                triangles[i * 3 + 0] = n;
                triangles[i * 3 + 1] = (i + 1) % n;
                triangles[i * 3 + 2] = i;
            }

            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            return mesh;
        }
    }
}
