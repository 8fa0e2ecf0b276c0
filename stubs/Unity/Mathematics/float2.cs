// Stand-in for Unity.Mathematics (float2): a 2-component float vector with component-wise operators.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Few of Unity's float2 operators, no == giving bool2, and Equals treats NaN as equal, unlike
    /// Unity's ==.
    /// </summary>
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);

        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);

        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);

        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);

        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);

        public bool Equals(float2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object obj) => obj is float2 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);

        public override string ToString() => $"float2({x}, {y})";
    }
}
