using System.Collections.Generic;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    /// <summary>
    /// Bounding spheres of a set of renderers, expressed in the space of a view matrix.
    /// </summary>
    public static class BoundsCalculator
    {
        /// <summary>
        /// The sphere through the corners of the box enclosing the renderers' bounds: the box
        /// centre, with half its diagonal as radius.
        /// </summary>
        public static BoundingSphere GetBoundingSphere(Renderer[] renderers, Matrix4x4 view)
        {
            var points = new List<Vector3>();
            foreach (var renderer in renderers)
            {
                AddCorners(points, renderer.bounds, view);
            }

            if (points.Count == 0)
            {
                return new BoundingSphere(Vector3.zero, 0.0f);
            }

            var bounds = Enclose(points);
            return new BoundingSphere(bounds.center, bounds.extents.magnitude);
        }

        /// <summary>
        /// A sphere fitted to the renderers' vertices (a renderer without a mesh counts with the
        /// corners of its bounds), grown by factor. The fit starts from the two points furthest
        /// apart along one sweep and widens until every point is inside; the sphere about the
        /// centre of the points' box, reaching the furthest point, is taken instead when smaller,
        /// so the result is never looser than GetBoundingSphere.
        /// </summary>
        public static BoundingSphere GetBoundingSphereTight(Renderer[] renderers, Matrix4x4 view, float factor)
        {
            var points = new List<Vector3>();
            foreach (var renderer in renderers)
            {
                var meshFilter = renderer.GetComponent<MeshFilter>();
                var mesh = meshFilter != null ? meshFilter.sharedMesh : null;
                if (mesh != null)
                {
                    var toView = view * renderer.transform.localToWorldMatrix;
                    foreach (var vertex in mesh.vertices)
                    {
                        points.Add(toView.MultiplyPoint3x4(vertex));
                    }
                }
                else
                {
                    AddCorners(points, renderer.bounds, view);
                }
            }

            if (points.Count == 0)
            {
                return new BoundingSphere(Vector3.zero, 0.0f);
            }

            // Initial guess: from any point to the furthest from it, then to the furthest from
            // that one; those two span the starting diameter.
            var a = Furthest(points, points[0]);
            var b = Furthest(points, a);
            var center = (a + b) * 0.5f;
            var radius = (b - a).magnitude * 0.5f;

            // Each point outside moves the centre toward it just enough to enclose it.
            foreach (var point in points)
            {
                var distance = (point - center).magnitude;
                if (distance > radius)
                {
                    var newRadius = (radius + distance) * 0.5f;
                    center += (point - center) * ((newRadius - radius) / distance);
                    radius = newRadius;
                }
            }

            var box = Enclose(points);
            var boxRadius = (Furthest(points, box.center) - box.center).magnitude;
            if (boxRadius < radius)
            {
                center = box.center;
                radius = boxRadius;
            }

            return new BoundingSphere(center, radius * factor);
        }

        /// <summary>
        /// The box around the points, which must not be empty.
        /// </summary>
        private static Bounds Enclose(List<Vector3> points)
        {
            var bounds = new Bounds(points[0], Vector3.zero);
            foreach (var point in points)
            {
                bounds.Encapsulate(point);
            }
            return bounds;
        }

        private static Vector3 Furthest(List<Vector3> points, Vector3 from)
        {
            var result = from;
            var maxSqrDistance = -1.0f;
            foreach (var point in points)
            {
                var sqrDistance = (point - from).sqrMagnitude;
                if (sqrDistance > maxSqrDistance)
                {
                    maxSqrDistance = sqrDistance;
                    result = point;
                }
            }
            return result;
        }

        private static void AddCorners(List<Vector3> points, Bounds bounds, Matrix4x4 view)
        {
            var min = bounds.min;
            var max = bounds.max;
            for (int i = 0; i < 8; ++i)
            {
                var corner = new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z);
                points.Add(view.MultiplyPoint3x4(corner));
            }
        }
    }
}
