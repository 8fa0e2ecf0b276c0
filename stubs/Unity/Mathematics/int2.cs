// Stand-in for Unity.Mathematics (int2): a 2-component int vector with component-wise operators.
using System;

namespace Unity.Mathematics
{
    /// <summary>
    /// Few of Unity's int2 operators and a different hash; == and != give bool2 as in Unity.
    /// </summary>
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public static readonly int2 zero;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static int2 operator +(int2 a, int b) => new int2(a.x + b, a.y + b);

        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);

        public static int2 operator -(int2 a, int b) => new int2(a.x - b, a.y - b);

        public static int2 operator >>(int2 a, int n) => new int2(a.x >> n, a.y >> n);

        public static bool2 operator ==(int2 a, int2 b) => new bool2(a.x == b.x, a.y == b.y);

        public static bool2 operator !=(int2 a, int2 b) => new bool2(a.x != b.x, a.y != b.y);

        public bool Equals(int2 other) => x.Equals(other.x) && y.Equals(other.y);

        public override bool Equals(object obj) => obj is int2 other && Equals(other);

        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);

        public override string ToString() => $"int2({x}, {y})";
    }
}
