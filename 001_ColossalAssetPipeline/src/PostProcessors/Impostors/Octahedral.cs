/*
 * Turns a frames x frames grid into view directions over a hemisphere or a full sphere using
 * octahedral mapping, and places a snapshot camera on a sphere around the center for each cell,
 * along with the atlas rectangle that the cell's image occupies.
 */
using Colossal.Mathematics;
using UnityEngine;

namespace Colossal.AssetPipeline.PostProcessors.Impostors
{
    internal static class Octahedral
    {
        /// <summary>
        /// Rotates and halves uv so the square [-1,1]² maps onto the diamond where y = 1 - |x| -
        /// |z| stays at or above zero, giving the upper hemisphere: uv (0,0) gives (0,1,0), and uv
        /// (1,1) becomes (1,0) and gives (1,0,0).
        /// </summary>
        internal static Vector3 UVToDirectionHemi(Vector2 uv)
        {
            uv = new Vector2(uv.x + uv.y, uv.x - uv.y) * 0.5f;
            return Vector3.Normalize(new Vector3(uv.x, 1.0f - Vector2.Dot(Vector2.one, new Vector2(Mathf.Abs(uv.x), Mathf.Abs(uv.y))), uv.y));
        }

        /// <summary>
        /// Full-sphere mapping: outside the diamond y goes negative and x and z are folded back
        /// toward the axes. uv (1,1) gives n = (1,-1,1), t = 1, result (0,-1,0). The result is not
        /// normalized here.
        /// </summary>
        internal static Vector3 UVToDirection(Vector2 uv)
        {
            Vector3 n = new Vector3(uv.x, 1.0f - Mathf.Abs(uv.x) - Mathf.Abs(uv.y), uv.y); // get base octahedron vector
            float t = Mathf.Clamp01(-n.y); // clamp the bottom pyramid
            n.x += n.x >= 0.0f ? -t : t; // mirror base pyramid outward
            n.z += n.z >= 0.0f ? -t : t; // mirror base pyramid outward
            return n;
        }
        
        internal static SphericalShot CreateSphericalshot(Vector3 center, float radius, int frames, bool isHemi = true)
        {
            return new SphericalShot()
            {
                snapshots = CreateSnapshots(frames, radius, center, isHemi),
                shape = isHemi ? ImpostorShape.HemiOctahedral : ImpostorShape.Octahedral,
                frames = frames,
                radius = radius
            };
        }

        /// <summary>
        /// The hemisphere path samples grid edges, j/(frames-1), so with frames = 10 column 0 maps
        /// to -1 and column 9 to 1. The full-sphere path samples cell centers, (j+0.5)/frames,
        /// mapping to -0.9 and 0.9.
        /// </summary>
        internal static Snapshot[] CreateSnapshots(int frames, float radius, Vector3 origin, bool isHalf = true)
        {
            var points = new Snapshot[frames * frames];
            {
                float f = (float)(frames - 1);
                int index = 0;
                for (int i = 0; i < frames; i++)
                {
                    for (int j = 0; j < frames; j++)
                    {
                        Vector3 direction;
                        if (isHalf)
                            direction = UVToDirectionHemi(new Vector2(((float)j / f) * 2f - 1f,
                                ((float)i / f) * 2f - 1f));
                        else
                            direction = UVToDirection(new Vector2((((0.5f / (float)frames)) + ((float)j / (float)frames)) * 2f - 1f,
                                (((0.5f / (float)frames)) + ((float)i / (float)frames)) * 2f - 1f));

                        direction = direction.normalized;
                        // Each camera sits on the sphere surface along its direction and looks at
                        // the center.
                        points[index].from = origin + (direction * radius);
                        points[index].to = origin;
                        // Cell (j, i) owns a 1/frames square of the atlas; with frames = 10, j = 3
                        // and i = 2 it is (0.3, 0.2, 0.1, 0.1).
                        points[index].uv = new Rect(j / (float)frames, i / (float)frames, 1f / frames, 1f / frames);
                        index++;
                    }
                }
            }

            return points;
        }
    }
}
