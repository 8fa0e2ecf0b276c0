// Stand-in for the maker's core library (Colossal.Hash128): a 128-bit id, the MD5 of a string's UTF-8 bytes, written as 32 hex digits.
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Colossal
{
    public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
    {
        public static readonly Hash128 Empty = default;

        private ulong m_High;
        private ulong m_Low;

        public Hash128(ulong high, ulong low)
        {
            m_High = high;
            m_Low = low;
        }

        /// <summary>Sets this hash to the MD5 of the UTF-8 bytes of the text: the same on every run and machine.</summary>
        public void Calculate(string text)
        {
            byte[] digest;
            using (MD5 md5 = MD5.Create())
            {
                digest = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
            }
            m_High = ReadBigEndian(digest, 0);
            m_Low = ReadBigEndian(digest, 8);
        }

        private static ulong ReadBigEndian(byte[] bytes, int offset)
        {
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | bytes[offset + i];
            }
            return value;
        }

        /// <summary>Reads the 32 hex digits that ToString writes.</summary>
        public static bool TryParse(string text, out Hash128 hash)
        {
            hash = Empty;
            if (text == null)
            {
                return false;
            }
            text = text.Trim();
            if (text.Length != 32)
            {
                return false;
            }
            if (!ulong.TryParse(text.Substring(0, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong high) ||
                !ulong.TryParse(text.Substring(16, 16), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong low))
            {
                return false;
            }
            hash = new Hash128(high, low);
            return true;
        }

        public static Hash128 Parse(string text)
        {
            if (!TryParse(text, out Hash128 hash))
            {
                throw new FormatException($"'{text}' is not a 32 digit hex hash");
            }
            return hash;
        }

        public override string ToString()
        {
            return m_High.ToString("x16", CultureInfo.InvariantCulture) + m_Low.ToString("x16", CultureInfo.InvariantCulture);
        }

        public bool Equals(Hash128 other)
        {
            return m_High == other.m_High && m_Low == other.m_Low;
        }

        public override bool Equals(object obj)
        {
            return obj is Hash128 other && Equals(other);
        }

        public override int GetHashCode()
        {
            return (m_High ^ m_Low).GetHashCode();
        }

        public int CompareTo(Hash128 other)
        {
            int result = m_High.CompareTo(other.m_High);
            return result != 0 ? result : m_Low.CompareTo(other.m_Low);
        }

        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
    }
}
