// Stand-in for the Unity engine: reads and writes single texels of the uncompressed graphics formats as colours, for the CPU pixel accessors of the textures.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    internal static unsafe class TexelCodec
    {
        private enum Kind
        {
            Unsupported,
            UNorm8,
            UNorm16,
            Half,
            Float,
            Bgra8,
        }

        private static Kind GetKind(GraphicsFormat format, out int components)
        {
            switch (format)
            {
                case GraphicsFormat.R8_SRGB:
                case GraphicsFormat.R8_UNorm: components = 1; return Kind.UNorm8;
                case GraphicsFormat.R8G8_SRGB:
                case GraphicsFormat.R8G8_UNorm: components = 2; return Kind.UNorm8;
                case GraphicsFormat.R8G8B8_SRGB:
                case GraphicsFormat.R8G8B8_UNorm: components = 3; return Kind.UNorm8;
                case GraphicsFormat.R8G8B8A8_SRGB:
                case GraphicsFormat.R8G8B8A8_UNorm: components = 4; return Kind.UNorm8;
                case GraphicsFormat.B8G8R8A8_SRGB:
                case GraphicsFormat.B8G8R8A8_UNorm: components = 4; return Kind.Bgra8;
                case GraphicsFormat.R16_UNorm: components = 1; return Kind.UNorm16;
                case GraphicsFormat.R16G16_UNorm: components = 2; return Kind.UNorm16;
                case GraphicsFormat.R16G16B16_UNorm: components = 3; return Kind.UNorm16;
                case GraphicsFormat.R16G16B16A16_UNorm: components = 4; return Kind.UNorm16;
                case GraphicsFormat.R16_SFloat: components = 1; return Kind.Half;
                case GraphicsFormat.R16G16_SFloat: components = 2; return Kind.Half;
                case GraphicsFormat.R16G16B16_SFloat: components = 3; return Kind.Half;
                case GraphicsFormat.R16G16B16A16_SFloat: components = 4; return Kind.Half;
                case GraphicsFormat.R32_SFloat: components = 1; return Kind.Float;
                case GraphicsFormat.R32G32_SFloat: components = 2; return Kind.Float;
                case GraphicsFormat.R32G32B32_SFloat: components = 3; return Kind.Float;
                case GraphicsFormat.R32G32B32A32_SFloat: components = 4; return Kind.Float;
                default: components = 0; return Kind.Unsupported;
            }
        }

        internal static bool IsSupported(GraphicsFormat format) => GetKind(format, out _) != Kind.Unsupported;

        internal static void ThrowIfUnsupported(GraphicsFormat format)
        {
            if (!IsSupported(format))
            {
                throw new UnityException($"Texture format {format} is not supported for reading or writing pixels on the CPU");
            }
        }

        // Missing channels read as 0, and a missing alpha reads as 1.
        internal static Color Read(GraphicsFormat format, byte* texel)
        {
            Kind kind = GetKind(format, out int n);
            var c = new Vector4(0F, 0F, 0F, 1F);
            for (int i = 0; i < n; i++)
            {
                float v;
                switch (kind)
                {
                    case Kind.UNorm8:
                    case Kind.Bgra8: v = texel[i] / 255F; break;
                    case Kind.UNorm16: v = ((ushort*)texel)[i] / 65535F; break;
                    case Kind.Half: v = HalfToFloat(((ushort*)texel)[i]); break;
                    case Kind.Float: v = ((float*)texel)[i]; break;
                    default: throw new UnityException($"Texture format {format} is not supported for reading pixels on the CPU");
                }
                c[i] = v;
            }
            if (kind == Kind.Bgra8)
            {
                float r = c.x;
                c.x = c.z;
                c.z = r;
            }
            return c;
        }

        internal static void Write(GraphicsFormat format, byte* texel, Color color)
        {
            Kind kind = GetKind(format, out int n);
            Vector4 c = color;
            if (kind == Kind.Bgra8)
            {
                float r = c.x;
                c.x = c.z;
                c.z = r;
            }
            for (int i = 0; i < n; i++)
            {
                float v = c[i];
                switch (kind)
                {
                    case Kind.UNorm8:
                    case Kind.Bgra8: texel[i] = (byte)Math.Round(Mathf.Clamp01(v) * 255F); break;
                    case Kind.UNorm16: ((ushort*)texel)[i] = (ushort)Math.Round(Mathf.Clamp01(v) * 65535F); break;
                    case Kind.Half: ((ushort*)texel)[i] = FloatToHalf(v); break;
                    case Kind.Float: ((float*)texel)[i] = v; break;
                    default: throw new UnityException($"Texture format {format} is not supported for writing pixels on the CPU");
                }
            }
        }

        internal static Color32 Read32(GraphicsFormat format, byte* texel)
        {
            Kind kind = GetKind(format, out int n);
            if (kind == Kind.UNorm8 && n == 4)
            {
                return new Color32(texel[0], texel[1], texel[2], texel[3]);
            }
            if (kind == Kind.Bgra8)
            {
                return new Color32(texel[2], texel[1], texel[0], texel[3]);
            }
            return Read(format, texel);
        }

        internal static void Write32(GraphicsFormat format, byte* texel, Color32 c)
        {
            Kind kind = GetKind(format, out int n);
            if (kind == Kind.UNorm8 && n == 4)
            {
                texel[0] = c.r;
                texel[1] = c.g;
                texel[2] = c.b;
                texel[3] = c.a;
                return;
            }
            if (kind == Kind.Bgra8)
            {
                texel[0] = c.b;
                texel[1] = c.g;
                texel[2] = c.r;
                texel[3] = c.a;
                return;
            }
            Write(format, texel, c);
        }

        internal static float HalfToFloat(ushort h)
        {
            int sign = (h >> 15) & 1;
            int exponent = (h >> 10) & 0x1F;
            int mantissa = h & 0x3FF;
            float value;
            if (exponent == 0)
            {
                value = mantissa / 1024F / 16384F;
            }
            else if (exponent == 31)
            {
                value = mantissa == 0 ? float.PositiveInfinity : float.NaN;
            }
            else
            {
                value = (1F + mantissa / 1024F) * (float)Math.Pow(2, exponent - 15);
            }
            return sign != 0 ? -value : value;
        }

        internal static ushort FloatToHalf(float f)
        {
            uint bits = *(uint*)&f;
            uint sign = (bits >> 16) & 0x8000;
            int exponent = (int)((bits >> 23) & 0xFF) - 127 + 15;
            uint mantissa = bits & 0x7FFFFF;
            if (((bits >> 23) & 0xFF) == 0xFF)
            {
                return (ushort)(sign | 0x7C00 | (mantissa != 0 ? 0x200u : 0u));
            }
            if (exponent >= 31)
            {
                return (ushort)(sign | 0x7C00);
            }
            if (exponent <= 0)
            {
                if (exponent < -10)
                {
                    return (ushort)sign;
                }
                mantissa |= 0x800000;
                int shift = 14 - exponent;
                uint half = mantissa >> shift;
                if (((mantissa >> (shift - 1)) & 1) != 0)
                {
                    half++;
                }
                return (ushort)(sign | half);
            }
            uint result = sign | ((uint)exponent << 10) | (mantissa >> 13);
            if ((mantissa & 0x1000) != 0)
            {
                result++;
            }
            return (ushort)result;
        }
    }

    /// <summary>
    /// Only the message constructor is declared here. Unity's UnityException also has parameterless
    /// and inner-exception constructors.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException(string message)
            : base(message)
        {
        }
    }
}
