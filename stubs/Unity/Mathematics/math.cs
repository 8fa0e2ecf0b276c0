// Stand-in for Unity.Mathematics (math): the static math functions the callers use, component-wise on vectors.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// A few of Unity's math functions, computed as Unity computes them, including min and max
    /// returning x when y is NaN.
    /// </summary>
    public static class math
    {
        /// <summary>The difference between 1.0f and the next representable float.</summary>
        public const float EPSILON = 1.1920928955078125e-7f;

        public static int2 int2(int x, int y) => new int2(x, y);

        public static int min(int x, int y) => x < y ? x : y;

        public static float min(float x, float y) => float.IsNaN(y) || x < y ? x : y;

        public static int2 min(int2 x, int2 y) => new int2(min(x.x, y.x), min(x.y, y.y));

        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));

        public static int max(int x, int y) => x > y ? x : y;

        public static uint max(uint x, uint y) => x > y ? x : y;

        public static float max(float x, float y) => float.IsNaN(y) || x > y ? x : y;

        public static int2 max(int2 x, int2 y) => new int2(max(x.x, y.x), max(x.y, y.y));

        public static uint2 max(uint2 x, uint2 y) => new uint2(max(x.x, y.x), max(x.y, y.y));

        public static uint4 max(uint4 x, uint4 y) => new uint4(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z), max(x.w, y.w));

        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));

        public static float clamp(float x, float a, float b) => max(a, min(b, x));

        public static float4 saturate(float4 x) => new float4(clamp(x.x, 0f, 1f), clamp(x.y, 0f, 1f), clamp(x.z, 0f, 1f), clamp(x.w, 0f, 1f));

        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;

        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;

        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);

        public static float lengthsq(float2 x) => dot(x, x);

        public static float lengthsq(float3 x) => dot(x, x);

        public static float rsqrt(float x) => 1.0f / (float)Math.Sqrt(x);

        /// <summary>The vector scaled to unit length; a zero vector gives NaN components, as in Unity.</summary>
        public static float3 normalize(float3 x) => rsqrt(dot(x, x)) * x;

        public static bool all(bool2 x) => x.x && x.y;

        /// <summary>The Hamilton product: the rotation b followed by the rotation a.</summary>
        public static quaternion mul(quaternion a, quaternion b)
        {
            float4 p = a.value;
            float4 q = b.value;
            return new quaternion(
                p.w * q.x + p.x * q.w + p.y * q.z - p.z * q.y,
                p.w * q.y - p.x * q.z + p.y * q.w + p.z * q.x,
                p.w * q.z + p.x * q.y - p.y * q.x + p.z * q.w,
                p.w * q.w - p.x * q.x - p.y * q.y - p.z * q.z);
        }
    }
}
