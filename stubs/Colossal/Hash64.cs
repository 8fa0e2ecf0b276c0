// Stand-in for the maker's core library (Colossal.Hash64): a fast 64-bit content hash (FNV-1a).
using System;
using System.Globalization;

namespace Colossal
{
    public struct Hash64 : IEquatable<Hash64>
    {
        private const ulong kOffsetBasis = 14695981039346656037UL;
        private const ulong kPrime = 1099511628211UL;

        private ulong m_Value;

        /// <summary>Sets this hash to the FNV-1a hash of the bytes.</summary>
        public void Calculate(byte[] data)
        {
            ulong hash = kOffsetBasis;
            for (int i = 0; i < data.Length; i++)
            {
                hash = (hash ^ data[i]) * kPrime;
            }
            m_Value = hash;
        }

        public override string ToString()
        {
            return m_Value.ToString("x16", CultureInfo.InvariantCulture);
        }

        public bool Equals(Hash64 other) => m_Value == other.m_Value;

        public override bool Equals(object obj) => obj is Hash64 other && Equals(other);

        public override int GetHashCode() => m_Value.GetHashCode();
    }
}
