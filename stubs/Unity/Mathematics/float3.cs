// Stand-in for Unity.Mathematics (float3): a 3-component float vector with component-wise operators and conversions to and from UnityEngine.Vector3.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// A subset of Unity's float3 operators and conversions, with a different hash.
    /// </summary>
    public struct float3 : IEquatable<float3>
    {
        public float x;
        public float y;
        public float z;

        public static readonly float3 zero;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float3(float v)
        {
            x = v;
            y = v;
            z = v;
        }

        public static implicit operator float3(float v) => new float3(v);

        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);

        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);

        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);

        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public static float3 operator -(float3 v) => new float3(-v.x, -v.y, -v.z);

        /// <summary>
        /// float.Equals makes NaN equal NaN here; Unity's float3 compares with ==, so NaN never
        /// matches.
        /// </summary>
        public bool Equals(float3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);

        public override bool Equals(object obj) => obj is float3 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919);

        public override string ToString() => $"float3({x}, {y}, {z})";
    }
}
