// Stand-in for the Unity engine (UnityEngine.Color32): an RGBA colour of four bytes, laid out r, g, b, a.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    [Serializable]
    [StructLayout(LayoutKind.Explicit)]
    public struct Color32 : IEquatable<Color32>
    {
        [FieldOffset(0)]
        private int m_Rgba;

        [FieldOffset(0)]
        public byte r;

        [FieldOffset(1)]
        public byte g;

        [FieldOffset(2)]
        public byte b;

        [FieldOffset(3)]
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            m_Rgba = 0;
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public byte this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return r;
                    case 1: return g;
                    case 2: return b;
                    case 3: return a;
                    default: throw new IndexOutOfRangeException("Invalid Color32 index(" + index + ")!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: r = value; break;
                    case 1: g = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Color32 index(" + index + ")!");
                }
            }
        }

        // t is clamped to 0..1 and each channel is truncated to a byte.
        public static Color32 Lerp(Color32 a, Color32 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color32(
                (byte)(a.r + (b.r - a.r) * t),
                (byte)(a.g + (b.g - a.g) * t),
                (byte)(a.b + (b.b - a.b) * t),
                (byte)(a.a + (b.a - a.a) * t));
        }

        public static implicit operator Color32(Color c)
        {
            return new Color32(
                (byte)Math.Round(Mathf.Clamp01(c.r) * 255F),
                (byte)Math.Round(Mathf.Clamp01(c.g) * 255F),
                (byte)Math.Round(Mathf.Clamp01(c.b) * 255F),
                (byte)Math.Round(Mathf.Clamp01(c.a) * 255F));
        }

        public static implicit operator Color(Color32 c) => new Color(c.r / 255F, c.g / 255F, c.b / 255F, c.a / 255F);

        public bool Equals(Color32 other) => m_Rgba == other.m_Rgba;
        public override bool Equals(object other) => other is Color32 c && Equals(c);
        public override int GetHashCode() => m_Rgba;
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }
}
