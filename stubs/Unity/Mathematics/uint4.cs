// Stand-in for Unity.Mathematics (uint4): a 4-component uint vector with component-wise operators.
using System;

namespace Unity.Mathematics
{
    public struct uint4 : IEquatable<uint4>
    {
        public uint x;
        public uint y;
        public uint z;
        public uint w;

        public uint4(uint x, uint y, uint z, uint w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public uint4(uint v)
        {
            x = v;
            y = v;
            z = v;
            w = v;
        }

        public static implicit operator uint4(uint v) => new uint4(v);

        public static explicit operator uint4(float4 v) => new uint4((uint)v.x, (uint)v.y, (uint)v.z, (uint)v.w);

        public uint2 xy => new uint2(x, y);

        public uint2 zw => new uint2(z, w);

        public static uint4 operator +(uint4 a, uint4 b) => new uint4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);

        public static uint4 operator +(uint4 a, uint b) => new uint4(a.x + b, a.y + b, a.z + b, a.w + b);

        public static uint4 operator /(uint4 a, uint b) => new uint4(a.x / b, a.y / b, a.z / b, a.w / b);

        public bool Equals(uint4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);

        public override bool Equals(object obj) => obj is uint4 other && Equals(other);

        /// <summary>
        /// Unity.Mathematics hashes with math.hash, so these hash codes differ from Unity's for the
        /// same components.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919) ^ (w.GetHashCode() * 104729);

        public override string ToString() => $"uint4({x}, {y}, {z}, {w})";
    }
}
