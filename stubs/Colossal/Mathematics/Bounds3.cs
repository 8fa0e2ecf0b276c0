// Stand-in for the maker's math library (Colossal.Mathematics.Bounds3): an axis-aligned box held as min and max corners.
using System;
using Unity.Mathematics;

namespace Colossal.Mathematics
{
    public struct Bounds3 : IEquatable<Bounds3>
    {
        public float3 min;
        public float3 max;

        public Bounds3(float3 min, float3 max)
        {
            this.min = min;
            this.max = max;
        }

        public Bounds3(UnityEngine.Bounds bounds)
        {
            UnityEngine.Vector3 lo = bounds.min;
            UnityEngine.Vector3 hi = bounds.max;
            min = new float3(lo.x, lo.y, lo.z);
            max = new float3(hi.x, hi.y, hi.z);
        }

        /// <summary>Makes the box empty (min +infinity, max -infinity), so the first union gives the other box.</summary>
        public void Reset()
        {
            min = new float3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            max = new float3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        }

        /// <summary>The smallest box holding both.</summary>
        public static Bounds3 operator |(Bounds3 a, Bounds3 b)
        {
            return new Bounds3(
                new float3(Math.Min(a.min.x, b.min.x), Math.Min(a.min.y, b.min.y), Math.Min(a.min.z, b.min.z)),
                new float3(Math.Max(a.max.x, b.max.x), Math.Max(a.max.y, b.max.y), Math.Max(a.max.z, b.max.z)));
        }

        public bool Equals(Bounds3 other) => min.Equals(other.min) && max.Equals(other.max);

        public override bool Equals(object obj) => obj is Bounds3 other && Equals(other);

        public override int GetHashCode() => min.GetHashCode() ^ (max.GetHashCode() << 2);

        public override string ToString() => $"Min: ({min.x}, {min.y}, {min.z}), Max: ({max.x}, {max.y}, {max.z})";
    }
}
