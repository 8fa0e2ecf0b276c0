// Stand-in for the maker's asset database (Colossal.IO.AssetDatabase.Internal): reads Truevision TGA images
// (true-colour 24/32 bit and grey 8 bit, plain or run-length encoded) into bottom-up RGBA rows as Unity keeps them.
using System;
using System.IO;
using UnityEngine;

namespace Colossal.IO.AssetDatabase.Internal
{
    public static class TgaReader
    {
        public static Color32[] Read(Stream stream, out int width, out int height)
        {
            BinaryReader reader = new BinaryReader(stream);
            byte idLength = reader.ReadByte();
            byte colorMapType = reader.ReadByte();
            byte imageType = reader.ReadByte();
            reader.ReadBytes(5); // colour map specification
            reader.ReadUInt16(); // x origin
            reader.ReadUInt16(); // y origin
            width = reader.ReadUInt16();
            height = reader.ReadUInt16();
            int bitsPerPixel = reader.ReadByte();
            byte descriptor = reader.ReadByte();
            reader.ReadBytes(idLength);

            bool rle = imageType == 10 || imageType == 11;
            bool grey = imageType == 3 || imageType == 11;
            if (colorMapType != 0 || !(imageType == 2 || imageType == 3 || rle))
            {
                throw new InvalidDataException($"TGA image type {imageType} (colour map {colorMapType}) is not supported");
            }
            int bytesPerPixel = bitsPerPixel / 8;
            if (grey ? bytesPerPixel != 1 : bytesPerPixel != 3 && bytesPerPixel != 4)
            {
                throw new InvalidDataException($"TGA with {bitsPerPixel} bits per pixel is not supported");
            }
            if (width == 0 || height == 0)
            {
                throw new InvalidDataException("TGA image is empty");
            }

            int count = width * height;
            Color32[] pixels = new Color32[count];
            byte[] texel = new byte[bytesPerPixel];
            int index = 0;
            while (index < count)
            {
                int run = 1;
                bool repeat = false;
                if (rle)
                {
                    byte header = reader.ReadByte();
                    run = (header & 0x7F) + 1;
                    repeat = (header & 0x80) != 0;
                }
                for (int i = 0; i < run && index < count; i++)
                {
                    if (!repeat || i == 0)
                    {
                        if (reader.Read(texel, 0, bytesPerPixel) != bytesPerPixel)
                        {
                            throw new EndOfStreamException("TGA pixel data ends early");
                        }
                    }
                    pixels[index++] = grey
                        ? new Color32(texel[0], texel[0], texel[0], 255)
                        : new Color32(texel[2], texel[1], texel[0], bytesPerPixel == 4 ? texel[3] : (byte)255);
                }
            }

            // Descriptor bit 5: rows stored top first; Unity wants the bottom row first.
            if ((descriptor & 0x20) != 0)
            {
                for (int y = 0; y < height / 2; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int a = y * width + x;
                        int b = (height - 1 - y) * width + x;
                        Color32 swap = pixels[a];
                        pixels[a] = pixels[b];
                        pixels[b] = swap;
                    }
                }
            }
            // Descriptor bit 4: columns stored right first.
            if ((descriptor & 0x10) != 0)
            {
                for (int y = 0; y < height; y++)
                {
                    Array.Reverse(pixels, y * width, width);
                }
            }
            return pixels;
        }
    }
}
