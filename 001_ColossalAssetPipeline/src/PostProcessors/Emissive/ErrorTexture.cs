/*
 * Collects per-pixel colors for a width-by-height image and saves them as a TGA on disposal, but
 * only if at least one pixel was written. The Texture2D and its Color32 buffer are created on the
 * first indexer write, so reads before that return magenta. Dispose copies the buffer into the
 * texture, encodes it and writes it through LongFile.WriteAllBytes, then destroys the texture.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

#nullable disable

namespace Colossal.AssetPipeline.PostProcessors.Emissive
{
    public class ErrorTexture : IDisposable
    {
        private string m_Name;
        private int m_Width;
        private int m_height;
        private GraphicsFormat m_Format;
        private Texture2D m_Texture;
        private Color32[] m_Colors;

        public ErrorTexture(string name, int width, int height, GraphicsFormat format)
        {
            m_Name = name;
            m_Width = width;
            m_height = height;
            m_Format = format;
        }

        public Color32 this[int x, int y] {
            get {
                if (m_Colors == null)
                    return new Color32(0xff, 0, 0xff, 0xff);
                else
                    return m_Colors[x + y * m_Width];
            }
            set {
                if (m_Texture == null)
                    CreateTexture();
                // The index is row-major: on a 4-wide image, pixel (1,2) maps to 1 + 2*4 = 9.
                m_Colors[x + y * m_Width] = value;
            }
        }

        private void CreateTexture()
        {
            m_Texture = new Texture2D(m_Width, m_height, m_Format, TextureCreationFlags.None);
            m_Colors = m_Texture.GetPixels32();
            // Every pixel is reset to opaque black, whatever GetPixels32 returned.
            for (int x = 0; x < m_Width; x++) {
                for (int y = 0; y < m_height; y++) {
                    int index = x + y * m_Width;
                    m_Colors[index] = new Color32(0, 0, 0, 0xff);
                }
            }
        }

        public void Dispose()
        {
            if (m_Texture != null) {
                m_Texture.SetPixels32(m_Colors);
                LongFile.WriteAllBytes("Error_" + m_Name + ".tga", ImageConversion.EncodeToTGA(m_Texture));
                UnityEngine.Object.DestroyImmediate(m_Texture);
                m_Texture = null;
            }
        }

        public int Width => m_Width;

        public int Height => m_height;
    }
}
