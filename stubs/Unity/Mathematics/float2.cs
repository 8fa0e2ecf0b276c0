// Stand-in for Unity.Mathematics (float2): a 2-component float vector with component-wise operators and conversions to and from UnityEngine.Vector2.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public static readonly float2 zero;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float2(float v)
        {
            x = v;
            y = v;
        }

        public static implicit operator float2(float v) => new float2(v);

        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);

        public static implicit operator Vector2(float2 v) => new Vector2(v.x, v.y);

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);

        public static float2 operator +(float2 a, float b) => new float2(a.x + b, a.y + b);

        public static float2 operator +(float a, float2 b) => new float2(a + b.x, a + b.y);

        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);

        public static float2 operator -(float2 a, float b) => new float2(a.x - b, a.y - b);

        public static float2 operator -(float a, float2 b) => new float2(a - b.x, a - b.y);

        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);

        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);

        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);

        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);

        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);

        public static float2 operator /(float a, float2 b) => new float2(a / b.x, a / b.y);

        public static float2 operator -(float2 v) => new float2(-v.x, -v.y);

        public bool Equals(float2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object obj) => obj is float2 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);

        public override string ToString() => $"float2({x}, {y})";
    }
}
