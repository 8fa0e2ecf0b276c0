// Stand-in for Unity.Mathematics (quaternion): a rotation quaternion stored as a float4 (x, y, z, w), convertible to and from UnityEngine.Quaternion.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    /// <summary>
    /// Only the constructors, conversions and equality of Unity's quaternion; Equals goes through
    /// float4, so NaN equals NaN, unlike Unity's ==.
    /// </summary>
    public struct quaternion : IEquatable<quaternion>
    {
        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static implicit operator quaternion(float4 v) => new quaternion(v);

        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);

        public bool Equals(quaternion other) => value.Equals(other.value);

        public override bool Equals(object obj) => obj is quaternion other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }
}
