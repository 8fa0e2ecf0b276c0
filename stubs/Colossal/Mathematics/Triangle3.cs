// Stand-in for the maker's math library (Colossal.Mathematics.Triangle3): a triangle in 3D.
using System;
using Unity.Mathematics;

namespace Colossal.Mathematics
{
    public struct Triangle3
    {
        public float3 a;
        public float3 b;
        public float3 c;

        public Triangle3(float3 a, float3 b, float3 c)
        {
            this.a = a;
            this.b = b;
            this.c = c;
        }

        /// <summary>Half the length of the cross product of two edges.</summary>
        public float Area()
        {
            float ux = b.x - a.x, uy = b.y - a.y, uz = b.z - a.z;
            float vx = c.x - a.x, vy = c.y - a.y, vz = c.z - a.z;
            float cx = uy * vz - uz * vy;
            float cy = uz * vx - ux * vz;
            float cz = ux * vy - uy * vx;
            return 0.5f * (float)Math.Sqrt(cx * cx + cy * cy + cz * cz);
        }
    }
}
