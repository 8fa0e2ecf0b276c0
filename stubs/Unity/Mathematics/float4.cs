// Stand-in for Unity.Mathematics (float4): a 4-component float vector with component-wise operators and a conversion from UnityEngine.Vector4.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// A subset of Unity's float4: only scalar + and *, the Vector4 conversion, and a different
    /// hash.
    /// </summary>
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                    case 3: return w;
                    default: throw new ArgumentException("index must be between[0...3]");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: x = value; break;
                    case 1: y = value; break;
                    case 2: z = value; break;
                    case 3: w = value; break;
                    default: throw new ArgumentException("index must be between[0...3]");
                }
            }
        }

        public static implicit operator float4(float v) => new float4(v);

        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);

        public static float4 operator +(float4 a, float b) => new float4(a.x + b, a.y + b, a.z + b, a.w + b);

        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);

        /// <summary>
        /// NaN equals NaN here through float.Equals; Unity's float4 compares with ==.
        /// </summary>
        public bool Equals(float4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);

        public override bool Equals(object obj) => obj is float4 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919) ^ (w.GetHashCode() * 104729);

        /// <summary>
        /// Unity's float4 prints each component with an f suffix.
        /// </summary>
        public override string ToString() => $"float4({x}, {y}, {z}, {w})";
    }
}
