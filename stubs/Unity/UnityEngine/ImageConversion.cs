// Stand-in for the Unity engine (UnityEngine.ImageConversion): encodes a readable texture as an uncompressed TGA image (32-bit with alpha, else 24-bit; rows bottom up, as textures keep them).
using System.IO;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Writes the 18-byte TGA header (image type 2, no colour map, origin 0,0, width and height as
    /// 16-bit values, bits per pixel, alpha bits), then each pixel as blue, green, red and, with
    /// alpha, its alpha byte.
    /// </summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToTGA(this Texture2D tex)
        {
            Color32[] pixels = tex.GetPixels32();
            bool alpha = GraphicsFormatUtility.HasAlphaChannel(tex.graphicsFormat);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write((byte)2);
                writer.Write(new byte[5]);
                writer.Write((short)0);
                writer.Write((short)0);
                writer.Write((short)tex.width);
                writer.Write((short)tex.height);
                writer.Write((byte)(alpha ? 32 : 24));
                writer.Write((byte)(alpha ? 8 : 0));
                foreach (var p in pixels)
                {
                    writer.Write(p.b);
                    writer.Write(p.g);
                    writer.Write(p.r);
                    if (alpha)
                    {
                        writer.Write(p.a);
                    }
                }
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
