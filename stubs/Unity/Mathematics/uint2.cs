// Stand-in for Unity.Mathematics (uint2): a 2-component uint vector.
using System;

namespace Unity.Mathematics
{
    public struct uint2 : IEquatable<uint2>
    {
        public uint x;
        public uint y;

        public uint2(uint x, uint y)
        {
            this.x = x;
            this.y = y;
        }

        public bool Equals(uint2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object obj) => obj is uint2 other && Equals(other);

        /// <summary>
        /// Unity.Mathematics uses math.hash for this, so hash codes here differ from Unity's.
        /// </summary>
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);

        public override string ToString() => $"uint2({x}, {y})";
    }
}
