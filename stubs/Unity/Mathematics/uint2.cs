// Stand-in for Unity.Mathematics (uint2): a 2-component uint vector with component-wise operators.
using System;

namespace Unity.Mathematics
{
    public struct uint2 : IEquatable<uint2>
    {
        public uint x;
        public uint y;

        public static readonly uint2 zero;

        public uint2(uint x, uint y)
        {
            this.x = x;
            this.y = y;
        }

        public uint2(uint v)
        {
            x = v;
            y = v;
        }

        public static implicit operator uint2(uint v) => new uint2(v);

        public static uint2 operator +(uint2 a, uint2 b) => new uint2(a.x + b.x, a.y + b.y);

        public static uint2 operator +(uint2 a, uint b) => new uint2(a.x + b, a.y + b);

        public static uint2 operator +(uint a, uint2 b) => new uint2(a + b.x, a + b.y);

        public static uint2 operator -(uint2 a, uint2 b) => new uint2(a.x - b.x, a.y - b.y);

        public static uint2 operator -(uint2 a, uint b) => new uint2(a.x - b, a.y - b);

        public static uint2 operator -(uint a, uint2 b) => new uint2(a - b.x, a - b.y);

        public static uint2 operator *(uint2 a, uint2 b) => new uint2(a.x * b.x, a.y * b.y);

        public static uint2 operator *(uint2 a, uint b) => new uint2(a.x * b, a.y * b);

        public static uint2 operator *(uint a, uint2 b) => new uint2(a * b.x, a * b.y);

        public static uint2 operator /(uint2 a, uint2 b) => new uint2(a.x / b.x, a.y / b.y);

        public static uint2 operator /(uint2 a, uint b) => new uint2(a.x / b, a.y / b);

        public static uint2 operator /(uint a, uint2 b) => new uint2(a / b.x, a / b.y);

        public bool Equals(uint2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object obj) => obj is uint2 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);

        public override string ToString() => $"uint2({x}, {y})";
    }
}
