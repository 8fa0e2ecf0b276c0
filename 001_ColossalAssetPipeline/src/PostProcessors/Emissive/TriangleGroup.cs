/*
 * Holds positions into a shared triangle list plus the light IDs those triangles use; IsSimple
 * holds when four or fewer IDs are present.
 */
using System.Collections.Generic;

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public class TriangleGroup
    {
        public List<int> triangles;
        public List<byte> lights;

        public TriangleGroup()
        {
            triangles = new List<int>(8);
            lights = new List<byte>(4);
        }

        public bool IsValid => triangles is { Count: > 0 };
        public bool IsSimple => lights is { Count: <= 4 };
    }
}
